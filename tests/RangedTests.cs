/*
 * Checks the ranged assists: a faster bow draw for the player, animator speed for bow states, a
 * wider lock-on range, and shots turned toward an enemy's hitbox. Fire builds a RaycastProjectile
 * whose parent effect of type T belongs to the owner and shoots it straight ahead from the owner's
 * centre, so any other direction afterwards comes from the assist. Enemies come from Game.Enemy,
 * and settings change only inside Loaded.Change blocks.
 */
using UnityEngine;
using Xunit;

[Collection("Plug-in")]
public sealed class RangedTests
{
    private static readonly Vector3 Ahead = new Vector3(0f, 0f, 1f);

    private static RaycastProjectile Fire<T>(Character owner) where T : ShootProjectile
    {
        var shot = new GameObject("Shot").AddComponent<RaycastProjectile>();
        var effect = shot.gameObject.AddComponent<T>();
        effect.OwnerCharacter = owner;
        shot.ParentEffect = effect;
        shot.Shoot(owner, owner.CenterPosition, Ahead);
        return shot;
    }

    /// <summary>
    /// Normalizes the given vector before comparing, so callers may pass a point or a difference of
    /// points of any length.
    /// </summary>
    private static void Flies(Vector3 toward, RaycastProjectile shot)
    {
        var expected = toward.normalized;
        Assert.Equal(expected.x, shot.ShootDirection.x, 3);
        Assert.Equal(expected.y, shot.ShootDirection.y, 3);
        Assert.Equal(expected.z, shot.ShootDirection.z, 3);
    }

    /// <summary>
    /// An enemy ten units away, the given number of degrees to the right of straight ahead.
    /// </summary>
    private static Character EnemyAt(double degrees) =>
        Game.Enemy(new Vector3((float)(10 * System.Math.Sin(degrees * System.Math.PI / 180)), 0f, (float)(10 * System.Math.Cos(degrees * System.Math.PI / 180))));

    [Fact]
    public void BowDrawChargesFasterForThePlayerOnly()
    {
        var player = Game.Start(Weapon.WeaponType.Bow).Character;
        var charger = new GameObject("Charger").AddComponent<WeaponCharger>();
        charger.ChargeStarted = true;
        charger.StartChargeTime = 10d;
        charger.Item = player.CurrentWeapon;
        // Started at 10 s, the draw is not full 0.76 s later but is at 0.77 s.
        Assert.False(charger.IsFullyCharged(10.76d));
        Assert.True(charger.IsFullyCharged(10.77d));

        charger.Item = Game.Weapon(player, Weapon.WeaponType.Sword_1H);
        // A sword, or a bow held by an enemy, gets no speed-up and is still drawing at the same
        // moment.
        Assert.False(charger.IsFullyCharged(10.77d));
        var enemy = Game.Enemy(new Vector3(0f, 0f, 10f));
        charger.Item = enemy.CurrentWeapon = Game.Weapon(enemy, Weapon.WeaponType.Bow);
        Assert.False(charger.IsFullyCharged(10.77d));
    }

    [Fact]
    public void BowDrawAndNockStatesSpeedUpTheAnimator()
    {
        var control = Game.Start(Weapon.WeaponType.Bow);
        var animator = control.Character.Animator;
        int upperBody = animator.GetLayerIndex("UpperBody");
        animator.Play("PaulBowDraw", upperBody);
        Game.Frame(control);
        // The draw state on the UpperBody layer raises the speed to 1.3; going back to Idle
        // returns it to 1.
        Assert.Equal(1.3f, animator.speed);
        animator.Play("Idle", upperBody);
        Game.Frame(control);
        Assert.Equal(1f, animator.speed);

        using (Loaded.Change("Arcade", "Nock", "2"))
        {
            // Entering the nock state by CrossFade works as Play does, and the speed follows the
            // edited Nock value of 2.
            animator.CrossFade("PaulBowNockArrow", upperBody);
            Game.Frame(control);
            Assert.Equal(2f, animator.speed);
        }

        // A speed something else set is not put back when the state leaves.
        animator.Play("PaulBowDraw", upperBody);
        Game.Frame(control);
        animator.speed = 0.5f;
        animator.Play("Idle", upperBody);
        Game.Frame(control);
        Assert.Equal(0.5f, animator.speed);
    }

    [Fact]
    public void LockOnRangeWidensForThePlayerByWeapon()
    {
        var player = Game.Start(Weapon.WeaponType.Sword_1H).Character;
        // A player with a sword locks on at 60, against the enemy's 20.
        Assert.Equal(60f, player.TargetingSystem.TrueRange);
        Assert.Equal(20f, Game.Enemy(new Vector3()).TargetingSystem.TrueRange);

        player.CurrentWeapon = Game.Weapon(player, Weapon.WeaponType.Bow);
        using (Loaded.Change("Arcade", "BowRange", "2"))
        {
            // With a bow and BowRange 2 the range is 40, twice 20; once that skill is learned it
            // is back to 60.
            Assert.Equal(40f, player.TargetingSystem.TrueRange);
            player.Inventory.SkillKnowledge.Learned.Add(8205160);
            Assert.Equal(60f, player.TargetingSystem.TrueRange);
        }
    }

    [Fact]
    public void ShotsAimAtTheLockedOrBestEnemysRangedHitbox()
    {
        var player = Game.Start(Weapon.WeaponType.Bow).Character;
        var ahead = Game.Enemy(new Vector3(0f, 0f, 10f));
        var aside = Game.Enemy(new Vector3(5f, 0f, 10f));
        player.TargetingSystem.LockedCharacter = aside;
        // Locked on the side enemy, the shot aims at its hitbox at (5, 0.5, 10), half a unit above
        // where the enemy stands.
        Flies(new Vector3(5f, 0.5f, 10f), Fire<ShootItem>(player));

        // A lock on an enemy that can't be targeted gives no assist at all.
        aside.IsDead = true;
        Flies(Ahead, Fire<ShootItem>(player));

        // With no lock the enemy nearest the line is taken, at its centre once no ranged hitbox is
        // enabled.
        player.TargetingSystem.LockedCharacter = null;
        Flies(new Vector3(0f, 0.5f, 10f), Fire<ShootItem>(player));
        // Disabling the first hitbox's collider leaves no ranged hitbox enabled.
        ahead.Hitboxes[0].GetComponent<Collider>().enabled = false;
        Flies(new Vector3(0f, 0f, 10f), Fire<ShootItem>(player));

        // A pistol shot from the left hand is aimed too; a bow shot of another character is not.
        player.CurrentWeapon = null;
        player.LeftHandWeapon = Game.Weapon(player, Weapon.WeaponType.Pistol_OH);
        // The pistol shot also goes to the enemy's centre, as the hitbox is still disabled.
        Flies(new Vector3(0f, 0f, 10f), Fire<ShootProjectilePistol>(player));
        aside.IsDead = false;
        aside.CurrentWeapon = Game.Weapon(aside, Weapon.WeaponType.Bow);
        // Brought back and given a bow, the side enemy's own shot keeps flying straight ahead.
        Flies(Ahead, Fire<ShootItem>(aside));
    }

    [Fact]
    public void AimConeBoundsAutomaticTargets()
    {
        var player = Game.Start(Weapon.WeaponType.Bow).Character;
        // At 20 degrees the enemy stands at about (3.42, 0, 9.40).
        EnemyAt(20);
        using (Loaded.Change("Arcade", "AimCone", "10"))
        {
            // That enemy lies outside a 10 degree cone, so the shot keeps straight ahead.
            Flies(Ahead, Fire<ShootItem>(player));
        }

        player = Game.Start(Weapon.WeaponType.Bow).Character;
        Game.Enemy(new Vector3(0f, 0f, -10f));
        // An enemy straight behind gets no assist with the default cone, while one at 80 degrees
        // does.
        Flies(Ahead, Fire<ShootItem>(player));
        var wide = EnemyAt(80);
        Flies(wide.Hitboxes[0].transform.position, Fire<ShootItem>(player));
    }

    [Fact]
    public void AssistedShotFollowsItsTargetWithoutDropUntilItIsHit()
    {
        var player = Game.Start(Weapon.WeaponType.Bow).Character;
        var enemy = Game.Enemy(new Vector3(0f, 0f, 10f));
        var shot = Fire<ShootItem>(player);
        for (int frame = 0; frame < 3; frame++)
        {
            shot.Update();
        }

        // Three updates climbing straight toward the hitbox at height 0.5 leave the point at 0.15,
        // with no drop.
        Assert.Equal(0.15f, shot.ProjectilePoint.y, 2);
        enemy.transform.position = new Vector3(2f, 0f, 10f);
        var from = shot.ProjectilePoint;
        // After the enemy moves, one update re-aims from where the shot was to the hitbox's new
        // position.
        shot.Update();
        Flies(enemy.Hitboxes[0].transform.position - from, shot);
        // Stops after ten frames if no hit is recorded.
        for (int frame = 0; frame < 10 && shot.HitCharacters.Count == 0; frame++)
        {
            shot.Update();
        }

        Assert.Contains(enemy, shot.HitCharacters);
        var direction = shot.ShootDirection;
        enemy.transform.position = new Vector3(-5f, 0f, 20f);
        shot.Update();
        // Once the enemy is hit, the direction stays fixed even though it moves.
        Flies(direction, shot);

        // A target that dies in flight is no longer followed, and the shot drops again.
        shot = Fire<ShootItem>(player);
        // The shot is fired while the enemy still stands at (-5, 0, 20), so it starts toward (-5,
        // 0.5, 20); dying and moving afterwards leaves that direction and lets the shot fall.
        enemy.IsDead = true;
        enemy.transform.position = new Vector3(5f, 0f, 20f);
        for (int frame = 0; frame < 3; frame++)
        {
            shot.Update();
        }

        Flies(new Vector3(-5f, 0.5f, 20f), shot);
        Assert.True(shot.ProjectilePoint.y < 0f);
    }
}
