/*
 * Stand-in for the game's character, not the game: the state the plug-in reads is public for the
 * caller that plays the game to set, and each method the plug-in patches keeps the game's name and
 * parameter names with the least body that lets the plug-in's effect be seen. Patched methods are
 * never inlined, so a patch applies wherever they are called from.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum SpellCastType { NONE = -1, Reload, LoadRuned, LoadFire, LoadPyro }

    private int m_nextAttackType;
    private bool m_nextAttackInput;
    private int m_dodgeAllowedInAction;
    private float m_timeOfLastDodgeAnimEvent;
    private bool m_blocking;

    /// <summary>
    /// Set by the attack animation while the next attack may be queued.
    /// </summary>
    public int m_nextAttackAllowed;
    /// <summary>
    /// Set with blocking and left set by StopBlocking until the block animation ends.
    /// </summary>
    public bool m_animBlocking;

    public bool IsLocalPlayer, IsAI, BlockDesired, ShieldEquipped, Dodging, Sheathed, Sheathing, Stunned,
        IsInKnockback, NextIsInKnockback, IsDead, IsCasting, LocomotionAction;
    public bool InLocomotion = true, NextIsLocomotion = true;
    public float TimeOfLastCancelActions, Stamina = 100f, DodgeStamCost = 6f;
    public Weapon CurrentWeapon, LeftHandWeapon;
    public Animator Animator;
    public PlayerSystem OwnerPlayerSys = new PlayerSystem();
    public CharacterInventory Inventory = new CharacterInventory();
    public CharacterStats Stats = new CharacterStats();
    public Transform LockingPoint;
    public Hitbox[] Hitboxes;

    /// <summary>
    /// Attacks sent since the character was made, and the direction of the last dodge started.
    /// </summary>
    public int AttacksSent;
    public Vector3 DodgeDirection;

    public TargetingSystem TargetingSystem { get; private set; }

    public bool NextAttackQueued => m_nextAttackInput;

    public bool Blocking => m_blocking;

    public bool Alive => !IsDead;

    public Vector3 CenterPosition => transform.position;

    public SpellCastType m_currentSpellCastType { get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = SpellCastType.NONE;

    public SpellCastType CurrentSpellCast => m_currentSpellCastType;

    private void Awake()
    {
        TargetingSystem = new TargetingSystem(this);
    }

    /// <summary>
    /// A free character starts the attack; during an action with the combo window open the press
    /// is queued; otherwise it is refused.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AttackInput(int _type, int _id)
    {
        if (InLocomotion && !Dodging && !m_blocking && !m_animBlocking)
        {
            SendPerformAttackTrivial(_type, _id, false);
            return true;
        }

        if (!InLocomotion && m_nextAttackAllowed > 0)
        {
            m_nextAttackInput = true;
            m_nextAttackType = _type;
        }

        return false;
    }

    /// <summary>
    /// Each attack sets AttackSpeed from the weapon before it plays.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPerformAttackTrivial(int _type, int _id, bool _fromQueue)
    {
        Animator.SetFloat("AttackSpeed", CurrentWeapon != null ? CurrentWeapon.Speed : 1f);
        AttacksSent++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitStarted(int _attackID)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitEnded(int _attackID)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DodgeAllowed(int _allowed)
    {
        m_dodgeAllowedInAction = _allowed;
    }

    /// <summary>
    /// A queued attack keeps the dodge from starting; otherwise it starts in locomotion or in an
    /// action's dodge window, with stamina enough.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DodgeInput(Vector3 _direction)
    {
        if (m_nextAttackInput || !InLocomotion && m_dodgeAllowedInAction <= 0 || Stamina < DodgeStamCost)
        {
            return;
        }

        Stamina -= DodgeStamCost;
        Dodging = true;
        DodgeDirection = _direction;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DodgeStartAnimEvent(int _index)
    {
        if (Dodging)
        {
            m_timeOfLastDodgeAnimEvent = Time.unscaledTime;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockInput(bool _active)
    {
        BlockDesired = _active;
        if (_active)
        {
            m_blocking = m_animBlocking = true;
        }
        else
        {
            StopBlocking();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopBlocking()
    {
        m_blocking = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpellCastAnim(SpellCastType _type)
    {
        m_currentSpellCastType = _type;
    }
}

public class PlayerSystem
{
    public int PlayerID;
}

public class CharacterStats
{
}

public class CharacterInventory
{
    public CharacterSkillKnowledge SkillKnowledge = new CharacterSkillKnowledge();
}

public class CharacterSkillKnowledge
{
    public readonly System.Collections.Generic.List<int> Learned = new System.Collections.Generic.List<int>();

    public bool IsItemLearned(int _itemID) => Learned.Contains(_itemID);
}

public class Hitbox : MonoBehaviour
{
    public bool Ranged, BlockBox;
}

public class LocalCharacterControl : MonoBehaviour
{
    public Character Character;

    /// <summary>
    /// The engine calls it every frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        UpdateWeapon();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWeapon()
    {
    }
}

/// <summary>
/// The local player's buttons: the caller sets which are held.
/// </summary>
public static class ControlsInput
{
    public static bool BlockHeld, QuickSlotHeld;

    public static bool Block(int _playerID) => BlockHeld;

    public static bool QuickSlotToggled(int _playerID) => QuickSlotHeld;
}
