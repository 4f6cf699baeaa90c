/*
 * Replaces the contents of the shared item tooltip frame with a custom column built from the
 * hovered item and, when the compare setting is on, adds a side card showing the counterpart the
 * item would replace and the stat differences. Init registers the setting, publishes four
 * delegates to the shared item-tip hooks, applies the Harmony patches and hooks canvas rendering,
 * and a ledger entry undoes all of that. The OnHoverStart postfix records the hovered UITooltip
 * and calls Draw, which picks a counterpart through TargetFor, builds the frame through Build and
 * stores the drawn tip, item, target and a state key. Refresh, called from the Runner's Update,
 * redraws only when the item or that key changes, and PlaceTip positions the frame before canvases
 * render. Items that use the compact card are left to the shared tips instead of being drawn here.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.UI;
using static CyriBex.Core.GearEligibilityRules;
using TMPro;
using Color = UnityEngine.Color;
using Text = UnityEngine.UI.Text;

namespace CyriBex.Equipment
{
    // Redraws the item tooltip frame and, when enabled, shows the counterpart the hovered item
    // would replace beside it: worn or best carried gear, loaded ammo, an eaten food or a mead.
    public static class CompareTooltip
    {
        /// <summary>
        /// Memoizes the slot name TooltipRules.SlotOf gives for each item type, filled lazily by
        /// SlotOf; a null result is stored as well, so types without a slot are also looked up only
        /// once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ItemDrop.ItemData.ItemType, string> Slots =
            new System.Collections.Generic.Dictionary<ItemDrop.ItemData.ItemType, string>();

        /// <summary>
        /// What the hovered item is compared with: an item for gear, ammo and mead slots, a Food
        /// plus its item for eaten food, or an active StatusEffect with no item. Id is an identity
        /// hash that feeds the state key, so a different counterpart changes the key.
        /// </summary>
        internal sealed class CompareTarget { internal ItemDrop.ItemData Item; internal Player.Food Food; internal StatusEffect Effect; internal string Heading; internal int Id; }
        /// <summary>
        /// Name of the child under the tooltip background that holds the custom column; Describe
        /// looks it up to report whether a frame is drawn.
        /// </summary>
        private const string Root = "CyriBex.Tip";
        /// <summary>
        /// Name of the compare card child, also looked up by Describe to report whether a card is
        /// present.
        /// </summary>
        private const string CompareRoot = "CyriBex.Tip.Compare";
        /// <summary>
        /// The UITooltip last handled; Refresh and PlaceTip return at once while this is null.
        /// </summary>
        private static UITooltip _drawnTip;
        /// <summary>
        /// Item the frame was last built for; PlaceTip and the ledger cleanup treat null as nothing
        /// custom being on screen.
        /// </summary>
        private static ItemDrop.ItemData _drawnItem;
        /// <summary>
        /// Snapshot from StateKey at the last successful draw; Refresh builds a fresh key and
        /// redraws when the two differ.
        /// </summary>
        private static TipState _drawnKey;
        /// <summary>
        /// Counterpart chosen at the last draw; Refresh passes it back into StateKey, so the
        /// counterpart search itself only runs inside Draw.
        /// </summary>
        private static CompareTarget _drawnTarget;

        /// <summary>
        /// Setting handle, null before Init and after cleanup, which makes Enabled false in both
        /// cases.
        /// </summary>
        private static CyriBex.Core.Setting<bool> _on;
        /// <summary>
        /// True only when the patch guard has not switched this type off, Init has run and the
        /// toggle is on.
        /// </summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(CompareTooltip)) && _on != null && _on.Value;

        /// <summary>
        /// Instance used to apply the nested Patches through TranspileGuard.
        /// </summary>
        private static HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Incremented each time the local player's equipment is set up; mixed into both StateKey
        /// and CompactRevision so equipment changes make drawn and compact tooltips stale.
        /// </summary>
        private static int _equipmentGeneration;
        /// <summary>
        /// Per-item cache of the stamp TooltipSteps.DataStamp computes from custom data, keyed by a
        /// revision so the stamp is recomputed only when generation, inventory, data revision or
        /// the data count changes.
        /// </summary>
        private static readonly ItemValue<ItemDrop.ItemData, long> CompactData =
            new ItemValue<ItemDrop.ItemData, long>();
        /// <summary>
        /// Scratch list reused by FoodTarget; it is cleared before filling and again in a finally,
        /// so no entries carry over between calls.
        /// </summary>
        private static readonly System.Collections.Generic.List<EatenFood> EatenList =
            new System.Collections.Generic.List<EatenFood>();
        /// <summary>
        /// Parallel scratch lists for BestCarried: Candidates[i] describes CarriedItems[i], so the
        /// index CompareTargetRules.Best returns maps straight back to an item.
        /// </summary>
        private static readonly System.Collections.Generic.List<ItemDrop.ItemData> CarriedItems =
            new System.Collections.Generic.List<ItemDrop.ItemData>();
        private static readonly System.Collections.Generic.List<CompareCandidate> Candidates =
            new System.Collections.Generic.List<CompareCandidate>();

        /// <summary>
        /// Sets up the toggle, the four published hooks, the patches and the render callback, and
        /// registers a ledger entry that reverses each of those steps.
        /// </summary>
        public static void Init(CyriBex.Core.SettingsPage page)
        {
            // Registers the compare toggle, on by default, with a local setting policy.
            _on = page.Toggle("compare_tooltip", "Compare tooltip", true, CyriBex.Core.SettingPolicy.Local, false);
            // Each delegate is held in a local so the cleanup can compare against the exact
            // instance it published and leave a hook that someone else set afterwards in place.
            Func<ItemDrop.ItemData, ItemDrop.ItemData> provider = WornFor;
            CyriBex.Core.ItemTips.WornProvider = provider;
            Func<ItemDrop.ItemData, int, CyriBex.Core.ItemComparison> comparison = CompareFor;
            CyriBex.Core.ItemComparisons.Provider = comparison;
            Func<ItemDrop.ItemData, (ItemDrop.ItemData, string, Player.Food, StatusEffect)> compactTarget = CompactTarget;
            Func<ItemDrop.ItemData, long> compactRevision = CompactRevision;
            CyriBex.Core.ItemTips.ComparisonTarget = compactTarget;
            CyriBex.Core.ItemTips.Revision = compactRevision;
            // A dedicated Harmony instance; the patches come from the nested Patches class through
            // TranspileGuard.
            _harmony = new HarmonyLib.Harmony("miteren.cyribex.equipment.comparetooltip");
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment compare tooltip");
            // PlaceTip is subscribed to Canvas.willRenderCanvases, so it runs before canvases
            // render on every frame.
            Canvas.WillRenderCanvases place = PlaceTip;
            Canvas.willRenderCanvases += place;
            // Cleanup run by the ledger: unhook rendering, restore the vanilla frame if ours is
            // still on screen, withdraw the hooks and reset all cached state.
            CyriBex.Core.Ledger.Add("equipment compare tooltip state", () =>
            {
                // Removes the same delegate instance that was added above.
                Canvas.willRenderCanvases -= place;
                try
                {
                    GameObject tip = UITooltip.m_tooltip;
                    // Restore only when our frame is the one showing: otherwise a compact card or
                    // another tooltip owns the background, or nothing was drawn.
                    if (_drawnItem != null && _drawnTip != null && UITooltip.m_current == _drawnTip
                        && !CyriBex.Core.ItemTips.IsShowingCompactCard(_drawnTip)
                        && tip != null && tip.transform.childCount > 0)
                        CyriBex.UI.ItemTipFrame.Restore(tip.transform.GetChild(0));
                }
                catch (System.Exception e)
                {
                    // A failed restore is logged once and does not stop the rest of the cleanup.
                    CyriBex.Core.MwLog.WarnOnce("compare-tooltip.cleanup", "compare tooltip cleanup: " + e.Message);
                }
                // Each hook is cleared only if it still holds the delegate published in Init.
                if (CyriBex.Core.ItemTips.WornProvider == provider)
                    CyriBex.Core.ItemTips.WornProvider = null;
                if (CyriBex.Core.ItemComparisons.Provider == comparison)
                    CyriBex.Core.ItemComparisons.Provider = null;
                if (CyriBex.Core.ItemTips.ComparisonTarget == compactTarget)
                    CyriBex.Core.ItemTips.ComparisonTarget = null;
                if (CyriBex.Core.ItemTips.Revision == compactRevision)
                    CyriBex.Core.ItemTips.Revision = null;
                _drawnTarget = null;
                _drawnTip = null;
                _drawnItem = null;
                _drawnKey = default;
                // Resetting the generation and the setting leaves Enabled false until Init runs
                // again.
                _equipmentGeneration = 0;
                _on = null;
            });
        }

        /// <summary>
        /// Harmony patches: the hover postfix draws the frame, the hotbar postfix attaches
        /// tooltips, the equipment postfix bumps the generation and the GetTooltip postfix rewrites
        /// stamina text.
        /// </summary>
        private static class Patches
        {
            // Let the vanilla hover finish before replacing its frame.
            [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
            [HarmonyPostfix, HarmonyPriority(200)]
            private static void Hover(UITooltip __instance)
            {
                // Vanilla keeps one shared tooltip object; its first child is the background the
                // custom frame is drawn into.
                var tip = UITooltip.m_tooltip;
                // Bail out when this hover did not open the shared tooltip or its background child
                // is missing.
                if (tip == null || UITooltip.m_current != __instance || tip.transform.childCount == 0)
                    return;
                // The tooltip is recorded first so Refresh can follow it; item and target are
                // cleared until a draw succeeds.
                _drawnTip = __instance;
                _drawnItem = null;
                _drawnTarget = null;
                ItemDrop.ItemData current;
                // The return value is not used; current is null-checked below instead.
                CyriBex.Core.ItemTips.TryGet(__instance, out current);
                // Compact-card items are rendered by the shared tips; _drawnTip stays set, and
                // Refresh then clears the item and target and skips drawing.
                if (CyriBex.Core.ItemTips.UsesCompactCard(current)
                    || CyriBex.Core.ItemTips.IsShowingCompactCard(__instance))
                    return;
                if (!TranspileGuard.Off(typeof(CompareTooltip)) && current?.m_shared != null)
                    Draw(tip.transform.GetChild(0), __instance, current);
                else
                {
                    // Clearing _drawnTip stops Refresh and PlaceTip from touching a frame that is
                    // no longer ours before the vanilla frame is restored.
                    _drawnTip = null;
                    ItemTipFrame.Restore(tip.transform.GetChild(0));
                }
            }

            /// <summary>
            /// Reattaches an item tooltip to every hotbar button after vanilla refreshes the icons.
            /// </summary>
            [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
            [HarmonyPostfix]
            private static void Hotbar(HotkeyBar __instance, Player player)
            {
                for (int i = 0; i < __instance.m_elements.Count; i++)
                {
                    HotkeyBar.ElementData element = __instance.m_elements[i];
                    // Element i in use reads inventory cell (i, 0); if that cell is empty it asks
                    // ReservedHotbarItem(i) when that hook is set. Unused elements get null.
                    ItemDrop.ItemData item = element.m_used && player != null
                        ? player.GetInventory().GetItemAt(i, 0) ?? CyriBex.Core.ItemTips.ReservedHotbarItem?.Invoke(i)
                        : null;
                    // Called for every element, passing null for unused ones.
                    CyriBex.UI.Kit.ItemTooltip(element.m_go.GetComponent<Button>(), item, 0);
                }
            }

            [HarmonyPatch(typeof(Humanoid), "SetupEquipment")]
            [HarmonyPostfix]
            private static void EquipmentChanged(Humanoid __instance)
            {
                // Only the local player's setups count, so other humanoids changing gear leave
                // this player's tooltip keys unchanged.
                if (__instance == Player.m_localPlayer)
                    _equipmentGeneration++;
            }

            /// <summary>
            /// Runs last among postfixes on the six-argument GetTooltip and rewrites the attack
            /// stamina text into what the local player pays after the equipment modifier.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
            [HarmonyPriority(Priority.Last)]
            [HarmonyPostfix]
            private static void PaidStamina(ItemDrop.ItemData item, ref string __result)
            {
                Attack attack = item?.m_shared != null ? item.m_shared.m_attack : null;
                Player player = Player.m_localPlayer;
                if (attack == null || player == null) return;
                // Home items use the home-item modifier; every other attack uses the attack
                // stamina modifier.
                float modifier = attack.m_isHomeItem
                    ? player.GetEquipmentHomeItemModifier() : player.GetEquipmentAttackStaminaModifier();
                // Base stamina and modifier are packed into one key; TryGet returns text cached
                // for this item, incoming text and key, so repeated tooltip builds skip the
                // rewrite.
                long key = TooltipSteps.Pack(attack.m_attackStamina, modifier);
                if (StaminaStep.TryGet(item, __result, key, 0, 0, out string cached))
                { __result = cached; return; }
                // Keep stores the rewritten text under the same inputs and returns it.
                __result = StaminaStep.Keep(item, __result, key, 0, 0,
                    TooltipRules.WithPaidAttackStamina(__result, attack.m_attackStamina, modifier));
            }
            /// <summary>
            /// Cache used only by PaidStamina.
            /// </summary>
            private static readonly TooltipStep<ItemDrop.ItemData> StaminaStep = new TooltipStep<ItemDrop.ItemData>();
        }

        /// <summary>
        /// Builds the frame for one item and records what was drawn; any exception restores the
        /// vanilla frame and clears the record.
        /// </summary>
        private static void Draw(Transform bkg, UITooltip tip, ItemDrop.ItemData item)
        {
            // Compact-card items never get this frame.
            if (CyriBex.Core.ItemTips.UsesCompactCard(item))
                return;
            try
            {
                // No counterpart when comparing is off or the hovered item is itself worn.
                CompareTarget target = Enabled && !IsWorn(item) ? TargetFor(item) : null;
                // The tooltip's quality can differ from the item's own; ShownAt clones the item at
                // that level for display.
                int quality = CyriBex.Core.ItemTips.Quality(tip);
                Build(bkg, tip, ShownAt(item, quality), target);
                _drawnTip = tip;
                _drawnItem = item;
                _drawnTarget = target;
                // The key is stored only after a successful build and is computed from the
                // original item, not the clone.
                _drawnKey = StateKey(item, target, quality);
            }
            catch (System.Exception e)
            {
                CyriBex.Core.MwLog.WarnOnce("compare-tooltip.refresh", "compare tooltip: " + e.Message);
                // Clearing _drawnTip after a failure stops Refresh from retrying the draw every
                // frame.
                _drawnTip = null;
                _drawnItem = null;
                _drawnTarget = null;
                CyriBex.UI.ItemTipFrame.Restore(bkg);
            }
        }

        // Everything the drawn frame depends on, compared structurally so any change redraws it.
        private static TipState StateKey(
            ItemDrop.ItemData item,
            CompareTarget target,
            int quality)
        {
            Player player = Player.m_localPlayer;
            // Inventory revision, or 0 without a local player.
            int inventory = player != null ? HotRevision.InventoryOf(player.GetInventory()) : 0;
            // Quality falls back to the item's own when the tooltip gives none. The flags value
            // packs rarity version, the compare toggle and gamepad mode: version 2, enabled, no
            // gamepad gives (2*2+1)*2+0 = 10. The last value mixes generation, inventory revision
            // and consumed count, e.g. generation 3, inventory 5, consumed 56 gives (1191 ^
            // 5)*31+56 = 1186*31+56 = 36822.
            return TooltipRules.StateKey(item.m_equipped, target == null ? 0 : target.Id,
                quality > 0 ? quality : item.m_quality, item.m_durability,
                item.GetMaxDurability(item.m_quality),
                Rarity.Enabled, (Rarity.Version * 2 + (Enabled ? 1 : 0)) * 2
                    + (ZInput.IsExclusiveGamepadActive() ? 1 : 0),
                (_equipmentGeneration * 397 ^ inventory) * 31
                    + Consumed(player), item.m_stack);
        }

        // Any equipped item the local player wears or carries counts as worn.
        private static bool IsWorn(ItemDrop.ItemData item)
        {
            // Only equipped items qualify, and there must be a local player.
            if (item == null || !item.m_equipped) return false;
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            // The inventory check also catches equipped items that are not in any of the listed
            // slots.
            return item == player.RightItem || item == player.LeftItem || item == player.m_helmetItem
                || item == player.m_chestItem || item == player.m_legItem || item == player.m_shoulderItem
                || item == player.m_utilityItem || item == player.m_trinketItem || item == player.m_ammoItem
                || (player.GetInventory() != null && player.GetInventory().ContainsItem(item));
        }

        // Show the item at the tooltip's quality on a copy, at full durability for that quality.
        private static ItemDrop.ItemData ShownAt(ItemDrop.ItemData item, int quality)
        {
            // A quality of 0 or less means no override, and the same quality returns the item
            // itself, so no clone is made in either case.
            if (quality <= 0 || quality == item.m_quality) return item;
            // The clone leaves the real item untouched; a quality 1 item shown at quality 3 gets
            // quality 3 and the max durability for quality 3.
            ItemDrop.ItemData shown = item.Clone();
            shown.m_quality = quality;
            shown.m_durability = shown.GetMaxDurability(quality);
            return shown;
        }

        // Cache the vanilla type-to-slot map, but still delegate each decision to HarvestToolOf.
        private static string SlotOf(ItemDrop.ItemData item)
        {
            // Harvest tools get no slot, so they are never compared with worn weapons.
            if (HarvestToolOf(item) != CyriBex.Core.HarvestToolKind.None) return null;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            string slot;
            if (!Slots.TryGetValue(type, out slot))
                Slots[type] = slot = TooltipRules.SlotOf(type.ToString());
            return slot;
        }

        /// <summary>
        /// A cheap change signal from the counts of active foods and status effects: 3 foods and 5
        /// effects give 3*17+5 = 56. It changes only when a count does.
        /// </summary>
        private static int Consumed(Player player)
        {
            if (player == null) return 0;
            List<Player.Food> foods = player.GetFoods();
            List<StatusEffect> status = player.GetSEMan() != null
                ? player.GetSEMan().GetStatusEffects() : null;
            return (foods != null ? foods.Count : 0) * 17 + (status != null ? status.Count : 0);
        }

        /// <summary>
        /// Finds what an item in a slot would replace: the matching hand or armour slot first, then
        /// an equipped inventory item whose slot matches.
        /// </summary>
        private static ItemDrop.ItemData Worn(Player player, ItemDrop.ItemData item, string slot)
        {
            if (player == null || slot == null) return null;
            // Weapons check the right hand then the left, and shields the reverse, so either hand
            // can supply the counterpart. Held rejects the hovered item itself and anything of
            // another slot.
            ItemDrop.ItemData worn =
                 slot == "weapon" ? Held(player.RightItem, item, slot) ?? Held(player.LeftItem, item, slot)
                : slot == "shield" ? Held(player.LeftItem, item, slot) ?? Held(player.RightItem, item, slot)
                : slot == "helmet" ? Held(player.m_helmetItem, item, slot)
                : slot == "chest" ? Held(player.m_chestItem, item, slot)
                : slot == "legs" ? Held(player.m_legItem, item, slot)
                : slot == "shoulder" ? Held(player.m_shoulderItem, item, slot)
                : slot == "utility" ? Held(player.m_utilityItem, item, slot)
                : slot == "trinket" ? Held(player.m_trinketItem, item, slot)
                : slot == "ammo" ? Held(player.m_ammoItem, item, slot)
                : null;
            if (worn != null) return worn;
            if (player.GetInventory() == null) return null;
            // The first equipped match in inventory order wins; the hovered item is skipped.
            foreach (ItemDrop.ItemData candidate in player.GetInventory().GetAllItems())
                if (candidate != null && candidate.m_shared != null && candidate.m_equipped
                    && candidate != item && SlotOf(candidate) == slot)
                    return candidate;
            return null;
        }
        // Published to the shared item tips so other views can find the worn counterpart.
        private static ItemDrop.ItemData WornFor(ItemDrop.ItemData item)
        {
            // Items without shared data have no slot to look up.
            if (item == null || item.m_shared == null)
                return null;
            return Worn(Player.m_localPlayer, item, SlotOf(item));
        }

        /// <summary>
        /// Identity hash rather than value hash: two copies of the same item get different Ids, so
        /// swapping to another copy changes the key.
        /// </summary>
        private static int Hash(object value) =>
            System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);

        /// <summary>
        /// Chooses the counterpart by slot: loaded ammo for ammo, worn or best carried gear for
        /// other slots, then eaten food or a mead for unslotted consumables. Anything else has
        /// none.
        /// </summary>
        private static CompareTarget TargetFor(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return null;
            Player player = Player.m_localPlayer;
            string slot = SlotOf(item);
            if (slot == "ammo")
                return OfItem(AmmoTarget(player, item), slot);
            if (slot != null)
            {
                // Worn gear takes priority; BestCarried is the fallback when nothing fills the
                // slot.
                ItemDrop.ItemData target = WornFor(item) ?? BestCarried(player, item);
                return OfItem(target, slot);
            }
            if (IsFood(item.m_shared)) return FoodTarget(player, item);
            if (IsMead(item.m_shared)) return MeadTarget(player, item);
            return null;
        }

        /// <summary>
        /// Tuple form of TargetFor for the compact card hook; default, with every field null, means
        /// no comparison.
        /// </summary>
        private static (ItemDrop.ItemData Item, string Heading, Player.Food Food, StatusEffect Effect)
            CompactTarget(ItemDrop.ItemData item)
        {
            if (!Enabled || IsWorn(item)) return default;
            CompareTarget target = TargetFor(item);
            return target != null
                ? (target.Item, target.Heading, target.Food, target.Effect)
                : default;
        }

        /// <summary>
        /// Revision number for the compact card: a change to equipment, inventory, data revision,
        /// item data, feature toggles, tooltip epoch or the secondary attack multipliers alters the
        /// inputs it is computed from.
        /// </summary>
        private static long CompactRevision(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            int inventory = player == null ? 0
                : HotRevision.InventoryOf(player.GetInventory());
            // One bit per feature: rarity 1, inscriptions 2, sockets 4, moves 8, compare 16;
            // rarity and compare on gives 17.
            int enabled = (Rarity.Enabled ? 1 : 0) | (Inscriptions.Enabled ? 2 : 0)
                | (Sockets.Enabled ? 4 : 0) | (Moves.Enabled ? 8 : 0)
                | (Enabled ? 16 : 0);
            long generation = ((long)_equipmentGeneration * 397 + inventory) * 397
                + DataRevision.Value;
            var data = item.m_customData;
            // The data key adds the custom data count, so adding or removing an entry forces a
            // fresh stamp even when the generation is unchanged.
            long dataKey = generation * 397 + (data?.Count ?? 0);
            // A cache hit returns the stored stamp; otherwise the stamp is computed and stored
            // under the new key.
            if (!CompactData.TryGet(item, dataKey, data, null, out long dataStamp))
                dataStamp = CompactData.Keep(item, dataKey, data, null, TooltipSteps.DataStamp(data));
            long secondary = TooltipSteps.Pack(SecondaryAttacks.CooldownMultiplier,
                SecondaryAttacks.StaminaMultiplier);
            // The stamp and the packed secondary multipliers are XORed into the mixed revision, so
            // a change in either alters the result.
            return ((generation * 397 + TooltipSteps.Epoch) * 31 + enabled) * 397
                ^ dataStamp ^ secondary;
        }

        /// <summary>
        /// Wraps an item counterpart; the heading depends on the slot and on whether the
        /// counterpart is equipped.
        /// </summary>
        private static CompareTarget OfItem(ItemDrop.ItemData target, string slot)
        {
            if (target == null || target.m_shared == null)
                return null;
            return new CompareTarget { Item = target, Heading = TooltipRules.CompareHeading(slot, target.m_equipped), Id = Hash(target) };
        }

        /// <summary>
        /// Only consumables that restore health, stamina or eitr count as food.
        /// </summary>
        private static bool IsFood(ItemDrop.ItemData.SharedData shared) =>
            shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
            && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);

        /// <summary>
        /// A mead also needs a consume status effect, since its stats are read from that effect.
        /// </summary>
        private static bool IsMead(ItemDrop.ItemData.SharedData shared) =>
            CyriBex.Core.MeadCountdown.IsMead(shared) && shared.m_consumeStatusEffect != null;

        /// <summary>
        /// Only the currently loaded ammo is a candidate; AmmoCounterpart decides from both ammo
        /// types and whether the hovered item is the loaded stack itself.
        /// </summary>
        private static ItemDrop.ItemData AmmoTarget(Player player, ItemDrop.ItemData item)
        {
            ItemDrop.ItemData loaded = player != null ? player.m_ammoItem : null;
            if (loaded == null || loaded.m_shared == null)
                return null;
            return ConsumableCompareRules.AmmoCounterpart(item.m_shared.m_ammoType,
                loaded.m_shared.m_ammoType, ReferenceEquals(loaded, item))
                ? loaded : null;
        }

        /// <summary>
        /// Projects each active food into an EatenFood with its name, time left and whether it can
        /// be eaten again, so FoodCounterpart can pick an index; that index maps back into foods
        /// because both lists share order.
        /// </summary>
        private static CompareTarget FoodTarget(Player player, ItemDrop.ItemData item)
        {
            List<Player.Food> foods = player != null ? player.GetFoods() : null;
            if (foods == null) return null;
            EatenList.Clear();
            try
            {
                foreach (Player.Food food in foods)
                    EatenList.Add(new EatenFood
                    {
                        Name = food.m_item != null && food.m_item.m_shared != null ? food.m_item.m_shared.m_name : "",
                        TimeLeft = food.m_time, CanEatAgain = food.m_item != null && food.CanEatAgain()
                    });
                int index = ConsumableCompareRules.FoodCounterpart(EatenList, item.m_shared.m_name);
                // A negative index means no eaten food matches.
                if (index < 0) return null;
                Player.Food eaten = foods[index];
                // The Id mixes the food entry and its item, so a new entry or item changes it:
                // hashes 7 and 11 give 7*31+11 = 228.
                return eaten.m_item != null
                    ? new CompareTarget
                    {
                        Food = eaten, Item = eaten.m_item,
                        Heading = CyriBex.Core.Lang.T("equipment.eaten", "Eaten"),
                        Id = Hash(eaten) * 31 + Hash(eaten.m_item)
                    } : null;
            }
            finally { EatenList.Clear(); }
        }

        /// <summary>
        /// Compares a mead with another mead in the HUD mead slots or with an active mead effect.
        /// Three parallel lists hold slot cells (item, kind, name) and two hold active effects;
        /// MeadCounterpart returns a source key and an index into the matching list.
        /// </summary>
        private static CompareTarget MeadTarget(Player player, ItemDrop.ItemData item)
        {
            string kind = MeadKindOf(item.m_shared.m_consumeStatusEffect);
            // A mead whose kind cannot be classified is not compared.
            if (kind == null) return null;
            var cells = new System.Collections.Generic.List<ItemDrop.ItemData>();
            var cellKinds = new System.Collections.Generic.List<string>();
            var cellNames = new System.Collections.Generic.List<string>();
            // SlotItems is an optional hook; without it only active effects are considered.
            ItemDrop.ItemData[] slotItems = CyriBex.Core.HudCarried.SlotItems != null
                ? CyriBex.Core.HudCarried.SlotItems(CyriBex.Core.HudGroup.Mead,
                    CyriBex.Core.HudCarried.Counts.Mead)
                : null;
            if (slotItems != null)
                foreach (ItemDrop.ItemData cell in slotItems)
                    if (cell != null && cell.m_shared != null && !ReferenceEquals(cell, item)
                        && IsMead(cell.m_shared))
                    { cells.Add(cell);
                        cellKinds.Add(MeadKindOf(cell.m_shared.m_consumeStatusEffect));
                        cellNames.Add(cell.m_shared.m_name); }
            var actives = new System.Collections.Generic.List<StatusEffect>();
            var activeKinds = new System.Collections.Generic.List<string>();
            SEMan man = player != null ? player.GetSEMan() : null;
            if (man != null)
                foreach (StatusEffect effect in man.GetStatusEffects())
                    if (effect != null && CyriBex.Core.MeadCountdown.IsEffect(effect.NameHash()))
                    {
                        actives.Add(effect);
                        activeKinds.Add(MeadKindOf(effect));
                    }
            var target = ConsumableCompareRules.MeadCounterpart(kind, item.m_shared.m_name,
                cellKinds, cellNames, activeKinds);
            // A "cell" result indexes cells and "active" indexes actives; any other key means no
            // counterpart.
            if (target.Key == "cell")
                return new CompareTarget {
                    Item = cells[target.Value], Heading = CyriBex.Core.Lang.T("equipment.mead_slot", "Mead slot"),
                    Id = Hash(cells[target.Value]) };
            return target.Key == "active" ? new CompareTarget {
                    Effect = actives[target.Value], Heading = CyriBex.Core.Lang.T("equipment.mead_active", "Active"),
                    Id = Hash(actives[target.Value]) } : null;
        }

        /// <summary>
        /// Classifies an effect by what it restores and which damage types it resists, or returns
        /// null for no effect.
        /// </summary>
        private static string MeadKindOf(StatusEffect effect)
        {
            if (effect == null)
                return null;
            SE_Stats stats = effect as SE_Stats;
            var buffs = new System.Collections.Generic.List<string>();
            // Resistances at Resistant, VeryResistant or Immune are collected by damage type name.
            if (stats != null && stats.m_mods != null)
                foreach (HitData.DamageModPair mod in stats.m_mods)
                    if (mod.m_modifier == HitData.DamageModifier.Resistant
                        || mod.m_modifier == HitData.DamageModifier.VeryResistant
                        || mod.m_modifier == HitData.DamageModifier.Immune)
                        buffs.Add(mod.m_type.ToString());
            // Sorting makes the joined string independent of modifier order: Frost and Fire become
            // "Fire,Frost".
            buffs.Sort(System.StringComparer.Ordinal);
            // Effects that are not SE_Stats pass false for every restore flag and no resistances.
            return ConsumableCompareRules.MeadKind(
                stats != null && (stats.m_healthUpFront > 0f || stats.m_healthOverTime > 0f),
                stats != null && (stats.m_staminaUpFront > 0f || stats.m_staminaOverTime > 0f),
                stats != null && (stats.m_eitrUpFront > 0f || stats.m_eitrOverTime > 0f),
                string.Join(",", buffs.ToArray()), effect.m_name);
        }

        // Reuse the vanilla consumable labels for the mead's restore and duration rows.
        private static System.Collections.Generic.List<TipStat> MeadStats(StatusEffect effect, float seconds, Localization loc)
        {
            // Restore is upfront plus over-time for the one resource the kind names, e.g. 25
            // upfront and 50 over time gives 75; other kinds keep 0 and an empty label.
            SE_Stats stats = effect as SE_Stats;
            string kind = MeadKindOf(effect);
            float restore = 0f; string restoreLabel = "";
            if (stats != null && kind == "health")
            { restore = stats.m_healthUpFront + stats.m_healthOverTime; restoreLabel = loc.Localize("$item_food_health"); }
            else if (stats != null && kind == "stamina")
            { restore = stats.m_staminaUpFront + stats.m_staminaOverTime; restoreLabel = loc.Localize("$item_food_stamina"); }
            else if (stats != null && kind == "eitr")
            { restore = stats.m_eitrUpFront + stats.m_eitrOverTime; restoreLabel = loc.Localize("$item_food_eitr"); }

            // The seconds value is whatever the caller supplies: the full ttl for a mead item, the
            // remaining time for an active effect.
            return ConsumableCompareRules.MeadStats(kind, restoreLabel, restore,
                loc.Localize("$item_food_duration"), seconds,
                CyriBex.Core.Lang.T("equipment.cooldown", "Cooldown"),
                effect != null ? effect.m_cooldown : 0f);
        }

        /// <summary>
        /// Labels are passed in the order health, stamina, eitr, duration, regen, matching the
        /// order of the value arguments.
        /// </summary>
        private static System.Collections.Generic.List<TipStat> FoodStats(float health, float stamina,
            float eitr, float seconds, float regen, Localization loc) =>
            ConsumableCompareRules.FoodStats(
                new[] { loc.Localize("$item_food_health"), loc.Localize("$item_food_stamina"),
                        loc.Localize("$item_food_eitr"), loc.Localize("$item_food_duration"),
                        loc.Localize("$item_food_regen") },
                health, stamina, eitr, seconds, regen);

        /// <summary>
        /// Food and mead use consumable rows; other items use gear stats at the requested quality
        /// and world level.
        /// </summary>
        private static System.Collections.Generic.List<TipStat> HoveredStats(ItemDrop.ItemData item,
            int quality, int worldLevel, Localization loc, bool unitWeight)
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (IsFood(shared))
                return FoodStats(shared.m_food, shared.m_foodStamina, shared.m_foodEitr,
                    shared.m_foodBurnTime, shared.m_foodRegen, loc);
            if (IsMead(shared))
                return MeadStats(shared.m_consumeStatusEffect, shared.m_consumeStatusEffect.m_ttl, loc);
            return Stats(item, loc, quality, worldLevel, unitWeight);
        }

        /// <summary>
        /// Eaten food reads the live values and remaining time on the food entry, with regen from
        /// the item definition; active meads use remaining time; other items use their own quality
        /// and world level.
        /// </summary>
        private static System.Collections.Generic.List<TipStat> TargetStats(CompareTarget target, Localization loc, bool unitWeight)
        {
            if (target.Food != null)
                return FoodStats(target.Food.m_health, target.Food.m_stamina, target.Food.m_eitr,
                    target.Food.m_time, target.Food.m_item.m_shared.m_foodRegen, loc);
            if (target.Effect != null) return MeadStats(target.Effect, target.Effect.GetRemaningTime(), loc);
            ItemDrop.ItemData.SharedData shared = target.Item.m_shared;
            if (IsMead(shared)) return MeadStats(shared.m_consumeStatusEffect, shared.m_consumeStatusEffect.m_ttl, loc);
            return Stats(target.Item, loc, target.Item.m_quality, target.Item.m_worldLevel, unitWeight);
        }

        /// <summary>
        /// Active effects have no item, so their own name is localized instead.
        /// </summary>
        private static string TargetName(CompareTarget target, Localization loc) =>
            loc.Localize(target.Effect != null ? target.Effect.m_name : target.Item.m_shared.m_name);

        /// <summary>
        /// Picks the best carried item of the same kind when nothing is worn for the slot. Each
        /// inventory item becomes a candidate with its kind, rarity tier, quality and a flag
        /// marking the hovered item; CompareTargetRules.Best returns an index or a negative value.
        /// </summary>
        private static ItemDrop.ItemData BestCarried(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || item.m_shared == null || player.GetInventory() == null)
                return null;
            string kind = KindOf(item);
            // Items with no kind, including harvest tools, get no carried comparison.
            if (kind == null) return null;
            CarriedItems.Clear(); Candidates.Clear();
            try
            {
                // Read once so every candidate is ranked under the same setting; tier stays 0 when
                // rarity is off or the item has none.
                bool ranked = Rarity.Enabled;
                foreach (ItemDrop.ItemData candidate in player.GetInventory().GetAllItems())
                {
                    if (candidate == null || candidate.m_shared == null) continue;
                    int tier = 0;
                    if (ranked && Rarity.TryGetTier(candidate, out Tier parsed)) tier = (int)parsed;
                    CarriedItems.Add(candidate);
                    Candidates.Add(new CompareCandidate { Kind = KindOf(candidate), Tier = tier, Quality = candidate.m_quality, Same = ReferenceEquals(candidate, item) });
                }
                int index = CompareTargetRules.Best(Candidates, kind);
                // The index maps into CarriedItems because both lists were filled together.
                return index < 0 ? null : CarriedItems[index];
            }
            finally { CarriedItems.Clear(); Candidates.Clear(); }
        }

        /// <summary>
        /// Harvest tools map to null; other items are classified by item type, skill and ammo type.
        /// </summary>
        private static string KindOf(ItemDrop.ItemData item) =>
            HarvestToolOf(item) != CyriBex.Core.HarvestToolKind.None ? null : CompareTargetRules
                .KindOf(item.m_shared.m_itemType.ToString(),
                    item.m_shared.m_skillType.ToString(), item.m_shared.m_ammoType);

        /// <summary>
        /// Published comparison provider: null when comparing is off, the item is missing or worn,
        /// localization is not ready, or no counterpart exists.
        /// </summary>
        private static CyriBex.Core.ItemComparison CompareFor(ItemDrop.ItemData item, int quality)
        {
            if (!Enabled || item == null || item.m_shared == null || IsWorn(item))
                return null;
            Localization loc = Localization.instance;
            if (loc == null)
                return null;
            CompareTarget target = TargetFor(item);
            if (target == null)
                return null;
            // Only when both sides suit the compact model; a compact hovered item against ordinary
            // gear still uses the stat lines below.
            if (CyriBex.Core.ItemTips.UsesCompactCard(item)
                && (CyriBex.Core.ItemTips.UsesCompactCard(target.Item) || target.Effect != null))
                return CompareCompact(item, quality, target);
            var result = new CyriBex.Core.ItemComparison { Heading = target.Heading, Name = TargetName(target, loc) };
            // Passes unitWeight true, so weight comes from GetWeight(1); the target stats from the
            // out parameter are not needed here.
            foreach (TipDelta line in CompareLines(item, quality, Game.m_worldLevel, target, loc, true, out _))
                result.Lines.Add(new CyriBex.Core.ComparisonLine
                    { Label = line.Label, Text = line.Text, Better = line.Better });
            return result;
        }

        /// <summary>
        /// Builds both sides as compact tooltip models, merges them through CompareModels and turns
        /// each stat's comparison value into a signed line.
        /// </summary>
        private static CyriBex.Core.ItemComparison CompareCompact(ItemDrop.ItemData item, int quality, CompareTarget target)
        {
            CyriBex.Core.ItemTooltip hovered = CyriBex.Core.ItemTips.CompactModel(item, quality);
            // Any consumable counts as food here, which drops the weight row.
            bool food = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
            CyriBex.Core.ItemTooltip worn = target.Effect != null
                ? CyriBex.Core.ItemTips.ActiveMead(target.Effect)
                : CyriBex.Core.ItemTips.CompactModel(target.Item, 0);
            CyriBex.Core.ItemTooltip view =
                CyriBex.Core.ItemTips.CompareModels(hovered, worn, target.Heading,
                    CyriBex.Core.ItemTips.EatenFoodRows(target.Food), !food);
            var result = new CyriBex.Core.ItemComparison { Heading = view.Context, Name = view.Name };
            // Skips values whose signed text is empty; Better is true when the sign matches the
            // stat's preferred direction, e.g. -0.5 with higher false gives Better true.
            void Add(string label, float value, string unit, bool higher)
            {
                string delta = TooltipRules.Signed(value);
                if (delta.Length > 0)
                    result.Lines.Add(new CyriBex.Core.ComparisonLine
                        { Label = label, Text = delta + unit, Better = value > 0f == higher });
            }
            foreach (CyriBex.Core.TooltipStat stat in view.Stats)
                Add(stat.Label, stat.Comparison, stat.Unit, stat.HigherIsBetter);
            // Consumables skip weight; otherwise the lighter item is the better one.
            if (!food) Add(CyriBex.Core.Lang.T("equipment.tooltip_weight", "Weight"),
                    hovered.UnitWeight - worn.UnitWeight, " kg", false);
            return result;
        }

        /// <summary>
        /// Rejects null, the hovered item itself, items without shared data and items of another
        /// slot.
        /// </summary>
        private static ItemDrop.ItemData Held(ItemDrop.ItemData candidate, ItemDrop.ItemData item, string slot) =>
            candidate == null || ReferenceEquals(candidate, item) || candidate.m_shared == null
                ? null : SlotOf(candidate) == slot ? candidate : null;

        /// <summary>
        /// Calls Refresh from Unity's per-frame Update while its object is active.
        /// </summary>
        internal sealed class Runner : MonoBehaviour { private void Update() => Refresh(); }

        /// <summary>
        /// Redraws the frame when the item or state key changes, and clears the record once the
        /// tooltip is hidden, switched to another UITooltip or loses its item.
        /// </summary>
        internal static void Refresh()
        {
            if (TranspileGuard.Off(typeof(CompareTooltip)))
                return;
            if (_drawnTip == null || Localization.instance == null)
                return;
            var tip = UITooltip.m_tooltip;
            ItemDrop.ItemData item; bool visible = tip != null
                && tip.transform.childCount > 0 && UITooltip.m_current == _drawnTip;
            if (!visible || !CyriBex.Core.ItemTips.TryGet(_drawnTip, out item) || item == null || item.m_shared == null)
            { _drawnTip = null; _drawnItem = null; _drawnTarget = null; return; }
            if (CyriBex.Core.ItemTips.UsesCompactCard(item))
            { _drawnItem = null; _drawnTarget = null; return; }
            // A compact card showing on this tip owns the background, so the custom frame is left
            // alone.
            if (CyriBex.Core.ItemTips.IsShowingCompactCard(_drawnTip)) return;
            // TooltipRules.Retain decides from activity and visibility whether to skip this
            // frame's check.
            if (TooltipRules.Retain(tip.activeInHierarchy, visible)) return;
            // Redraw on a different item instance or any change in the key; the key reuses the
            // previously drawn target.
            if (!ReferenceEquals(item, _drawnItem)
                || !StateKey(item, _drawnTarget, CyriBex.Core.ItemTips.Quality(_drawnTip)).Equals(_drawnKey))
                Draw(tip.transform.GetChild(0), _drawnTip, item);
        }

        /// <summary>
        /// Positions the background beside the hovered element only while our frame is showing, and
        /// logs a failure once instead of throwing inside the render callback.
        /// </summary>
        private static void PlaceTip()
        {
            if (_drawnTip == null || _drawnItem == null || CyriBex.Core.ItemTips.IsShowingCompactCard(_drawnTip))
                return;
            try
            {
                GameObject tipGo = UITooltip.m_tooltip;
                if (tipGo == null || !tipGo.activeInHierarchy || UITooltip.m_current != _drawnTip
                    || tipGo.transform.childCount == 0) return;
                RectTransform tipRect = tipGo.transform.GetChild(0) as RectTransform;
                RectTransform anchor = _drawnTip.transform as RectTransform;
                CyriBex.UI.ItemTipFrame.Place(tipRect, anchor);
            }
            catch (System.Exception e)
            {
                CyriBex.Core.MwLog.WarnOnce("compare-tooltip.place", "compare tooltip placement: " + e.Message);
            }
        }
        // The tooltip fill at full opacity.
        public static Color OpaqueFill(Color fill) => new Color(fill.r, fill.g, fill.b, 1f);

        /// <summary>
        /// Diagnostic string: whether the frame and compare card exist under the background,
        /// whether the background was touched at all, and the last key.
        /// </summary>
        internal static string Describe()
        {
            var tip = UITooltip.m_tooltip;
            Transform tipBackground = tip != null && tip.transform.childCount > 0
                ? tip.transform.GetChild(0) : null;
            Transform frame = tipBackground != null ? tipBackground.Find(Root) : null;
            // Reports mutated as true also when ItemTipFrame prepared the background without a
            // frame child.
            bool mutated = tipBackground != null
                && (frame != null || CyriBex.UI.ItemTipFrame.IsPrepared(tipBackground));
            return "drawn=" + (frame != null) + " compare="
                + (frame != null && tipBackground.Find(CompareRoot) != null)
                + " mutated=" + mutated
                + " key=" + _drawnKey;
        }

        /// <summary>
        /// Bound key label for a gamepad action, localized when possible; the fallback is used when
        /// no binding string comes back.
        /// </summary>
        private static string NativeButton(string keyActionName, string fallback)
        {
            string key = ZInput.instance?.GetBoundKeyString(keyActionName, true);
            if (!string.IsNullOrEmpty(key))
                return Localization.instance != null ? Localization.instance.Localize(key) : key;
            return fallback;
        }

        /// <summary>
        /// Builds the hint rows: primary is A or LMB, and the extra action is X or RMB. Gamepad
        /// drops the extra action on kit slots, and it is dropped for items not in the player's
        /// inventory.
        /// </summary>
        private static string[][] Actions(UITooltip tip, ItemDrop.ItemData item)
        {
            bool gamepad = ZInput.IsExclusiveGamepadActive();
            string primary = gamepad ? NativeButton("JoyButtonA", "A") : "LMB";
            string extra = gamepad
                ? (tip.GetComponent<CyriBex.UI.KitSlot>() != null ? null : NativeButton("JoyButtonX", "X")) : "RMB";
            Player player = Player.m_localPlayer;
            if (player == null || !player.GetInventory().ContainsItem(item))
                extra = null;
            // Same restore test as IsFood without the Consumable check, which the call below
            // applies when choosing Eat or Use.
            bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
            return TooltipRules.Actions(item.IsEquipable(), item.m_equipped, primary, extra,
                item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                    ? (food ? CyriBex.Core.Lang.T("equipment.eat", "Eat") : CyriBex.Core.Lang.T("equipment.use", "Use")) : null);
        }

        /// <summary>
        /// Rebuilds the column in order: header, optional tier, lore, stat rows, extras, set state,
        /// crafter, action hints, then the compare card. Afterwards it turns off raycasts on every
        /// graphic so none of them take pointer events, forces layout and places the compare card.
        /// </summary>
        private static void Build(Transform bkg, UITooltip tip, ItemDrop.ItemData item, CompareTarget target)
        {
            // The frame fill is the theme tip colour at full alpha.
            CyriBex.UI.ItemTipFrame.Prepare(bkg, OpaqueFill(CyriBex.Core.Theme.Tip));
            RectTransform rect = (RectTransform)bkg;

            string type = item.m_shared.m_itemType.ToString();
            Localization loc = Localization.instance;

            RarityData rarity = default;
            // rarity stays default when rarity is off or the item has none; tiered guards every
            // later use of it.
            bool tiered = Rarity.Enabled && Rarity.TryGet(item, out rarity);

            // One column, sized to its own content.
            RectTransform stack = CyriBex.UI.TipParts.Stack(bkg, Root, false, 0, null);
            CyriBex.UI.TipParts.Size(stack, 0, 320f, 0);

            string name = loc.Localize(item.m_shared.m_name);
            if (tiered) name = RarityStyle.ColorName(rarity.Tier, name);
            CyriBex.UI.TipParts.Header(stack, CyriBex.Core.ItemIcons.Get(item), name,
                TooltipRules.TypeLine(type, item.m_shared.m_skillType.ToString(), item.m_quality,
                    HarvestToolOf(item)),
                TooltipRules.Weight(item.GetWeight(-1)),
                CyriBex.UI.SlotMath.ShownQuality(item.m_quality, item.m_shared.m_maxQuality),
                44f, item);

            if (tiered)
            {
                CyriBex.UI.TipParts.Gap(stack, 4);
                CyriBex.UI.TipParts.Label(stack, "Tier", RarityStyle.TierLine(rarity.Tier),
                    CyriBex.Core.Theme.TextSize(CyriBex.Core.TextRole.Meta),
                    CyriBex.Core.Theme.Heading, true).characterSpacing = 0;
            }

            string desc = item.m_shared.m_description;
            // Without a description a gap takes its place.
            if (!string.IsNullOrEmpty(desc))
            {
                CyriBex.UI.TipParts.Lore(stack, loc.Localize(desc));
            }
            else
            {
                CyriBex.UI.TipParts.Gap(stack, 8);
            }

            // Stat values use the rarity tier colour when its hex parses; otherwise null leaves
            // the default tint.
            Color? statHue = tiered && ColorUtility.TryParseHtmlString(RarityStyle.Hex(rarity.Tier), out Color stampTint)
                ? (Color?)stampTint : null;
            foreach (var s in Details(item, tiered, rarity, loc))
            {
                CyriBex.UI.TipParts.Stat(stack, s[0], s[1], s[2],
                    CyriBex.UI.StatMath.Tone.Neutral, statHue);
            }

            // Extras come from the vanilla tooltip text; the predicate flags lines that read as a
            // rarity tier.
            List<string> extras = TooltipRules.Extras(item.GetTooltip(-1), desc, line => RarityStyle.TierFromText(line).HasValue);
            Player localPlayer = Player.m_localPlayer;
            ItemDrop.ItemData.SharedData set = item.m_shared;
            // Set progress shows only for items with a set effect, a set name and a set size above
            // 1, drawn with the good and faint theme colours.
            if (localPlayer != null && set.m_setStatusEffect != null && !string.IsNullOrEmpty(set.m_setName) && set.m_setSize > 1)
                extras = TooltipRules.WithSetState(extras,
                    TooltipRules.SetLine(localPlayer.GetSetCount(set.m_setName), set.m_setSize,
                        ColorUtility.ToHtmlStringRGB(CyriBex.Core.Theme.Good), ColorUtility.ToHtmlStringRGB(CyriBex.Core.Theme.Faint)));
            if (extras.Count > 0)
            {
                CyriBex.UI.TipParts.Gap(stack, 8);
                CyriBex.UI.TipParts.Label(stack, "Extras", loc.Localize(string.Join("\n", extras.ToArray())),
                    CyriBex.Core.Theme.TextSize(CyriBex.Core.TextRole.Readout),
                    CyriBex.Core.Theme.TextDim, false, false, true, TextAlignmentOptions.TopLeft);
            }

            // Only items with a non-zero crafter id get a crafter line; the name goes through the
            // UGC filter.
            if (item.m_crafterID != 0L)
            {
                CyriBex.UI.TipParts.Gap(stack, 8);
                CyriBex.UI.TipParts.Label(stack, "Crafted", "Crafted by "
                        + CensorShittyWords.FilterUGC(item.m_crafterName, UGCType.Player, item.m_crafterID),
                    CyriBex.Core.Theme.TextSize(CyriBex.Core.TextRole.Readout), CyriBex.Core.Theme.Faint,
                    false, false, true, TextAlignmentOptions.TopLeft);
            }

            // Passive tooltips get no action hints.
            if (!CyriBex.Core.ItemTips.Passive(tip))
            {
                // Native verb stacked in the same column, so the hint's width is the column's.
                CyriBex.UI.TipParts.Hints(stack, Actions(tip, item));
            }

            CompareCard(bkg, item, type, loc, target);

            foreach (Graphic graphic in bkg.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            // Layout is rebuilt now so PlaceCompare reads final sizes.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
            CyriBex.UI.ItemTipFrame.PlaceCompare(bkg);
        }

        /// <summary>
        /// Target stats are computed first and returned through the out parameter, so CompareCard
        /// can list the counterpart's baseline rows.
        /// </summary>
        private static System.Collections.Generic.List<TipDelta> CompareLines(ItemDrop.ItemData item, int quality,
            int worldLevel, CompareTarget target, Localization loc, bool unitWeight,
            out System.Collections.Generic.List<TipStat> targetStats)
        {
            targetStats = TargetStats(target, loc, unitWeight);
            return TooltipRules.Compare(HoveredStats(item, quality, worldLevel, loc, unitWeight), targetStats);
        }

        /// <summary>
        /// Numeric stats used for comparison: damage types, armor for armour pieces, knockback for
        /// ammo, block, paid attack stamina, weight and max durability, each with a flag saying
        /// whether higher is better.
        /// </summary>
        private static System.Collections.Generic.List<TipStat> Stats(ItemDrop.ItemData item, Localization loc, int quality, int worldLevel, bool unitWeight)
        {
            var stats = new System.Collections.Generic.List<TipStat>();
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            string kind = type.ToString();

            if (TooltipRules.ShowsDamage(kind))
            {
                HitData.DamageTypes d = item.GetDamage(quality, worldLevel);
                AddDamage(stats, loc, "$inventory_damage", d.m_damage);
                AddDamage(stats, loc, "$inventory_blunt", d.m_blunt);
                AddDamage(stats, loc, "$inventory_slash", d.m_slash);
                AddDamage(stats, loc, "$inventory_pierce", d.m_pierce);
                AddDamage(stats, loc, "$inventory_fire", d.m_fire);
                AddDamage(stats, loc, "$inventory_frost", d.m_frost);
                AddDamage(stats, loc, "$inventory_lightning", d.m_lightning);
                AddDamage(stats, loc, "$inventory_poison", d.m_poison);
                AddDamage(stats, loc, "$inventory_spirit", d.m_spirit);
            }
            if (type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.Shoulder)
                stats.Add(new TipStat("armor", CyriBex.Core.ItemOutputStats.ArmorLabel,
                    item.GetArmor(quality, worldLevel), true));
            if (type == ItemDrop.ItemData.ItemType.Ammo)
                stats.Add(new TipStat("knockback", loc.Localize("$item_knockback"),
                    item.m_shared.m_attackForce, true));
            if (TooltipRules.ShowsBlock(kind))
                stats.Add(new TipStat("block", loc.Localize("$item_blockarmor"),
                    item.GetBaseBlockPower(quality), true));
            if (HasAttackStamina(item))
                stats.Add(new TipStat("stamina", loc.Localize("$item_staminause"), ShownAttackStamina(item), false));
            // unitWeight selects GetWeight(1) over GetWeight(-1); CompareFor passes true and
            // CompareCard passes false.
            stats.Add(new TipStat("weight", loc.Localize("$item_weight"), unitWeight ? item.GetWeight(1) : item.GetWeight(-1), false));
            // Max durability only for items that use durability, at the requested quality.
            if (item.m_shared.m_useDurability)
                stats.Add(new TipStat("durability", loc.Localize("$item_durability"), item.GetMaxDurability(quality), true));
            return stats;
        }

        private static bool HasAttackStamina(ItemDrop.ItemData item)
        {
            return item.m_shared.m_attack != null && TooltipRules.HasAttack(item.m_shared.m_itemType.ToString());
        }

        /// <summary>
        /// Same modifier choice as the PaidStamina patch, with modifier 0 and base 0 when there is
        /// no player or attack.
        /// </summary>
        private static float ShownAttackStamina(ItemDrop.ItemData item)
        {
            Attack attack = item.m_shared.m_attack;
            Player player = Player.m_localPlayer;
            float modifier = player == null || attack == null ? 0f
                : (attack.m_isHomeItem ? player.GetEquipmentHomeItemModifier() : player.GetEquipmentAttackStaminaModifier());
            return TooltipRules.PaidAttackStamina(attack != null ? attack.m_attackStamina : 0f, modifier);
        }

        /// <summary>
        /// Adds zero values too, unlike AddRow, so TooltipRules.Compare receives every damage type.
        /// </summary>
        private static void AddDamage(System.Collections.Generic.List<TipStat> list, Localization loc, string token, float value)
        {
            list.Add(new TipStat(token, loc.Localize(token), value, true));
        }

        // A sibling card beside the frame, holding the counterpart and the stat differences.
        private static void CompareCard(Transform bkg, ItemDrop.ItemData item, string type, Localization loc, CompareTarget target)
        {
            // Nothing is drawn when comparing is off, there is no counterpart, or the worn rule
            // says not to compare.
            if (!Enabled) return;

            if (target == null || (target.Item == null && target.Effect == null) || !TooltipRules.ShouldCompare(IsWorn(item), true))
                return;

            // The card compares at the hovered item's own quality and world level, with unitWeight
            // false.
            List<TipDelta> rows = CompareLines(item, item.m_quality, item.m_worldLevel, target, loc, false,
                out List<TipStat> targetStats);

            ItemDrop.ItemData bestMatch = target.Item;
            string heading = TargetName(target, loc);
            string detail;
            Sprite icon;
            // An item counterpart shows its icon, tier-coloured name, type line and weight; an
            // active effect shows its icon and an "Active effect" line.
            if (bestMatch != null)
            {
                if (Rarity.Enabled && Rarity.TryGetTier(bestMatch, out Tier bestTier)) heading = RarityStyle.ColorName(bestTier, heading);
                icon = CyriBex.Core.ItemIcons.Get(bestMatch);
                detail = TooltipRules.TypeLine(bestMatch.m_shared.m_itemType.ToString(), bestMatch.m_shared.m_skillType.ToString(), bestMatch.m_quality, HarvestToolOf(bestMatch)) + " · " + TooltipRules.Weight(bestMatch.GetWeight(-1));
            }
            else
            {
                icon = target.Effect.m_icon;
                detail = CyriBex.Core.Lang.T("equipment.active_effect", "Active effect");
            }
            RectTransform card = CyriBex.UI.TipParts.CompareCard(bkg, CompareRoot, target.Heading, icon, heading,
                detail, 300f, bestMatch);
            // ignoreLayout keeps the card out of the column's layout so it can sit beside it, and
            // the fitter sizes it to its preferred width and height.
            card.GetComponent<LayoutElement>().ignoreLayout = true;
            Image background = card.GetComponent<Image>();
            if (background != null) background.color = OpaqueFill(CyriBex.Core.Theme.Tip);
            card.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = card.gameObject.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Delta rows are toned gain or loss by Better, followed by a gap before the baseline
            // rows.
            if (rows.Count > 0)
            {
                RectTransform delta = CyriBex.UI.TipParts.DeltaBlock(card);
                foreach (TipDelta row in rows)
                    CyriBex.UI.TipParts.DeltaRow(delta, row.Label, row.Text,
                        row.Better ? CyriBex.UI.StatMath.Tone.Gain : CyriBex.UI.StatMath.Tone.Loss);
                CyriBex.UI.TipParts.Gap(card, 8);
            }
            // Baseline rows list counterpart stats chosen by WornRows from the deltas and target
            // stats.
            foreach (string[] baseline in TooltipRules.WornRows(rows, targetStats))
            {
                CyriBex.UI.TipParts.Baseline(card, baseline[0], baseline[1]);
            }
            if (bestMatch != null)
            {
            // Socket and inscription effect lines of an item counterpart are merged into one
            // label; either source may return null.
            List<string> sockets = Sockets.EffectLines(bestMatch) ?? new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> inscription = Inscriptions.EffectLines(bestMatch);
            if (inscription != null) sockets.AddRange(inscription);
            if (sockets.Count > 0)
            {
                CyriBex.UI.TipParts.Gap(card, 8);
                CyriBex.UI.TipParts.Label(card, "GearEffects", loc.Localize(string.Join("\n", sockets.ToArray())),
                    CyriBex.Core.Theme.TextSize(CyriBex.Core.TextRole.Readout),
                    CyriBex.Core.Theme.TextDim, false, false, true, TextAlignmentOptions.TopLeft);
            }
            }
            // Rebuilt after all content is added so the fitter reports the final size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(card);
        }

        // Label, value and rarity bonus for each stat row of the hovered item.
        private static System.Collections.Generic.List<string[]> Details(ItemDrop.ItemData item, bool tiered, RarityData rarity, Localization loc)
        {
            var rows = new System.Collections.Generic.List<string[]>();
            ItemDrop.ItemData.SharedData s = item.m_shared;
            ItemDrop.ItemData.ItemType t = s.m_itemType;
            // Harvest tools use the kind "Tool" for the damage, block and attack checks.
            string kind = HarvestToolOf(item) == CyriBex.Core.HarvestToolKind.None ? t.ToString() : "Tool";

            if (TooltipRules.ShowsDamage(kind))
            {
                HitData.DamageTypes d = item.GetDamage(item.m_quality, item.m_worldLevel);
                // One damage bonus text is shared by every damage row.
                string dmg = tiered ? RarityStyle.BonusText(Rarity.StatMultiplier(rarity, rarity.Damage)) : "";
                AddRow(rows, loc, "$inventory_damage", d.m_damage, dmg);
                AddRow(rows, loc, "$inventory_blunt", d.m_blunt, dmg);
                AddRow(rows, loc, "$inventory_slash", d.m_slash, dmg);
                AddRow(rows, loc, "$inventory_pierce", d.m_pierce, dmg);
                AddRow(rows, loc, "$inventory_fire", d.m_fire, dmg);
                AddRow(rows, loc, "$inventory_frost", d.m_frost, dmg);
                AddRow(rows, loc, "$inventory_lightning", d.m_lightning, dmg);
                AddRow(rows, loc, "$inventory_poison", d.m_poison, dmg);
                AddRow(rows, loc, "$inventory_spirit", d.m_spirit, dmg);
            }
            if (t == ItemDrop.ItemData.ItemType.Helmet
                || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs
                || t == ItemDrop.ItemData.ItemType.Shoulder)
                rows.Add(new[] { CyriBex.Core.ItemOutputStats.ArmorLabel,
                    TooltipRules.Number(item.GetArmor(item.m_quality, item.m_worldLevel)),
                    tiered ? RarityStyle.BonusText(Rarity.StatMultiplier(rarity, rarity.Armor)) : "" });
            if (TooltipRules.ShowsBlock(kind))
            {
                float block = item.GetBaseBlockPower(item.m_quality);
                // Block shows only above 1, and the parry bonus only above 1 as a multiplier.
                if (block > 1f) rows.Add(new[] { loc.Localize("$item_blockarmor"), TooltipRules.Number(block),
                    tiered ? RarityStyle.BonusText(Rarity.StatMultiplier(rarity, rarity.Block)) : "" });
                if (s.m_timedBlockBonus > 1f) rows.Add(new[] { loc.Localize("$item_parrybonus"),
                    TooltipRules.Number(s.m_timedBlockBonus) + "x", "" });
            }
            if (TooltipRules.ShowsDamage(kind) && s.m_attackForce > 0f)
                rows.Add(new[] { loc.Localize("$item_knockback"), TooltipRules.Number(s.m_attackForce), "" });
            if (TooltipRules.HasAttack(kind) && s.m_backstabBonus > 1f)
                rows.Add(new[] { loc.Localize("$item_backstab"), TooltipRules.Number(s.m_backstabBonus) + "x", "" });
            if (s.m_useDurability)
            {
                float maxDur = item.GetMaxDurability(item.m_quality);
                // Durability shows current against max, with the rarity durability bonus when
                // tiered.
                rows.Add(new[] { loc.Localize("$item_durability"), TooltipRules.Durability(item.m_durability, maxDur), tiered ? RarityStyle.BonusText(Rarity.DurabilityMultiplier(rarity)) : "" });
            }
            // Stamina row only when base attack stamina is positive; the value shown is the paid
            // amount after the modifier.
            if (HasAttackStamina(item)
                && s.m_attack.m_attackStamina > 0f)
                rows.Add(new[] { loc.Localize("$item_staminause"),
                    TooltipRules.Number(ShownAttackStamina(item)), "" });
            return rows;
        }

        /// <summary>
        /// Values approximately zero are skipped, so damage types an item lacks produce no rows,
        /// unlike Stats.
        /// </summary>
        private static void AddRow(System.Collections.Generic.List<string[]> rows, Localization loc, string token, float value, string bonus)
        {
            if (Mathf.Approximately(value, 0f))
                return;
            rows.Add(new[] { loc.Localize(token), TooltipRules.Number(value), bonus });
        }
    }
}
