/*
 * Runs four crafting-station actions on single pieces of gear and on gems: cutting a socket,
 * rerolling one inscription slot (optionally steered toward a bonus kind by paying steer
 * trophies), upgrading the rarity tier, and fusing three matching gems into one gem of the next
 * tier. A client calls StationAction, which stores the inventory index in _index and sends the
 * action text and slot through the StationRpc built in Init. On the owner, Apply resolves the item
 * by that index, reruns Readiness against live state, computes new custom data on a copy, and
 * passes payment, outputs and the metadata write to Trade. Trade commits through
 * EquipmentTradeRules. Preview, CardOutcome and the card helpers build UI text from the same
 * EnchantRules calls without changing the item. Init must run before the ZNet Awake postfix can
 * register the RPC, and the Ledger entry clears the shared static state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// <summary>Owner-only crafting-station trades for equipment: validate the request, check live station/inventory state, change one item, then commit the trade once.</summary>
    public static class Enchant
    {
        /// <summary>
        /// Null-safe: a missing item or shared data is never a steer trophy; otherwise EnchantRules
        /// decides from the Trophy item type and the drop prefab name, with an empty name when
        /// there is no prefab.
        /// </summary>
        internal static bool IsSteerTrophy(ItemDrop.ItemData item) =>
            item?.m_shared != null && EnchantRules.SteerTrophy(item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy,
                item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        /// <summary>
        /// Name function for steered rerolls: every steer trophy reports SteerTrophyKey, so a
        /// requirement under that key can be paid from any mix of them, while other items keep
        /// their shared name.
        /// </summary>
        private static string SteerName(ItemDrop.ItemData item) => IsSteerTrophy(item) ? SteerTrophyKey : StackName(item);
        /// <summary>
        /// Sums stack sizes, so stacks of 3 and 2 give 5; it uses the same IsCountable filter as
        /// the trade, so the count Readiness sees is what the payment may consume.
        /// </summary>
        private static int SteerTrophyCount(Inventory inv)
        {
            int n = 0;
            foreach (var item in inv.GetAllItems()) if (IsCountable(item) && IsSteerTrophy(item)) n += item.m_stack;
            return n;
        }
        /// <summary>
        /// _index is written by StationAction and read by Target when Apply runs; -1 means no
        /// request, and there is one slot for the whole process.
        /// </summary>
        static StationRpc _rpc; static int _index = -1;
        static System.Action<string> _result;
        const string SteerTrophyKey = "MW.SteerTrophy";   // all steer trophies are pooled under one handle
        /// <summary>
        /// Both the transpile guard for this class and the rarity system must be on.
        /// </summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(Enchant)) && Rarity.Enabled;

        /// <summary>Receives the settled answer of a station request.</summary>
        public static void OnStationResult(System.Action<string> listener) => _result = listener;

        /// <summary>
        /// Builds the RPC with Target as item resolver, Apply as owner handler and a request filter
        /// that accepts only slots 0 to 2 and action text that ParseRequest can read.
        /// </summary>
        public static void Init()
        {
            _rpc = new StationRpc("CyriBex.Equipment.Enchant", Target, Apply,
                (add, slot, text) => slot >= 0 && slot < 3 &&
                    EnchantRules.ParseRequest(text, out _, out _));
            // A settled answer is dropped when no listener has been set through OnStationResult.
            _rpc.Settled = answer => _result?.Invoke(answer);
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.enchant"), typeof(Patches), "equipment enchanting");
            Ledger.Add("equipment enchanting state", () => { _rpc = null; _index = -1; _result = null; });
        }

        /// <summary>
        /// The index refers to the order of GetAllItems; null when the player, inventory or index
        /// is missing or out of range, which Readiness reports as "Item".
        /// </summary>
        static ItemDrop.ItemData Target(Player player)
        {
            var all = player?.GetInventory()?.GetAllItems();
            return all != null && _index >= 0 && _index < all.Count ? all[_index] : null;
        }

        /// <summary>Single, non-stacking pieces that carry a rarity or can carry bonuses.</summary>
        public static bool Eligible(ItemDrop.ItemData item) => item?.m_shared != null && item.m_shared.m_maxStackSize == 1 &&
            (Rarity.IsEligible(item) || Inscriptions.IsEligible(item));

        /// <summary>Starts one request; the owner repeats parsing, readiness and ownership checks before changing anything.</summary>
        public static string StationAction(Player player, string action, string itemIndex, string slotText)
        {
            // Fails when Init has not built the RPC, the index is not a non-negative integer or
            // the slot is not an integer; slot range is left to the RPC filter.
            if (_rpc == null || !int.TryParse(itemIndex, out int idx) || idx < 0 || !int.TryParse(slotText, out int slot)) return "bad request";
            _index = idx;                                                 // the wire item is an inventory index
            // The add flag is always false here; the slot and raw action text travel unchanged to
            // Apply.
            return _rpc.Request(player, false, slot, action);
        }

        /// <summary>The station gate, available before the request leaves the client.</summary>
        public static string StationBlock(Player player) => StationAvailability.Block(player);

        /// <summary>Empty when the action can run; otherwise the reason it cannot.</summary>
        public static string Readiness(Player player, ItemDrop.ItemData item, string action, int slot)
        {
            // Checks run in a fixed order and the first failure's reason is returned, so a
            // disabled feature hides all later reasons.
            if (!Enabled) return "Disabled";
            if (player == null || item == null || !player.GetInventory().ContainsItem(item)) return "Item";
            if (player.GetCurrentCraftingStation() == null) return "Station";
            // Gem fusion is decided before the gear eligibility check and never goes through
            // ParseRequest, so its raw text must match exactly.
            if (action == "Fuse gems")
            {
                if (!Sockets.Enabled) return "Disabled";
                // "Max" covers both a non-gem target and a gem whose tier has no next tier.
                if (!Gem(item, out var gem, out var tier) || !EnchantRules.NextGemTier(tier, out var next)) return "Max";
                // Counts stacks of the same gem id and tier at the current world level, including
                // the target; stacks of 2 and 1 make 3 and pass.
                if (GemCount(player.GetInventory(), gem.Id, tier) < 3) return "Requires: Three matching gems";
                return "";
            }
            if (!Eligible(item)) return "Gear";
            // Splits the action text into a verb and a steer; unreadable text is reported as
            // Disabled.
            if (!EnchantRules.ParseRequest(action, out var verb, out var steer)) return "Disabled";
            // From here on action holds only the bare verb, so the comparisons below ignore the
            // steer part.
            action = verb;
            if (!Rarity.Enabled || action == "Reroll" && !Inscriptions.Enabled) return "Disabled";
            if (action == "Cut socket")
            {
                if (!Sockets.Enabled) return "Disabled";
                if (!Sockets.CanAdd(item)) return "Gear";
                var block = EnchantRules.CutBlock(item.m_customData);
                if (block.Length != 0) return block;
            }
            // The TryGetTier result is ignored; an item without rarity keeps the default tier for
            // the checks below.
            Rarity.TryGetTier(item, out var itemTier);
            if (action == "Upgrade")
            {
                // A non-empty string is the reason the upgrade is blocked for this tier and the
                // player's boss progress.
                var need = EnchantRules.UpgradeRequirement(itemTier, Rarity.CraftBosses(player));
                if (need.Length > 0) return need;
            }
            // Station name and level must permit this verb at this tier.
            if (!EnchantRules.StationAllows(action, player.GetCurrentCraftingStation().m_name, player.GetCurrentCraftingStation().GetLevel(true), itemTier)) return "Station";
            if (action == "Reroll")
            {
                // Harvest tools can never have a slot rerolled.
                if (GearEligibilityRules.HarvestToolOf(item, null) != HarvestToolKind.None) return "Slot";
                // An unsteered reroll needs a slot inside the inscription count, a known fill
                // there, and at least one candidate bonus.
                if (!Inscriptions.TryGet(item, out var inscriptions) || slot < 0 || slot >= inscriptions.Count ||
                    !inscriptions.Fills[slot].Known ||
                    EnchantRules.Choices(item.m_customData, Inscriptions.FitOf(item).Kind, itemTier, slot, EnchantRules.Steer.Any, Inscriptions.FistwrightGear(item)).Length == 0) return "Slot";
            }
            var inv = player.GetInventory();
            // A steered reroll also needs a candidate of that kind and enough pooled steer
            // trophies; steer trophies are not part of Cost, so they are checked only here.
            if (action == "Reroll" && steer != EnchantRules.Steer.Any)
            {
                if (EnchantRules.Choices(item.m_customData, Inscriptions.FitOf(item).Kind, itemTier, slot, steer, Inscriptions.FistwrightGear(item)).Length == 0)
                    return Lang.T("equipment.steer_none", "No bonus of that kind");
                var shortage = EnchantRules.SteerShort(steer, itemTier, SteerTrophyCount(inv));
                if (shortage.Length > 0) return shortage;
            }
            // Each cost line is counted by the resource's shared name, matching how Apply builds
            // the payment.
            foreach (var line in EnchantRules.Lines(EnchantRules.Cost(action, itemTier)))
                if (CountByPrefab(inv, line.Name) < line.Amount) return "Materials";
            return "";
        }

        /// <summary>Whether a socket may be cut into the piece right now.</summary>
        public static bool CanCut(ItemDrop.ItemData item) => Enabled && Sockets.Enabled && Sockets.CanAdd(item) && EnchantRules.CutBlock(item.m_customData).Length == 0;

        /// <summary>Flat slot descriptions: "N: effect" for a known bonus, "N: empty" for an empty slot.</summary>
        public static string[] BonusSlots(ItemDrop.ItemData item) => Array.ConvertAll(CardBonuses(item), row => row.Item1);

        /// <summary>One inscription row per slot: its text and whether its bonus is known.</summary>
        public static (string, bool)[] CardBonuses(ItemDrop.ItemData item)
        {
            // Harvest tools get no rows at all.
            if (GearEligibilityRules.HarvestToolOf(item, null) != HarvestToolKind.None) return Array.Empty<(string, bool)>();
            var list = new List<(string, bool)>();
            Rarity.TryGetTier(item, out var tier);
            if (Inscriptions.TryGet(item, out var st))
                for (int i = 0; i < st.Count; i++) { var f = st.Fills[i]; list.Add(((i+1)+": "+(f.Empty ? Lang.T("equipment.slot_empty", "empty") : f.Known && InscriptionRules.TryGet(f.Id, out var d) ? d.ShownName+": "+InscriptionRules.EffectSummary(f, d, tier) : Lang.T("equipment.unknown_bonus", "unknown bonus")), f.Known)); }
            return list.ToArray();
        }

        /// <summary>
        /// Any value other than the three named kinds is labelled Any.
        /// </summary>
        public static string SteerLabel(EnchantRules.Steer steer) => steer switch
        {
            EnchantRules.Steer.Offense => Lang.T("equipment.steer_offense", "Offense"),
            EnchantRules.Steer.Defense => Lang.T("equipment.steer_defense", "Defense"),
            EnchantRules.Steer.Utility => Lang.T("equipment.steer_utility", "Utility"),
            _ => Lang.T("equipment.steer_any", "Any")
        };

        /// <summary>The Steer selector's labels, in the order of EnchantRules.Steers.</summary>
        public static string[] SteerLabels()
        {
            // Labels share indexes with EnchantRules.Steers, so a selector index maps straight
            // back to a steer value.
            var labels = new string[EnchantRules.Steers.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = SteerLabel(EnchantRules.Steers[i]);
            return labels;
        }

        /// <summary>The target's tier line: a gem's tier, else the piece's rarity tier.</summary>
        public static string CardTier(ItemDrop.ItemData item) => Gem(item, out _, out var tier) ? RarityStyle.TierLine(tier) : Rarity.TryGetTier(item, out var current) ? RarityStyle.TierLine(current) : Lang.T("equipment.no_rarity", "No rarity");

        /// <summary>Steer trophies required for a steered reroll and how many the player owns.</summary>
        public static (int Required, int Owned) CardSteerCost(Player player, ItemDrop.ItemData item)
        {
            // Without rarity the default tier sets the requirement; a null player owns 0.
            Rarity.TryGetTier(item, out var tier);
            return (EnchantRules.SteerTrophies(tier), player == null ? 0 : SteerTrophyCount(player.GetInventory()));
        }

        /// <summary>What the action will do, including its cost; empty when there is nothing to say.</summary>
        public static string Preview(ItemDrop.ItemData item, string action, int slot) => Describe(item, action, slot, true);

        /// <summary>The same words for a committed action, without the cost.</summary>
        public static string CardOutcome(ItemDrop.ItemData item, string action, int slot) => Describe(item, action, slot, false);

        /// <summary>
        /// Shared by Preview and CardOutcome; includeCost only adds or drops cost text. Returns
        /// empty for items that are not eligible gear, except for gem fusion.
        /// </summary>
        static string Describe(ItemDrop.ItemData item, string action, int slot, bool includeCost)
        {
            if (item?.m_shared == null || (action != "Fuse gems" && !Eligible(item))) return "";
            Rarity.TryGetTier(item, out var tier);
            // The parse result is ignored; when the text does not parse, the check below keeps the
            // raw action, which is how "Fuse gems" reaches its branch.
            EnchantRules.ParseRequest(action, out var verb, out var steer);
            // For harvest tools modify is false: stat and inscription lines are left out and the
            // reroll text is empty, but the durability line still shows.
            bool modify = GearEligibilityRules.HarvestToolOf(item, null) == HarvestToolKind.None;
            if (verb == "Cut socket")
            {
                if (!Sockets.CanAdd(item)) return "";
                // The cut preview checks only Sockets.CanAdd, not CutBlock.
                return Lang.T("equipment.cut_socket_preview", "Adds 1 empty socket · 100% success") + (includeCost ? "\n" + EnchantRules.CostText(EnchantRules.Cost(verb, tier), ShownName) : "");
            }
            if (!string.IsNullOrEmpty(verb)) action = verb;
            if (action == "Fuse gems")
            {
                if (!Gem(item, out var gem, out var gemTier) || !EnchantRules.NextGemTier(gemTier, out var next))
                    return Lang.T("equipment.maximum_reached", "Maximum reached");
                // For a Rare gem with a next tier of Epic this reads "3 name (Rare) -> 1 name
                // (Epic)".
                return "3 " + gem.Name + " (" + gemTier + ") -> 1 " + gem.Name + " (" + next + ")\n" + Lang.T("equipment.sure_success", "100% success");
            }
            if (action == "Upgrade")
            {
                if (!EnchantRules.NextTier(tier, out var next)) return Lang.T("equipment.maximum_reached", "Maximum reached");
                var fit = Inscriptions.FitOf(item);
                var before = item.m_customData;
                bool fistwrightGear = Inscriptions.FistwrightGear(item);
                // The upgrade runs on a copy so the preview never touches the item, and a random
                // source fixed at 0 keeps the text the same on every call.
                var after = before == null ? new System.Collections.Generic.Dictionary<string, string>() : new System.Collections.Generic.Dictionary<string, string>(before);
                EnchantRules.UpgradeData(after, next, Inscriptions.IsEligible(item), fit.Kind, Sockets.CanAdd(item), () => 0f, fistwrightGear);
                var lines = new List<string> { EnchantRules.UpgradeOutcome(before, after, tier, next, ShownName, includeCost) };
                RarityRules.TryRead(after, out var nextData);
                bool rated = Rarity.TryGet(item, out var current);
                var shared = item.m_shared;
                // An item without rarity data counts as multiplier 1 before the upgrade, so the
                // line shows 1 against the new tier's multiplier.
                if (modify && shared.m_damages.GetTotalDamage() > 0f) EnchantRules.AddModifierChange(lines, Lang.T("equipment.upgrade_damage", "Damage"), rated ? Rarity.StatMultiplier(current, current.Damage) : 1f, Rarity.StatMultiplier(nextData, nextData.Damage));
                if (modify && shared.m_armor > 0f) EnchantRules.AddModifierChange(lines, Lang.T("equipment.effect.armor", "Armor"), rated ? Rarity.StatMultiplier(current, current.Armor) : 1f, Rarity.StatMultiplier(nextData, nextData.Armor));
                if (modify && shared.m_blockPower > 0f) EnchantRules.AddModifierChange(lines, Lang.T("equipment.upgrade_block", "Block power"), rated ? Rarity.StatMultiplier(current, current.Block) : 1f, Rarity.StatMultiplier(nextData, nextData.Block));
                if (shared.m_useDurability) EnchantRules.AddModifierChange(lines, Lang.T("equipment.upgrade_durability", "Max durability"), rated ? Rarity.DurabilityMultiplier(current) : 1f, Rarity.DurabilityMultiplier(nextData));
                if (modify && Inscriptions.TryGet(item, out var inscriptions))
                    foreach (var fill in inscriptions.Fills)
                    {
                        if (!fill.Known || !InscriptionRules.TryGet(fill.Id, out var existing)) continue;
                        // Only fills whose slot tier changes are considered, and a line is added
                        // only when the effect text actually differs.
                        if (InscriptionRules.SlotTier(fill, tier) == InscriptionRules.SlotTier(fill, next)) continue;
                        var now = InscriptionRules.EffectSummary(fill, existing, tier);
                        var then = InscriptionRules.EffectSummary(fill, existing, next);
                        if (now != then) lines.Add(Lang.T("equipment.upgrade_inscription_change", "{0}: {1} → {2}", existing.ShownName, now, then));
                    }
                return string.Join("\n", lines);
            }
            if (!modify) return "";
            // Candidates are counted with the parsed steer, so a steered preview reports how many
            // bonuses of that kind are possible.
            var choices = EnchantRules.Choices(item.m_customData, Inscriptions.FitOf(item).Kind, tier, slot, steer, Inscriptions.FistwrightGear(item));
            return EnchantRules.RerollOutcome(item.m_customData, tier, slot, steer, SteerLabel(steer),
                choices.Length, ShownName, includeCost);
        }

        /// <summary>
        /// Runs on the owner when a request arrives: station access, then authority, then a full
        /// Readiness pass on live state, before anything is changed.
        /// </summary>
        static string Apply(Player player, bool add, int slot, string action)
        {
            if (player == null || !StationRpc.Allowed(player, player.GetCurrentCraftingStation()))
                return "station unavailable";
            // Authority is decided from four facts: local player, a network instance, a valid
            // view, and ownership of that view.
            if (!StationRpcRules.OwnerOnly(player == Player.m_localPlayer, ZNet.instance != null,
                player.m_nview != null && player.m_nview.IsValid(), player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())) return "not authoritative";
            var item = Target(player);
            var ready = Readiness(player, item, action, slot);
            if (ready.Length > 0) return ready;
            EnchantRules.ParseRequest(action, out var verb, out var steer);
            var inv = player.GetInventory();
            // Compared on the raw text, since fusion never has a steer part.
            if (action == "Fuse gems")
            {
                // The bool results here are ignored because Readiness already confirmed a gem with
                // a next tier.
                Gem(item, out var gemDef, out var gemTier);
                EnchantRules.NextGemTier(gemTier, out var gemNext);
                if (!TryGemOutput(gemDef.Id, gemNext, out var gemOutput)) return "gem unavailable";
                // Payment is three of the gem id; the name function maps only gems of the target's
                // tier to that id and everything else to empty, so other tiers cannot pay.
                var gemPayment = new[] { new ItemRequirement(gemDef.Id, 3) };
                // One gem of the next tier is the only output and there is no metadata to write.
                var fusion = Trade(inv, player, gemPayment, input => Gem(input, out var g, out var t) && t == gemTier ? g.Id : "", input => input.m_worldLevel >= Game.m_worldLevel, new[] { gemOutput }, null);
                if (fusion != TradeResult.Done) return fusion.ToString();
                return action + " complete";
            }
            action = verb;
            Rarity.TryGetTier(item, out var tier);
            var cost = EnchantRules.Cost(verb, tier);
            // Cost resources are prefab names, while Trade matches stacks by shared name, so each
            // is resolved first; a missing secondary resource becomes empty.
            var payment = EquipmentPaymentRules.Payment(cost, ResolveSharedName(cost.PrimaryRes), string.IsNullOrEmpty(cost.SecondaryRes) ? "" : ResolveSharedName(cost.SecondaryRes));
            // All changes go to this copy, which is assigned to the item only through the
            // writeMetadata callback passed to Trade.
            var data = new Dictionary<string, string>(item.m_customData ?? new Dictionary<string, string>());
            // Only a steered reroll charges trophies; the count comes from the tier.
            int steerCost = steer != EnchantRules.Steer.Any && action == "Reroll" ? EnchantRules.SteerTrophies(tier) : 0;
            if (steerCost > 0) payment.Add(new ItemRequirement(SteerTrophyKey, steerCost));   // any steer trophy pays
            if (action == "Cut socket")
            {
                if (!EnchantRules.TryCutSocket(data)) return "HasSocket";
            }
            else if (action == "Reroll")
            {
                // Random.value drives the roll; a false result is reported as "Slot" before any
                // payment.
                if (!EnchantRules.Reroll(data, Inscriptions.FitOf(item).Kind, tier, slot, () => UnityEngine.Random.value, steer, Inscriptions.FistwrightGear(item))) return "Slot";
            }
            else
            {
                // Every other verb is treated as an upgrade; the NextTier result is not checked
                // here.
                EnchantRules.NextTier(tier, out var next);
                var fit = Inscriptions.FitOf(item);
                EnchantRules.UpgradeData(data, next, Inscriptions.IsEligible(item), fit.Kind, Sockets.CanAdd(item), () => UnityEngine.Random.value, Inscriptions.FistwrightGear(item));
            }
            // Steered rerolls use SteerName so trophies pool under one key; otherwise stacks are
            // matched by shared name. No outputs are produced.
            var result = Trade(inv, player, payment, steerCost > 0 ? (System.Func<ItemDrop.ItemData, string>)SteerName : StackName, IsCountable, null,
                () => item.m_customData = data);
            // Successful non-reroll actions notify Sockets; every success notifies RepairStamps.
            if (result == TradeResult.Done && action != "Reroll") Sockets.Changed(player, item);
            if (result == TradeResult.Done) RepairStamps.Changed(player, item);
            // Success reads like "Upgrade complete"; otherwise the TradeResult name is returned.
            return result == TradeResult.Done ? action + " complete" : result.ToString();
        }

        /// <summary>"gemId:tier" for a gem, empty for anything else.</summary>
        public static string GemKey(ItemDrop.ItemData item) => Gem(item, out var gem, out var tier) ? gem.Id + ":" + tier : "";

        /// <summary>Reads the gem an item is, with its tier (Rare when it carries none).</summary>
        internal static bool Gem(ItemDrop.ItemData item, out GemDef gem, out Tier tier)
        {
            gem = null;
            // Rare is the tier reported for a gem that carries no rarity data.
            tier = Tier.Rare;
            // A gem needs a gem id in its custom data, a registered definition and a drop prefab
            // whose name equals the definition's prefab.
            if (item?.m_shared == null || item.m_dropPrefab == null || !SocketRules.TryReadGemId(item.m_customData, out var id) ||
                !SocketRules.TryGetGem(id, out gem) || item.m_dropPrefab.name != gem.Prefab) return false;
            if (Rarity.TryGetTier(item, out var current)) tier = current;
            return true;
        }

        static int GemCount(Inventory inv, string id, Tier tier)
        {
            int n = 0;
            // Same world-level filter as the fusion trade, so the count matches what can be paid.
            foreach (var item in inv.GetAllItems())
                if (item.m_worldLevel >= Game.m_worldLevel && Gem(item, out var gem, out var t) && gem.Id == id && t == tier) n += item.m_stack;
            return n;
        }

        /// <summary>One gem of the given tier as a trade output; the tier travels in the output's name and id.</summary>
        internal static bool TryGemOutput(string id, Tier tier, out TradeOutput output)
        {
            output = default;
            if (!SocketRules.TryGetGem(id, out var gem) || !TryOutput(gem.Prefab, 1, out output)) return false;
            // Max stack 1 keeps each minted gem as its own stack.
            output.MaxStack = 1;
            // With tier Epic the name and id gain "|Epic"; StageOutput splits the id at '|' to
            // find the prefab and the tier to write.
            output.Name += "|" + tier;
            output.Id += "|" + tier;
            return true;
        }

        /// <summary>The shared name of a recipe resource, or the prefab name when the item is unknown.</summary>
        public static string ResolveSharedName(string prefab)
        {
            // Every step is null-conditional, so a missing database or prefab falls back to the
            // prefab name.
            var itemDrop = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return itemDrop?.m_itemData?.m_shared?.m_name ?? prefab;
        }

        /// <summary>Counts a recipe resource by its shared name.</summary>
        public static int CountByPrefab(Inventory inv, string prefab) => string.IsNullOrEmpty(prefab) ? 0 : inv.CountItems(ResolveSharedName(prefab), -1, true);

        /// <summary>Localized display name of a recipe resource.</summary>
        static string ShownName(string prefab)
        {
            var name = ResolveSharedName(prefab);
            // Without localization the raw shared name is shown.
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }
        static string StackName(ItemDrop.ItemData item) => item.m_shared?.m_name ?? "";
        /// <summary>
        /// Items from a lower world level never count toward payments.
        /// </summary>
        static bool IsCountable(ItemDrop.ItemData item) => item.m_worldLevel >= Game.m_worldLevel;

        /// <summary>Describes a trade output from its prefab; fails closed when the item table is incomplete or the amount is not positive.</summary>
        internal static bool TryOutput(string prefabName, int amount, out TradeOutput output)
        {
            output = default;
            var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            // Fails closed when the prefab, its ItemDrop or shared data is missing.
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) return false;
            if (amount <= 0) return false;
            var shared = itemDrop.m_itemData.m_shared;
            // The stack cap is at least 1 and the output takes the current world level and the
            // prefab's quality.
            output = new TradeOutput(shared.m_name, amount, System.Math.Max(1, shared.m_maxStackSize), itemDrop.m_itemData.m_quality, Game.m_worldLevel, itemPrefab.name);
            return true;
        }

        /// <summary>Pays the requirements from the bag, mints and places the outputs, and writes the metadata, all or nothing.</summary>
        internal static TradeResult Trade(Inventory inv, Player player, System.Collections.Generic.IList<ItemRequirement> payment, System.Func<ItemDrop.ItemData, string> nameOf,
            System.Func<ItemDrop.ItemData, bool> eligible, System.Collections.Generic.IList<TradeOutput> outputs, System.Action writeMetadata)
        {
            // This is the inventory's own list, so RemoveEmptied deletes emptied stacks from the
            // bag directly.
            var items = inv.GetAllItems();
            // Adapts item data to the generic stack view that Commit pays from; CellName always
            // uses the shared name, whichever name function was passed.
            var view = new StackView<ItemDrop.ItemData>
            {
                Name = nameOf, CellName = StackName,
                Eligible = eligible,
                Count = input => input.m_stack, SetCount = (input, count) => input.m_stack = count,
                MaxStack = input => input.m_shared == null ? 1 : input.m_shared.m_maxStackSize,
                Quality = input => input.m_quality, WorldLevel = input => input.m_worldLevel,
                RemoveEmptied = emptied => items.RemoveAll(item => emptied.Contains(item))
            };
            // Crafter stamps fall back to 0 and empty when there is no player.
            long crafterId = player != null ? player.GetPlayerID() : 0L;
            string crafterName = player != null ? player.GetPlayerName() : "";
            // Capacity passed is empty slots plus items held; staging is a no-op hook, placement
            // goes through PlaceStaged, and callback errors are logged once.
            var result = EquipmentTradeRules.Commit<ItemDrop.ItemData, ItemDrop.ItemData>(payment, items, inv.GetEmptySlots() + items.Count, view, outputs,
                output => StageOutput(output, crafterId, crafterName),
                staged => { },
                (output, made) => PlaceStaged(inv, made),
                writeMetadata,
                () => Notify(inv),
                error => MwLog.WarnOnce("Equipment.enchant.trade.error", "Equipment trade callback failed: " + error?.ToString()));
            // On failure the listeners are still notified so they see the restored bag.
            if (result == TradeResult.Failed)
            {
                MwLog.Warn("equipment trade failed; the bag was put back as it was");
                Notify(inv);
            }
            return result;
        }

        /// <summary>Mints an output as complete items, split into stacks, before any of them is placed.</summary>
        static System.Collections.Generic.List<ItemDrop.ItemData> StageOutput(TradeOutput output, long crafterId, string crafterName)
        {
            var made = new System.Collections.Generic.List<ItemDrop.ItemData>();
            // The prefab name is the part of the id before any '|'.
            var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(output.Id.Split(new[] { '|' })[0]) : null;
            var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            // An unknown prefab or non-positive amount yields an empty list.
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null || output.Amount <= 0) return made;
            var shared = itemDrop.m_itemData.m_shared;
            int cap = System.Math.Max(1, shared.m_maxStackSize);
            return EquipmentTradeRules.Stage(output.Amount, cap, chunk =>
            {
                var minted = itemDrop.m_itemData.Clone();
                minted.m_dropPrefab = itemPrefab;
                minted.m_stack = chunk; minted.m_quality = output.Quality;
                minted.m_variant = itemDrop.m_itemData.m_variant;
                // A copied variant outside the prefab's variant count is reset to 0.
                if (shared.m_variants > 0 && minted.m_variant >= shared.m_variants) minted.m_variant = 0;
                minted.m_durability = minted.GetMaxDurability();   // fresh mints carry full durability
                minted.m_crafterID = crafterId; minted.m_crafterName = crafterName ?? "";
                // World level is stored as a byte.
                minted.m_worldLevel = (byte)output.WorldLevel;
                minted.m_pickedUp = false;
                minted.m_cheated = false; minted.m_equipped = false;
                var parts = output.Id.Split(new[] { '|' });
                // A "|tier" suffix writes rarity data at that tier with every multiplier at 1.
                if (parts.Length == 2 && RarityRules.TryParseTier(parts[1], out var outTier))
                    RarityRules.Write(minted.m_customData, new RarityData { Tier = outTier, Damage = 1f, Armor = 1f, Block = 1f, Durability = 1f });
                return minted;
            });
        }

        /// <summary>Places every staged item, or reports failure so the committer restores the payment.</summary>
        static bool PlaceStaged(Inventory inv, System.Collections.Generic.IList<ItemDrop.ItemData> made)
        {
            // Stops at the first item that cannot be placed and returns false.
            if (inv == null || made == null) return false;
            foreach (var item in made)
            {
                if (item == null || item.m_shared == null) return false;   // fail closed
                if (!PlaceOne(inv, item)) return false;
            }
            return true;
        }

        static bool PlaceOne(Inventory inv, ItemDrop.ItemData item)
        {
            // TopFirst picks the search direction; x below 0 means no free cell.
            var slot = inv.FindEmptySlot(inv.TopFirst(item));
            if (slot.x < 0) return false;
            item.m_gridPos = slot;
            // Added straight to the list, so no merging with existing stacks and no change event
            // here; Trade raises it through Notify.
            inv.GetAllItems().Add(item);
            return true;
        }

        /// <summary>Raises the inventory's change notification; a failing listener is logged and never changes the trade result.</summary>
        static void Notify(Inventory inv)
        {
            // Both flags are passed as false.
            try { inv.Changed(false, false); }
            catch (System.Exception err) { MwLog.Warn("inventory listener failed after an equipment trade: " + err.Message); }
        }

        static class Patches
        {
            /// <summary>
            /// Registers the RPC when ZNet wakes; nothing happens when Init has not built it.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            static void Ready() => _rpc?.Register();
        }
    }
}
