/*
 * Drives the plug-in's melee timing through the Game helpers and checks the animator's AttackSpeed
 * float and the number of attacks the character sends. Each test starts from a fresh Sword_1H
 * player, since xUnit builds a new instance for every test and the constructor calls Start; tests
 * that need another weapon or a clean state call Start again. Swing, HitWindow and
 * BackInLocomotion step one attack through its phases in that order. Settings change only inside
 * Loaded.Change blocks, so the defaults return afterwards.
 */
using UnityEngine;
using Xunit;

[Collection("Plug-in")]
public sealed class MeleeTests
{
    private LocalCharacterControl control;
    private Character player;

    public MeleeTests() => Start(Weapon.WeaponType.Sword_1H);

    /// <summary>
    /// Read on every access, so each assertion sees the value last written to the animator.
    /// </summary>
    private float AttackSpeed => player.Animator.GetFloat("AttackSpeed");

    private void Start(Weapon.WeaponType weapon)
    {
        control = Game.Start(weapon);
        player = control.Character;
    }

    /// <summary>
    /// Asserts the swing was accepted, so later counts of AttacksSent already include this one
    /// attack.
    /// </summary>
    private void Swing(int type = 0) => Assert.True(Game.Swing(control, type));

    private void HitWindow() => Game.HitWindow(control);

    private void BackInLocomotion() => Game.BackInLocomotion(control);

    [Fact]
    public void SwingSpeedsUpAndRecoveryIsPutBackInLocomotion()
    {
        Swing();
        // 1.3 is the default Melee speed; the last argument compares to four decimal places.
        Assert.Equal(1.3f, AttackSpeed, 4);
        HitWindow();
        // The hit window multiplies by the sword's light recovery factor: 1.3 × 1.4 = 1.82.
        Assert.Equal(1.82f, AttackSpeed, 4);
        BackInLocomotion();
        Assert.Equal(1.3f, AttackSpeed, 4);

        // A value something else wrote during recovery stays.
        Swing();
        HitWindow();
        player.Animator.SetFloat("AttackSpeed", 1.5f);
        BackInLocomotion();
        Assert.Equal(1.5f, AttackSpeed);
    }

    /// <summary>
    /// Each expected value is the Melee speed times the recovery factor for that weapon and attack
    /// type: a sword's heavy swing gives 1.3 × 1.7 = 2.21, a two-handed spear's heavy 1.3 × 2.2 =
    /// 2.86 and its light 1.3 × 1.4 = 1.82.
    /// </summary>
    [Theory]
    [InlineData(Weapon.WeaponType.Sword_1H, 1, 1.3f * 1.7f)]
    [InlineData(Weapon.WeaponType.Spear_2H, 1, 1.3f * 2.2f)]
    [InlineData(Weapon.WeaponType.Spear_2H, 0, 1.3f * 1.4f)]
    public void RecoveryFactorFollowsAttackAndWeapon(Weapon.WeaponType weapon, int type, float expected)
    {
        Start(weapon);
        Swing(type);
        HitWindow();
        Assert.Equal(expected, AttackSpeed, 4);
    }

    [Fact]
    public void FistsAndAxesWaitForTheDodgeWindow()
    {
        foreach (var weapon in new[] { Weapon.WeaponType.FistW_2H, Weapon.WeaponType.Axe_2H })
        {
            Start(weapon);
            Swing();
            HitWindow();
            // For these weapons the hit window alone leaves the swing speed as it was.
            Assert.Equal(1.3f, AttackSpeed, 4);
            player.DodgeAllowed(1);
            Assert.Equal(1.82f, AttackSpeed, 4);
        }

        // A negative attack id opens no hit window, so the dodge window has nothing to speed up.
        Start(Weapon.WeaponType.FistW_2H);
        Swing();
        player.HitStarted(-1);
        player.HitEnded(-1);
        player.DodgeAllowed(1);
        Assert.Equal(1.3f, AttackSpeed, 4);
    }

    [Fact]
    public void RejectedPressIsRetriedUntilAcceptedWithinItsBuffer()
    {
        Swing();
        // The press lands mid-swing and is refused; the frame keeps it pending rather than sending
        // it, so only the swing is counted until locomotion returns.
        Assert.False(player.AttackInput(0, 0));
        Game.Frame(control);
        Assert.Equal(1, player.AttacksSent);
        BackInLocomotion();
        Assert.Equal(2, player.AttacksSent);

        // Past LightBuffer (0.4 s) the press is dropped.
        player.InLocomotion = player.NextIsLocomotion = false;
        // Leaving locomotion first makes the next press refused, so it is buffered while 0.5 s
        // passes.
        Game.Frame(control);
        player.AttackInput(0, 0);
        Time.unscaledTime += 0.5f;
        BackInLocomotion();
        Assert.Equal(2, player.AttacksSent);

        // After a heavy swing HeavyBuffer (0.6 s) still holds it.
        Swing(1);
        player.AttackInput(0, 0);
        Time.unscaledTime += 0.5f;
        BackInLocomotion();
        // The heavy swing is the third attack sent; its buffered press, 0.5 s old but within 0.6
        // s, is the fourth.
        Assert.Equal(4, player.AttacksSent);
    }

    [Fact]
    public void AttackPressedDuringARollFiresBackInLocomotion()
    {
        player.DodgeInput(new Vector3(1f, 0f, 0f));
        player.InLocomotion = player.NextIsLocomotion = false;
        // Leaving locomotion and starting the roll animation puts the press mid-roll, where it is
        // refused.
        player.DodgeStartAnimEvent(0);
        Assert.False(player.AttackInput(0, 0));
        Game.Frame(control);
        Game.Frame(control);
        // Two frames pass while Dodging is still true, and the press stays held.
        Assert.Equal(0, player.AttacksSent);
        player.Dodging = false;
        BackInLocomotion();
        Assert.Equal(1, player.AttacksSent);
    }

    [Fact]
    public void AttackPressedAsGuardIsLetGoFiresWhenBlockingEnds()
    {
        // BlockHeld is cleared before the press, so the press lands just as the guard is let go.
        ControlsInput.BlockHeld = true;
        player.BlockInput(true);
        Game.Frame(control);
        ControlsInput.BlockHeld = false;
        Assert.False(player.AttackInput(0, 0));
        Game.Frame(control);
        // The block input and its animation flag are still set, so the press is held.
        Assert.Equal(0, player.AttacksSent);
        player.BlockInput(false);
        player.m_animBlocking = false;
        // Only once both the input and the block animation have ended does the next frame send it.
        Game.Frame(control);
        Assert.Equal(1, player.AttacksSent);
    }

    [Fact]
    public void DodgeDropsTheQueuedAttackAndWaitsForItsWindow()
    {
        Swing();
        // Allowing the next attack makes the press queue as the next attack, as NextAttackQueued
        // shows.
        player.m_nextAttackAllowed = 1;
        player.AttackInput(0, 0);
        Assert.True(player.NextAttackQueued);
        player.DodgeAllowed(1);
        player.DodgeInput(new Vector3(1f, 0f, 0f));
        Assert.True(player.Dodging);
        Assert.False(player.NextAttackQueued);

        // Pressed before the dodge window, the dodge is replayed with its direction once it opens.
        Start(Weapon.WeaponType.Sword_1H);
        Swing();
        player.DodgeInput(new Vector3(0f, 0f, -1f));
        Game.Frame(control);
        // The dodge window is not open yet, so the frame does not start the dodge.
        Assert.False(player.Dodging);
        player.DodgeAllowed(1);
        Game.Frame(control);
        Assert.True(player.Dodging);
        Assert.Equal(-1f, player.DodgeDirection.z);

        // Past DodgeBuffer (0.3 s) it is dropped.
        Start(Weapon.WeaponType.Sword_1H);
        Swing();
        player.DodgeInput(new Vector3(0f, 0f, -1f));
        // By the time the window opens the press is 0.4 s old, over the 0.3 s DodgeBuffer.
        Time.unscaledTime += 0.4f;
        player.DodgeAllowed(1);
        Game.Frame(control);
        Assert.False(player.Dodging);
    }

    [Fact]
    public void RaisingGuardDropsTheQueuedAttack()
    {
        Swing();
        player.m_nextAttackAllowed = 1;
        player.AttackInput(0, 0);
        player.BlockInput(true);
        Assert.False(player.NextAttackQueued);
    }

    [Fact]
    public void ShieldBlockAnimationIsClearedWhenGuardEnds()
    {
        player.ShieldEquipped = true;
        player.BlockInput(true);
        player.BlockInput(false);
        // With a shield, letting go of the guard clears the block animation flag.
        Assert.False(player.m_animBlocking);

        // A basic attack is evaluated with the lingering flag already cleared.
        player.m_animBlocking = true;
        Assert.True(player.AttackInput(0, 0));

        player.ShieldEquipped = false;
        player.BlockInput(true);
        player.BlockInput(false);
        // Without a shield the flag is left set.
        Assert.True(player.m_animBlocking);
    }

    [Fact]
    public void InterruptionEndsTheRecordAndRestoresAttackSpeed()
    {
        Swing();
        HitWindow();
        // Swapping the weapon mid-recovery ends the attack record; the next frame puts the speed
        // back to the 1.3 swing speed, not the recovery speed.
        player.CurrentWeapon = Game.Weapon(player, Weapon.WeaponType.Sword_1H);
        Game.Frame(control);
        Assert.Equal(1.3f, AttackSpeed, 4);

        Start(Weapon.WeaponType.Sword_1H);
        Swing();
        HitWindow();
        // Cancelling actions at the current time ends the record the same way.
        player.TimeOfLastCancelActions = Time.unscaledTime;
        Game.Frame(control);
        Assert.Equal(1.3f, AttackSpeed, 4);
    }

    [Fact]
    public void OtherCharactersAndSettingsTurnedOffKeepTheGameTiming()
    {
        player.IsAI = true;
        Swing();
        // An AI character keeps the speed of 1 even during its swing.
        Assert.Equal(1f, AttackSpeed);

        Start(Weapon.WeaponType.Sword_1H);
        using (Loaded.Change("Arcade", "Recovery", "false"))
        {
            Swing();
            HitWindow();
            // With Recovery off the hit window keeps the 1.3 swing speed.
            Assert.Equal(1.3f, AttackSpeed, 4);
        }

        Start(Weapon.WeaponType.Sword_1H);
        using (Loaded.Change("Arcade", "Chain", "false"))
        {
            Swing();
            player.AttackInput(0, 0);
            BackInLocomotion();
            // With Chain off the buffered press is never sent, so only the swing is counted.
            Assert.Equal(1, player.AttacksSent);
        }
    }
}
