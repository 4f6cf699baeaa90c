/*
 * Applies the bonuses from equipped inscriptions to the locally owned player through Harmony
 * patches on game methods. Init patches everything once inside a TranspileGuard transaction and
 * keeps the Harmony instance only if that transaction succeeded. It also registers a ledger
 * callback that resets all static state. Most hooks follow one pattern: return early unless
 * inscriptions are enabled and Owned holds, then read EquippedTotals and scale a single game
 * value. The weather postfix is installed later by ResolveWeather, once ObjectDB has woken,
 * because its target is found by reflection. RefreshCold and ApplyDamageBonuses are not patches;
 * other code calls them directly, and they share the cold-effect snapshot held in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    internal static class InscriptionHooksPlayer
    {
        /// <summary>
        /// Stops Init from patching a second time; the ledger reset clears it so a later Init can
        /// register again.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Non-null only while the patch transaction is healthy. ResolveWeather, RefreshCold and
        /// ApplyDamageBonuses all do nothing when it is null, so a failed patch disables them.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Kept so the late weather patch is applied through the same transaction as the attribute
        /// patches.
        /// </summary>
        private static TranspileGuard.Transaction _transaction;
        /// <summary>
        /// The weather method currently carrying the postfix; ResolveWeather compares against it to
        /// decide whether to unpatch and repatch.
        /// </summary>
        private static MethodInfo _weatherMethod;
        /// <summary>
        /// Seconds left before eating can heal again. OnEatFood sets it and UpdateCooldowns counts
        /// it down.
        /// </summary>
        private static float _eatHealCooldown;
        /// <summary>
        /// Airborne seconds spent gliding; it returns to zero only on landing, so the glide limit
        /// applies per jump, not per button press.
        /// </summary>
        private static float _glideTimer;
        /// <summary>
        /// Whether the 10-stamina glide cost has been paid for the current hold of the jump button.
        /// </summary>
        private static bool _glideStaminaPaid;
        /// <summary>
        /// The Freezing or Cold status effect whose fields RefreshCold has rewritten, so ClearCold
        /// can restore them.
        /// </summary>
        private static SE_Stats _coldEffect;
        /// <summary>
        /// The effect's original regen multipliers and health per tick, captured before any change;
        /// every penalty is computed from these, never from already-modified values.
        /// </summary>
        private static (float health, float stamina, float eitr, float healthPerTick) _coldBasis;
        /// <summary>
        /// Reduction last written into _coldEffect; zero means the fields still hold their original
        /// values.
        /// </summary>
        private static float _coldReduction;

        internal static void Init()
        {
            if (_registered) return;
            // Registers the same RPC name that the PickYield transpiler targets, before the
            // patches are applied.
            RoutedRpcGuard.Register("RPC_Pick");
            var harmony = new Harmony("miteren.cyribex.equipment.inscription.player");
            var transaction = TranspileGuard.Begin("equipment inscription player", harmony);
            transaction.PatchAll(harmony, typeof(Hooks));
            _transaction = transaction;
            // A partly failed transaction leaves _harmony null, which disables the guarded entry
            // points below.
            _harmony = transaction.Ok ? harmony : null;
            _registered = true;
            // The reset callback calls ClearCold before dropping the reference, so a modified
            // status effect gets its original values back rather than keeping the penalty.
            Ledger.Add(
                "equipment inscription player state",
                () =>
                {
                    _registered = false;
                    _harmony = null;
                    _transaction = null;
                    _weatherMethod = null;
                    _eatHealCooldown = 0f;
                    _glideTimer = 0f;
                    _glideStaminaPaid = false;
                    ClearCold();
                });
        }

        /// <summary>
        /// Searches every loaded assembly for a WarningActive method on the weather rules type,
        /// passing nulls for assemblies that lack it, and lets InscriptionTargetRules.Weather pick
        /// one. It does nothing if that is the method already patched; otherwise it removes the old
        /// postfix (only this instance's id) and patches the new one.
        /// </summary>
        private static void ResolveWeather()
        {
            if (_harmony == null) return;
            MethodInfo latest = InscriptionTargetRules.Weather(AppDomain.CurrentDomain.GetAssemblies().Select(
                assembly => assembly.GetType("CyriBex.World.WeatherRules", false)?.GetMethod("WarningActive")));
            if (latest == _weatherMethod) return;
            // Unpatching first keeps at most one copy of the postfix installed when the chosen
            // method changes between database loads.
            if (_weatherMethod != null) _harmony.Unpatch(_weatherMethod, HarmonyPatchType.Postfix, _harmony.Id);
            _weatherMethod = null;
            if (latest == null) return;
            // Captures the instance in a local so the lambda patches with the Harmony object that
            // existed when the call was made.
            var installed = _harmony;
            if (!_transaction.Apply(() => installed.Patch(
                latest,
                postfix: new HarmonyMethod(typeof(Hooks), nameof(Hooks.WeatherWarningPostfix)))))
            {
                // A failed late patch disables the whole class by clearing _harmony, the same
                // state a failed Init leaves.
                _harmony = null;
                return;
            }
            _weatherMethod = latest;
        }

        /// <summary>
        /// True only when inscriptions are enabled and this client owns the character's valid
        /// network view; a null character gives false. Each bonus is therefore applied once, on the
        /// owning client, and not by every peer simulating the player.
        /// </summary>
        private static bool Owned(Character ch) =>
            Inscriptions.Enabled && ch != null && ch.m_nview != null && ch.m_nview.IsValid() && ch.m_nview.IsOwner();

        /// <summary>
        /// Rewrites the player's Freezing effect, or Cold if there is no Freezing, so its penalties
        /// shrink by reduction. A zero or negative reduction, or a disabled class, restores the
        /// original values instead.
        /// </summary>
        internal static void RefreshCold(Player player, float reduction)
        {
            if (_harmony == null || reduction <= 0f) { ClearCold(); return; }
            var statuses = player.GetSEMan();
            SE_Stats effect = statuses.GetStatusEffect(SEMan.s_statusEffectFreezing) as SE_Stats
                ?? statuses.GetStatusEffect(SEMan.s_statusEffectCold) as SE_Stats;
            // When the active effect changes, the previous effect is restored first and a fresh
            // snapshot of the new one is taken. This keeps penalties from stacking on values that
            // were already modified.
            if (_coldEffect != effect)
            {
                ClearCold();
                if (effect == null) return;
                _coldEffect = effect;
                _coldBasis = (effect.m_healthRegenMultiplier, effect.m_staminaRegenMultiplier,
                    effect.m_eitrRegenMultiplier, effect.m_healthPerTick);
            }
            // Skips the rewrite when the same reduction is already applied. After a new snapshot,
            // _coldReduction is 0 from ClearCold, so any positive reduction is written.
            if (effect == null || _coldReduction == reduction) return;
            // Multipliers use 1 as their neutral value and health per tick uses 0, so ColdPenalty
            // moves each value toward "no penalty" as reduction grows.
            effect.m_healthRegenMultiplier = PlayerGearEffectRules.ColdPenalty(_coldBasis.health, 1f, reduction);
            effect.m_staminaRegenMultiplier = PlayerGearEffectRules.ColdPenalty(_coldBasis.stamina, 1f, reduction);
            effect.m_eitrRegenMultiplier = PlayerGearEffectRules.ColdPenalty(_coldBasis.eitr, 1f, reduction);
            effect.m_healthPerTick = PlayerGearEffectRules.ColdPenalty(_coldBasis.healthPerTick, 0f, reduction);
            _coldReduction = reduction;
        }

        /// <summary>
        /// Puts the snapshot back into the tracked effect and forgets it. Calling it with nothing
        /// tracked only zeroes the reduction.
        /// </summary>
        private static void ClearCold()
        {
            if (_coldEffect != null)
            {
                _coldEffect.m_healthRegenMultiplier = _coldBasis.health;
                _coldEffect.m_staminaRegenMultiplier = _coldBasis.stamina;
                _coldEffect.m_eitrRegenMultiplier = _coldBasis.eitr;
                _coldEffect.m_healthPerTick = _coldBasis.healthPerTick;
            }
            _coldEffect = null;
            _coldReduction = 0f;
        }

        /// <summary>
        /// Scales a hit's damage at the source. A tamed attacker gets the local player's tamed
        /// bonus if it is within 20 m of that player. A locally owned player attacker gets weapon
        /// afflictions, a stagger bonus and the best nearby party-damage aura.
        /// </summary>
        internal static void ApplyDamageBonuses(Character attacker, HitData hit)
        {
            if (_harmony == null || attacker == null) return;
            if (attacker.IsTamed())
            {
                var owner = Player.m_localPlayer;
                if (Owned(owner) && Vector3.Distance(attacker.transform.position, owner.transform.position) <= 20f)
                {
                    float tamed = Inscriptions.EquippedTotals(owner).TamedCreatureDamagePercent;
                    // For example, a 0.25 tamed bonus multiplies the hit by 1.25.
                    if (tamed > 0f) hit.ApplyModifier(1f + tamed);
                }
            }
            // A tamed creature is not a Player, so after its bonus it returns here.
            if (!(attacker is Player player) || !Owned(player)) return;
            var weapon = DualWield.HitWeapon(player, hit);
            // Each known weapon-kind fill on the weapon that struck is checked. The three ids each
            // roll their own affliction with the inscription's chance, so duplicate fills roll
            // more than once.
            if (weapon != null && InscriptionRules.TryRead(weapon.m_customData, out var inscriptionState))
                foreach (var fill in inscriptionState.Fills)
                    if (fill.Known && InscriptionRules.TryGet(fill.Id, out var inscription)
                        && inscription.Kind == InscriptionKind.Weapon)
                    {
                        if (inscription.Id == "I103") Afflictions.OnHit(hit, AfflictionKind.Burning, inscription.AfflictionChance, player);
                        if (inscription.Id == "I104") Afflictions.OnHit(hit, AfflictionKind.Frost, inscription.AfflictionChance, player);
                        if (inscription.Id == "I105") Afflictions.OnHit(hit, AfflictionKind.Spirit, inscription.AfflictionChance, player);
                    }
            var totals = Inscriptions.EquippedTotals(player);
            // For example, 0.2 stagger power turns a multiplier of 1 into 1.2.
            if (totals.StaggerPowerPercent > 0f) hit.m_staggerMultiplier *= 1f + totals.StaggerPowerPercent;
            float partyDamage = 0f;
            var origin = player.transform.position;
            // Takes the strongest aura among other players within 15 m rather than a sum.
            // Companions giving 0.1 and 0.15 yield a 1.15 modifier.
            foreach (var companion in Player.GetAllPlayers())
            {
                if (companion == player) continue;
                float value = PlayerGearEffects.NearbyValue(
                    companion, origin, PlayerGearEffects.PartyDamage, 15f);
                partyDamage = Math.Max(partyDamage, value);
            }
            if (partyDamage > 0f) hit.ApplyModifier(1f + partyDamage);
        }

        private static class Hooks
        {
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void DatabaseLoaded()
            {
                // Runs last after each ObjectDB.Awake, so the weather target is resolved again
                // whenever the database loads. SafeRegister.Run wraps the call under that name.
                SafeRegister.Run("Inscriptions.Weather", ResolveWeather);
            }

            // ---- burn duration: the fire dies sooner ---------------------------------
            [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect))]
            [HarmonyPostfix]
            private static void BurningTime(SE_Burning __instance, float dt)
            {
                // After the game's update, m_time gains dt·r/(1−r) more. That is the amount that
                // makes its total advance dt/(1−r) if the update adds dt, so a 30 s burn with r =
                // 0.25 ends after about 22.5 s.
                if (!Inscriptions.Enabled || __instance == null) return;
                if (!(__instance.m_character is Player player) || !Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.BurnTimeReduction > 0f)
                {
                    // The 0.05 floor keeps r near or above 1 from dividing by zero; r = 0.95 or
                    // more gives an extra of r/0.05, about 19 dt per frame.
                    float extra = totals.BurnTimeReduction / Math.Max(0.05f, 1f - totals.BurnTimeReduction);
                    __instance.m_time += dt * extra;
                }
            }

            // ---- sneaking: quieter footsteps -----------------------------------------
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_AddNoise))]
            [HarmonyPrefix]
            private static void ReduceSneakNoise(Character __instance, ref float range)
            {
                // Runs before the noise is recorded and only while crouching. Day and night
                // reductions add, so 0.3 + 0.2 at night halves range; the 0.9 cap leaves at least
                // a tenth of the noise.
                if (!Inscriptions.Enabled || range <= 0f) return;
                if (!(__instance is Player player) || !Owned(player) || !player.IsCrouching()) return;
                var totals = Inscriptions.EquippedTotals(player);
                bool night = EnvMan.instance != null && EnvMan.IsNight();
                float reduction = totals.SneakNoiseReduction + (night ? totals.NightSneakNoiseReduction : 0f);
                if (reduction > 0f) range *= 1f - Math.Min(0.9f, reduction);
            }

            [HarmonyPatch(typeof(Player), "UpdateStealth")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> StealthDetection(IEnumerable<CodeInstruction> instructions)
            {
                // Replaces the single Mathf.MoveTowards call in UpdateStealth with
                // MoveTowardsStealth, which takes the player as an extra last argument. If the
                // expected call site is not found, TranspileGuard.Optional decides the outcome.
                return TranspileGuard.Optional(instructions, code =>
                {
                    var move = AccessTools.Method(
                        typeof(Mathf), nameof(Mathf.MoveTowards), new[] { typeof(float), typeof(float), typeof(float) });
                    TranspileGuard.RequireSites(
                        code, instruction => instruction.Calls(move), 1, "Player stealth update");
                    int moveIndex = code.FindIndex(instruction => instruction.Calls(move));
                    // The three float arguments are already on the stack at the call, so loading
                    // 'this' just before it supplies the fourth parameter.
                    var loadPlayer = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels and exception blocks move to the inserted load, so any jump that
                    // targeted the call now lands before the argument is pushed and the stack
                    // stays balanced.
                    code[moveIndex].MoveLabelsTo(loadPlayer);
                    code[moveIndex].MoveBlocksTo(loadPlayer);
                    code[moveIndex].operand = AccessTools.Method(
                        typeof(Hooks), nameof(MoveTowardsStealth), new[]
                        {
                            typeof(float), typeof(float), typeof(float), typeof(Player)
                        });
                    code.Insert(moveIndex, loadPlayer);
                    return code;
                });
            }
            /// <summary>
            /// Drop-in replacement for the patched MoveTowards call. It shrinks the detection
            /// target by the player's daytime and night reductions before stepping toward it;
            /// unowned players get the unchanged result.
            /// </summary>
            private static float MoveTowardsStealth(float current, float target, float step, Player player)
            {
                if (Owned(player))
                {
                    var totals = Inscriptions.EquippedTotals(player);
                    target *= PlayerGearEffectRules.DetectionFactor(
                        totals.DetectionRangeReduction, totals.NightDetectionReduction,
                        EnvMan.instance != null && EnvMan.IsNight());
                }
                return Mathf.MoveTowards(current, target, step);
            }

            // ---- wetness hold time ---------------------------------------------------
            [HarmonyPatch(typeof(SE_Wet), nameof(SE_Wet.UpdateStatusEffect))]
            [HarmonyPostfix]
            private static void WetDuration(SE_Wet __instance, float   dt)
            {
                if (!Inscriptions.Enabled || __instance == null) return;
                if (!(__instance.m_character is Player player) || !Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                // PlayerGearEffectRules.WetExtraTime converts the wet or cold build-up reduction
                // into extra seconds added to m_time for this frame.
                __instance.m_time += PlayerGearEffectRules.WetExtraTime(dt, totals.WetColdBuildUpReduction);
            }

            // ---- poison duration -------------------------------------------------------
            [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.UpdateStatusEffect))]
            [HarmonyPostfix]
            private static void PoisonDuration(SE_Poison __instance, float dt)
            {
                if (!Inscriptions.Enabled || __instance == null) return;
                if (!(__instance.m_character is Player player) || !Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.PoisonTicksReduction > 0f)
                {
                    // Uses the same r/(1−r) scaling and 0.05 floor as the burn hook, so r = 0.5
                    // doubles how fast m_time advances.
                    float extra = totals.PoisonTicksReduction / Math.Max(0.05f, 1f - totals.PoisonTicksReduction);
                    __instance.m_time += dt * extra;
                }
            }

            // ---- lightning never staggers --------------------------------------------
            [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
            [HarmonyPrefix]
            private static bool PreventLightningStagger(Character __instance, ref float damage, HitData hit, bool __runOriginal = true)
            {
                // If an earlier prefix already skipped the original, this keeps it skipped instead
                // of re-enabling it.
                if (!__runOriginal) return false;
                if (!Inscriptions.Enabled || !(__instance is Player player) || !Owned(player)) return true;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.NoLightningStagger && hit != null && hit.m_damage.m_lightning > 0f)
                {
                    // Removes the hit's lightning part from the stagger damage. With 30 damage and
                    // 20 lightning, 10 passes on; if nothing remains, the original is skipped and
                    // no stagger is added.
                    damage -= hit.m_damage.m_lightning;
                    if (damage <= 0f) return false;
                }
                return true;
            }

            // ---- fall damage reduction --------------------------------------------------
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
            [HarmonyPostfix]
            private static void FallDamage(SEMan __instance, float baseDamage, ref float damage)
            {
                if (!Inscriptions.Enabled || damage <= 0f) return;
                if (!(__instance.m_character is Player player) || !Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                // Capping at 1 means a reduction of 1 or more removes fall damage and never makes
                // it negative.
                if (totals.FallDamageReduction > 0f)
                    damage *= 1f - Math.Min(1f, totals.FallDamageReduction);
            }

            // ---- jump height -------------------------------------------------------------
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectJumpMods))]
            [HarmonyPostfix]
            private static void JumpMods(SEMan __instance, ref Vector3 jump)
            {
                if (!Inscriptions.Enabled) return;
                if (!(__instance.m_character is Player player) || !Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                // Only the vertical component is scaled, so 0.2 raises jump height without
                // changing horizontal push.
                if (totals.JumpHeightPercent > 0f)
                    jump.y *= 1f + totals.JumpHeightPercent;
            }

            // ---- rested duration -----------------------------------------------------------
            [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
            [HarmonyPrefix]
            private static void RestedBefore(SE_Rested __instance, out (float ttl, float time) __state)
            {
                // Snapshot taken before UpdateTTL so the postfix can tell whether this call
                // refreshed the rested effect.
                __state = (__instance.m_ttl, __instance.m_time);
            }
            [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
            [HarmonyPostfix]
            private static void RestedDuration(SE_Rested __instance, (float ttl, float time) __state)
            {
                // Acts only on a refresh, so the bonus is added once per refresh and not on every
                // update. Ownership is checked directly rather than through Owned so trinket
                // duration still applies when inscriptions are disabled; the inscription minutes
                // then count as 0.
                if (!TrinketRules.RestedRefreshed(__state.ttl, __state.time, __instance.m_ttl, __instance.m_time)) return;
                if (!(__instance.m_character is Player player) || player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return;
                float inscription = Inscriptions.Enabled
                    ? Inscriptions.EquippedTotals(player).RestedDurationMinutes : 0f;
                __instance.m_ttl = TrinketRules.RestedDuration(__instance.m_ttl, inscription, Trinkets.Worn(player, 0));
            }

            // ---- food duration --------------------------------------------------------------
            [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
            [HarmonyPrefix]
            private static void FoodDuration(Player __instance, ref float dt, bool forceUpdate)
            {
                // Shrinking dt before the food timers run stretches food duration. With 0.5 the
                // timers see dt/1.5, so food lasts 1.5 times as long. Forced updates pass through
                // unchanged.
                if (forceUpdate || !Inscriptions.Enabled || !Owned(__instance)) return;
                var totals = Inscriptions.EquippedTotals(__instance);
                if (totals.FoodDurationPercent > 0f) dt /= 1f + totals.FoodDurationPercent;
            }

            // ---- paraglide ---------------------------------------------------------------------
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyWalkVelocity))]
            [HarmonyPostfix]
            private static void Glide(SEMan __instance, ref Vector3 vel)
            {
                if (!Inscriptions.Enabled) return;
                if (!(__instance.m_character is Player player) || !Owned(player)) return;
                // Landing resets the timer and the cost, so each airborne span gets a fresh glide
                // allowance.
                if (player.IsOnGround())
                {
                    _glideTimer = 0f;
                    _glideStaminaPaid = false;
                    return;
                }
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.GlideDuration <= 0f) return;
                // Gliding needs a downward velocity and a held jump button. The first frame of
                // each hold charges 10 stamina, and too little stamina means no glide that frame.
                if (vel.y < 0f && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")))
                {
                    if (!_glideStaminaPaid)
                    {
                        if (!player.HaveStamina(10f)) return;
                        player.UseStamina(10f);
                        _glideStaminaPaid = true;
                    }
                    // While under the allowed duration, the fall speed is clamped to at most 2.5
                    // m/s. Past the limit the hold continues without effect until landing.
                    if (_glideTimer < totals.GlideDuration)
                    {
                        _glideTimer += Time.deltaTime;
                        vel.y = Mathf.Max(vel.y, -2.5f);
                    }
                }
                else _glideStaminaPaid = false;
            }

            // ---- carapack: the bag weighs less ------------------------------------------
            [HarmonyPatch(typeof(Inventory), "UpdateTotalWeight")]
            [HarmonyPostfix]
            private static void AdjustTotalWeight(Inventory __instance, ref float ___m_totalWeight)
            {
                // Runs after the game totals the inventory and replaces that total with one
                // recomputed per item. It applies only to the inventory of a locally owned player,
                // found by matching each player's inventory.
                if (!Inscriptions.Enabled || __instance == null) return;
                Player owner = null;
                foreach (var p in Player.GetAllPlayers())
                    if (p != null && p.GetInventory() == __instance) { owner = p; break; }
                if (!Owned(owner)) return;
                var totals = Inscriptions.EquippedTotals(owner);
                if (totals.PackWeightReduction <= 0f && totals.OreWeightReduction <= 0f) return;
                float total = 0f;
                foreach (var item in __instance.GetAllItems())
                {
                    if (item == null || item.m_shared == null) continue;
                    float weight = item.GetWeight(-1);
                    // An item counts as ore if it cannot be teleported, or if its drop prefab name
                    // contains Ore or Scrap, ignoring case.
                    bool ore = !item.m_shared.m_teleportable || item.m_dropPrefab != null && (
                        item.m_dropPrefab.name.IndexOf("Ore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        item.m_dropPrefab.name.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0);
                    // The two reductions multiply, each capped at 0.9. With ore 0.5 and pack 0.2,
                    // a 10 kg ore stack counts as 10 × 0.5 × 0.8 = 4 kg.
                    if (ore && totals.OreWeightReduction > 0f)
                        weight *= 1f - Math.Min(0.9f, totals.OreWeightReduction);
                    if (totals.PackWeightReduction > 0f)
                        weight *= 1f - Math.Min(0.9f, totals.PackWeightReduction);
                    total += weight;
                }
                ___m_totalWeight = total;
            }
            [HarmonyPatch(typeof(Player), nameof(Player.IsEncumbered))]
            [HarmonyPostfix]
            private static void Encumbered(Player __instance, ref bool __result)
            {
                // Only revisits a true result; a player who is not encumbered stays that way. A
                // base limit of 300 with 0.1 becomes 330.
                if (!__result || !Inscriptions.Enabled || !Owned(__instance)) return;
                var totals = Inscriptions.EquippedTotals(__instance);
                if (totals.OverweightThresholdPercent > 0f)
                {
                    float max = __instance.GetMaxCarryWeight() * (1f + totals.OverweightThresholdPercent);
                    __result = __instance.GetInventory().GetTotalWeight() > max;
                }
            }

            // ---- swapping equipment ------------------------------------------------------
            [HarmonyPatch(typeof(Player), nameof(Player.QueueEquipAction))]
            [HarmonyPostfix]
            private static void EquipSpeed(Player __instance, ItemDrop.ItemData item)
            {
                if (!Inscriptions.Enabled || !Owned(__instance) || __instance.m_actionQueue == null) return;
                var totals = Inscriptions.EquippedTotals(__instance);
                // QueueEquipAction has just appended its action, so the last entry is checked
                // against the item before its duration is divided. With 0.5 a 1.5 s swap takes 1
                // s.
                if (totals.SwapSpeedPercent > 0f && __instance.m_actionQueue.Count > 0)
                {
                    var last = __instance.m_actionQueue[__instance.m_actionQueue.Count - 1];
                    if (last.m_item == item) last.m_duration /= 1f + totals.SwapSpeedPercent;
                }
            }
            [HarmonyPatch(typeof(Player), nameof(Player.QueueUnequipAction))]
            [HarmonyPostfix]
            private static void UnequipSpeed(Player __instance, ItemDrop.ItemData item)
            {
                if (!Inscriptions.Enabled || !Owned(__instance) || __instance.m_actionQueue == null) return;
                var totals = Inscriptions.EquippedTotals(__instance);
                // Same shortening as EquipSpeed, applied to the unequip action that was just
                // queued.
                if (totals.SwapSpeedPercent > 0f && __instance.m_actionQueue.Count > 0)
                {
                    var last = __instance.m_actionQueue[__instance.m_actionQueue.Count - 1];
                    if (last.m_item == item) last.m_duration /= 1f + totals.SwapSpeedPercent;
                }
            }

            // ---- more from plants -----------------------------------------------------------
            [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> PickYield(IEnumerable<CodeInstruction> instructions)
            {
                // After the first Ldarg_2, the loaded value stays on the stack as the helper's
                // first argument; this and argument 1 follow, and the helper's return replaces the
                // original value.
                return TranspileGuard.Optional(instructions, code =>
                {
                    TranspileGuard.RequireSites(
                        code, i => i.opcode == OpCodes.Ldarg_2, 1, "Pickable bonus addition");
                    int index = code.FindIndex(i => i.opcode == OpCodes.Ldarg_2) + 1;
                    code.InsertRange(index, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldarg_1),
                        new CodeInstruction(OpCodes.Call, AccessTools.Method(
                            typeof(Hooks), nameof(CounterweightYield), new[] { typeof(int), typeof(Pickable), typeof(long) }))
                    });
                    return code;
                });
            }
            /// <summary>
            /// Returns the adjusted bonus only on the pickable's owner, for a nonzero sender, and
            /// while the item can still be picked. Otherwise the bonus is unchanged.
            /// </summary>
            private static int CounterweightYield(int bonus, Pickable pick, long sender)
            {
                if (!Inscriptions.Enabled || sender == 0 || !pick.m_nview.IsOwner() || !pick.CanBePicked()) return bonus;
                foreach (var p in Player.GetAllPlayers())
                {
                    var nv = p.m_nview;
                    // Finds the living player whose ZDO owner is the sender. Its chance comes from
                    // equipped totals if this client owns it, or else from the float published on
                    // its ZDO.
                    if (nv == null || !nv.IsValid() || nv.GetZDO().GetOwner() != sender || p.IsDead()) continue;
                    float chance = nv.IsOwner()
                        ? Inscriptions.EquippedTotals(p).ForageYieldPercent
                        : nv.GetZDO().GetFloat(Inscriptions.ForageChanceKey, 0f);
                    // The first matching player decides; a zero chance stops the search and keeps
                    // the original bonus.
                    if (chance <= 0f) break;
                    return InscriptionRules.ForageYield(bonus, chance, UnityEngine.Random.value);
                }
                return bonus;
            }
            [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
            [HarmonyPostfix]
            private static void SwimSpeed(SEMan __instance, ref float speed)
            {
                if (!Inscriptions.Enabled) return;
                // Only swimming speed is scaled, so 0.3 makes swimming 1.3 times as fast and
                // leaves walking speed untouched.
                if (!(__instance.m_character is Player player) || !Owned(player) || !player.IsSwimming()) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.SwimSpeedPercent > 0f) speed *= 1f + totals.SwimSpeedPercent;
            }

            // ---- potions: mead heals more --------------------------------------------------
            [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.Setup))]
            [HarmonyPostfix]
            private static void PotionHealSetup(SE_Stats __instance, Character character)
            {
                if (!Inscriptions.Enabled || __instance == null) return;
                var player = character as Player;
                if (!Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                // Applies to every SE_Stats set up on an owned player that has a positive healing
                // tick, whatever its source. With 0.3, a 10 HP tick becomes 13.
                if (totals.PotionHealPercent > 0f && __instance.m_healthOverTimeTickHP > 0f)
                    __instance.m_healthOverTimeTickHP *= 1f + totals.PotionHealPercent;
            }

            // ---- map reveal radius ------------------------------------------------------------
            [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(Vector3), typeof(float) })]
            [HarmonyPrefix]
            private static void ExploreRadius(ref float radius)
            {
                // The radius is scaled by the local player's bonus whatever position is being
                // explored.
                if (!Inscriptions.Enabled) return;
                var player = Player.m_localPlayer;
                if (!Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.MapRevealRadiusPercent > 0f) radius *= 1f + totals.MapRevealRadiusPercent;
            }

            // ---- recover from stagger faster -----------------------------------------------------
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
            [HarmonyPostfix]
            private static void StaggerSpeed(Character __instance)
            {
                if (!Inscriptions.Enabled || !(__instance is Player player) || !Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.StaggerDurationReduction > 0f)
                {
                    // Speeds the animator by 1/(1−r) with a floor of 0.2, so r = 0.5 plays twice
                    // as fast and the most is 5 times.
                    float speed = 1f / Math.Max(0.2f, 1f - totals.StaggerDurationReduction);
                    __instance.m_zanim.SetSpeed(speed);
                }
            }

            // ---- ship: more speed --------------------------------------------------------
            [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
            [HarmonyPostfix]
            private static void SailForce(Ship __instance, ref Vector3 __result)
            {
                if (!Inscriptions.Enabled || __instance == null) return;
                // The pilot is the first locally owned player listed on board. Failing that, it is
                // the local player if the ship reports them aboard. The whole force vector is then
                // scaled.
                Player pilot = null;
                if (__instance.m_players != null)
                    foreach (var p in __instance.m_players)
                        if (p != null && Owned(p)) { pilot = p; break; }
                if (pilot == null && Player.m_localPlayer != null && __instance.IsPlayerInBoat(Player.m_localPlayer))
                    pilot = Player.m_localPlayer;
                if (pilot == null) return;
                var totals = Inscriptions.EquippedTotals(pilot);
                if (totals.SailSpeedPercent > 0f) __result *= 1f + totals.SailSpeedPercent;
            }

            // ---- food heal -----------------------------------------------------------------------
            [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
            [HarmonyPostfix]
            private static void OnEatFood(Player __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || !Inscriptions.Enabled || !Owned(__instance)) return;
                var totals = Inscriptions.EquippedTotals(__instance);
                // Healing requires a successful eat and an elapsed cooldown; each heal starts a
                // new 10 s cooldown.
                if (totals.EatRestoreHp > 0f && _eatHealCooldown <= 0f)
                {
                    _eatHealCooldown = 10f;
                    __instance.Heal(totals.EatRestoreHp, true);
                }
            }
            [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
            [HarmonyPostfix]
            private static void UpdateCooldowns(Character __instance, float dt)
            {
                // Runs for every character's fixed update but counts down only on the local
                // player's, so the cooldown ticks once per physics step.
                if (Player.m_localPlayer != null && __instance == Player.m_localPlayer && _eatHealCooldown > 0f)
                    _eatHealCooldown -= dt;
            }

            // ---- cart: pushes easier ---------------------------------------------------------------
            [HarmonyPatch(typeof(Vagon), nameof(Vagon.UpdateMass))]
            [HarmonyPostfix]
            private static void CartMass(Vagon __instance)
            {
                if (!Inscriptions.Enabled || __instance == null || __instance.m_attachedObject == null) return;
                var player = __instance.m_attachedObject.GetComponent<Player>();
                if (!Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.CartSlowdownReduction > 0f && __instance.m_container != null)
                {
                    float content = __instance.m_container.GetInventory().GetTotalWeight();
                    // Overrides the game's mass with base mass plus content weight, the content
                    // part cut by up to 90%. A second cut of half the reduction follows, floored
                    // at 10. Base 20, content 200, factor 0.1 and r 0.4 give 20 + 12 = 32, then
                    // 25.6.
                    float mass = __instance.m_baseMass + content * __instance.m_itemWeightMassFactor * (1f - Math.Min(0.9f, totals.CartSlowdownReduction));
                    mass = Math.Max(10f, mass * (1f - 0.5f * totals.CartSlowdownReduction));
                    __instance.SetMass(mass);
                }
            }

            // ---- weather: earlier storm warning -----------------------------------------------------
            internal static void WeatherWarningPostfix(ref bool __result, double now, object state)
            {
                // Can only turn a false result into true. It is not attribute-patched:
                // ResolveWeather attaches it to the method it found.
                if (__result || !Inscriptions.Enabled) return;
                var player = Player.m_localPlayer;
                if (!Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.StormWarningLeadSeconds <= 0f) return;
                // The warning id and time are read by field name through Traverse, since the state
                // arrives only as an object.
                var t = Traverse.Create(state);
                string warnId = t.Field("WarnId").GetValue<string>();
                double warnAt = t.Field("WarnAt").GetValue<double>();
                if (string.IsNullOrEmpty(warnId) || warnAt <= 0) return;
                float lead = 60f + totals.StormWarningLeadSeconds;
                // The warning window opens lead seconds early. With a 30 s bonus and warnAt 1000,
                // the result is true for now from 910 up to 1000.
                if (now >= warnAt - lead && now < warnAt) __result = true;
            }

            // ---- night vision ---------------------------------------------------------------
            [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SetEnv))]
            [HarmonyPostfix]
            private static void NightVision(EnvMan __instance, float nightInt)
            {
                if (!Inscriptions.Enabled || nightInt <= 0f) return;
                var player = Player.m_localPlayer;
                if (!Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                if (totals.NightVisionPercent > 0f)
                    RenderSettings.ambientLight *= 1f + totals.NightVisionPercent * nightInt;
            }

            // ---- skill growth -------------------------------------------------------------------
            [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
            [HarmonyPrefix]
            private static void RaiseSkill(Skills __instance, ref float factor)
            {
                if (!Inscriptions.Enabled) return;
                var player = __instance.m_player;
                if (!Owned(player)) return;
                var totals = Inscriptions.EquippedTotals(player);
                // Scaling the factor before RaiseSkill runs speeds growth; 0.25 gives 1.25 times
                // the normal gain.
                if (totals.SkillGainPercent > 0f) factor *= 1f + totals.SkillGainPercent;
            }
        }
    }
}
