/*
 * Stand-in for the game's items, targeting, projectiles, effects and audio bank, not the game:
 * public state for the caller that plays the game, and each patched method with the game's name
 * and parameter names and the least body that lets the plug-in's effect be seen. The sound bank is
 * not rebuilt: the caller hands each sound's source in.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item : MonoBehaviour
{
    public int ItemID;
}

public class Weapon : Item
{
    public enum WeaponType { Sword_1H, Axe_1H, Spear_2H, Axe_2H, FistW_2H, Bow, Pistol_OH }

    public WeaponType Type;
    public bool AttackOnRelease, SpecialIsZoom;
    public Character OwnerCharacter;
    /// <summary>
    /// The AttackSpeed each of its attacks starts from.
    /// </summary>
    public float Speed = 1f;
}

public class ProjectileWeapon : Weapon
{
}

public class PistolSkill : Item
{
}

public class TargetingSystem
{
    private readonly Character m_character;

    public TargetingSystem(Character _character) => m_character = _character;

    public float BaseRange = 20f;
    public Character LockedCharacter;

    public bool Locked => LockedCharacter != null;

    public float TrueRange { [MethodImpl(MethodImplOptions.NoInlining)] get => BaseRange; }

    public bool IsTargetable(Character _character) => _character != m_character && _character.Alive;
}

public class CharacterManager
{
    public static CharacterManager Instance = new CharacterManager();

    public readonly Dictionary<string, Character> Characters = new Dictionary<string, Character>();
}

public class WeaponCharger : MonoBehaviour
{
    public Item Item;
    public bool ChargeStarted;
    public double StartChargeTime, ChargeTime = 1d;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsFullyCharged(double _currentTime) => ChargeStarted && _currentTime - StartChargeTime >= ChargeTime;
}

public class Effect : MonoBehaviour
{
    public Item ParentItem;
    public Character OwnerCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryActivateLocally(Character _affectedCharacter)
    {
        ActivateLocally(_affectedCharacter);
    }

    protected virtual void ActivateLocally(Character _affectedCharacter)
    {
    }
}

/// <summary>
/// Plays each of its sounds from the game's source for it, after Delay seconds.
/// </summary>
public class PlaySoundEffect : Effect
{
    public GlobalAudioManager.Sounds[] Sounds;
    public float Delay;

    protected override void ActivateLocally(Character _affectedCharacter)
    {
        foreach (var sound in Sounds)
        {
            Global.AudioManager.GetSoundSource(sound)?.PlayDelayed(Delay);
        }
    }
}

public class ShootProjectile : Effect
{
}

public class ShootItem : ShootProjectile
{
}

public class ShootProjectileAmmoVisuals : ShootProjectile
{
}

public class ShootProjectilePistol : ShootProjectile
{
}

public class GlobalAudioManager
{
    public enum Sounds { ReloadPistol, BowDraw }

    /// <summary>
    /// The source of each sound, as the caller hands it in.
    /// </summary>
    public readonly Dictionary<Sounds, AudioSource> Sources = new Dictionary<Sounds, AudioSource>();

    public AudioSource GetSoundSource(Sounds _sound)
    {
        AudioSource source;
        return Sources.TryGetValue(_sound, out source) ? source : null;
    }
}

public static class Global
{
    public static GlobalAudioManager AudioManager = new GlobalAudioManager();
    public static int LargeEnvironmentMask = 1;
}

/// <summary>
/// Each Update moves the shot Speed along its direction and drops it by its gravity speed, which
/// grows by Gravity; a character whose centre comes within HitRadius is hit once.
/// </summary>
public class RaycastProjectile : MonoBehaviour
{
    private Vector3 m_shootDir;
    private float m_gravitySpeed;
    private readonly List<Character> m_hitCharList = new List<Character>();
    private Character m_ignoredCharacter;

    public Effect ParentEffect;
    public float Speed = 1f, Gravity = 0.05f, HitRadius = 1f;

    public Vector3 ProjectilePoint { get; private set; }

    public Vector3 ShootDirection => m_shootDir;

    public IReadOnlyList<Character> HitCharacters => m_hitCharList;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(Character _ignoredCharacter, Vector3 _startPosition, Vector3 _direction)
    {
        m_ignoredCharacter = _ignoredCharacter;
        ProjectilePoint = _startPosition;
        m_shootDir = _direction.normalized;
        m_gravitySpeed = 0f;
        m_hitCharList.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        ProjectilePoint += m_shootDir * Speed - new Vector3(0f, m_gravitySpeed, 0f);
        m_gravitySpeed += Gravity;
        foreach (var character in CharacterManager.Instance.Characters.Values)
        {
            if (character != m_ignoredCharacter && !m_hitCharList.Contains(character) &&
                (character.CenterPosition - ProjectilePoint).sqrMagnitude <= HitRadius * HitRadius)
            {
                m_hitCharList.Add(character);
            }
        }
    }
}
