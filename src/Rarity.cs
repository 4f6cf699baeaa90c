using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx.Configuration;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Rare gear. A tier scales a weapon's damage or the armor's numbers, the block
    /// and the durability, and gives the item a name colour of its own.
    /// </summary>
    /// <remarks>
    /// Rolled once a craft resolves, onto the result, and onto a cooked meal.
    /// Sequential crafting raises the result's quality rather than building a new
    /// item, so an upgrade carries the bench item's data over to the result.
    /// The tier is written into the item's own custom-data dictionary, so it
    /// survives the save and the inventory, and travels with the item to the next
    /// owner.
    /// </remarks>
    public static class Rarity
    {
        private static Setting<bool> _on;
        private static Setting<float> _craftChance;
        private static Setting<float> _craftPerBoss;
        private static Setting<float>[] _stat;
        private static Setting<float>[] _durability;
        private static Harmony _harmony;
        private static int _version;

        /// <summary>The settings whose change makes a shown tooltip recompute.</summary>
        private static readonly List<Setting> Watched = new List<Setting>();

        /// <summary>
        /// One shared delegate, so the teardown's -= removes exactly the handler each Watch added.
        /// Raising the version and invalidating the tooltip steps makes every shown tooltip
        /// recompute.
        /// </summary>
        private static readonly Action Bump = () => { _version++; TooltipSteps.Invalidate(); };

        /// <summary>
        /// False after the teardown nulls _on, while the transpile guard has switched this class
        /// off, or when the toggle is off. Every patch below checks it first.
        /// </summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(Rarity)) && _on != null && _on.Value;
        public static int Version => _version;

        public static void Init(SettingsPage page, ConfigFile config)
        {
            _on = page.Toggle("rarity", "Item rarity", true);
            _craftChance = page.Slider("rarity_craft_chance", "Craft rarity chance", 3f, 0f, 100f, 0.5f);
            _craftPerBoss = page.Slider("rarity_craft_per_boss", "Craft rarity per boss", 1.5f, 0f, 100f, 0.5f);
            // Runs after the two craft sliders are created, because it looks up their entries by
            // the same keys.
            RarityConfig.MigrateCraftDefaults(config);
            int tiers = RarityRules.Tiers.Length;
            _stat = new Setting<float>[tiers];
            _durability = new Setting<float>[tiers];
            for (int i = 0; i < tiers; i++)
            {
                string name = RarityRules.Defs[i].Name;
                string key = name.ToLowerInvariant();
                // Index 0 is the base tier and gets no sliders, so its array slots stay null and
                // Stat and Durability fall back to 1.
                if (i == 0) continue; // base
                // Stat multipliers range from 1 to 3 and durability from 1 to 4, in steps of 0.05,
                // so no tier can weaken an item.
                _stat[i] = page.Slider("rarity_stat_" + key, name + " damage, armor and block", RarityRules.DefaultStatMultipliers[i], 1f, 3f, 0.05f);
                _durability[i] = page.Slider("rarity_durability_" + key, name + " durability", RarityRules.DefaultDurabilityMultipliers[i], 1f, 4f, 0.05f);
            }

            Watch(_on);
            // Turning rarity on or off changes what the socket dots show, so the slots refresh.
            _on.Changed += RefreshSocketDots;
            // Starts at 1 because slot 0 holds no setting to watch.
            for (int i = 1; i < tiers; i++)
            {
                Watch(_stat[i]);
                Watch(_durability[i]);
            }

            _harmony = new Harmony("miteren.cyribex.equipment.rarity");
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment rarity");

            // Yields null when rarity is off, the item has no tier, or the tier's hex does not
            // parse.
            Func<ItemDrop.ItemData, Color?> nameColor = item =>
                Enabled && TryGetTier(item, out var owned)
                && ColorUtility.TryParseHtmlString(RarityStyle.Hex(owned), out var colour) ? colour : (Color?)null;
            ItemTips.NameColorProvider = nameColor;

            ItemTips.Building += AddTooltip;
            // The teardown undoes every hook Init added. It nulls the settings so Enabled reads
            // false, and it clears the craft and cook flags so none leaks past unloading.
            Ledger.Add("equipment rarity state", () =>
            {
                ItemTips.Building -= AddTooltip;
                // Clears the provider only if it is still this one, so a provider installed later
                // is left in place.
                if (ItemTips.NameColorProvider == nameColor) ItemTips.NameColorProvider = null;
                _crafting = false;
                _cooking = false;
                _cookingPlayer = null;
                _cooked = null;
                _upgrading = false;
                _upgradeItem = null;
                if (_on != null) _on.Changed -= RefreshSocketDots;
                foreach (Setting setting in Watched) setting.Changed -= Bump;
                Watched.Clear();
                _on = null; _craftPerBoss = null; _craftChance = null; _durability = null; _stat = null;
            });
        }

        private static void Watch(Setting setting) { setting.Changed += Bump; Watched.Add(setting); }

        private static void RefreshSocketDots() => ItemSlots.SocketsChanged();

        /// <summary>The tier of an item, base for none.</summary>
        public static bool TryGetTier(ItemDrop.ItemData item, out Tier tier)
        {
            tier = Tier.Common;
            // An empty or missing dictionary returns false without reading, and tier stays Common.
            return item != null && item.m_customData != null && item.m_customData.Count > 0
                && RarityRules.TryReadTier(item.m_customData, out tier);
        }

        public static bool TryGet(ItemDrop.ItemData item, out RarityData rarity)
        {
            rarity = default;
            return item != null && item.m_customData != null && item.m_customData.Count > 0
                && RarityRules.TryRead(item.m_customData, out rarity);
        }

        /// <summary>Whether an item can carry a rarity, by its shared data.</summary>
        public static bool IsEligible(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData shared = item != null ? item.m_shared : null;
            return shared != null && RarityRules.IsEligible(shared.m_itemType.ToString(), shared.m_maxStackSize, shared.m_useDurability, shared.m_durabilityDrain, GearEligibilityRules.HarvestToolOf(item));
        }

        public static void Set(ItemDrop.ItemData item, RarityData rarity)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // Expendable items never carry a tier, so Set writes nothing for them.
            if (shared != null && GearEligibilityRules.IsExpendable(shared.m_itemType.ToString(), shared.m_useDurability, shared.m_durabilityDrain)) return;
            item.m_customData ??= new Dictionary<string, string>();
            // Remember the old ceiling before the first stamp can lower it, so a legacy bench state can restore it.
            if (GearEligibilityRules.HarvestToolOf(item) == HarvestToolKind.None && TryGetTier(item, out Tier before)) SocketRules.RememberLegacyCut(item.m_customData, before);
            // The tier must be written before the next line, because the GetMaxDurability postfix
            // reads it and scales the maximum by the new tier.
            RarityRules.Write(item.m_customData, rarity);
            // A stamped item starts full at its scaled maximum. For example, a base of 200 with a
            // 1.5 multiplier gives 300.
            item.m_durability = item.GetMaxDurability();
            // Sockets and inscriptions are told after the write, so they see the new tier.
            Sockets.OnRarityAssigned(item, rarity.Tier);
            Inscriptions.OnRarityAssigned(item, rarity.Tier);
            DataRevision.Touch();
        }

        /// <summary>Announce an edit some other party made to this item, so an instance the game still holds refreshes; Set notices its own.</summary>
        public static void NoteDataChanged() => DataRevision.Touch();

        public static void Clear(ItemDrop.ItemData item)
        {
            RarityRules.Clear(item.m_customData);
            // Runs after the tier is removed, so the maximum reads unscaled. A durability of 300
            // on a base-200 item comes down to 200.
            item.m_durability = RarityRules.ClampDurability(item.m_durability, item.GetMaxDurability());
            DataRevision.Touch();
        }

        /// <summary>Lower the durability of every item a player carries to its maximum; returns how many changed.</summary>
        public static int ClampPlayer(Player player)
        {
            // A missing player or inventory changes nothing and returns 0.
            if (player == null || player.GetInventory() == null) return 0;
            int changed = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item == null || item.m_shared == null || !item.m_shared.m_useDurability) continue;
                float max = item.GetMaxDurability();
                float clamped = RarityRules.ClampDurability(item.m_durability, max);
                // Only items whose value actually moved are counted.
                if (clamped != item.m_durability) { item.m_durability = clamped; changed++; }
            }
            return changed;
        }

        private static void AddTooltip(ItemDrop.ItemData item, ItemTooltip tooltip)
        {
            // The tier name and colour are set even for Common.
            if (!Enabled || !TryGet(item, out RarityData rarity)) return;
            Tier tier = rarity.Tier;
            tooltip.Rarity = RarityStyle.Def(tier).Name;
            if (ColorUtility.TryParseHtmlString(RarityStyle.Hex(tier), out Color colour)) tooltip.RarityColor = colour;
            // Keys starting with $inventory_ are scaled by the damage roll.
            if (tier == Tier.Common) return; // a base roll adds nothing the base values do not show

            foreach (TooltipStat stat in tooltip.Stats)
            {
                // The durability the item shows, the base times the multiplier, so
                // the tooltip agrees with the bar beneath the icon.
                if (stat.Key == "$item_durability") stat.ScaleUpgrade(DurabilityMultiplier(rarity));
                else if (stat.Key.StartsWith("$inventory_", StringComparison.Ordinal))
                    stat.ScaleUpgrade(StatMultiplier(item, rarity, rarity.Damage));
                else if (stat.Key == "$item_armor") stat.ScaleUpgrade(StatMultiplier(item, rarity, rarity.Armor));
                else if (stat.Key == "$item_blockarmor") stat.ScaleUpgrade(StatMultiplier(item, rarity, rarity.Block));
            }
        }

        /// <summary>
        /// Combines the tier's configured multiplier with the item's own roll.
        /// </summary>
        public static float StatMultiplier(RarityData r, float roll) => RarityRules.Effective(Stat(r.Tier), roll);

        /// <summary>The multiplier a stat is read with, unit one for a harvest tool.</summary>
        internal static float StatMultiplier(ItemDrop.ItemData item, RarityData rarity, float roll) =>
            GearEligibilityRules.HarvestToolOf(item) == HarvestToolKind.None ? StatMultiplier(rarity, roll) : 1f;
        /// <summary>
        /// Unlike the stats, durability is scaled for harvest tools too.
        /// </summary>
        public static float DurabilityMultiplier(RarityData r) => RarityRules.Effective(Durability(r.Tier), r.Durability);

        /// <summary>What a crafted result rolls, by what the world says.</summary>
        public static RarityData? Roll(Player player) => RarityRules.RollCraft(
            CraftBosses(player), _craftChance.Value, _craftPerBoss.Value, () => UnityEngine.Random.value);

        /// <summary>A searched container's rarity, rolled at the chance a craft has with that many bosses.</summary>
        internal static RarityData? RollChest(int bosses) => RarityRules.RollLoot(bosses,
            RarityRules.CraftChance(RarityRules.CraftBossCount(bosses), _craftChance.Value, _craftPerBoss.Value),
            () => UnityEngine.Random.value);

        /// <summary>
        /// When there is no ZoneSystem instance, every boss key reads false.
        /// </summary>
        public static int CraftBosses(Player player) => RarityRules.CraftBosses(
            key => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key));

        public static string Describe(ItemDrop.ItemData item)
        {
            if (!TryGet(item, out RarityData r)) return "tier=none";
            return "tier=" + r.Tier + " damage=" + StatMultiplier(item, r, r.Damage).ToString("0.000") + " armor="
                + StatMultiplier(item, r, r.Armor).ToString("0.000") + " block=" + StatMultiplier(item, r, r.Block).ToString("0.000")
                + " durability=" + DurabilityMultiplier(r).ToString("0.000") + " line=" + HasLine(item);
        }

        private static bool HasLine(ItemDrop.ItemData item)
            => TryGet(item, out RarityData r) && item.GetTooltip().Contains(RarityStyle.TierLine(r.Tier));

        /// <summary>
        /// Yields 1 after teardown, and for the base tier whose slot is null.
        /// </summary>
        private static float Stat(Tier tier) => _stat?[(int)tier]?.Value ?? 1f;
        private static float Durability(Tier tier) => _durability?[(int)tier]?.Value ?? 1f;

        private static bool _crafting;
        private static bool _cooking;
        private static Player _cookingPlayer;
        private static ItemDrop _cooked;
        private static bool _upgrading;
        private static ItemDrop.ItemData _upgradeItem;

        private readonly static TooltipStep<ItemDrop.ItemData> TipStep = new TooltipStep<ItemDrop.ItemData>();

        private static class Patches
        {
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyPrefix]
            private static void CraftStart(InventoryGui __instance)
            {
                // The AddItem postfix acts only while this flag is set. The bench item is read
                // here, before the craft runs.
                _crafting = true;
                _upgradeItem = __instance.m_craftUpgradeItem;
                _upgrading = _upgradeItem != null;
            }

            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyFinalizer]
            private static void CraftEnd() { _crafting = false; _upgrading = false; _upgradeItem = null; }

            [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix]
            private static void Spawned(Player __instance)
            {
                // Only the local player is clamped, bringing any durability above a lowered
                // maximum back down on spawn.
                if (__instance == Player.m_localPlayer) ClampPlayer(__instance);
            }

            /// <summary>The item being produced, once a craft resolves, whether it is new or a quality increase on an old one.</summary>
            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) }), HarmonyPostfix]
            private static void Crafted(ItemDrop.ItemData __result)
            {
                if (!_crafting || __result == null) return;
                if (_upgrading)
                {
                    // An upgrade keeps the bench item's data, crafter included.
                    if (__result.m_shared?.m_name != _upgradeItem.m_shared?.m_name) return;
                    // The bench item's dictionary is copied rather than shared, so a later edit to
                    // one item does not reach the other. A bench item without data yields an empty
                    // dictionary.
                    __result.m_customData = _upgradeItem.m_customData == null
                        ? new Dictionary<string, string>() : new Dictionary<string, string>(_upgradeItem.m_customData);
                    __result.m_crafterID = _upgradeItem.m_crafterID;
                    __result.m_crafterName = _upgradeItem.m_crafterName;
                    // The item was made full at its untiered maximum; the copied tier raises it.
                    __result.m_durability = __result.GetMaxDurability();
                    DataRevision.Touch();
                    // An upgrade never rerolls; it keeps whatever tier the bench item had.
                    return;
                }
                if (!IsEligible(__result) || !Enabled) return;
                if (RarityRules.ForCraft(false, false, default, () => Roll(Player.m_localPlayer), out RarityData rarity)) Set(__result, rarity);
            }

            /// <summary>A cooking station stamps the meal it hands over, not the recipe in its queue.</summary>
            [HarmonyPatch(typeof(CookingStation), "SpawnItem"), HarmonyPrefix]
            private static void CookStart(CookingStation __instance, int slot)
            {
                _cooking = true;
                // The station stores the player id per slot under s_playerID plus the slot index.
                // An id of 0 means no sender was recorded, so the local player is used.
                long sender = __instance.GetComponent<ZNetView>()?.GetZDO()?.GetLong(ZDOVars.s_playerID + slot, 0L) ?? 0L;
                _cookingPlayer = sender == 0L ? Player.m_localPlayer : Player.GetAllPlayers().Find(player => player.GetZDOID().UserID == sender);
            }

            [HarmonyPatch(typeof(CookingStation), "SpawnItem"), HarmonyFinalizer]
            private static void CookEnd()
            {
                if (_cooked != null)
                {
                    // Restore the stamped meal's full durability.
                    _cooked.m_itemData.m_durability = _cooked.m_itemData.GetMaxDurability();
                }
                // Cleared even when SpawnItem throws, so a later OnCreateNew outside cooking is
                // never stamped.
                _cooked = null;
                _cooking = false;
                _cookingPlayer = null;
            }

            [HarmonyPatch(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) }), HarmonyPostfix]
            private static void Cooked(ItemDrop item)
            {
                if (!_cooking || !Enabled || item == null || !IsEligible(item.m_itemData)) return;
                if (Roll(_cookingPlayer) is RarityData rarity)
                {
                    Set(item.m_itemData, rarity);
                    // Only a stamped meal is remembered, so the finalizer refills only that one.
                    _cooked = item;
                }
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new[] { typeof(int), typeof(float) }), HarmonyPostfix]
            private static void GetDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                if (Enabled && TryGet(__instance, out RarityData rarity))
                    __result.Modify(StatMultiplier(__instance, rarity, rarity.Damage));
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) }), HarmonyPostfix]
            private static void GetArmor(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Enabled && TryGet(__instance, out RarityData rarity))
                    __result *= StatMultiplier(__instance, rarity, rarity.Armor);
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), new[] { typeof(int) }), HarmonyPostfix]
            private static void GetBaseBlockPower(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Enabled && TryGet(__instance, out RarityData rarity) && GearEligibilityRules.HarvestToolOf(__instance) == HarvestToolKind.None)
                    __result = Mathf.Round(__result * StatMultiplier(rarity, rarity.Block));
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) }), HarmonyPostfix]
            private static void GetMaxDurability(ItemDrop.ItemData __instance, ref float __result)
            {
                if (Enabled && TryGet(__instance, out RarityData rarity))
                    __result *= DurabilityMultiplier(rarity);
            }

            /// <summary>
            /// Adds the tier line to the tooltip, composed once per item and set of
            /// multipliers and reused after that.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }), HarmonyPostfix]
            private static void GetTooltip(ItemDrop.ItemData item, bool appending, ref string __result)
            {
                // Appending calls and native detail reads are left as the game built them.
                if (appending || ItemTips.ReadingNativeDetails(item) || !Enabled || !TryGet(item, out RarityData rarity)) return;
                // notHarvestTool is true only when the item is not a harvest tool. Then the stats take
                // their multipliers; otherwise each is 1.
                bool notHarvestTool = GearEligibilityRules.HarvestToolOf(item) == HarvestToolKind.None;
                float damage = notHarvestTool ? StatMultiplier(rarity, rarity.Damage) : 1f, armor = notHarvestTool ? StatMultiplier(rarity, rarity.Armor) : 1f, block = notHarvestTool ? StatMultiplier(rarity, rarity.Block) : 1f, durability = DurabilityMultiplier(rarity);
                // The four multipliers are packed into two keys alongside the tier. A changed
                // setting therefore changes the key, and a stale cached line is not reused.
                long keyStats = TooltipSteps.Pack(damage, armor), valueStats = TooltipSteps.Pack(block, durability);
                if (TipStep.TryGet(item, __result, keyStats, valueStats, (int)rarity.Tier, out string resolved)) { __result = resolved; return; }
                __result = TipStep.Keep(item, __result, keyStats, valueStats, (int)rarity.Tier, RarityStyle.Format(__result, rarity.Tier, damage, armor, block, durability));
            }

            /// <summary>Colours a tooltip's topic by the tier its text names, so the hotbar names a rare piece too.</summary>
            [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.Set)), HarmonyPrefix]
            private static void NameColor(ref string topic, string text)
            {
                // The tier is read back from the tooltip text. An empty topic is left alone.
                if (RarityStyle.TierFromText(text) is Tier tier && !string.IsNullOrEmpty(topic)) topic = RarityStyle.ColorName(tier, topic);
            }

            /// <summary>
            /// Refuses an item owned by another player, and an Ascendant item that does
            /// not fit beside the Ascendant items already equipped, with a message.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem)), HarmonyPrefix]
            private static bool EquipItem(Humanoid __instance, ItemDrop.ItemData item, bool __runOriginal = true)
            {
                // If another prefix has already skipped the original, it stays skipped.
                if (!__runOriginal) return false;
                // Only players are restricted; other humanoids equip anything.
                if (!Enabled || item == null || item.m_shared == null || __instance is not Player player) return true;
                if (!RarityRules.CanEquip(item.m_customData, player.GetPlayerID()))
                {
                    __instance.Message(MessageHud.MessageType.Center, Lang.T("equipment.only_the_owner_can_equip_this_item", "Only the owner can equip this item."));
                    return false;
                }

                Tier tier = RarityRules.TierOf(item.m_customData);
                // Only an Ascendant item is checked against the Ascendant items already worn.
                if (tier != Tier.Ascendant) return true;

                var equippedSlots = new List<int>();
                foreach (ItemDrop.ItemData candidate in player.GetInventory().GetEquippedItems())
                {
                    // The item itself is skipped, so re-equipping it does not count against
                    // itself.
                    if (candidate == null || candidate.m_shared == null || candidate == item) continue;
                    if (RarityRules.TierOf(candidate.m_customData) == Tier.Ascendant) equippedSlots.Add((int)candidate.m_shared.m_itemType);
                }
                if (RarityRules.AscendantFits(tier, (int)item.m_shared.m_itemType, equippedSlots)) return true;
                __instance.Message(MessageHud.MessageType.Center, Lang.T("equipment.only_one_ascendant_item_can_be_equipped_at_a_tim", "Only one Ascendant item can be equipped at a time."));
                return false;
            }
        }
    }
}
