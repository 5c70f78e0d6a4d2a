/*
 * Loads the plug-in once for the whole run, as the example does, from a fresh folder so that its
 * first load writes the config file. Harmony's patches are process-wide and Opt is static, so every
 * test class shares this collection and none runs in parallel.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using RalneLin.ResponsiveMelee;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("Plug-in")]
public sealed class Loaded : ICollectionFixture<Loaded>, IDisposable
{
    private readonly string folder;

    public Loaded()
    {
        folder = Path.Combine(Path.GetTempPath(), "responsive-combat-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
        ConfigPath = Path.Combine(folder, "BepInEx", "config", "ralnelin.responsivecombat.cfg");
        Game.Load();
    }

    public static string ConfigPath { get; private set; }

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The line of the config file that holds the key in the section.
    /// </summary>
    public static int Line(string[] lines, string section, string key) =>
        Array.FindIndex(lines, Array.IndexOf(lines, $"[{section}]"), l => l.StartsWith(key + " ="));

    /// <summary>
    /// Edits one value in the config file by hand and reads the settings again; disposing of the
    /// result puts every default back.
    /// </summary>
    public static IDisposable Change(string section, string key, string value)
    {
        var lines = File.ReadAllLines(ConfigPath);
        lines[Line(lines, section, key)] = $"{key} = {value}";
        File.WriteAllLines(ConfigPath, lines);
        Opt.Read(new ConfigFile(ConfigPath));
        return new Defaults();
    }

    private sealed class Defaults : IDisposable
    {
        public void Dispose()
        {
            File.Delete(ConfigPath);
            Opt.Read(new ConfigFile(ConfigPath));
        }
    }
}
