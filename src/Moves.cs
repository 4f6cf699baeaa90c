/*
 * Turns weapon secondary attacks into special moves for the local player, runs them every frame,
 * and uses Harmony patches to reroute game attack, resource and damage code while they are active.
 * OnSecondaryStarted either begins a ranged move at once or records a pending attack, and the
 * attack-trigger and melee/area dispatch patches later fire that pending move on the attack's
 * launch frame. A persistent Runner component drives Tick, which prunes the attack tag sets,
 * expires stale pending starts, and updates and retires active moves. Several patches set shared
 * static flags in a prefix and restore them in a finalizer, so each flag holds only for the
 * duration of one game call. EndAll tears all of this state down when the feature is disabled,
 * toggled off, or when the runner is destroyed.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;
using System;

namespace CyriBex.Equipment
{
    public static class Moves
    {
        /// <summary>
        /// Null until Init runs and again after the ledger cleanup, and either way Enabled reads
        /// false.
        /// </summary>
        private static Setting<bool> _on;
        private static Harmony _harmony;
        /// <summary>
        /// Set by the Melee patch when an Unarmed pending attack is allowed to run natively, read
        /// by KickHit during that dispatch, and cleared by the DoMeleeAttack and DoAreaAttack
        /// finalizers.
        /// </summary>
        private static bool _kick;
        /// <summary>
        /// True only inside UpdateWeaponLoading or UpdateActionQueue when a staff reload happens
        /// while a ready staff move exists; the TryUseEitr and UseEitr prefixes then zero the Eitr
        /// amount. Each prefix saves the old value and its finalizer restores it.
        /// </summary>
        private static bool _staffReload;
        /// <summary>
        /// The weapon whose charged secondary StartAttack call is in progress, so the Eitr postfix
        /// can zero that attack's cost; restored by the StartAttack finalizer.
        /// </summary>
        private static ItemDrop.ItemData _startingChargeWeapon;

        /// <summary>
        /// Lives on the DontDestroyOnLoad object made in Init, so moves keep ticking across scene
        /// loads, and ending everything when the object goes away.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private void Update() { Tick(Time.deltaTime); }
            private void OnDestroy() { EndAll(); }
        }

        /// <summary>
        /// Moves whose Start succeeded. Tick updates them each frame and ends and removes any whose
        /// Update returns false or throws.
        /// </summary>
        private static readonly List<IMove> Active = new List<IMove>();
        /// <summary>
        /// Attacks whose native melee or area hit has been replaced by a move. The Melee prefix
        /// skips dispatch for them, and ChargeTrigger relies on HashSet.Add returning false to fire
        /// a move only once per attack.
        /// </summary>
        private static readonly HashSet<Attack> ReplacedAttacks = new HashSet<Attack>();
        /// <summary>
        /// Attacks begun by charged ranged secondaries. Their native OnAttackTrigger is skipped,
        /// their Eitr cost is zeroed, and EndAll stops any that are still current.
        /// </summary>
        private static readonly HashSet<Attack> ChargeAttacks = new HashSet<Attack>();
        /// <summary>
        /// Attacks tagged in OnSecondaryStarted because the move takes over melee dispatch;
        /// ChargeTrigger skips their native trigger.
        /// </summary>
        private static readonly HashSet<Attack> InterceptedAttacks = new HashSet<Attack>();
        /// <summary>
        /// Knife attacks whose root motion the RootMotion prefix blocks for the local player.
        /// </summary>
        private static readonly HashSet<Attack> Lunges = new HashSet<Attack>();
        /// <summary>
        /// Seconds a pending start may wait for its launch frame. For example, a start captured at
        /// time 10.0 is dropped on the first Tick after 11.5.
        /// </summary>
        private const float PendingTimeout = 1.5f;
        /// <summary>
        /// Pending fields are filled by OnSecondaryStarted for non-ranged families and consumed by
        /// FirePending when the captured attack triggers or dispatches.
        /// </summary>
        private static Attack _pendingAttack;
        private static Player _pendingPlayer;
        private static ItemDrop.ItemData _pendingWeapon;
        private static WeaponFamily _pendingFamily;
        private static float _pendingAt;
        /// <summary>
        /// Taken from the weapon when the secondary starts. ClearPending leaves it alone, so the
        /// value stays readable after the move fires.
        /// </summary>
        private static float _pendingDurability;

        /// <summary>
        /// Requires the transpile guard not to have disabled this class, Init to have run, the
        /// toggle to be on, and secondary attacks to be enabled. Nearly every entry point and patch
        /// checks it, so the patches act as pass-throughs when it is false.
        /// </summary>
        public static bool Enabled { get { return !TranspileGuard.Off(typeof(Moves)) && _on != null && _on.Value && SecondaryAttacks.Enabled; } }
        public static int ActiveCount { get { return Active.Count; } }
        internal static float PendingDurability { get { return _pendingDurability; } }

        /// <summary>
        /// Registers the toggle, applies both patch classes, creates the runner, and registers a
        /// ledger cleanup that ends all moves and unhooks the toggle.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("secondary_moves", "Secondary moves", true, SettingPolicy.Immediate);
            _on.Changed += OnToggle;
            _harmony = new Harmony("miteren.cyribex.equipment.moves");
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment moves");
            TranspileGuard.PatchAll(_harmony, typeof(BowVolley.Patches), "equipment volley");

            var go = LedgerTrack.Object(new GameObject("CyriBex.Moves"), "equipment moves runner");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            // The handler is unsubscribed before _on is nulled, because afterward there is no
            // reference left to unsubscribe from.
            Ledger.Add("equipment moves state", delegate
            {
                EndAll();
                MoveCombat.ResetWatch();
                if (_on != null) _on.Changed -= OnToggle;
                _on = null;
            });
        }

        /// <summary>
        /// Turning the toggle off ends every move. Either direction resets the combat watch and
        /// refreshes secondary attack state.
        /// </summary>
        private static void OnToggle()
        {
            if (!Enabled) EndAll();
            MoveCombat.ResetWatch();
            SecondaryAttacks.Refresh();
        }

        /// <summary>
        /// Families not listed here, such as Bow and None, give null, and Begin then returns null
        /// without starting anything.
        /// </summary>
        public static IMove Create(WeaponFamily family)
        {
            switch (family)
            {
                case WeaponFamily.Axe: return new CleavingArcMove();
                case WeaponFamily.Fist: return new FlurryMove();
                case WeaponFamily.Pickaxe: return new FractureLineMove();
                case WeaponFamily.Knife: return new ShadowLungeMove();
                case WeaponFamily.Sword:
                case WeaponFamily.Mace:
                case WeaponFamily.Battleaxe:
                case WeaponFamily.Unarmed:
                    return new ContactMove(family);
                case WeaponFamily.Atgeir:
                case WeaponFamily.Greatsword:
                case WeaponFamily.Sledge:
                    return new AreaMove(family);
                case WeaponFamily.Spear:
                case WeaponFamily.Crossbow:
                case WeaponFamily.Staff:
                    return new RangedMove(family);
            }
            return null;
        }

        public static void OnSecondaryStarted(Player p, ItemDrop.ItemData weapon, WeaponFamily family)
        {
            // Ownership and eligibility are checked later in Begin. This guard only rejects
            // disabled state, missing inputs and families that have no move.
            if (!Enabled || p == null || weapon == null || !MoveRules.HasMove(family)) return;
            // Bow secondary is not a move. The native bow handling owns the aimed
            // shot and the start-time charge gate; Moves adds no second latch nor a
            // second charge probe here.
            if (family == WeaponFamily.Bow) return;
            // Charging families start only while the weapon holds a charge.
            if (MoveRules.Charges(family) && !SecondaryAttacks.HasCharge(weapon)) return;
            // The intercepted attack is tagged so its native trigger is skipped, and the body is
            // snapped to the camera yaw so the move faces where the player is looking.
            if (p.m_currentAttack != null && MoveRules.InterceptsMeleeDispatch(family, SecondaryAttacks.HasOwnedSecondary(weapon)))
            {
                InterceptedAttacks.Add(p.m_currentAttack);
                p.transform.rotation = p.GetLookYaw();
                p.m_body.rotation = p.transform.rotation;
            }
            // Ranged moves start immediately instead of waiting for a launch frame. For charging
            // families, an unused move of the same family is ended first, so a new charge replaces
            // it instead of stacking.
            if (MoveRules.Ranged(family))
            {
                if (MoveRules.Charges(family)) EndUnused(p, family);
                if (MoveRules.Charges(family) && p.m_currentAttack != null) ChargeAttacks.Add(p.m_currentAttack);
                Begin(p, weapon, family);
                return;
            }
            // Captured attack start. Effects wait for the attack's launch frame.
            _pendingAttack = p.m_currentAttack;
            _pendingPlayer = p;
            _pendingWeapon = weapon;
            _pendingFamily = family;
            _pendingAt = Time.time;
            // Durability is recorded before the swing, so any drain applied at launch can be
            // measured against it.
            _pendingDurability = weapon.m_durability;
            // Knife lunges zero root motion now, and the RootMotion prefix keeps it blocked for as
            // long as the attack stays current.
            if (family == WeaponFamily.Knife && _pendingAttack != null)
            {
                Lunges.Add(_pendingAttack);
                p.m_rootMotion = Vector3.zero;
            }
            // With no current attack there is no launch frame to wait for, so the pending start is
            // dropped. The durability snapshot stays.
            if (_pendingAttack == null) ClearPending();
        }

        private static void EndUnused(Player p, WeaponFamily family)
        {
            // Walks backward so RemoveAt does not shift unvisited entries. Only unused ranged
            // moves of the same owner and family are ended.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var move = Active[i] as RangedMove;
                if (move == null || move.Owner != p || move.Family != family || move.Used) continue;
                move.End(); Active.RemoveAt(i);
            }
        }

        /// <summary>
        /// Fires a volley only for a bow that passes every start check, and returns whatever
        /// BowVolley.Fire reports.
        /// </summary>
        internal static bool FireBow(Player p)
        {
            ItemDrop.ItemData weapon = p == null ? null : p.GetCurrentWeapon();
            if (SecondaryAttacks.GetFamily(weapon) != WeaponFamily.Bow || !CanStartSecondary(p, weapon))
                return false;
            return BowVolley.Fire(p, weapon);
        }

        /// <summary>
        /// HUD check. It shares ownership, weapon, animation, charge and dungeon tests with
        /// CanStartSecondary, but skips the action-readiness and cooldown tests, so the prompt
        /// shows even while the player is busy.
        /// </summary>
        internal static bool CanShowSecondary(Player p, ItemDrop.ItemData weapon)
        {
            if (!SecondaryAttacks.Enabled || p == null || p != Player.m_localPlayer
                || p.IsDead() || !MoveCombat.Owned(p))
                return false;
            if (weapon == null || weapon != p.GetCurrentWeapon())
                return false;
            WeaponFamily family = SecondaryAttacks.GetFamily(weapon);
            Attack attack = weapon.m_shared.m_secondaryAttack;
            if (family == WeaponFamily.None || attack == null
                || string.IsNullOrEmpty(attack.m_attackAnimation))
                return false;
            // Charge-dependent families show only when moves are enabled, even though secondary
            // attacks on their own may be on.
            if (MoveRules.Charges(family) && (!Enabled || !SecondaryAttacks.HasCharge(weapon)))
                return false;
            if (attack.m_cantUseInDungeon && p.InInterior())
                return false;
            return SecondaryRules.HudEligible(
                family, p.IsWeaponLoaded(), attack.m_requiresReload,
                HasDrawAmmo(p, weapon), SecondaryResources(p, weapon, attack, family));
        }

        /// <summary>
        /// Full gate for actually starting a secondary. It layers player action state, interior
        /// restriction, resources and cooldown on top of the HUD checks.
        /// </summary>
        internal static bool CanStartSecondary(Player p, ItemDrop.ItemData weapon)
        {
            if (!SecondaryAttacks.Enabled || p == null || p != Player.m_localPlayer
                || p.IsDead() || !MoveCombat.Owned(p))
                return false;
            if (weapon == null || weapon != p.GetCurrentWeapon())
                return false;
            WeaponFamily family = SecondaryAttacks.GetFamily(weapon);
            Attack attack = weapon.m_shared.m_secondaryAttack;
            if (family == WeaponFamily.None || attack == null
                || string.IsNullOrEmpty(attack.m_attackAnimation))
                return false;
            if (MoveRules.Charges(family) && (!Enabled || !SecondaryAttacks.HasCharge(weapon)))
                return false;
            // A queued chain blocks every family but Bow. BlocksAttacks stops a new start while an
            // owned committed move is alive.
            bool actionReady = MoveRules.ActionReady(p.InPlaceMode(), p.IsBlocking(),
                p.InMinorAction(), p.IsStaggering(), p.IsKnockedBack(), p.IsAttached(),
                p.InDodge(), p.CanMove(), p.InAttack(),
                family != WeaponFamily.Bow && p.HaveQueuedChain(), BlocksAttacks(p));
            if (!actionReady) return false;
            if (attack.m_cantUseInDungeon && p.InInterior()) return false;
            bool resources = SecondaryResources(p, weapon, attack, family);
            // Cooldown counts only when SecondaryRules.BlocksStart allows it for this family and
            // enabled state.
            return MoveRules.SecondaryReady(family, p.IsWeaponLoaded(),
                p.m_attackDrawTime > 0f,
                family == WeaponFamily.Bow && BowReleasePending(p),
                attack.m_requiresReload, HasDrawAmmo(p, weapon), actionReady, resources,
                SecondaryRules.BlocksStart(family, Enabled) && SecondaryAttacks.IsCooling(p, family));
        }

        /// <summary>
        /// A bow volley costs only stamina, as reported by BowVolley, with no Eitr. Every other
        /// family goes through the attack's own costs.
        /// </summary>
        private static bool SecondaryResources(Player p, ItemDrop.ItemData weapon,
            Attack attack, WeaponFamily family)
        {
            if (family == WeaponFamily.Bow)
                return MoveRules.StartResourcesReady(BowVolley.StaminaCost(p, weapon),
                    p.GetStamina(), 0f, 0f, 0f);
            return HasStartResources(p, weapon, attack, family);
        }

        /// <summary>
        /// Stamina is scaled by 1 plus the home-item or attack-stamina equipment modifier, then
        /// passed through status effects, then through skill and missing-health return. For
        /// example, a base of 20 with a -0.1 modifier becomes 18 before status effects. A base of
        /// zero or less skips all scaling.
        /// </summary>
        private static bool HasStartResources(Player p, ItemDrop.ItemData weapon, Attack attack,
            WeaponFamily family)
        {
            float stamina = attack.m_attackStamina;
            if (stamina > 0f)
            {
                stamina *= 1f + (attack.m_isHomeItem
                    ? p.GetEquipmentHomeItemModifier()
                    : p.GetEquipmentAttackStaminaModifier());
                p.GetSEMan().ModifyAttackStaminaUsage(stamina, ref stamina, true);
                stamina = MoveRules.StartStamina(stamina,
                    p.GetSkillFactor(weapon.m_shared.m_skillType),
                    p.GetMaxHealth() - p.GetHealth(), attack.m_staminaReturnPerMissingHP);
            }
            // Staff cost comes from the primary attack's Eitr and whether a ready staff move
            // already exists, charging families cost nothing, and the rest ask the attack. The
            // Eitr postfix below can also zero that call.
            float eitr = family == WeaponFamily.Staff
                ? MoveRules.StaffArmEitr(weapon.m_shared.m_attack.m_attackEitr,
                    p.GetSkillFactor(weapon.m_shared.m_skillType),
                    Ready(p, weapon, WeaponFamily.Staff) != null)
                : MoveRules.Charges(family) ? 0f : attack.GetAttackEitr(p, weapon);
            return MoveRules.StartResourcesReady(stamina, p.GetStamina(), eitr,
                p.GetEitr(), p.GetMaxEitr());
        }

        /// <summary>
        /// Weapons without an ammo type always pass. Consumable ammo is checked the way eating
        /// would be: food must be edible, and its status effect and that effect's category must not
        /// already be active.
        /// </summary>
        internal static bool HasDrawAmmo(Player p, ItemDrop.ItemData weapon)
        {
            if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
            ItemDrop.ItemData ammo = Attack.FindAmmo(p, weapon);
            if (ammo == null) return false;
            if (ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return true;
            if (ammo.m_shared.m_food > 0f && !p.CanEat(ammo, false)) return false;
            StatusEffect status = ammo.m_shared.m_consumeStatusEffect;
            return status == null || (!p.GetSEMan().HaveStatusEffect(status.NameHash())
                && !p.GetSEMan().HaveStatusEffectCategory(status.m_category));
        }

        /// <summary>
        /// Reports whether the local player's current attack belongs to the equipped weapon,
        /// whether it has finished, and how long ago the weapon last attacked. MoveRules decides
        /// whether a release is still pending.
        /// </summary>
        internal static bool BowReleasePending(Player p)
        {
            if (p == null || p != Player.m_localPlayer || p.IsDead() || !MoveCombat.Owned(p))
                return false;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            Attack attack = p.m_currentAttack;
            return MoveRules.ReleasePending(true,
                weapon != null && attack != null && attack.m_weapon == weapon,
                attack == null || attack.IsDone(),
                weapon == null ? 0f : Time.time - weapon.m_lastAttackTime);
        }

        /// <summary>
        /// The fields are copied before ClearPending nulls them. Begin then repeats the full
        /// eligibility check, so a player who died or lost ownership gets no move.
        /// </summary>
        private static void FirePending()
        {
            Player p = _pendingPlayer;
            ItemDrop.ItemData weapon = _pendingWeapon;
            WeaponFamily family = _pendingFamily;
            ClearPending();
            Begin(p, weapon, family);
        }

        /// <summary>
        /// _pendingAt and _pendingDurability are left as they are. The timeout in Tick only runs
        /// while _pendingPlayer is set.
        /// </summary>
        private static void ClearPending() { _pendingAttack = null; _pendingPlayer = null; _pendingWeapon = null; _pendingFamily = WeaponFamily.None; }

        public static IMove Begin(Player p, ItemDrop.ItemData weapon, WeaponFamily family)
        {
            // Only the living local player, while owned, can start moves.
            if (!Enabled || p == null || p.IsDead() || weapon == null || p != Player.m_localPlayer || !MoveCombat.Owned(p))
                return null;
            var move = Create(family);
            if (move == null) return null;
            // If Start throws, the move is ended and warned about once per move name, and it never
            // enters Active.
            try { move.Start(p, weapon); }
            catch (Exception ex)
            {
                move.End();
                MwLog.WarnOnce("moves.start." + move.Name,
                    "move " + move.Name + " failed to start: " + ex.Message);
                return null;
            }
            Active.Add(move);
            return move;
        }
        internal static bool StartsCharge(Humanoid h, ItemDrop.ItemData weapon, bool secondary)
        {
            // True only for a secondary attack by the local player with a charging family that
            // currently holds a charge.
            return Enabled && secondary && h == Player.m_localPlayer &&
                MoveRules.Charges(SecondaryAttacks.GetFamily(weapon)) &&
                SecondaryAttacks.HasCharge(weapon);
        }

        /// <summary>Cancels a new basic attack while an owned committed move is alive.</summary>
        public static bool BlocksAttacks(Humanoid h)
        {
            // A linear scan in which any owned move with BlocksAttacks set is enough to block.
            foreach (var move in Active)
                if (move.Owner == h && move.BlocksAttacks) return true;
            return false;
        }

        /// <summary>
        /// Returns the first unused ranged move matching the owner, weapon and family. A staff move
        /// also has to be inside its surge window by elapsed time. Returns null if the owner is
        /// dead.
        /// </summary>
        internal static RangedMove Ready(Player owner, ItemDrop.ItemData weapon, WeaponFamily family)
        {
            if (owner == null || weapon == null) return null;
            foreach (var move in Active)
            {
                var ranged = move as RangedMove;
                if (ranged != null && ranged.Owner == owner && ranged.Weapon == weapon &&
                    ranged.Family == family && !ranged.Used && !owner.IsDead())
                {
                    if (family != WeaponFamily.Staff || MoveRules.SurgeActive(ranged.Elapsed)) return ranged;
                }
            }
            return null;
        }

        private static void Tick(float dt)
        {
            // Disabling ends everything on the next frame, so nothing lingers once the toggle or
            // guard turns off.
            if (!Enabled) { EndAll(); return; }
            MoveCombat.PublishFlurrySupport(true);
            SkywardThrust.Publish(Player.m_localPlayer, true);
            // A failure in combat effects is logged once and does not stop the move updates below.
            try { MoveCombat.Tick(dt); }
            catch (Exception ex)
            {
                MwLog.WarnOnce("moves.combat",
                    "move effects tick failed: " + ex.Message);
            }
            // A tagged attack is only kept while it is still its owner's current
            // attack, so released or abandoned swings are not retained.
            if (ReplacedAttacks.Count > 0)
                ReplacedAttacks.RemoveWhere(a => a.m_character == null || a.m_character.m_currentAttack != a);
            if (ChargeAttacks.Count > 0)
                ChargeAttacks.RemoveWhere(a => a.m_character == null || a.m_character.m_currentAttack != a);
            if (InterceptedAttacks.Count > 0)
                InterceptedAttacks.RemoveWhere(a => a.m_character == null || a.m_character.m_currentAttack != a);
            if (Lunges.Count > 0)
                Lunges.RemoveWhere(a => a.m_character == null || a.m_character.m_currentAttack != a);
            // The pending start is dropped if its player died, lost ownership, or waited past
            // PendingTimeout.
            if (_pendingPlayer != null && (_pendingPlayer.IsDead() || !MoveCombat.Owned(_pendingPlayer) ||
                Time.time - _pendingAt > PendingTimeout)) ClearPending();
            // Walks backward so RemoveAt does not skip entries.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                IMove move;
                bool alive;
                // A move whose Update throws is treated as dead, then ended and removed like any
                // other finished move.
                try { move = Active[i]; alive = move.Update(dt); }
                catch (Exception ex)
                {
                    move = Active[i]; alive = false;
                    MwLog.WarnOnce("moves.tick." + move.Name,
                        "move " + move.Name + " stopped: " + ex.Message);
                }
                if (!alive) { move.End(); Active.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Stops charge attacks first, while the set still exists, then ends every move, clears the
        /// pending start, withdraws published support, and resets the patch flags.
        /// </summary>
        public static void EndAll()
        {
            // Stop charge attacks that are still their owner's current attack.
            foreach (Attack attack in ChargeAttacks)
            {
                Humanoid attacker = attack.m_character;
                // Skips attackers this client does not own and attacks that are no longer current.
                if (attacker == null || !MoveCombat.Owned(attacker) || attacker.m_currentAttack != attack) continue;
                attack.Stop();
                attacker.m_currentAttack = null;
            }
            foreach (var move in Active) move.End();
            Active.Clear();
            ClearPending();
            MoveCombat.PublishFlurrySupport(false);
            SkywardThrust.Publish(Player.m_localPlayer, false);
            MoveCombat.EndAll();
            // Keeping these sets across scenes would let stale Attack references survive.
            ReplacedAttacks.Clear();
            ChargeAttacks.Clear();
            InterceptedAttacks.Clear();
            Lunges.Clear();
            _kick = false; _staffReload = false; _startingChargeWeapon = null;
        }

        /// <summary>
        /// Most prefixes return false at once when __runOriginal is already false, so they never
        /// revive an original that another prefix chose to skip.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
            [HarmonyPrefix]
            private static bool RootMotion(Character __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                var p = __instance as Player;
                // Non-player characters held by the skyward thrust get no root motion.
                if (Enabled && p == null && SkywardThrust.HoldsAction(__instance)) return false;
                // The local player's root motion is blocked only while the current attack is a
                // tagged knife lunge.
                return !Enabled || p == null || p != Player.m_localPlayer || p.m_currentAttack == null || !Lunges.Contains(p.m_currentAttack);
            }

            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
            [HarmonyPrefix]
            private static bool AirborneAI(BaseAI __instance, ref bool __result, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (!Enabled || !SkywardThrust.HoldsAction(__instance.m_character)) return true;
                __instance.StopMoving();
                __result = false;
                return false;
            }

            // While a ready staff move exists, the staff's reload costs no Eitr.
            [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
            [HarmonyPrefix]
            private static void StaffLoading(Player __instance, ItemDrop.ItemData weapon, out bool __state)
            {
                // The previous flag value goes into __state so the finalizer can restore it even
                // if the loading method throws.
                __state = _staffReload;
                _staffReload = Enabled && __instance == Player.m_localPlayer &&
                    SecondaryAttacks.GetFamily(weapon) == WeaponFamily.Staff &&
                    Moves.Ready(__instance, weapon, WeaponFamily.Staff) != null;
            }
            [HarmonyPatch(typeof(Player), "UpdateWeaponLoading")]
            [HarmonyFinalizer]
            private static void EndStaffLoading(bool __state) { _staffReload = __state; }

            [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
            [HarmonyPrefix]
            private static void StaffReloading(Player __instance, out bool __state)
            {
                // Only the front queued action is examined. It has to be a reload of the current
                // weapon, that weapon has to be a staff, and a ready staff move has to exist.
                __state = _staffReload;
                _staffReload = false;
                if (!Enabled || __instance != Player.m_localPlayer || __instance.m_actionQueue.Count == 0) return;
                Player.MinorActionData action = __instance.m_actionQueue[0];
                _staffReload = action.m_type == Player.MinorActionData.ActionType.Reload &&
                    action.m_item == __instance.GetCurrentWeapon() &&
                    SecondaryAttacks.GetFamily(action.m_item) == WeaponFamily.Staff &&
                    Moves.Ready(__instance, action.m_item, WeaponFamily.Staff) != null;
            }
            [HarmonyPatch(typeof(Player), "UpdateActionQueue")]
            [HarmonyFinalizer]
            private static void EndStaffReloading(bool __state) { _staffReload = __state; }
            [HarmonyPatch(typeof(Character), nameof(Character.TryUseEitr))]
            [HarmonyPrefix]
            private static void ReloadEitrCheck(Character __instance, ref float eitrUse)
            {
                // Zeroing the check amount keeps the reload from being refused for lack of Eitr,
                // and the UseEitr prefix below keeps it from being charged.
                if (Enabled && _staffReload && __instance == Player.m_localPlayer) eitrUse = 0f;
            }
            [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
            [HarmonyPrefix]
            private static void ReloadEitr(Player __instance, ref float v)
            {
                if (Enabled && _staffReload && __instance == Player.m_localPlayer) v = 0f;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.PlayerAttackInput))]
            [HarmonyPrefix]
            private static void BowSecondary(Player __instance)
            {
                // Fires only on a secondary press outside place mode and when no draw is in
                // progress.
                if (!Enabled || __instance != Player.m_localPlayer || !__instance.m_secondaryAttack ||
                    __instance.InPlaceMode() || __instance.m_attackDrawTime > 0f) return;
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (SecondaryAttacks.GetFamily(weapon) == WeaponFamily.Bow && SecondaryAttacks.HasCharge(weapon))
                    Moves.FireBow(__instance);
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawEitrDrain))]
            [HarmonyPostfix]
            private static void DrawEitr(ItemDrop.ItemData __instance, ref float __result)
            {
                Player p = Player.m_localPlayer;
                // A ready staff move makes drawing the current staff drain no Eitr.
                if (Enabled && p != null && p.GetCurrentWeapon() == __instance &&
                    SecondaryAttacks.GetFamily(__instance) == WeaponFamily.Staff && Moves.Ready(p, __instance, WeaponFamily.Staff) != null)
                    __result = 0f;
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), typeof(Character), typeof(ItemDrop.ItemData))]
            [HarmonyPostfix]
            private static void Eitr(Attack __instance, Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                Player p = character as Player;
                // The cost is zeroed for a charged StartAttack in progress, for a tagged charge
                // attack, or for a staff with a ready move.
                if (Enabled && p != null && p == Player.m_localPlayer &&
                    (_startingChargeWeapon == weapon || ChargeAttacks.Contains(__instance) ||
                    (SecondaryAttacks.GetFamily(weapon) == WeaponFamily.Staff &&
                    Moves.Ready(p, weapon, WeaponFamily.Staff) != null)))
                    __result = 0f;
            }

            [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
            [HarmonyPrefix]
            private static bool ChargeTrigger(Attack __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // The native trigger is always skipped for intercepted and charge attacks. The
                // move fires only when MoveRules says launch and this is the first time the attack
                // enters ReplacedAttacks.
                bool intercepted = InterceptedAttacks.Contains(__instance);
                if (!intercepted && !ChargeAttacks.Contains(__instance)) return true;
                if (Enabled)
                {
                    if (MoveRules.LaunchPending(_pendingAttack != null && __instance == _pendingAttack,
                        intercepted, true) &&
                        ReplacedAttacks.Add(__instance))
                    {
                        // A staggered player loses the pending move and no trigger runs.
                        if (_pendingPlayer.IsStaggering()) { ClearPending(); return false; }
                        ItemDrop.ItemData weapon = _pendingWeapon;
                        // Axe durability is drained by hand because the native trigger that would
                        // drain it is skipped. For example, a drain of 1 at rate 1 takes 100 down
                        // to 99.
                        if (_pendingFamily == WeaponFamily.Axe && weapon.m_shared.m_useDurability)
                            weapon.m_durability -= weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
                        FirePending();
                    }
                }
                return false;
            }

            [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
            [HarmonyPostfix]
            private static void ProjectileSetup(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                // Only the local player's projectiles from a ready non-staff ranged move get
                // enhanced.
                if (!Enabled || owner != Player.m_localPlayer || item == null) return;
                WeaponFamily family = SecondaryAttacks.GetFamily(item);
                RangedMove move = Moves.Ready(owner as Player, item, family);
                if (move != null && family != WeaponFamily.Staff) MoveCombat.Enhance(__instance, move);
            }

            [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
            [HarmonyPrefix]
            private static bool ProjectileHit(Projectile __instance, Collider collider,
                out MoveCombat.ProjectileContact __state, bool __runOriginal)
            {
                // __state is set before any return so the finalizer always receives a value. The
                // finalizer runs even if OnHit throws.
                __state = null;
                if (!__runOriginal) return false;
                return MoveCombat.BeforeProjectileHit(__instance, collider, out __state);
            }
            [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
            [HarmonyFinalizer]
            private static void EndProjectileHit(Projectile __instance,
                MoveCombat.ProjectileContact __state)
            { MoveCombat.AfterProjectileHit(__instance, __state); }

            [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
            [HarmonyPrefix]
            private static bool Melee(Attack __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // Replaced attacks never run their native hit.
                if (ReplacedAttacks.Contains(__instance)) return false;
                if (!Enabled || __instance != _pendingAttack || !MoveRules.ReplacesMelee(_pendingFamily)) return true;
                // An Unarmed pending attack runs its native melee as a kick, with _kick marking
                // the hits it produces.
                if (_pendingFamily == WeaponFamily.Unarmed) { _kick = true; ClearPending(); return true; }
                // The attack is tagged before the move fires, so a later trigger for it cannot
                // fire the move a second time.
                ReplacedAttacks.Add(__instance);
                FirePending();
                return false;
            }
            [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
            [HarmonyPrefix]
            private static bool Area(Attack __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                // __runOriginal is already checked, so true is passed through to Melee.
                return Melee(__instance, true);
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static bool Incoming(Character __instance, long sender, HitData hit,
                out MoveCombat.HitReceipt? __state, bool __runOriginal)
            {
                // Runs first among prefixes. When MoveCombat does not handle the hit, the native
                // damage RPC is skipped. Sundered targets have the hit's damage scaled by
                // MoveRules.SunderMultiplier.
                if (!__runOriginal) { __state = null; return false; }
                bool handled;
                __state = MoveCombat.Receive(__instance, hit, sender, out handled);
                if (!handled) return false;
                if (Enabled && MoveCombat.Sundered(__instance)) hit.m_damage.Modify(MoveRules.SunderMultiplier);
                return true;
            }
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyFinalizer]
            private static void EndIncoming(MoveCombat.HitReceipt? __state)
            {
                // Receipts are restored only for hits that produced one.
                if (__state != null) MoveCombat.RestoreReceipt(__state.Value);
            }
            [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack)), HarmonyFinalizer]
            private static void EndMelee() { _kick = false; }
            [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack)), HarmonyFinalizer]
            private static void EndArea() { _kick = false; }

            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static void KickHit(Character __instance, HitData hit)
            {
                // Only hits from the local player are considered. During a kick on an eligible
                // target, push force is multiplied and the skill-raise field carries the Unarmed
                // tag; any other hit goes to projectile tagging.
                if (hit == null || hit.GetAttacker() != Player.m_localPlayer) return;
                if (_kick && MoveCombat.Eligible(Player.m_localPlayer, __instance))
                {
                    hit.m_pushForce *= MoveRules.KickForce;
                    hit.m_skillRaiseAmount = MoveRules.HitTag(WeaponFamily.Unarmed);
                    return;
                }
                MoveCombat.TagProjectileHit(__instance, hit);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPrefix]
            private static void BeforeDamage(Character __instance, HitData hit, out float __state)
            {
                // Health is captured before damage so the postfix can measure the loss. For
                // example, 100 before and 70 after reports 30. Nothing is reported when health
                // does not fall.
                __state = __instance.GetHealth();
                if (Enabled) MoveCombat.BoostFollowup(__instance, hit);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
            [HarmonyPostfix]
            private static void AfterDamage(Character __instance, HitData hit, float __state)
            {
                if (Enabled && MoveCombat.Owned(__instance) && __instance.GetHealth() < __state)
                    MoveCombat.AfterHit(__instance, hit, __state - __instance.GetHealth());
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
            [HarmonyPrefix]
            private static bool StartAttack(Humanoid __instance, bool secondaryAttack, ref bool __result, out ItemDrop.ItemData __state, bool __runOriginal)
            {
                // The previous weapon is saved first so the finalizer can restore it even when the
                // method is skipped or throws.
                __state = _startingChargeWeapon;
                if (!__runOriginal) return false;
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                _startingChargeWeapon = StartsCharge(__instance, weapon, secondaryAttack) ? weapon : null;
                // An empty Active list skips the scan. The attack is refused with a false result
                // while an owned move blocks attacks or a skyward thrust holds the character.
                if ((Active.Count == 0 || !BlocksAttacks(__instance)) &&
                    (!Enabled || !SkywardThrust.HoldsAction(__instance))) return true;
                __result = false; return false;
            }
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack)), HarmonyFinalizer]
            private static void EndStartAttack(ItemDrop.ItemData __state) { _startingChargeWeapon = __state; }

            [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
            [HarmonyPostfix]
            private static void OnAttackTrigger(Attack __instance)
            {
                // Passes false where ChargeTrigger passes true for the same attack, leaving
                // MoveRules to decide which of the two hooks launches the pending move.
                if (MoveRules.LaunchPending(_pendingAttack != null && __instance == _pendingAttack,
                    InterceptedAttacks.Contains(__instance), false))
                    FirePending();
            }

            [HarmonyPatch(typeof(Character), "Awake")]
            [HarmonyPostfix]
            private static void Born(Character __instance) { MoveCombat.WatchSpawned(__instance); }
            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            [HarmonyPostfix]
            private static void WorldGone() { MoveCombat.ResetWatch(); }
            [HarmonyPatch(typeof(ZDO), "Deserialize")]
            [HarmonyPostfix]
            private static void DataArrived(ZDO __instance) { MoveCombat.WatchZdo(__instance); }
            [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
            [HarmonyPrefix]
            private static void OwnerBefore(ZDO __instance, out bool __state)
            { __state = __instance != null && __instance.IsOwner(); }
            [HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
            [HarmonyPostfix]
            private static void OwnerAfter(ZDO __instance, bool __state)
            {
                if (__instance == null) return;
                bool after = __instance.IsOwner();
                // Gaining ownership starts watching the object and losing it stops. An unchanged
                // state does neither.
                if (PerfHotRules.Gained(__state, after)) MoveCombat.WatchZdo(__instance);
                else if (PerfHotRules.Lost(__state, after)) MoveCombat.ForgetZdo(__instance);
            }
        }
    }
}
