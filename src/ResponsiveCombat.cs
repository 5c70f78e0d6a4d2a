/*
 * Layers combat timing changes over the game's Character, input, targeting and projectile methods
 * through Harmony patches. A melee swing, a roll or a guard release opens a per-character Swing
 * record in Combat. Basic attack presses the game rejects during that record are stored and
 * retried on every weapon-control update until accepted, expired or interrupted, and dodge and
 * guard presses can drop a queued attack. Hit-window events raise the animator's AttackSpeed float
 * for recovery, and it is restored when the record finishes. Reload casts and bow draw and nock
 * states scale Animator.speed and put it back only if nothing else changed it. Ranged shots aim at
 * a locked or best-in-cone target's nearest ranged hitbox and may be steered and freed of gravity
 * in flight.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RalneLin.ResponsiveMelee
{
    [BepInPlugin("ralnelin.responsivecombat", "Responsive Combat", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // Options are read before the enabled check, so when disabled no patch in the assembly
            // is ever applied.
            Opt.Read(Config);

            if (!Opt.Enabled)
            {
                return;
            }

            new Harmony("ralnelin.responsivecombat").PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Responsive Combat 1.0.0 active");
        }
    }

    /// <summary>
    /// Per-character state of one tracked action; one instance is reused for every action of a
    /// character, so Started resets each field that matters.
    /// </summary>
    sealed class Swing
    {
        internal Weapon Weapon;
        internal Weapon GuardItem;
        /// <summary>
        /// Copy of TimeOfLastCancelActions at start; any later change counts as an interruption.
        /// </summary>
        internal float CancelStamp;
        /// <summary>
        /// Unscaled deadline shared by a buffered attack and a buffered dodge; only one is live at
        /// a time because each request clears the other.
        /// </summary>
        internal float Expires;
        internal int Type;
        internal int Id;
        internal int StartFrame;
        /// <summary>
        /// Interrupted treats a gap of more than one frame since this stamp as an interruption, so
        /// the record ends if weapon controls stop updating.
        /// </summary>
        internal int LastControlFrame;
        internal bool Active;
        internal bool Pending;
        /// <summary>
        /// True while AfterControls re-calls AttackInput, so the AttackInput postfix ignores that
        /// nested call instead of rebuffering it.
        /// </summary>
        internal bool Retrying;
        /// <summary>
        /// True once the character has been seen outside locomotion; rolls and guard releases start
        /// with it set.
        /// </summary>
        internal bool LeftLocomotion;
        internal Recovery Source;
        internal bool Heavy;
        internal bool HitOpen;
        internal bool HitCompleted;
        internal bool DodgePending;
        internal bool DodgeReady;
        internal Vector3 Direction;
        /// <summary>
        /// AttackSpeed before recovery acceleration; Finish writes it back.
        /// </summary>
        internal float AttackRate;
        /// <summary>
        /// Value written by AccelerateRecovery; zero means not yet accelerated, which also stops a
        /// second acceleration.
        /// </summary>
        internal float RecoveryRate;
    }

    static class Combat
    {
        /// <summary>
        /// Keys records weakly by Character, so a record lives no longer than its character.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, Swing> Swings =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Swing>();

        /// <summary>
        /// Type 1 marks a heavy attack and type 0 the other basic attack; swings come from the
        /// attack-send patch, rolls from the dodge anim event, guard releases from AfterInput.
        /// </summary>
        internal static void Started(
            Character c,
            int type,
            Recovery source = Recovery.Swing)
        {
            if (!c.IsLocalPlayer || c.IsAI)
            {
                return;
            }

            var weapon = c.CurrentWeapon;
            Swing old;

            // A roll or guard release ends an active record first so its accelerated AttackSpeed
            // is restored; a new swing reuses the record without this step.
            if (Swings.TryGetValue(c, out old) &&
                old.Active && source != Recovery.Swing)
            {
                Finish(c, old);
            }

            // Only basic attacks with a non-projectile weapon that neither attacks on release nor
            // zooms on special are tracked; anything else deactivates an existing record so no
            // buffer survives.
            if ((type != 0 && type != 1) ||
                weapon is ProjectileWeapon ||
                weapon != null && (weapon.AttackOnRelease || weapon.SpecialIsZoom))
            {
                if (Swings.TryGetValue(c, out old))
                {
                    old.Active = false;
                }

                return;
            }

            // Scales AttackSpeed once at each swing start; for example 1.0 with Opt.Melee 1.25
            // becomes 1.25.
            if (source == Recovery.Swing && Opt.Melee != 1f)
            {
                c.Animator.SetFloat(
                    "AttackSpeed",
                    c.Animator.GetFloat("AttackSpeed") * Opt.Melee);
            }

            var swing = Swings.GetOrCreateValue(c);
            swing.Source = source;
            swing.Heavy = source == Recovery.Swing && type == 1;
            swing.HitOpen = swing.HitCompleted = false;
            swing.DodgePending = swing.DodgeReady = false;
            swing.RecoveryRate = 0f;
            swing.Weapon = weapon;
            swing.GuardItem = source == Recovery.GuardRelease ? c.LeftHandWeapon : null;
            swing.Active = true;
            swing.Pending = false;
            // Rolls and guard releases may finish as soon as locomotion returns; a swing must
            // first be seen in an action or last more than three frames.
            swing.LeftLocomotion = source != Recovery.Swing;
            swing.CancelStamp = c.TimeOfLastCancelActions;
            // Both frame stamps start at the current frame, so the frame-gap test in Interrupted
            // starts from zero.
            swing.LastControlFrame = swing.StartFrame = Time.frameCount;
        }

        /// <summary>
        /// Restores AttackSpeed only if the animator still holds the exact value AccelerateRecovery
        /// wrote; a value changed by anything else is left alone.
        /// </summary>
        static void Finish(Character c, Swing swing)
        {
            swing.Active = false;

            if (swing.RecoveryRate > 0f &&
                c.Animator != null &&
                c.Animator.GetFloat("AttackSpeed") == swing.RecoveryRate)
            {
                c.Animator.SetFloat("AttackSpeed", swing.AttackRate);
            }
        }

        /// <summary>
        /// True only for an uninterrupted melee swing of the local, non-AI character; hit,
        /// dodge-window, dodge and guard hooks all gate on it.
        /// </summary>
        static bool InSwing(Character c, out Swing swing) =>
            Swings.TryGetValue(c, out swing) &&
            swing.Active &&
            swing.Source == Recovery.Swing &&
            c.IsLocalPlayer &&
            !c.IsAI &&
            !Interrupted(c, swing);

        internal static void HitBegan(Character c)
        {
            Swing swing;
            if (InSwing(c, out swing))
            {
                swing.HitOpen = true;
            }
        }

        internal static void HitFinished(Character c)
        {
            Swing swing;
            if (!InSwing(c, out swing) || !swing.HitOpen)
            {
                return;
            }

            swing.HitOpen = false;
            swing.HitCompleted = true;
            // These weapon types skip acceleration here but keep HitCompleted set, so a later
            // dodge window in the same swing can still accelerate them.
            if (swing.Weapon == null ||
                swing.Weapon.Type == Weapon.WeaponType.FistW_2H ||
                swing.Weapon.Type == Weapon.WeaponType.Axe_1H ||
                swing.Weapon.Type == Weapon.WeaponType.Axe_2H)
                return;
            AccelerateRecovery(c, swing);
        }

        /// <summary>
        /// Runs at most once per swing and only after a hit window has opened and closed. Example:
        /// AttackSpeed 1.2 with Opt.Light 1.5 gives RecoveryRate 1.8, and Finish later puts 1.2
        /// back; heavy spear swings use their own multiplier.
        /// </summary>
        static void AccelerateRecovery(Character c, Swing swing)
        {
            if (!Opt.Recovery ||
                swing.RecoveryRate > 0f ||
                swing.HitOpen ||
                !swing.HitCompleted)
            {
                return;
            }

            bool spear = swing.Weapon != null && swing.Weapon.Type == Weapon.WeaponType.Spear_2H;
            float speed = swing.Heavy
                ? spear
                    ? Opt.SpearHeavy
                    : Opt.Heavy
                : Opt.Light;

            swing.AttackRate = c.Animator.GetFloat("AttackSpeed");
            swing.RecoveryRate = swing.AttackRate * speed;
            c.Animator.SetFloat("AttackSpeed", swing.RecoveryRate);
        }

        /// <summary>
        /// Receives the game's dodge-allowed counter after it changes; a positive value opens the
        /// window and may start recovery acceleration.
        /// </summary>
        internal static void DodgeWindow(Character c, int allowed)
        {
            Swing swing;
            if (!InSwing(c, out swing))
            {
                return;
            }

            swing.DodgeReady = allowed > 0;
            if (swing.DodgeReady)
            {
                AccelerateRecovery(c, swing);
            }
        }

        /// <summary>
        /// Runs before the game's DodgeInput. It proceeds when dodge priority is on, or when dodge
        /// queueing is on and no attack is queued; it also needs enough stamina and a queued
        /// attack, if any, of basic type.
        /// </summary>
        internal static void DodgeRequested(
            Character c,
            Vector3 direction,
            int allowed,
            int queuedType,
            ref bool queued)
        {
            Swing swing;
            if (!Opt.DodgePriority && (!Opt.DodgeQueue || queued) ||
                !InSwing(c, out swing) ||
                c.Stamina < c.DodgeStamCost ||
                queued && queuedType != 0 && queuedType != 1)
            {
                return;
            }

            // Clearing the game's queued-attack flag before DodgeInput runs lets the dodge take
            // precedence; the buffered attack is dropped too.
            queued = false;
            swing.Pending = false;
            // When dodging is not yet allowed and the next action is not locomotion, the dodge and
            // its direction are kept for DodgeBuffer seconds for AfterControls to replay.
            swing.DodgePending = Opt.DodgeQueue && allowed <= 0 && !c.NextIsLocomotion;
            swing.DodgeReady = allowed > 0;
            swing.Direction = direction;
            swing.Expires = Time.unscaledTime + Opt.DodgeBuffer;
        }

        /// <summary>
        /// A guard press during a swing drops a queued basic attack, the buffered attack and the
        /// buffered dodge, so no stale action follows the block.
        /// </summary>
        internal static void GuardRequested(
            Character c,
            int queuedType,
            ref bool queued)
        {
            Swing swing;
            if (!Opt.GuardPriority || !InSwing(c, out swing))
            {
                return;
            }

            if (queuedType == 0 || queuedType == 1)
                queued = false;
            swing.Pending = false;
            swing.DodgePending = false;
        }

        /// <summary>
        /// Any of these ends a record: weapon change, a cancel, sheathing, stun, knockback, death,
        /// casting, a locomotion action, a dodge other than the starting roll, or a frame gap over
        /// one. Guard releases expect blocking, so only a changed off-hand item or the block button
        /// held again counts for them.
        /// </summary>
        static bool Interrupted(Character c, Swing swing) =>
            c.CurrentWeapon != swing.Weapon ||
            c.TimeOfLastCancelActions != swing.CancelStamp ||
            c.Sheathed ||
            c.Sheathing ||
            c.Stunned ||
            (swing.Source == Recovery.GuardRelease
                ? c.LeftHandWeapon != swing.GuardItem ||
                    ControlsInput.Block(c.OwnerPlayerSys.PlayerID)
                : c.BlockDesired || c.Blocking) ||
            c.Dodging && swing.Source != Recovery.Roll ||
            c.IsInKnockback || c.NextIsInKnockback || c.IsDead || c.IsCasting ||
            c.LocomotionAction ||
            (Time.frameCount - swing.LastControlFrame) > 1;

        /// <summary>
        /// Runs after the game's AttackInput; started is its result and comboWindow the
        /// next-attack-allowed counter.
        /// </summary>
        internal static void AfterInput(
            Character c,
            int type,
            int id,
            bool started,
            int comboWindow)
        {
            if (!c.IsLocalPlayer || c.IsAI)
            {
                return;
            }

            Swing swing;
            if (Swings.TryGetValue(c, out swing) && swing.Retrying)
            {
                return;
            }

            // A rejected basic attack while still blocking, with the block button already released
            // and no combo queue taking it, opens a GuardRelease record so the attack can fire
            // once blocking ends.
            if (Opt.AfterGuard && !started &&
                (type == 0 || type == 1) &&
                (c.Blocking || c.BlockDesired) &&
                !ControlsInput.Block(c.OwnerPlayerSys.PlayerID) &&
                (comboWindow <= 0 || !c.NextAttackQueued))
            {
                Started(c, type, Recovery.GuardRelease);
                // The record can still be absent here, which the next check handles.
                Swings.TryGetValue(c, out swing);
            }

            if (swing == null || !swing.Active)
            {
                return;
            }

            // Each new press replaces any earlier buffered attack or dodge.
            swing.DodgePending = swing.Pending = false;
            // If the game queued the press itself there is nothing to buffer; for rolls and guard
            // releases this counts only while a combo window is open.
            bool allowed = c.NextAttackQueued &&
                (swing.Source == Recovery.Swing || comboWindow > 0);
            if (started || allowed ||
                (type != 0 && type != 1) ||
                Interrupted(c, swing) ||
                (swing.Source == Recovery.Swing && !Opt.Chain) ||
                (swing.Source == Recovery.Roll && !Opt.AfterRoll) ||
                (swing.Source == Recovery.GuardRelease && !Opt.AfterGuard))
            {
                return;
            }

            swing.Type = type;
            swing.Id = id;
            // Deadline in unscaled time with a length by source; for a light swing at 10.0 with
            // LightBuffer 0.3 it is 10.3.
            swing.Expires = Time.unscaledTime +
                (swing.Source == Recovery.Roll
                    ? Opt.RollBuffer
                    : swing.Source == Recovery.GuardRelease
                        ? Opt.GuardBuffer
                        : swing.Heavy
                            ? Opt.HeavyBuffer
                            : Opt.LightBuffer);
            swing.Pending = true;
        }

        /// <summary>
        /// Per-frame driver, called after each local weapon-control update: ends, replays or keeps
        /// the record.
        /// </summary>
        internal static void AfterControls(Character c)
        {
            Swing swing;
            if (!Swings.TryGetValue(c, out swing) || !swing.Active)
            {
                return;
            }

            // A character no longer locally controlled loses its record without AttackSpeed being
            // restored.
            if (!c.IsLocalPlayer || c.IsAI)
            {
                swing.Active = false;
                return;
            }

            if (Interrupted(c, swing) ||
                ControlsInput.QuickSlotToggled(c.OwnerPlayerSys.PlayerID))
            {
                Finish(c, swing);
                return;
            }

            // Refreshing the stamp each frame keeps the frame-gap check in Interrupted from
            // firing.
            swing.LastControlFrame = Time.frameCount;
            // True when the character is and stays in locomotion with the roll over and no
            // blocking, so a buffered action can be replayed.
            bool noAction = c.InLocomotion &&
                c.NextIsLocomotion &&
                (swing.Source != Recovery.Roll || !c.Dodging) &&
                (swing.Source != Recovery.GuardRelease ||
                    !c.BlockDesired && !c.Blocking);

            // A buffered dodge fires once the dodge window opens or locomotion resumes; expiry or
            // holding block drops it. Returning skips attack handling this frame.
            if (swing.DodgePending)
            {
                if (Time.unscaledTime > swing.Expires ||
                    ControlsInput.Block(c.OwnerPlayerSys.PlayerID))
                {
                    swing.DodgePending = false;
                }
                else if (swing.DodgeReady || c.NextIsLocomotion)
                {
                    swing.DodgePending = false;
                    c.DodgeInput(swing.Direction);
                    return;
                }
            }

            if (!noAction)
            {
                swing.LeftLocomotion = true;
            }

            // Dropped on expiry, or for swings once the game has queued the next attack itself.
            if (swing.Pending)
            {
                if (Time.unscaledTime > swing.Expires ||
                    (swing.Source == Recovery.Swing && c.NextAttackQueued))
                {
                    swing.Pending = false;
                }
            }

            // Swings retry every frame so a combo can pick the press up; rolls and guard releases
            // wait until no action is running.
            if (swing.Pending && (swing.Source == Recovery.Swing || noAction))
            {
                swing.Retrying = true;
                try
                {
                    bool accepted = c.AttackInput(swing.Type, swing.Id);
                    // A rejected retry stays pending and is tried again next frame until Expires.
                    if (accepted || swing.Source == Recovery.Swing && c.NextAttackQueued)
                    {
                        swing.Pending = false;
                    }
                }
                finally
                {
                    swing.Retrying = false;
                }
            }

            // Ends the record back in locomotion with nothing pending; the three-frame grace keeps
            // a fresh swing from ending before its animation leaves locomotion.
            if (noAction && !swing.Pending &&
                (swing.LeftLocomotion || Time.frameCount - swing.StartFrame > 3))
            {
                Finish(c, swing);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "HitStarted", new[] { typeof(int) })]
    static class DamageWindowStart
    {
        static void Postfix(Character __instance, int _attackID)
        {
            // Negative attack IDs never open a hit window.
            if (_attackID >= 0)
            {
                Combat.HitBegan(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "HitEnded", new[] { typeof(int) })]
    static class DamageWindowEnd
    {
        static void Postfix(Character __instance)
        {
            Combat.HitFinished(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "DodgeAllowed", new[] { typeof(int) })]
    static class DodgeWindowChanged
    {
        // Reads the private counter after the game has updated it.
        static void Postfix(Character __instance, int ___m_dodgeAllowedInAction)
        {
            Combat.DodgeWindow(__instance, ___m_dodgeAllowedInAction);
        }
    }

    [HarmonyPatch(typeof(Character), "DodgeInput", new[] { typeof(Vector3) })]
    static class DodgePressed
    {
        // A prefix, so the queued-attack flag is cleared before the game handles the dodge.
        static void Prefix(
            Character __instance,
            Vector3 _direction,
            int ___m_dodgeAllowedInAction,
            int ___m_nextAttackType,
            ref bool ___m_nextAttackInput)
        {
            Combat.DodgeRequested(
                __instance,
                _direction,
                ___m_dodgeAllowedInAction,
                ___m_nextAttackType,
                ref ___m_nextAttackInput);
        }
    }

    [HarmonyPatch(typeof(Character), "BlockInput", new[] { typeof(bool) })]
    static class GuardPressed
    {
        static void Prefix(
            Character __instance,
            bool _active,
            int ___m_nextAttackType,
            ref bool ___m_nextAttackInput)
        {
            // Only pressing guard counts; releasing it is ignored.
            if (_active)
            {
                Combat.GuardRequested(
                    __instance,
                    ___m_nextAttackType,
                    ref ___m_nextAttackInput);
            }
        }
    }

    [HarmonyPatch(
        typeof(Character),
        "SendPerformAttackTrivial",
        new[] { typeof(int), typeof(int), typeof(bool) })]
    static class SwingStarted
    {
        // Every attack the game sends starts or refreshes a swing record.
        static void Postfix(Character __instance, int _type)
        {
            Combat.Started(__instance, _type);
        }
    }

    /// <summary>
    /// Saved Animator.speed for a character during a reload cast; at most one entry per character.
    /// </summary>
    sealed class ReloadSpeed
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, ReloadSpeed> Active =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, ReloadSpeed>();

        Animator animator;
        float original;
        float applied;

        internal static float Multiplier => Opt.Reload;

        /// <summary>
        /// Only the reload and load casts, while the cast is current; an existing entry blocks
        /// stacking, so Original is never taken from an already-scaled speed. Example: speed 1.0
        /// with Reload 1.5 becomes 1.5.
        /// </summary>
        internal static void Start(Character c, Character.SpellCastType type)
        {
            if (Multiplier == 1f ||
                type != Character.SpellCastType.Reload &&
                type != Character.SpellCastType.LoadRuned &&
                type != Character.SpellCastType.LoadFire &&
                type != Character.SpellCastType.LoadPyro ||
                !c.IsLocalPlayer ||
                c.IsAI ||
                c.CurrentSpellCast != type ||
                Active.TryGetValue(c, out _))
            {
                return;
            }

            var animator = c.Animator;
            if (animator == null || animator.speed <= 0f)
            {
                return;
            }

            var state = new ReloadSpeed
            {
                animator = animator,
                original = animator.speed
            };
            state.applied = state.original * Multiplier;
            Active.Add(c, state);
            animator.speed = state.applied;
        }

        internal static void End(Character c)
        {
            ReloadSpeed state;
            if (!Active.TryGetValue(c, out state))
            {
                return;
            }

            Active.Remove(c);
            ReloadAudio.Stop(c);
            // Restores speed only if it still equals the value written in Start.
            if (state.animator != null && state.animator.speed == state.applied)
            {
                state.animator.speed = state.original;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "SpellCastAnim")]
    static class ReloadAnimation
    {
        static void Postfix(
            Character __instance,
            Character.SpellCastType _type)
        {
            ReloadSpeed.Start(__instance, _type);
        }
    }

    /// <summary>
    /// Any change of cast type, including the end of the reload, ends the scaling before the new
    /// value is stored.
    /// </summary>
    [HarmonyPatch(typeof(Character), "set_m_currentSpellCastType")]
    static class CastChanged
    {
        static void Prefix(Character __instance)
        {
            ReloadSpeed.End(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "StopBlocking")]
    static class ShieldReleased
    {
        /// <summary>
        /// When blocking has stopped but the block-animation flag is still set, with a shield
        /// equipped and the block button up, the flag is cleared at once.
        /// </summary>
        internal static void Postfix(
            Character __instance,
            bool ___m_blocking,
            ref bool ___m_animBlocking)
        {
            if (!Opt.ShieldRelease ||
                !___m_animBlocking || ___m_blocking ||
                !Ranged.Player(__instance) ||
                __instance.BlockDesired ||
                !__instance.ShieldEquipped ||
                __instance.OwnerPlayerSys == null ||
                ControlsInput.Block(__instance.OwnerPlayerSys.PlayerID))
            {
                return;
            }

            ___m_animBlocking = false;
        }
    }

    [HarmonyPatch(typeof(Character), "AttackInput")]
    static class InputReceived
    {
        internal static void Prefix(
            Character __instance,
            int _type,
            bool ___m_blocking,
            ref bool ___m_animBlocking)
        {
            // Runs the same shield check before a basic attack, so the attack is evaluated with
            // the stale flag already cleared.
            if (_type == 0 || _type == 1)
            {
                ShieldReleased.Postfix(__instance, ___m_blocking, ref ___m_animBlocking);
            }
        }

        static void Postfix(
            Character __instance,
            int _type,
            int _id,
            bool __result,
            int ___m_nextAttackAllowed)
        {
            Combat.AfterInput(__instance, _type, _id, __result, ___m_nextAttackAllowed);
        }
    }

    [HarmonyPatch(typeof(Character), "DodgeStartAnimEvent", new[] { typeof(int) })]
    static class RollStarted
    {
        // Saves the dodge event timestamp so the postfix can tell whether the game handled this
        // event.
        static void Prefix(float ___m_timeOfLastDodgeAnimEvent, out float __state)
        {
            __state = ___m_timeOfLastDodgeAnimEvent;
        }

        static void Postfix(
            Character __instance,
            float ___m_timeOfLastDodgeAnimEvent,
            float __state)
        {
            // A roll record starts only if the timestamp actually changed while dodging, so
            // ignored repeat events do not restart it.
            if (__instance.Dodging && ___m_timeOfLastDodgeAnimEvent != __state)
            {
                Combat.Started(__instance, 0, Recovery.Roll);
            }
        }
    }

    [HarmonyPatch(typeof(LocalCharacterControl), "UpdateWeapon")]
    static class WeaponControls
    {
        static void Postfix(LocalCharacterControl __instance)
        {
            Combat.AfterControls(__instance.Character);
        }
    }

    [HarmonyPatch(typeof(TargetingSystem), "get_TrueRange")]
    static class LockDistance
    {
        /// <summary>
        /// Multiplies lock-on range for the local player; example 20 with LockRange 1.5 gives 30.
        /// Bows use HunterRange when it differs from BowRange and item 8205160 is learned.
        /// </summary>
        internal static void Postfix(Character ___m_character, ref float __result)
        {
            var c = ___m_character;
            if (!Ranged.Player(c))
            {
                return;
            }

            if (!Ranged.Bow(c.CurrentWeapon))
            {
                __result *= Opt.LockRange;
                return;
            }

            __result *= Opt.BowRange != Opt.HunterRange &&
                c.Inventory.SkillKnowledge.IsItemLearned(8205160)
                    ? Opt.HunterRange
                    : Opt.BowRange;
        }
    }

    static class Ranged
    {
        internal static bool Player(Character c) =>
            c != null && c.IsLocalPlayer && !c.IsAI;

        internal static bool Bow(Weapon weapon) =>
            weapon != null && weapon.Type == Weapon.WeaponType.Bow;

        /// <summary>
        /// Returns the bow option for a bow shot, without falling back to the pistol check;
        /// otherwise a pistol shot needs a left-hand pistol and a matching item, effect, skill or
        /// item ID.
        /// </summary>
        internal static bool Eligible(Character c, ShootProjectile effect)
        {
            if (!Player(c))
            {
                return false;
            }

            var item = effect.ParentItem;
            if (Bow(c.CurrentWeapon) &&
                (effect is ShootItem || item == c.CurrentWeapon ||
                 effect is ShootProjectileAmmoVisuals))
            {
                return Opt.BowAim;
            }

            return Opt.PistolAim &&
                c.LeftHandWeapon != null &&
                c.LeftHandWeapon.Type == Weapon.WeaponType.Pistol_OH &&
                (item == c.LeftHandWeapon ||
                 effect is ShootProjectilePistol ||
                 item is PistolSkill ||
                 item != null &&
                     item.ItemID == 8200600);
        }

        static bool CanTarget(Character c, Character enemy) =>
            enemy != null &&
            enemy != c &&
            enemy.isActiveAndEnabled &&
            enemy.Stats != null &&
            enemy.Alive &&
            enemy.LockingPoint != null &&
            enemy.LockingPoint.gameObject.activeInHierarchy &&
            c.TargetingSystem.IsTargetable(enemy);

        /// <summary>
        /// A valid lock always wins, and an invalid lock yields no target rather than
        /// auto-targeting. Otherwise the highest dot product inside the cone with a clear line
        /// wins; AimCone 10 gives a threshold near 0.985, and 90 or more accepts anything in front.
        /// </summary>
        internal static Character Select(Character c, Vector3 origin, Vector3 direction)
        {
            var targeting = c.TargetingSystem;
            if (targeting == null)
            {
                return null;
            }

            if (targeting.Locked)
            {
                var locked = targeting.LockedCharacter;
                return CanTarget(c, locked) ? locked : null;
            }

            if (!Opt.AutoTarget || CharacterManager.Instance == null)
            {
                return null;
            }

            var aim = direction.normalized;
            float best = Opt.AimCone >= 90f
                ? 0f
                : (float)Math.Cos(Opt.AimCone * Math.PI / 180d);
            Character chosen = null;
            foreach (var enemy in CharacterManager.Instance.Characters.Values)
            {
                if (!CanTarget(c, enemy))
                {
                    continue;
                }

                var offset = enemy.CenterPosition - origin;
                float match = Vector3.Dot(aim, offset.normalized);
                if (match <= best ||
                    Physics.Linecast(origin, enemy.CenterPosition, Global.LargeEnvironmentMask))
                {
                    continue;
                }

                best = match;
                chosen = enemy;
            }

            return chosen;
        }

        /// <summary>
        /// Picks the enabled ranged, non-block hitbox collider closest to the enemy's center; null
        /// if none, in which case Flight aims at the center.
        /// </summary>
        internal static Collider AimPoint(Character enemy)
        {
            Collider chosen = null;
            float closest = float.MaxValue;
            if (enemy.Hitboxes == null)
            {
                return null;
            }

            foreach (var hitbox in enemy.Hitboxes)
            {
                if (hitbox == null || !hitbox.Ranged || hitbox.BlockBox ||
                    !hitbox.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var collider = hitbox.GetComponent<Collider>();
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                float distance = (collider.bounds.center - enemy.CenterPosition).sqrMagnitude;
                if (distance < closest)
                {
                    closest = distance;
                    chosen = collider;
                }
            }

            return chosen;
        }
    }

    /// <summary>
    /// Per-projectile target; Point is recomputed on every read so a moving target is followed.
    /// </summary>
    sealed class Flight
    {
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<RaycastProjectile, Flight> Shots =
            new System.Runtime.CompilerServices.ConditionalWeakTable<RaycastProjectile, Flight>();

        internal Character Target;
        internal Collider Body;

        internal Vector3 Point =>
            Body != null && Body.enabled && Body.gameObject.activeInHierarchy
                ? Body.bounds.center
                : Target.CenterPosition;
    }

    [HarmonyPatch(typeof(RaycastProjectile), "Shoot")]
    static class Launch
    {
        internal static void Prefix(
            RaycastProjectile __instance,
            Character _ignoredCharacter,
            Vector3 _startPosition,
            ref Vector3 _direction)
        {
            // Clears any entry left from an earlier Shoot of this same projectile.
            Flight.Shots.Remove(__instance);

            var effect = __instance.ParentEffect as ShootProjectile;
            if (effect == null)
            {
                return;
            }

            var owner = _ignoredCharacter != null
                ? _ignoredCharacter
                : effect.OwnerCharacter;
            if (!Ranged.Eligible(owner, effect))
            {
                return;
            }

            var target = Ranged.Select(owner, _startPosition, _direction);
            if (target == null)
            {
                return;
            }

            var flight = new Flight { Target = target, Body = Ranged.AimPoint(target) };
            var aim = flight.Point - _startPosition;
            // A target point at the start position gives no direction, so the shot keeps its own.
            if (aim.sqrMagnitude < 0.0001f)
            {
                return;
            }

            _direction = aim.normalized;
            // Stored only when in-flight guidance is on.
            if (Opt.Tracking || Opt.DropCorrection)
            {
                Flight.Shots.Add(__instance, flight);
            }
        }
    }

    [HarmonyPatch(typeof(RaycastProjectile), "Update")]
    static class Guide
    {
        internal static void Prefix(
            RaycastProjectile __instance,
            ref Vector3 ___m_shootDir,
            ref float ___m_gravitySpeed,
            List<Character> ___m_hitCharList)
        {
            Flight flight;
            if (!Flight.Shots.TryGetValue(__instance, out flight))
            {
                return;
            }

            var target = flight.Target;
            // A target that is gone, dead or already hit by this projectile stops being followed.
            if (target == null || !target.isActiveAndEnabled ||
                target.Stats == null || target.IsDead ||
                ___m_hitCharList != null && ___m_hitCharList.Contains(target))
            {
                Flight.Shots.Remove(__instance);
                return;
            }

            var aim = flight.Point - __instance.ProjectilePoint;
            if (Opt.Tracking && aim.sqrMagnitude > 0.0001f)
            {
                ___m_shootDir = aim.normalized;
            }
            if (Opt.DropCorrection)
            {
                // Gravity speed is zeroed each frame, so the shot flies on its aimed line.
                ___m_gravitySpeed = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(WeaponCharger), "IsFullyCharged")]
    static class DrawTime
    {
        /// <summary>
        /// Scales elapsed charge time seen by IsFullyCharged; start 10.0, now 10.5 and Draw 2 give
        /// 11.0, as if drawn one second.
        /// </summary>
        internal static void Prefix(WeaponCharger __instance, ref double _currentTime)
        {
            var weapon = __instance.Item as Weapon;
            if (Opt.Draw == 1f || !Ranged.Bow(weapon) ||
                !Ranged.Player(weapon.OwnerCharacter) ||
                weapon.OwnerCharacter.CurrentWeapon != weapon ||
                !__instance.ChargeStarted)
            {
                return;
            }

            double start = __instance.StartChargeTime;
            _currentTime = start + (_currentTime - start) * Opt.Draw;
        }
    }

    [HarmonyPatch(typeof(LocalCharacterControl), "Update")]
    static class BowAnimation
    {
        /// <summary>
        /// Short-name hashes of the upper-body draw and nock states, compared each update.
        /// </summary>
        static readonly int Draw = Animator.StringToHash("PaulBowDraw");
        static readonly int Nock = Animator.StringToHash("PaulBowNockArrow");
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, BowAnimationRate> Rates =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Character, BowAnimationRate>();

        sealed class BowAnimationRate
        {
            internal Animator Animator;
            internal float Original;
            internal float Applied;
        }

        /// <summary>
        /// Each local control update picks a speed multiplier from the upper-body state, or the
        /// next state during a transition, and applies it once.
        /// </summary>
        internal static void Postfix(LocalCharacterControl __instance)
        {
            var c = __instance.Character;
            if (!Ranged.Player(c))
            {
                return;
            }

            BowAnimationRate recorded;
            bool hasRecord = Rates.TryGetValue(c, out recorded);
            var animator = c.Animator;
            float multiplier = 1f;
            if (Ranged.Bow(c.CurrentWeapon) &&
                animator != null && animator.isInitialized &&
                animator.layerCount > 1 &&
                !c.IsDead && !c.Dodging && !c.IsInKnockback)
            {
                int layer = animator.GetLayerIndex("UpperBody");
                if (layer >= 0)
                {
                    int state = animator.IsInTransition(layer)
                        ? animator.GetNextAnimatorStateInfo(layer).shortNameHash
                        : animator.GetCurrentAnimatorStateInfo(layer).shortNameHash;
                    multiplier = state == Draw
                        ? Opt.Draw
                        : state == Nock
                            ? Opt.Nock
                            : 1f;
                }
            }

            // The record ends when scaling stops, the animator changes or the multiplier differs;
            // speed is restored only if still the value written.
            if (hasRecord && (multiplier == 1f ||
                recorded.Animator != animator ||
                recorded.Applied != recorded.Original * multiplier))
            {
                Rates.Remove(c);
                hasRecord = false;
                if (recorded.Animator != null &&
                    recorded.Animator.speed == recorded.Applied)
                {
                    recorded.Animator.speed = recorded.Original;
                }
            }

            // Nothing new to apply while a matching record exists; a stopped animator is never
            // scaled.
            if (hasRecord || multiplier == 1f || animator.speed <= 0f)
            {
                return;
            }

            recorded = new BowAnimationRate
            {
                Animator = animator,
                Original = animator.speed,
                Applied = animator.speed * multiplier
            };
            Rates.Add(c, recorded);
            animator.speed = recorded.Applied;
        }
    }
}
