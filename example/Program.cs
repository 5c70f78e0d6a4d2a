/*
 * Starts Responsive Combat as its loader does and plays a few frames of the stand-in game: one
 * melee swing with a hit window, one pistol reload with its sound, and one bow shot at a target off
 * to the side. It prints what the plug-in changed. Edit BepInEx/config/ralnelin.responsivecombat.cfg
 * under the current directory (Preset = Refined, or Enabled = false) and run it again to compare.
 */
using System;
using UnityEngine;

Game.Load();

// A sword swing: the attack is sent, a hit window opens and closes, and the swing ends back in
// locomotion.
var control = Game.Start(Weapon.WeaponType.Sword_1H);
var player = control.Character;
Game.Swing(control);
float swing = player.Animator.GetFloat("AttackSpeed");
Game.HitWindow(control);
float recovery = player.Animator.GetFloat("AttackSpeed");
Game.BackInLocomotion(control);
Console.WriteLine($"Melee: AttackSpeed {swing:F2} in the swing, {recovery:F2} in recovery, {player.Animator.GetFloat("AttackSpeed"):F2} after");

// A pistol reload: the cast starts, the reload sound's effect fires, and the cast ends.
control = Game.Start(Weapon.WeaponType.Sword_1H);
player = control.Character;
player.LeftHandWeapon = Game.Weapon(player, Weapon.WeaponType.Pistol_OH);
var vanilla = Game.ReloadSound();
var effect = new GameObject("Reload Sound").AddComponent<PlaySoundEffect>();
effect.Sounds = new[] { GlobalAudioManager.Sounds.ReloadPistol };
effect.Delay = 0.7f;
player.SpellCastAnim(Character.SpellCastType.Reload);
float reloadSpeed = player.Animator.speed;
effect.TryActivateLocally(player);
var retimed = player.transform.Find("Responsive Reload")?.GetComponent<AudioSource>();
Console.WriteLine(retimed == null
    ? $"Reload: Animator.speed {reloadSpeed:F2}; the game's sound plays ({vanilla.clip.samples} samples, after {vanilla.delay:F2} s)"
    : $"Reload: Animator.speed {reloadSpeed:F2}; the retimed clip plays ({retimed.clip.samples} samples of {vanilla.clip.samples}, after {retimed.delay:F2} s)");
player.m_currentSpellCastType = Character.SpellCastType.NONE;
Console.WriteLine($"Reload over: Animator.speed {player.Animator.speed:F2}");

// A bow shot straight ahead with an enemy ten units ahead and five to the right.
control = Game.Start(Weapon.WeaponType.Bow);
player = control.Character;
var enemy = Game.Enemy(new Vector3(5f, 0f, 10f));
var shot = new GameObject("Arrow").AddComponent<RaycastProjectile>();
shot.ParentEffect = shot.gameObject.AddComponent<ShootItem>();
shot.Shoot(player, player.CenterPosition, new Vector3(0f, 0f, 1f));
Console.WriteLine($"Bow: shot straight ahead flies along {shot.ShootDirection}");
for (int frame = 0; frame < 20 && shot.HitCharacters.Count == 0; frame++)
{
    shot.Update();
}

Console.WriteLine(shot.HitCharacters.Count > 0 ? "Bow: the enemy is hit" : $"Bow: the shot misses, at {shot.ProjectilePoint}");
