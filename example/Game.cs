/*
 * The host's part, shared by the example and the tests: Load does what the loader does, and the
 * rest builds a scene of the stand-in game and advances the engine's frames.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Game
{
    /// <summary>
    /// Finds the class marked [BepInPlugin] in ResponsiveCombat.dll and adds it to a GameObject,
    /// so that the engine runs its Awake.
    /// </summary>
    public static Component Load()
    {
        var plugin = Assembly.Load("ResponsiveCombat").GetTypes().Single(t => t.GetCustomAttribute<BepInPlugin>() != null);
        return new GameObject("BepInEx_Manager").AddComponent(plugin);
    }

    /// <summary>
    /// Starts a new scene: no other characters and no button held, and the local player with the
    /// given weapon in hand, one frame in.
    /// </summary>
    public static LocalCharacterControl Start(Weapon.WeaponType weapon)
    {
        CharacterManager.Instance.Characters.Clear();
        ControlsInput.BlockHeld = ControlsInput.QuickSlotHeld = false;
        var player = Character("Player", new Vector3());
        player.IsLocalPlayer = true;
        player.CurrentWeapon = Weapon(player, weapon);
        var control = player.gameObject.AddComponent<LocalCharacterControl>();
        control.Character = player;
        Frame(control);
        return control;
    }

    /// <summary>
    /// An enemy whose ranged hitbox is half a unit above its centre, with a ranged block box and a
    /// body box that is not ranged nearer.
    /// </summary>
    public static Character Enemy(Vector3 at)
    {
        var enemy = Character("Enemy", at);
        enemy.Hitboxes = new[] { Hitbox(enemy, 0.5f, true, false), Hitbox(enemy, 0.1f, true, true), Hitbox(enemy, 0f, false, false) };
        return enemy;
    }

    public static Weapon Weapon(Character owner, Weapon.WeaponType type)
    {
        var item = new GameObject(type.ToString());
        var weapon = type == global::Weapon.WeaponType.Bow || type == global::Weapon.WeaponType.Pistol_OH
            ? item.AddComponent<ProjectileWeapon>()
            : item.AddComponent<Weapon>();
        weapon.Type = type;
        weapon.OwnerCharacter = owner;
        return weapon;
    }

    /// <summary>
    /// One engine frame: the clock moves on by 1/60 s and the player's controls update.
    /// </summary>
    public static void Frame(LocalCharacterControl control)
    {
        Time.frameCount++;
        Time.unscaledTime += 1f / 60f;
        control.Update();
    }

    /// <summary>
    /// The attack press; once the game takes it, its animation takes the character out of
    /// locomotion for a frame. Returns whether the game took it.
    /// </summary>
    public static bool Swing(LocalCharacterControl control, int type = 0)
    {
        var character = control.Character;
        if (!character.AttackInput(type, 0))
        {
            return false;
        }

        character.InLocomotion = character.NextIsLocomotion = false;
        Frame(control);
        return true;
    }

    /// <summary>
    /// A hit window opens, a frame passes, and it closes.
    /// </summary>
    public static void HitWindow(LocalCharacterControl control)
    {
        control.Character.HitStarted(0);
        Frame(control);
        control.Character.HitEnded(0);
    }

    public static void BackInLocomotion(LocalCharacterControl control)
    {
        control.Character.InLocomotion = control.Character.NextIsLocomotion = true;
        Frame(control);
    }

    /// <summary>
    /// The game's reload sound as its source clip: mono, 44.1 kHz, 102000 samples, with a click
    /// at each of the five centre times the plug-in cuts around.
    /// </summary>
    public static AudioSource ReloadSound(int channels = 1, int samples = 102000)
    {
        var data = new float[samples * channels];
        foreach (double centre in new[] { 0.175, 0.281, 0.482, 1.683, 2.103 })
        {
            data[(int)Math.Round(centre * 44100) * channels] = 1f;
        }

        var source = new GameObject("ReloadPistol").AddComponent<AudioSource>();
        source.clip = AudioClip.Create("ReloadPistol", samples, channels, 44100, false);
        source.clip.SetData(data, 0);
        source.volume = 0.8f;
        source.maxDistance = 30f;
        Global.AudioManager.Sources[GlobalAudioManager.Sounds.ReloadPistol] = source;
        return source;
    }

    private static Character Character(string name, Vector3 at)
    {
        var character = new GameObject(name).AddComponent<Character>();
        character.transform.position = at;
        character.LockingPoint = character.transform;
        character.Animator = character.gameObject.AddComponent<Animator>();
        character.Animator.layers.Add("UpperBody");
        character.Animator.SetFloat("AttackSpeed", 1f);
        CharacterManager.Instance.Characters[name + CharacterManager.Instance.Characters.Count] = character;
        return character;
    }

    private static Hitbox Hitbox(Character owner, float height, bool ranged, bool block)
    {
        var hitbox = new GameObject("Hitbox").AddComponent<Hitbox>();
        hitbox.transform.SetParent(owner.transform, false);
        hitbox.transform.localPosition = new Vector3(0f, height, 0f);
        hitbox.gameObject.AddComponent<Collider>();
        hitbox.Ranged = ranged;
        hitbox.BlockBox = block;
        return hitbox;
    }
}
