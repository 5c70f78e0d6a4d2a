/*
 * Checks the reload assist for a player holding a pistol in the left hand: the animator speeds up
 * during a Reload cast, and the game's reload sound is replaced by a retimed copy on a child of
 * the player. Both end once m_currentSpellCastType leaves Reload. Play triggers a sound the way
 * the game's effect does, with a 0.7 s delay.
 */
using UnityEngine;
using Xunit;

[Collection("Plug-in")]
public sealed class ReloadTests
{
    private static Character Pistolier()
    {
        var player = Game.Start(Weapon.WeaponType.Sword_1H).Character;
        player.LeftHandWeapon = Game.Weapon(player, Weapon.WeaponType.Pistol_OH);
        return player;
    }

    /// <summary>
    /// Fires the game's sound effect for the sound on the character, after 0.7 s.
    /// </summary>
    private static void Play(Character player, GlobalAudioManager.Sounds sound)
    {
        var effect = new GameObject("Sound").AddComponent<PlaySoundEffect>();
        effect.Sounds = new[] { sound };
        effect.Delay = 0.7f;
        effect.TryActivateLocally(player);
    }

    [Fact]
    public void ReloadCastSpeedsUpTheAnimationUntilTheCastChanges()
    {
        var player = Pistolier();
        player.SpellCastAnim(Character.SpellCastType.Reload);
        // 3.5 is the Reload setting; clearing the cast puts the speed back to 1.
        Assert.Equal(3.5f, player.Animator.speed);
        player.m_currentSpellCastType = Character.SpellCastType.NONE;
        Assert.Equal(1f, player.Animator.speed);

        // A speed something else set during the cast is left as it is.
        player.SpellCastAnim(Character.SpellCastType.Reload);
        player.Animator.speed = 2f;
        player.m_currentSpellCastType = Character.SpellCastType.NONE;
        Assert.Equal(2f, player.Animator.speed);
    }

    [Fact]
    public void ReloadSpeedLeavesVanillaSettingAndStoppedAnimatorAlone()
    {
        var player = Pistolier();
        player.Animator.speed = 0f;
        player.SpellCastAnim(Character.SpellCastType.Reload);
        // An animator stopped at speed 0 stays stopped.
        Assert.Equal(0f, player.Animator.speed);
        player.m_currentSpellCastType = Character.SpellCastType.NONE;

        player.Animator.speed = 1f;
        using (Loaded.Change("Arcade", "Reload", "1"))
        {
            player.SpellCastAnim(Character.SpellCastType.Reload);
            // A Reload setting of 1 leaves the speed at 1.
            Assert.Equal(1f, player.Animator.speed);
        }
    }

    [Fact]
    public void ReloadClicksPlayRetimedInPlaceOfTheGameSound()
    {
        var player = Pistolier();
        player.SpellCastAnim(Character.SpellCastType.Reload);

        // The retimed clip is built once per run, so the source shapes it refuses come first: a
        // stereo clip, then one too short.
        foreach (var shape in new[] { (2, 102000), (1, 99000) })
        {
            var vanilla = Game.ReloadSound(shape.Item1, shape.Item2);
            Play(player, GlobalAudioManager.Sounds.ReloadPistol);
            // For a refused shape the game's own source plays and no child is created.
            Assert.True(vanilla.isPlaying);
            Assert.Null(player.transform.Find("Responsive Reload"));
        }

        var source = Game.ReloadSound();
        Play(player, GlobalAudioManager.Sounds.ReloadPistol);
        // The game's source stays silent while the retimed child plays.
        Assert.False(source.isPlaying);
        var retimed = player.transform.Find("Responsive Reload").GetComponent<AudioSource>();
        Assert.True(retimed.isPlaying);
        // 0.2 s is the 0.7 s delay at the 3.5 reload speed.
        Assert.Equal(0.2f, retimed.delay, 4);
        Assert.Equal((0.8f, 30f, 0f), (retimed.volume, retimed.maxDistance, retimed.dopplerLevel));
        var samples = new float[retimed.clip.samples];
        retimed.clip.GetData(samples, 0);
        // The sample count and the value at index 2205 pin the retimed clip's exact shape.
        Assert.Equal(33781, samples.Length);
        Assert.Equal(1f, samples[2205], 4);

        player.m_currentSpellCastType = Character.SpellCastType.NONE;
        // Ending the cast stops the child and destroys it, so Find no longer returns it.
        Assert.False(retimed.isPlaying);
        Assert.Null(player.transform.Find("Responsive Reload"));
    }

    [Fact]
    public void GameSoundStaysForOtherSoundsCastsAndSettings()
    {
        var player = Pistolier();
        player.SpellCastAnim(Character.SpellCastType.Reload);
        var reload = Game.ReloadSound();
        var other = new GameObject("Bow").AddComponent<AudioSource>();
        // Registers a separate source for BowDraw so that sound can be checked apart from the
        // reload one.
        Global.AudioManager.Sources[GlobalAudioManager.Sounds.BowDraw] = other;
        Play(player, GlobalAudioManager.Sounds.BowDraw);
        Assert.True(other.isPlaying);

        foreach (var setting in new[] { ("SyncAudio", "false"), ("Reload", "1") })
        {
            using (Loaded.Change("Arcade", setting.Item1, setting.Item2))
            {
                Play(player, GlobalAudioManager.Sounds.ReloadPistol);
            }

            // Under either setting the game's reload sound plays; Stop resets it for the next
            // setting.
            Assert.True(reload.isPlaying);
            reload.Stop();
        }

        player.SpellCastAnim(Character.SpellCastType.LoadFire);
        Play(player, GlobalAudioManager.Sounds.ReloadPistol);
        // During a LoadFire cast the game's sound plays and no child is made.
        Assert.True(reload.isPlaying);
        Assert.Null(player.transform.Find("Responsive Reload"));
    }
}
