/*
 * Checks the config file written on first load and how the Preset key and edited values reach Opt;
 * Value returns the whole "key = value" line of a key within a section.
 */
using System.IO;
using RalneLin.ResponsiveMelee;
using Xunit;

[Collection("Plug-in")]
public sealed class SettingsTests
{
    private static string Value(string section, string key)
    {
        var lines = File.ReadAllLines(Loaded.ConfigPath);
        return lines[Loaded.Line(lines, section, key)];
    }

    [Fact]
    public void FirstLoadWritesBothPresetsWithTheirDefaults()
    {
        Assert.Equal("Preset = Arcade", Value("General", "Preset"));
        Assert.Equal("Melee = 1.3", Value("Arcade", "Melee"));
        Assert.Equal("Reload = 3.5", Value("Arcade", "Reload"));
        Assert.Equal("Melee = 1", Value("Refined", "Melee"));
        // Booleans are written capitalized, as False.
        Assert.Equal("Chain = False", Value("Refined", "Chain"));
    }

    [Fact]
    public void PresetPicksWhichSectionLandsInOpt()
    {
        Assert.Equal(1.3f, Opt.Melee);
        using (Loaded.Change("General", "Preset", "Refined"))
        {
            // Refined values replace the Arcade ones in Opt until the block restores the defaults.
            Assert.Equal(1f, Opt.Melee);
            Assert.Equal(1f, Opt.Reload);
            Assert.False(Opt.Chain);
        }

        Assert.Equal(1.3f, Opt.Melee);
    }

    [Fact]
    public void EditedValueIsReadBackAndHeldWithinItsRange()
    {
        using (Loaded.Change("Arcade", "LightBuffer", "0.25"))
        {
            Assert.Equal(0.25f, Opt.LightBuffer);
            Assert.Equal("LightBuffer = 0.25", Value("Arcade", "LightBuffer"));
        }

        using (Loaded.Change("Arcade", "Melee", "9"))
        {
            // 9 is above Melee's range, so it is held at 3.
            Assert.Equal(3f, Opt.Melee);
        }
    }
}
