/*
 * Replaces the pistol reload click with a retimed copy and loads the plugin's settings for two
 * presets. Opt.Read binds every setting for both the Arcade and Refined sections of a BepInEx
 * config file, then copies only the chosen preset's values into static fields. ReloadAudio patches
 * Effect.TryActivateLocally with a Harmony prefix. When the effect plays the single pistol reload
 * sound during a Reload cast and Opt.Reload is above 1, it builds the retimed clip once, caches
 * it, and plays it from a short-lived child object instead of the vanilla sound. Opt.Read must run
 * before the patch fires, because SyncAudio and Reload start at false and zero, and with those
 * values the prefix falls through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RalneLin.ResponsiveMelee
{
    /// <summary>
    /// Harmony runs Prefix before every Effect.TryActivateLocally call. Returning false skips the
    /// original method, so the vanilla sound never plays for a handled reload; returning true
    /// leaves the call untouched.
    /// </summary>
    [HarmonyPatch(typeof(Effect), nameof(Effect.TryActivateLocally))]
    internal static class ReloadAudio
    {
        /// <summary>
        /// Built once and shared by every character. It stays null while Build keeps rejecting the
        /// source, so each reload tries the build again.
        /// </summary>
        private static AudioClip clip;
        /// <summary>
        /// Cuts five windows out of the original samples and places each one, unchanged and at the
        /// same sample rate, at its centre time divided by the speed. The clicks therefore come
        /// closer together without resampling, and the pitch stays the same. Returns null, which
        /// makes Prefix fall back to the vanilla sound, when the clip isn't mono 44.1 kHz with
        /// 100000 to 104000 samples, when its data can't be read, or when SetData fails.
        /// </summary>
        private static AudioClip Build(AudioClip original)
        {
            if (original == null || original.channels != 1 || original.frequency != 44100 || original.samples < 100000 || original.samples > 104000)
            {
                return null;
            }
            var source = new float[original.samples];
            if (!original.GetData(source, 0))
            {
                return null;
            }
            // The config range keeps Opt.Reload within 1 to 5, and Prefix skips a value of 1, so
            // every division below is by a value above 1.
            double speed = Opt.Reload;
            // The length is the last centre time scaled by speed, plus that window's span after
            // the centre, rounded up to whole milliseconds. At speed 3.5: 2.103/3.5 + 0.165 =
            // 0.76586 s, the ceiling of 765.86 ms is 766 ms, and 766 × 44.1 = 33780.6, which
            // rounds to 33781 samples.
            var output = new float[(int)Math.Round(Math.Ceiling((2.103 / speed + 0.165) * 1000) * 44.1)];
            // Each row is one window, with every value in seconds: the centre time, the span
            // before the centre, the span after it, and the length of the fade at the window's
            // end.
            double[,] segments =
            {
                {0.175, 0.044, 0.030, 0.016}, {0.281, 0.020, 0.038, 0.014}, {0.482, 0.026, 0.094, 0.055},
                {1.683, 0.055, 0.094, 0.028}, {2.103, 0.053, 0.165, 0.050},
            };
            for (int s = 0; s < 5; s++)
            {
                // Only the destination moves: the source centre stays at its original sample,
                // while the output centre is divided by speed. For example, row 0 at speed 3.5
                // lands at 7717.5/3.5 = 2205 samples.
                int sourceCenter = (int)Math.Round(segments[s, 0] * 44100), outputCenter = (int)Math.Round(segments[s, 0] * 44100 / speed);
                int before = (int)Math.Round(segments[s, 1] * 44100), after = (int)Math.Round(segments[s, 2] * 44100), fade = (int)Math.Round(segments[s, 3] * 44100);
                // Windows can overlap once they are moved together, so samples are added into the
                // output rather than written over it.
                for (int i = -before; i < after; i++)
                {
                    int outputIndex = outputCenter + i;
                    // Samples that would fall outside the output buffer are dropped.
                    if (outputIndex < 0 || outputIndex >= output.Length)
                    {
                        continue;
                    }
                    // Progress rises from 0 to 1 over the first half of the span before the
                    // centre, holds at 1, and falls toward 0 over the last fade samples of the
                    // span after it. Whichever ramp is smaller wins.
                    double progress = Math.Min(1, Math.Min((i + before) / (double)(before / 2 - 1), (after - i - 1) / (double)(fade - 1)));
                    // Squaring the sine of progress times pi/2 gives a smooth weight from 0 to 1
                    // at both edges, so a cut window starts and ends without a jump.
                    double weight = Math.Sin(progress * Math.PI / 2);
                    output[outputIndex] += (float)(source[sourceCenter + i] * weight * weight);
                }
            }
            // Creates an unstreamed mono clip at 44.1 kHz that holds the respaced samples.
            var result = AudioClip.Create("Responsive Reload", output.Length, 1, 44100, false);
            if (result.SetData(output, 0)) return result;
            // If the data couldn't be set, the clip is destroyed and null is returned, so the next
            // reload retries the build.
            UnityEngine.Object.Destroy(result);
            return null;
        }
        /// <summary>
        /// Maps each character to the AudioSource of its current retimed reload. Keys are held
        /// weakly, so the table doesn't keep a character alive. Add throws on an existing key,
        /// which is why Prefix calls Stop first.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, AudioSource> Playing = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, AudioSource>();
        /// <summary>
        /// Ends and untracks a character's retimed reload, if one is tracked. An entry can outlive
        /// its source, because the host is destroyed on a timer without touching the table. Unity's
        /// null check then reports the destroyed source as null, and only the entry is removed.
        /// </summary>
        internal static void Stop(Character c)
        {
            AudioSource source;
            if (!Playing.TryGetValue(c, out source)) return;
            Playing.Remove(c);
            if (source == null) return;
            source.Stop();
            UnityEngine.Object.Destroy(source.gameObject);
        }
        /// <summary>
        /// Parameter names must match the patched method's, because Harmony injects arguments by
        /// name. Returns true to let the vanilla effect run, and false once the retimed clip is
        /// scheduled.
        /// </summary>
        internal static bool Prefix(Effect __instance, Character _affectedCharacter)
        {
            var sound = __instance as PlaySoundEffect;
            // Falls through unless syncing is on, the speed is not vanilla, and the effect is a
            // PlaySoundEffect carrying exactly one sound, the pistol reload.
            if (!Opt.SyncAudio || Opt.Reload == 1 || sound == null || sound.Sounds == null || sound.Sounds.Length != 1 || sound.Sounds[0] != GlobalAudioManager.Sounds.ReloadPistol) return true;
            Character c = _affectedCharacter;
            // Also requires that Ranged.Player accepts the character, a Reload cast is in
            // progress, and the animator is running.
            if (!Ranged.Player(c) || c.CurrentSpellCast != Character.SpellCastType.Reload || c.Animator == null || c.Animator.speed <= 0) return true;
            // host is declared outside the try so that the catch can destroy a half-built object,
            // untrack the character and let the vanilla sound play.
            GameObject host = null;
            try
            {
                // The game's own source for this sound supplies both the clip to cut and the
                // playback settings to copy.
                var original = Global.AudioManager.GetSoundSource(sound.Sounds[0]);
                if (original == null) return true;
                if (clip == null) clip = Build(original.clip);
                if (clip == null) return true;
                // Cuts off any earlier retimed reload on this character before a new one is
                // tracked.
                Stop(c);
                host = new GameObject("Responsive Reload");
                // Parented without keeping world position, so the sound follows the character.
                host.transform.SetParent(c.transform, false);
                var play = host.AddComponent<AudioSource>();
                // Copying the mixer group, volume and distance settings makes the replacement
                // route, level and fade like the vanilla source; Doppler is turned off.
                play.outputAudioMixerGroup = original.outputAudioMixerGroup; play.volume = original.volume;
                play.spatialBlend = original.spatialBlend; play.minDistance = original.minDistance;
                play.maxDistance = original.maxDistance; play.rolloffMode = original.rolloffMode;
                play.dopplerLevel = 0; play.clip = clip;
                // The effect's own delay is shortened by the larger of Opt.Reload and
                // ReloadSpeed.Multiplier. For example, a Delay of 0.7 with 3.5 as the larger value
                // gives 0.2 s.
                float delay = sound.Delay / Mathf.Max(Opt.Reload, ReloadSpeed.Multiplier);
                // Registered before playback starts, so Stop can find it if another reload begins
                // during the delay.
                Playing.Add(c, play); play.PlayDelayed(delay);
                // The host removes itself 0.2 s after the clip would finish. Its table entry stays
                // until Stop runs or the character is gone.
                UnityEngine.Object.Destroy(host, delay + clip.length + 0.2f);
                return false;
            }
            catch (Exception) { Playing.Remove(c); if (host != null) UnityEngine.Object.Destroy(host); return true; }
        }
    }

    /// <summary>
    /// Holds the settings of the active preset, copied in by Read. Until Read runs, every flag is
    /// false and every number is zero.
    /// </summary>
    internal static class Opt
    {
        internal static bool Enabled;
        internal static float Melee, Light, Heavy, SpearHeavy, LightBuffer, HeavyBuffer, RollBuffer, GuardBuffer,
            DodgeBuffer, Draw, Nock, Reload, AimCone, LockRange, BowRange, HunterRange;
        internal static bool Recovery, Chain, AfterRoll, AfterGuard, ShieldRelease, DodgeQueue, DodgePriority,
            GuardPriority, SyncAudio, BowAim, PistolAim, AutoTarget, Tracking, DropCorrection;

        /// <summary>
        /// Binds every entry for both preset sections, so each section is written to the file and
        /// keeps its own values, then copies only the section named by Preset into the fields. Each
        /// entry's value range keeps its number within the listed bounds.
        /// </summary>
        internal static void Read(ConfigFile f)
        {
            // Autosave is held off while dozens of entries are bound. The single Save at the end
            // then writes them all at once, including any newly added defaults.
            f.SaveOnConfigSet = false;
            Enabled = f.Bind("General", "Enabled", true, "Enable the entire plugin. Restart the game after editing settings.").Value;
            // Read before the loop, so each pass can compare its section against the chosen
            // preset.
            var preset = f.Bind("General", "Preset", Mode.Arcade, "Select Arcade or Refined. Each section remembers its own settings.").Value;
            // Each pass binds one section. With Preset set to Refined and default values, Reload
            // becomes 1, and Prefix leaves the reload sound alone.
            foreach (Mode m in new[] {Mode.Arcade, Mode.Refined})
            {
                string s = m.ToString();
                float melee = f.Bind(s, "Melee", m == Mode.Arcade ? 1.3f : 1f,
                    new ConfigDescription("Melee swing speed. Set to 1 for vanilla.", new AcceptableValueRange<float>(0.5f, 3f))).Value;
                if (preset == m) Melee = melee;
                bool recovery = f.Bind(s, "Recovery", m == Mode.Arcade, "Enable the three recovery factors after active hits. Off leaves the swing speed unchanged.").Value;
                if (preset == m) Recovery = recovery;
                float light = f.Bind(s, "Light", m == Mode.Arcade ? 1.4f : 1f,
                    new ConfigDescription("Extra speed during light recovery. Multiplies Melee, so Arcade gives 1.82x.", new AcceptableValueRange<float>(0.5f, 4f))).Value;
                if (preset == m) Light = light;
                float heavy = f.Bind(s, "Heavy", m == Mode.Arcade ? 1.7f : 1f,
                    new ConfigDescription("Extra speed during heavy recovery except spears. Multiplies Melee.", new AcceptableValueRange<float>(0.5f, 4f))).Value;
                if (preset == m) Heavy = heavy;
                float spearHeavy = f.Bind(s, "SpearHeavy", m == Mode.Arcade ? 2.2f : 1f,
                    new ConfigDescription("Extra speed during spear heavy recovery. Multiplies Melee.", new AcceptableValueRange<float>(0.5f, 4f))).Value;
                if (preset == m) SpearHeavy = spearHeavy;
                bool chain = f.Bind(s, "Chain", m == Mode.Arcade, "Remember a missed light or heavy input between swings. Native combos still take priority.").Value;
                if (preset == m) Chain = chain;
                bool afterRoll = f.Bind(s, "AfterRoll", m == Mode.Arcade, "Remember attacks pressed while coming out of a roll.").Value;
                if (preset == m) AfterRoll = afterRoll;
                bool afterGuard = f.Bind(s, "AfterGuard", m == Mode.Arcade, "Remember an attack tapped as you let go of guard.").Value;
                if (preset == m) AfterGuard = afterGuard;
                bool shieldRelease = f.Bind(s, "ShieldRelease", m == Mode.Arcade, "Clear the lingering shield animation block after actual guard ends.").Value;
                if (preset == m) ShieldRelease = shieldRelease;
                float lightBuffer = f.Bind(s, "LightBuffer", m == Mode.Arcade ? 0.4f : .4f,
                    new ConfigDescription("Seconds to remember an attack after a light swing.", new AcceptableValueRange<float>(0, 1.5f))).Value;
                if (preset == m) LightBuffer = lightBuffer;
                float heavyBuffer = f.Bind(s, "HeavyBuffer", m == Mode.Arcade ? .6f : .6f,
                    new ConfigDescription("Seconds to remember an attack after a heavy swing, including spears.", new AcceptableValueRange<float>(0, 1.5f))).Value;
                if (preset == m) HeavyBuffer = heavyBuffer;
                float rollBuffer = f.Bind(s, "RollBuffer", m == Mode.Arcade ? .4f : .4f,
                    new ConfigDescription("Seconds to remember a post-roll attack.", new AcceptableValueRange<float>(0, 1.5f))).Value;
                if (preset == m) RollBuffer = rollBuffer;
                float guardBuffer = f.Bind(s, "GuardBuffer", m == Mode.Arcade ? .4f : .4f,
                    new ConfigDescription("Seconds to remember an attack on guard release.", new AcceptableValueRange<float>(0, 1.5f))).Value;
                if (preset == m) GuardBuffer = guardBuffer;
                bool dodgeQueue = f.Bind(s, "DodgeQueue", m == Mode.Arcade, "Remember a dodge until the first allowed dodge window.").Value;
                if (preset == m) DodgeQueue = dodgeQueue;
                float dodgeBuffer = f.Bind(s, "DodgeBuffer", m == Mode.Arcade ? .3f : .3f,
                    new ConfigDescription("Seconds to remember the direction and dodge input.", new AcceptableValueRange<float>(0, 1.5f))).Value;
                if (preset == m) DodgeBuffer = dodgeBuffer;
                bool dodgePriority = f.Bind(s, "DodgePriority", m == Mode.Arcade, "Let a dodge replace a queued basic attack. Skills are protected.").Value;
                if (preset == m) DodgePriority = dodgePriority;
                bool guardPriority = f.Bind(s, "GuardPriority", m == Mode.Arcade, "Cancel queued basic attacks when raising guard. Skills are protected.").Value;
                if (preset == m) GuardPriority = guardPriority;
                float draw = f.Bind(s, "Draw", m == Mode.Arcade ? 1.3f : 1f,
                    new ConfigDescription("Bow drawing and matching charge speed. Set to 1 for vanilla.", new AcceptableValueRange<float>(0.5f, 3f))).Value;
                if (preset == m) Draw = draw;
                float nock = f.Bind(s, "Nock", m == Mode.Arcade ? 1.3f : 1f,
                    new ConfigDescription("Arrow nocking speed. Set to 1 for vanilla.", new AcceptableValueRange<float>(0.5f, 3f))).Value;
                if (preset == m) Nock = nock;
                float reload = f.Bind(s, "Reload", m == Mode.Arcade ? 3.5f : 1f,
                    new ConfigDescription("Pistol reload animation speed. Set to 1 for vanilla. Instant reloads stay instant.", new AcceptableValueRange<float>(1f, 5f))).Value;
                if (preset == m) Reload = reload;
                bool syncAudio = f.Bind(s, "SyncAudio", m == Mode.Arcade, "Retime basic reload clicks without raising pitch when Reload exceeds 1. Off uses vanilla sound.").Value;
                if (preset == m) SyncAudio = syncAudio;
                bool bowAim = f.Bind(s, "BowAim", m == Mode.Arcade, "Aim bow projectiles at a valid enemy. Off leaves arrows unmodified.").Value;
                if (preset == m) BowAim = bowAim;
                bool pistolAim = f.Bind(s, "PistolAim", m == Mode.Arcade, "Aim pistol projectiles at a valid enemy. Off leaves shots unmodified.").Value;
                if (preset == m) PistolAim = pistolAim;
                bool autoTarget = f.Bind(s, "AutoTarget", m == Mode.Arcade, "Allow aim assistance without lock-on for enabled weapons.").Value;
                if (preset == m) AutoTarget = autoTarget;
                float aimCone = f.Bind(s, "AimCone", m == Mode.Arcade ? 90f : 90f,
                    new ConfigDescription("Maximum angle in degrees to either side of the shot for automatic acquisition.", new AcceptableValueRange<float>(1, 90))).Value;
                if (preset == m) AimCone = aimCone;
                bool tracking = f.Bind(s, "Tracking", m == Mode.Arcade, "Keep steering assisted shots toward moving targets after launch.").Value;
                if (preset == m) Tracking = tracking;
                bool dropCorrection = f.Bind(s, "DropCorrection", m == Mode.Arcade, "Remove gravity buildup on assisted shots.").Value;
                if (preset == m) DropCorrection = dropCorrection;
                float lockRange = f.Bind(s, "LockRange", m == Mode.Arcade ? 3f : 1f,
                    new ConfigDescription("Normal lock-on distance multiplier. Set to 1 for vanilla.", new AcceptableValueRange<float>(0.5f, 6f))).Value;
                if (preset == m) LockRange = lockRange;
                float bowRange = f.Bind(s, "BowRange", m == Mode.Arcade ? 3f : 1f,
                    new ConfigDescription("Bow lock-on distance multiplier without Hunter's Eye.", new AcceptableValueRange<float>(0.5f, 6f))).Value;
                if (preset == m) BowRange = bowRange;
                float hunterRange = f.Bind(s, "HunterRange", m == Mode.Arcade ? 3f : 1f,
                    new ConfigDescription("Multiplier applied to the game's Hunter's Eye range with a bow.", new AcceptableValueRange<float>(0.5f, 6f))).Value;
                if (preset == m) HunterRange = hunterRange;
            }
            f.SaveOnConfigSet = true; f.Save();
        }
    }
}
