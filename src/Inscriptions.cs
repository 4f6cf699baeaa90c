/*
 * Applies rolled inscription bonuses on gear to the player who wears it. OnRarityAssigned writes
 * the rolls into the item's custom data. Each item's fit and totals are cached in ItemValue
 * stores, and equipped sums are cached per player in a weak table and reused while HotRevision
 * counters and the worn items are unchanged. Harmony patches fold those totals into armor, food,
 * carry weight, stamina and speed modifiers, resistances, outgoing damage and tooltips. The
 * CustomFixedUpdate postfix publishes elite, rarity-find and forage chances to the owner's ZDO and
 * ticks the shared timers. Parry state passes from the BlockAttack prefix through AddStaggerDamage
 * to the postfix and finalizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    public static class Inscriptions
    {
        public static bool Enabled
        {
            // Enabled is false while the module is off, before Init, after teardown (when _on is
            // null), or when the toggle is off.
            get { return !TranspileGuard.Off(typeof(Inscriptions)) && _on != null && _on.Value; }
        }

        private static Setting<bool> _on;
        private static Harmony _harmony;
        /// <summary>
        /// The forage key is hashed once here. The other two keys stay strings and are passed to
        /// the ZDO by name.
        /// </summary>
        internal static readonly int ForageChanceKey = "cyribex.inscriptions.forageChance".GetStableHashCode();
        private const string EliteChanceKey = "cyribex.inscriptions.eliteChance";
        private const string RarityFindKey = "cyribex.inscriptions.rarityFind";
        /// <summary>
        /// These timers are in seconds, are shared by all players in this process, and are counted
        /// down only in Fixed for the local player.
        /// </summary>
        private static float _killHealCooldown;
        private static float _absorbCooldown;
        private static float _parryBuffTimer;
        /// <summary>
        /// The owned Humanoid whose BlockAttack is in progress. It is null outside a block and for
        /// blockers this client does not own.
        /// </summary>
        private static Humanoid _parryScope;
        private static bool _parryHasAttacker;
        private static bool _parryHeld;
        private static float _panicTimer;
        /// <summary>
        /// Reads the game's private m_blockTimer, which the parry check compares against the
        /// blocker's timed-block window.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        internal struct Fit
        {
            public bool InBodyArmor;
            public InscriptionKind Kind;
        }
        /// <summary>
        /// Keyed by item type and skill, so changing either recomputes the fit.
        /// </summary>
        private static readonly ItemValue<ItemDrop.ItemData, Fit> ItemFits =
            new ItemValue<ItemDrop.ItemData, Fit>();
        /// <summary>
        /// Keyed by a stamp of the item's custom data, so any change to the rolls recomputes the
        /// totals.
        /// </summary>
        private static readonly ItemValue<ItemDrop.ItemData, InscriptionTotals> ItemTotals =
            new ItemValue<ItemDrop.ItemData, InscriptionTotals>();

        internal static void GrantKillHeal(Player player, float bonus)
        {
            // For example, a bonus of 0.05 on 200 max health heals 10, then blocks further kill
            // heals for 1.5 seconds.
            if (bonus <= 0f || _killHealCooldown > 0f) return;
            _killHealCooldown = 1.5f;
            player.Heal(player.GetMaxHealth() * bonus, true);
        }
        internal static bool ParryHeld(Humanoid blocker)
        {
            // The parry verdict counts only for the same Humanoid that the BlockAttack prefix
            // recorded.
            return _parryHeld && ReferenceEquals(_parryScope, blocker);
        }

        public static void Init(SettingsPage page)
        {
            _on = page.Toggle("bonuses", "Bonuses", true);
            _harmony = new Harmony("miteren.cyribex.equipment.inscriptions");
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment inscriptions");
            ItemTips.Building += AddTooltip;
            // Teardown zeroes the published elite and find chances only when the local player's
            // view is valid and owned. The forage value is left as it is.
            Ledger.Add("equipment inscriptions state", () =>
            {
                ItemTips.Building -= AddTooltip;
                var view = Player.m_localPlayer?.m_nview;
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    view.GetZDO().Set(EliteChanceKey, 0f);
                    view.GetZDO().Set(RarityFindKey, 0f);
                }
                _on = null;
                _harmony = null;
                _killHealCooldown = 0;
                _absorbCooldown = 0;
                _parryBuffTimer = 0;
                _parryScope = null;
                _parryHeld = false;
                _panicTimer = 0;
                _wornSums = null;
            });
        }
        public static void OnRarityAssigned(ItemDrop.ItemData item, Tier tier)
        {
            if (item?.m_customData == null || TranspileGuard.Off(typeof(Inscriptions)) || !IsEligible(item)) return;
            // Rolls use Unity's global random, so results are not reproducible between calls.
            EnchantRules.RollBonuses(item.m_customData, FitOf(item).Kind, tier,
                () => UnityEngine.Random.value, FistwrightGear(item));
            // An equipped item's bonuses change immediately, so RepairStamps is told about it.
            if (item.m_equipped)
                RepairStamps.Changed(Player.m_localPlayer, item);
        }
        internal static bool FistwrightGear(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            // Item type and skill type are passed by their enum names.
            return shared != null && InscriptionRules.FistwrightWeapon(
                shared.m_itemType.ToString(), shared.m_skillType.ToString());
        }
        internal static bool FishingSkill(ItemDrop.ItemData item)
        {
            return item?.m_shared != null &&
                item.m_shared.m_skillType == Skills.SkillType.Fishing;
        }

        public static bool TryGet(ItemDrop.ItemData item, out InscriptionState state)
        {
            state = default(InscriptionState);
            return item != null && item.m_customData != null
                && InscriptionRules.TryRead(item.m_customData, out state);
        }

        internal static bool IsEligible(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            if (shared == null) return false;
            return InscriptionRules.IsEligible(
                shared.m_itemType.ToString(),
                item.m_dropPrefab != null ? item.m_dropPrefab.name : "",
                shared.m_name,
                shared.m_maxStackSize,
                FishingSkill(item),
                shared.m_useDurability,
                shared.m_durabilityDrain,
                GearEligibilityRules.HarvestToolOf(item));
        }
        internal static Fit FitOf(ItemDrop.ItemData item)
        {
            // The item must not be null, because this reads m_shared without a check.
            var shared = item.m_shared;
            // Shift binds tighter than XOR, so the skill sits in the high 32 bits. For example,
            // item type 3 with skill 1 gives 0x100000003.
            long key = (int)shared.m_itemType ^ (long)(int)shared.m_skillType << 32;
            if (ItemFits.TryGet(item, key, shared, item.m_dropPrefab, out var cached)) return cached;
            var type = shared.m_itemType.ToString();
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            var name = shared.m_name;
            var fishing = FishingSkill(item);
            var fit = new Fit
            {
                InBodyArmor = InscriptionRules.SumsIntoBodyArmor(type),
                Kind = InscriptionRules.KindOf(type, prefab, name, fishing)
            };
            return ItemFits.Keep(item, key, shared, item.m_dropPrefab, fit);
        }

        public static InscriptionTotals Totals(ItemDrop.ItemData item)
        {
            // Items with no custom data return empty totals without touching the cache.
            if (item == null || item.m_shared == null || item.m_customData == null ||
                item.m_customData.Count == 0) return default(InscriptionTotals);
            long stamp = TooltipSteps.DataStamp(item.m_customData);
            if (ItemTotals.TryGet(item, stamp, item.m_shared, item.m_dropPrefab, out var cached))
                return cached;
            return ItemTotals.Keep(item, stamp, item.m_shared, item.m_dropPrefab, ReadTotals(item));
        }

        private static InscriptionTotals ReadTotals(ItemDrop.ItemData item,
            InscriptionKind? filterKind = null)
        {
            if (!TryGet(item, out var state)) return default(InscriptionTotals);
            Tier tier;
            // An item with no rarity tier is treated as Common.
            if (!Rarity.TryGetTier(item, out tier)) tier = Tier.Common;
            return filterKind.HasValue
                ? InscriptionRules.TotalsFor(state, filterKind.Value, tier)
                : InscriptionRules.Totals(state, FitOf(item).Kind, tier);
        }
        internal static float PublishedEliteChance(Player player)
        {
            var view = player?.m_nview;
            var zdo = view != null ? view.GetZDO() : null;
            // Reads whatever the owner last published in Fixed; it is 0 while disabled or without
            // a ZDO.
            return Enabled && zdo != null
                ? RarityRules.InscriptionChance(zdo.GetFloat(EliteChanceKey))
                : 0f;
        }

        internal static float PublishedRarityFind(Player player, long killingBlowPeer)
        {
            var view = player != null ? player.m_nview : null;
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            bool owned = zdo != null && view.IsOwner();
            // The owning client uses its live equipped totals, while other clients only have the
            // published value and the ZDO owner. RarityRules then weighs these against the peer
            // that landed the killing blow.
            return RarityRules.AcceptedFindChance(
                Enabled, owned,
                owned ? EquippedTotals(player).RarityFindChance : 0f,
                zdo != null ? zdo.GetFloat(RarityFindKey) : 0f,
                zdo != null ? zdo.GetOwner() : 0L,
                killingBlowPeer);
        }

        /// <summary>
        /// Per-player cache of equipped sums. The three ints are the HotRevision counters when last
        /// stored, All holds the unfiltered sum, KindSum holds one filtered kind at a time, and
        /// Items and Stamps record the worn inputs.
        /// </summary>
        private sealed class WornSum
        {
            public int Inventory;
            public int Equipment;
            public int Data;
            public bool HasAll;
            public InscriptionTotals All;
            public bool HasKind;
            public InscriptionKind Kind;
            public InscriptionTotals KindSum;
            public ItemDrop.ItemData[] Items;
            public long[] Stamps;
        }

        /// <summary>
        /// Entries are removed automatically once their Player is collected. The table is created
        /// lazily and nulled on teardown, which drops every cached sum.
        /// </summary>
        private static System.Runtime.CompilerServices.ConditionalWeakTable<Player, WornSum> _wornSums;
        private static System.Runtime.CompilerServices.ConditionalWeakTable<Player, WornSum> WornSums()
        {
            return _wornSums ?? (_wornSums = new System.Runtime.CompilerServices.ConditionalWeakTable<Player, WornSum>());
        }

        public static InscriptionTotals EquippedTotals(Player player,
            InscriptionKind? filterKind = null)
        {
            var sum = new InscriptionTotals();
            if (player == null || TranspileGuard.Off(typeof(Inscriptions))) return sum;
            var inv = player.GetInventory();
            if (inv == null) return sum;
            int inventory = HotRevision.InventoryOf(inv);
            int equipment = HotRevision.EquipmentOf(player);
            int data = HotRevision.Data;
            WornSum worn;
            var worns = WornSums();
            if (!worns.TryGetValue(player, out worn))
            {
                worn = new WornSum();
                worns.Add(player, worn);
            }
            // The cache counts as fresh only when HotRevision is armed, all three counters match
            // the stored ones, and the recorded items and their data stamps are unchanged.
            bool fresh = HotRevision.Armed && PerfHotRules.WornFresh(
                inventory, equipment, data, worn.Inventory, worn.Equipment, worn.Data)
                && WornInputs.Same(worn.Items, worn.Stamps);
            if (!filterKind.HasValue)
            {
                if (fresh && worn.HasAll) return worn.All;
                worn.All = SumWorn(inv, null, worn);
                // HasAll is stored only while HotRevision is armed; otherwise every call sums
                // again.
                worn.HasAll = HotRevision.Armed;
                // After a recompute caused by changed inputs, the filtered slot is stale, so it is
                // invalidated.
                if (!fresh) worn.HasKind = false;
                Remember(worn, inventory, equipment, data);
                return worn.All;
            }
            // There is only one kind slot, so asking alternately for two kinds recomputes on every
            // call.
            if (fresh && worn.HasKind && worn.Kind == filterKind.Value) return worn.KindSum;
            worn.Kind = filterKind.Value;
            worn.KindSum = SumWorn(inv, filterKind.Value, worn);
            worn.HasKind = HotRevision.Armed;
            // Likewise, recomputing the kind sum on changed inputs invalidates the unfiltered sum.
            if (!fresh) worn.HasAll = false;
            Remember(worn, inventory, equipment, data);
            return worn.KindSum;
        }

        private static void Remember(WornSum worn, int inventory, int equipment, int data)
        {
            // Counters are stored only while armed, which matches the Has flags being set only
            // then.
            if (!HotRevision.Armed) return;
            worn.Inventory = inventory;
            worn.Equipment = equipment;
            worn.Data = data;
        }

        private static InscriptionTotals SumWorn(Inventory inv,
            InscriptionKind? filter, WornSum worn)
        {
            var equipped = inv.GetEquippedItems();
            // The worn items and stamps are recorded before summing, so the next freshness check
            // compares against exactly this input.
            WornInputs.Keep(equipped, out worn.Items, out worn.Stamps);
            var total = new InscriptionTotals();
            foreach (var it in equipped)
            {
                if (it == null || it.m_shared == null) continue;
                InscriptionState st;
                if (!TryGet(it, out st)) continue;
                Tier t;
                if (!Rarity.TryGetTier(it, out t)) t = Tier.Common;
                var one = filter.HasValue
                    ? InscriptionRules.TotalsFor(st, filter.Value, t)
                    : InscriptionRules.Totals(st, FitOf(it).Kind, t);
                // Per-item totals are added unclamped, and Clamp runs once on the combined sum, so
                // caps limit the total worn rather than each item.
                InscriptionCapRules.Add(ref total, one);
            }
            InscriptionCapRules.Clamp(ref total);
            return total;
        }

        /// <summary>
        /// Splits each equipped item's armor roll into body-piece armor or other armor, using the
        /// item's cached fit.
        /// </summary>
        private static void InscriptionArmor(Player player, out float body, out float outside)
        {
            body = outside = 0f;
            var inv = player.GetInventory();
            if (inv == null) return;
            foreach (var it in inv.GetEquippedItems())
            {
                if (it == null || it.m_shared == null) continue;
                float add = Totals(it).ArmorAdd;
                if (FitOf(it).InBodyArmor) body += add; else outside += add;
            }
        }
        private static float ArmorAddOutsideBodyPieces(Player player)
        {
            float body, outside;
            InscriptionArmor(player, out body, out outside);
            // Returns only the capped armor from pieces outside the body total; the postfix on
            // GetBodyArmor adds it.
            return InscriptionCapRules.ArmorAfterCap(body, outside);
        }


        /// <summary>
        /// Called inside GetBodyArmor just before ApplyArmorMods, so set
        /// bonuses and perks still apply on top of the capped gear armor.
        /// </summary>
        private static void CapBodyArmor(Player player, ref float armor)
        {
            if (!Enabled || player == null) return;
            float body, outside;
            InscriptionArmor(player, out body, out outside);
            // BodyTrim's result is added to the game's armor local, so a negative trim lowers the
            // value ApplyArmorMods receives.
            armor += InscriptionCapRules.BodyTrim(body, outside);
        }

        private static void AddTooltip(ItemDrop.ItemData item, ItemTooltip tooltip)
        {
            InscriptionState st;
            if (!Enabled || !TryGet(item, out st)) return;
            // The tier stays at its default when the item has no rarity.
            Tier tier; Rarity.TryGetTier(item, out tier);
            var rows = new List<(EnchantRules.Steer Category, string Name, string Compact)>();
            foreach (var f in st.Fills)
            {
                if (f.Empty) continue;
                InscriptionDef def;
                if (f.Known && InscriptionRules.TryGet(f.Id, out def))
                    rows.Add((EnchantRules.CategoryOf(def), def.ShownName,
                        InscriptionRules.CompactEffect(f, def, tier)));
                else tooltip.Bonuses.Add((Lang.T("equipment.tooltip_unknown_bonus", "Unknown bonus"), ""));
            }
            // Rows are ordered by category before being added, so enchantments of one category
            // appear together.
            foreach (var row in rows.OrderBy(entry => entry.Category))
                tooltip.Enchantments.Add((row.Name, row.Compact,
                    EnchantCompendium.CategoryHex(row.Category)));
        }

        /// <summary>Effect lines tinted with the item's rarity colour.</summary>
        internal static List<string> EffectLines(ItemDrop.ItemData item)
        {
            InscriptionState st;
            if (!Enabled || !TryGet(item, out st) || st.Count <= 0) return null;
            // Without a tier the lines use a neutral grey.
            string hex = Rarity.TryGetTier(item, out var t) ? RarityStyle.Hex(t) : "#a6a6a6";
            return InscriptionRules.TooltipLines(st, t, hex);
        }

        public static string Describe(ItemDrop.ItemData item)
        {
            InscriptionState st;
            if (!TryGet(item, out st)) return "inscriptions=none";
            var parts = new List<string> { "inscriptions=" + st.Count };
            for (int i = 0; i < st.Count; i++)
                parts.Add("i" + i + "=" + (st.Fills[i].Empty ? "empty" : st.Fills[i].Raw));
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>Held item if eligible, else the first eligible equipped item.</summary>
        public static ItemDrop.ItemData GetTargetItem(Player player)
        {
            if (player == null) return null;
            // The right-hand item is preferred over the left.
            var held = player.RightItem ?? player.LeftItem;
            if (IsEligible(held)) return held;
            var inv = player.GetInventory();
            if (inv != null)
                foreach (var it in inv.GetEquippedItems())
                    if (IsEligible(it)) return it;
            // If nothing is eligible, the held item is returned anyway, and it may be null.
            return held;
        }

        private static bool Equipped(ItemDrop.ItemData item) { return item != null && item.m_equipped; }
        private static bool Owned(Character ch)
        {
            return ch != null && ch.m_nview != null && ch.m_nview.IsValid() && ch.m_nview.IsOwner();
        }

        private static class Patches
        {
            private static readonly TooltipStep<ItemDrop.ItemData> TipStep =
                new TooltipStep<ItemDrop.ItemData>();

            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            private static void SceneReady() { RepairStamps.Register(); }

            // Armor rolls add to the equipped item's own rating.
            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
            [HarmonyPostfix]
            [HarmonyPriority(200)]
            private static void GetArmor(ItemDrop.ItemData __instance, ref float __result)
            {
                // Only equipped items add their roll, so an item's armor shows without the bonus
                // when unequipped.
                if (!Enabled || !Equipped(__instance)) return;
                var t = Totals(__instance);
                if (t.ArmorAdd > 0f) __result += t.ArmorAdd;
            }

            // Stat lines under the tooltip.
            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
                new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
            [HarmonyPostfix]
            [HarmonyPriority(200)]
            private static void GetTooltip(ItemDrop.ItemData item, bool appending, ref string __result)
            {
                // Appended tooltips and reads of the native details are left alone, so the effect
                // lines are added once.
                if (appending || ItemTips.ReadingNativeDetails(item) || !Enabled
                    || item == null || item.m_customData == null || item.m_customData.Count == 0) return;
                var stamp = TooltipSteps.DataStamp(item.m_customData);
                // The cache key is the incoming text plus the data stamp, so identical input
                // reuses the finished string.
                if (TipStep.TryGet(item, __result, stamp, 0, 0, out var cached))
                {
                    __result = cached;
                    return;
                }

                var lines = EffectLines(item);
                string body = lines == null || lines.Count == 0
                    ? __result
                    : __result + "\n" + string.Join("\n", lines);
                __result = TipStep.Keep(item, __result, stamp, 0, 0, body);
            }

            [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
            [HarmonyPostfix]
            private static void FoodValue(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                // Only health and stamina are raised; eitr is passed through unchanged.
                hp += t.MaxHealth;
                stamina += t.MaxStamina;
            }

            // Body-piece armor is trimmed right before the game's armor
            // modifiers run, by calling CapBodyArmor on the local it passes.
            [HarmonyPatch(typeof(Player), "GetBodyArmor")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> CapArmorBeforeModifiers(IEnumerable<CodeInstruction> instructions)
            {
                var codes = new List<CodeInstruction>(instructions);
                MethodInfo applyMods = AccessTools.Method(typeof(SEMan), "ApplyArmorMods");
                int at = -1;
                int hits = 0;
                // Every ApplyArmorMods call is counted, because the insert point is valid only if
                // exactly one exists.
                for (int i = 0; i < codes.Count; i++)
                {
                    if (codes[i].Calls(applyMods))
                    {
                        at = i;
                        hits++;
                    }
                }
                if (hits != 1 || at < 3)
                    throw new InvalidOperationException("Body armor modifiers changed");
                // The instruction just before the call must load the armor local's address; that
                // same address is passed to CapBodyArmor.
                var armorRef = codes[at - 1];
                if (armorRef.opcode != OpCodes.Ldloca && armorRef.opcode != OpCodes.Ldloca_S)
                    throw new InvalidOperationException("Body armor modifiers changed");
                // Walks back to the nearest ldarg.0 before the call and inserts there, so
                // CapBodyArmor adjusts the local before the call's arguments are loaded.
                int start = at - 1;
                while (start > 0 && codes[start].opcode != OpCodes.Ldarg_0) start--;
                if (codes[start].opcode != OpCodes.Ldarg_0)
                    throw new InvalidOperationException("Body armor modifiers changed");
                // Inserts ldarg.0, the armor local's address and a call, which matches
                // CapBodyArmor(Player, ref float).
                codes.InsertRange(start, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(armorRef.opcode, armorRef.operand),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Inscriptions), "CapBodyArmor"))
                });
                return codes;
            }

            [HarmonyPatch(typeof(Player), "GetBodyArmor")]
            [HarmonyPostfix]
            [HarmonyPriority(600)]
            private static void GetBodyArmor(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                float add = ArmorAddOutsideBodyPieces(__instance);
                // The total is clamped at zero, so a negative adjustment never yields negative
                // armor.
                if (add != 0f) __result = Math.Max(0f, __result + add);
            }

            [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
            [HarmonyPostfix]
            private static void GetMaxCarryWeight(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                if (t.MaxCarryWeight > 0f) __result += t.MaxCarryWeight;
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
            [HarmonyPostfix]
            private static void GetEquipmentMovementModifier(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                if (t.MoveSpeedPercent > 0f) __result += t.MoveSpeedPercent;
                // Panic speed applies only while the 4-second panic timer set in Damaged is
                // running.
                if (_panicTimer > 0f && t.PanicMoveSpeedPercent > 0f) __result += t.PanicMoveSpeedPercent;
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentRunStaminaModifier")]
            [HarmonyPostfix]
            private static void GetEquipmentRunStaminaModifier(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                // Reductions are subtracted from the modifier; for example, 0 with a 0.1 reduction
                // becomes -0.1.
                if (t.RunStaminaDrainPercent > 0f) __result -= t.RunStaminaDrainPercent;
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentSwimStaminaModifier")]
            [HarmonyPostfix]
            private static void GetEquipmentSwimStaminaModifier(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                if (t.SwimStaminaReduction > 0f) __result -= t.SwimStaminaReduction;
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentDodgeStaminaModifier")]
            [HarmonyPostfix]
            private static void GetEquipmentDodgeStaminaModifier(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                if (t.DodgeStaminaReduction > 0f) __result -= t.DodgeStaminaReduction;
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentAttackStaminaModifier")]
            [HarmonyPostfix]
            private static void GetEquipmentAttackStaminaModifier(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                if (t.AttackStaminaReduction > 0f) __result -= t.AttackStaminaReduction;
            }

            [HarmonyPatch(typeof(Player), "GetEquipmentBlockStaminaModifier")]
            [HarmonyPostfix]
            private static void GetEquipmentBlockStaminaModifier(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedTotals(__instance);
                if (t.BlockStaminaReduction > 0f) __result -= t.BlockStaminaReduction;
            }

            // Elemental and poison resistance apply after the game's own
            // resistances, each capped at 60% of the damage type.
            // Wardstone softens one big hit per cooldown.
            [HarmonyPatch(typeof(HitData), "ApplyResistance")]
            [HarmonyPostfix]
            [HarmonyPriority(200)]
            private static void IncomingInscriptionResistanceAndWard(HitData __instance)
            {
                if (!Enabled) return;
                var victim = Sockets.IncomingVictim(__instance);
                if (victim == null) return;
                var wt = EquippedTotals(victim);
                // Each resistance multiplies what remains of that damage type. Frost can be
                // reduced twice: FrostResist 0.3 with FrostDamageReduction 0.2 leaves 0.7 × 0.8 =
                // 0.56 of the frost.
                if (wt.FireResist > 0f)
                    __instance.m_damage.m_fire *= 1f - Math.Min(InscriptionCapRules.Caps.FireResist, wt.FireResist);
                if (wt.FrostResist > 0f)
                    __instance.m_damage.m_frost *= 1f - Math.Min(InscriptionCapRules.Caps.FrostResist, wt.FrostResist);
                if (wt.FrostDamageReduction > 0f)
                    __instance.m_damage.m_frost *= 1f - Math.Min(InscriptionCapRules.Caps.FrostDamageReduction, wt.FrostDamageReduction);
                if (wt.PoisonResist > 0f)
                    __instance.m_damage.m_poison *= 1f - Math.Min(InscriptionCapRules.Caps.PoisonResist, wt.PoisonResist);
                if (wt.LightningResist > 0f)
                    __instance.m_damage.m_lightning *= 1f - Math.Min(InscriptionCapRules.Caps.LightningResist, wt.LightningResist);
                // The ward is considered only when the player has a shield roll and no cooldown is
                // running.
                if (wt.AbsorbShield <= 0f || _absorbCooldown > 0f) return;
                float mult = InscriptionRules.WardstoneDamageMultiplier(
                    __instance.GetTotalDamage(), wt.AbsorbShield);
                // A multiplier of 1 or more leaves the hit untouched and does not start the
                // 30-second cooldown.
                if (mult >= 1f) return;
                __instance.ApplyModifier(mult);
                _absorbCooldown = 30f;
            }

            // Outgoing: low-hp, ranged, unarmed and parry damage, no RNG.
            [HarmonyPatch(typeof(Character), "Damage")]
            [HarmonyPrefix]
            private static void OutgoingDamage(Character __instance, HitData hit)
            {
                // As a prefix, these multipliers scale the hit before Character.Damage processes
                // it.
                if (!Enabled || hit == null || __instance == null) return;
                var attacker = hit.GetAttacker();
                var player = attacker as Player;
                if (player != null && Owned(player))
                {
                    var atk = EquippedTotals(player);
                    // For example, a 0.2 low-health bonus below 40% health and a 0.1 parry buff
                    // together give 1.2 × 1.1 = 1.32 times the damage.
                    if (atk.LowHpDamagePercent > 0f && player.GetHealthPercentage() < 0.4f)
                        hit.ApplyModifier(1f + atk.LowHpDamagePercent);
                    var carried = DualWield.HitWeapon(player, hit);
                    var carriedShared = carried != null ? carried.m_shared : null;
                    bool weaponRanged = carriedShared != null &&
                        carriedShared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
                    bool weaponUnarmed = carriedShared != null &&
                        (carriedShared.m_itemType == ItemDrop.ItemData.ItemType.Hands ||
                         carriedShared.m_skillType == Skills.SkillType.Unarmed);
                    float offRanged, offUnarmed;
                    bool dual = DualWield.TryCarried(out offRanged, out offUnarmed);
                    // The ranged and unarmed percents depend on the hit weapon and, when dual
                    // wielding, on the carried off-hand values.
                    float ranged = ProjectileCarryRules.PercentAtImpact(dual,
                        weaponRanged, offRanged, weaponRanged, atk.RangedDamagePercent);
                    float bare = ProjectileCarryRules.PercentAtImpact(dual,
                        weaponUnarmed, offUnarmed, weaponUnarmed, atk.UnarmedDamagePercent);
                    // Ranged and unarmed bonuses exclude each other, and ranged wins when both are
                    // positive.
                    if (ranged > 0f) hit.ApplyModifier(1f + ranged);
                    else if (bare > 0f) hit.ApplyModifier(1f + bare);
                    if (_parryBuffTimer > 0f && atk.ParryDamageBuffPercent > 0f)
                        hit.ApplyModifier(1f + atk.ParryDamageBuffPercent);
                }
                // Runs for every attacker, not just owned players.
                InscriptionHooksPlayer.ApplyDamageBonuses(attacker, hit);
            }

            // Incoming (owner applies damage): panic trigger on big hits.
            [HarmonyPatch(typeof(Character), "ApplyDamage")]
            [HarmonyPostfix]
            private static void Damaged(Character __instance, HitData hit)
            {
                if (!Enabled || hit == null) return;
                var victim = __instance as Player;
                if (victim != null && Owned(victim))
                {
                    // Any hit of 20 total damage or more starts the panic window, but only while a
                    // panic speed roll is worn.
                    if (EquippedTotals(victim).PanicMoveSpeedPercent > 0f
                        && hit.GetTotalDamage() >= 20f) _panicTimer = 4f;
                }
            }

            [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
            [HarmonyPrefix]
            private static void BlockPrefix(Humanoid __instance, Character attacker)
            {
                // Owned blockers only, so parry verdicts are never recorded for remote characters.
                _parryScope = __instance != null && Owned(__instance) ? __instance : null;
                _parryHasAttacker = attacker != null;
                _parryHeld = false;
            }

            [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
            [HarmonyPostfix]
            private static void StaggerJudged(Character __instance, bool __result)
            {
                // Only the stagger check of the Humanoid now blocking is judged.
                if (_parryScope == null || !ReferenceEquals(__instance, _parryScope)) return;
                var player = __instance as Player;
                var blocker = player == null ? null : player.GetCurrentBlocker();
                var shared = blocker == null ? null : blocker.m_shared;
                if (shared == null) return;
                // __result is the game's own stagger result from AddStaggerDamage, combined here
                // with the block timer, stamina and whether there was an attacker.
                _parryHeld = InscriptionRules.IsSuccessfulParry(
                    shared.m_timedBlockBonus, BlockTimer(_parryScope), __result,
                    player.HaveStamina(0f), _parryHasAttacker);
            }
            // Inscriptions read the GAME's own timed-block verdict (height,
            // weapon switching, proper blocker) via AddStaggerDamage,
            // instead of restating its chronology from the finished swing.
            [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
            [HarmonyPostfix]
            private static void BlockPostfix(Humanoid __instance, bool __result)
            {
                // The verdict is read before the finalizer clears it.
                bool parried = ParryHeld(__instance);
                if (!__result || !parried || !Enabled || __instance == null || !Owned(__instance)) return;
                var player = __instance as Player;
                if (player != null && EquippedTotals(player).ParryDamageBuffPercent > 0f)
                    _parryBuffTimer = 3f;
            }

            [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
            [HarmonyFinalizer]
            private static void BlockDone()
            {
                // As a finalizer, this runs even when BlockAttack throws, so a parry verdict never
                // carries over to the next block.
                _parryScope = null;
                _parryHeld = false;
            }

            // Per owned-player tick: regen, published chances, timers.
            [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
            [HarmonyPostfix]
            private static void Fixed(Character __instance, float dt)
            {
                if (__instance == null) return;
                var player = __instance as Player;
                if (player != null && Owned(player))
                {
                    // Totals are computed for every owned player, even when disabled, because
                    // publishing below still writes zeros.
                    var t = EquippedTotals(player);
                    if (ReferenceEquals(player, Player.m_localPlayer))
                    {
                        var view = __instance.m_nview;
                        if (view != null && view.IsValid() && view.IsOwner())
                        {
                            PlayerGearEffects.Refresh(player, view.GetZDO(), t);
                            InscriptionHooksPlayer.RefreshCold(player,
                                Enabled ? t.WetColdBuildUpReduction : 0f);
                            float chance = Enabled ? RarityRules.InscriptionChance(t.EliteDropChancePercent) : 0f;
                            // Each ZDO value is written only when it differs from the stored one.
                            // Disabled publishes 0 for all three.
                            if (view.GetZDO().GetFloat(EliteChanceKey) != chance)
                                view.GetZDO().Set(EliteChanceKey, chance);
                            float find = Enabled ? RarityRules.FindChance(t.RarityFindChance) : 0f;
                            if (view.GetZDO().GetFloat(RarityFindKey) != find)
                                view.GetZDO().Set(RarityFindKey, find);
                            float forage = Enabled ? t.ForageYieldPercent : 0f;
                            if (view.GetZDO().GetFloat(ForageChanceKey) != forage)
                                view.GetZDO().Set(ForageChanceKey, forage);
                        }
                    }
                    // Regeneration is scaled by the frame's dt, so HealthRegen is per second.
                    if (Enabled && t.HealthRegen > 0f) player.Heal(t.HealthRegen * dt, false);
                    if (Enabled && t.StaminaRegenPercent > 0f)
                        player.AddStamina(InscriptionRules.StaminaRecoveryPerSecond(
                            t.StaminaRegenPercent) * dt);
                }
                // All four timers are static and count down only in the local player's update.
                if (Player.m_localPlayer != null && __instance == Player.m_localPlayer)
                {
                    if (_killHealCooldown > 0f) _killHealCooldown -= dt;
                    if (_absorbCooldown > 0f) _absorbCooldown -= dt;
                    if (_parryBuffTimer > 0f) _parryBuffTimer -= dt;
                    if (_panicTimer > 0f) _panicTimer -= dt;
                }
            }
        }
    }
}
