/*
 * Adds gem sockets to rarity-tiered gear and turns socketed gems into weapon, armor, shield, food
 * and regen effects through Harmony patches on item, character, inventory and network methods.
 * Init reads server-synced settings, builds the station RPC, hooks the shared tooltip, slot,
 * gem-return and persistence callbacks, and registers a Ledger entry that unhooks them and resets
 * most static fields. Per-item gem totals are read from the item's custom data and cached against
 * a data stamp, and equipped armor totals are cached again per player against hot revisions.
 * Station requests reach Apply through StationRpc, which edits a copy of the item's data and hands
 * Enchant.Trade a callback that assigns the copy. Burns, slows and ally heals live in static lists
 * ticked once per accumulated second from ZNet.FixedUpdate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UI = CyriBex.UI;
using Core = CyriBex.Core;
using Log = CyriBex.Core.MwLog;

namespace CyriBex.Equipment
{
    public static class Sockets
    {
        /// <summary>
        /// Identifier handed to StationRpc. Requests and their handler meet under this name.
        /// </summary>
        private const string RpcName = "CyriBex.Equipment.Sockets";
        /// <summary>
        /// Base timed-block window in seconds. BlockPrefix scales ParryWindowMult from this value
        /// and compares the block timer against it.
        /// </summary>
        private const float VanillaParryWindow = 0.25f;
        private static Core.Setting<bool> _on;
        private static Core.Setting<float> _creatureChance;
        private static Core.Setting<float> _chestChance;
        private static Core.Setting<float> _eliteChance;
        private static Core.Setting<float> _bossChance;
        private static Harmony _harmony;
        private static StationRpc _stationRpc;
        /// <summary>
        /// True only between the UpdateFood prefix and its finalizer. It lets the Heal prefix scale
        /// food heals without touching any other heal.
        /// </summary>
        private static bool _foodHealGate;
        /// <summary>
        /// The hit that RPC_Damage is processing for a locally owned player. Shield is raised while
        /// BlockAttack runs for that same hit. The prefixes save the previous value and the
        /// finalizers restore it, so nested damage calls unwind correctly.
        /// </summary>
        private static IncomingHit _incoming;
        /// <summary>
        /// ZDO int key. A value above zero marks the creature as elite for drop chances and for
        /// EliteMult.
        /// </summary>
        private static readonly int EliteKey = "cyribex.elite".GetStableHashCode();
        /// <summary>
        /// -1 means the station acts on the held item (right hand first, then left). Otherwise it
        /// is an index into the inventory item list, set by PickTarget just before a request.
        /// </summary>
        private static int _targetIndex = -1;
        private static readonly List<DotState> Dots = new List<DotState>();
        private static readonly List<SlowState> Slows = new List<SlowState>();
        /// <summary>
        /// Lazy cache of SlotKind results, indexed by the ItemType enum value. KindKnown tracks
        /// which entries are filled, because a default GemSlotKind cannot mark an empty entry.
        /// Values outside 0..63 skip the cache.
        /// </summary>
        private static readonly GemSlotKind[] Kinds = new GemSlotKind[64];
        private static readonly bool[] KindKnown = new bool[64];

        /// <summary>
        /// Returns the victim only when this HitData is the one recorded by VerifyHit,
        /// BodyResistancePass accepts the current shield flag, and the victim is still locally
        /// owned and alive. Otherwise it returns null, so socket resists apply only to a player's
        /// own incoming RPC hit.
        /// </summary>
        internal static Player IncomingVictim(HitData hit)
        {
            return SocketRules.BodyResistancePass(_incoming.Hit == hit, _incoming.Shield) && Owned(_incoming.Victim)
                ? _incoming.Victim
                : null;
        }

        /// <summary>
        /// Snapshot of the incoming hit being resolved. Hit is compared by reference, so any other
        /// HitData passing through ApplyResistance does not match.
        /// </summary>
        private struct IncomingHit
        {
            internal HitData Hit;
            internal Player Victim;
            internal bool Shield;
        }

        /// <summary>
        /// Turns false after Ledger teardown because _on becomes null. It also needs the transpile
        /// guard not to have disabled this type, and needs Rarity to be enabled, since sockets hang
        /// off rarity tiers.
        /// </summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(Sockets)) && _on != null && _on.Value && Rarity.Enabled;
        public static void Init(Core.SettingsPage page)
        {
            _on = page.Toggle("sockets", "Gems", true, Core.SettingPolicy.ServerSynced, false);
            _creatureChance = page.Slider("gem_creature_drop_chance", "Gem creature drop chance %", 1f, 0f, 100f, 1f, Core.SettingPolicy.ServerSynced, true);
            _chestChance = page.Slider("gem_chest_chance", "Gem chest chance %", 5f, 0f, 100f, 1f, Core.SettingPolicy.ServerSynced, true);
            _eliteChance = page.Slider("gem_elite_drop_chance", "Gem elite drop chance %", 8f, 0f, 100f, 1f, Core.SettingPolicy.ServerSynced, true);
            _bossChance = page.Slider("gem_boss_drop_chance", "Gem boss drop chance %", 20f, 0f, 100f, 1f, Core.SettingPolicy.ServerSynced, true);
            // The validator rejects requests while the feature is off and rejects slots outside
            // 0..MaxSockets-1. For an insert it also needs gem text that GemChoice can parse. A
            // removal ignores the text.
            _stationRpc = new StationRpc(RpcName, Target, Apply, (add, slot, text) => Enabled && slot >= 0 && slot < SocketRules.MaxSockets
                && (!add || GemChoice(text, out _, out _)));
            // HitRewards is prepared before patching because several Damage and serialization
            // patches below forward to it.
            HitRewards.Guard();
            _harmony = new Harmony("miteren.cyribex.equipment.sockets");
            // Applies every nested patch in Patches under the transpile guard, labelled for its
            // reports.
            TranspileGuard.PatchAll(_harmony, typeof(Patches), "equipment sockets");
            // The shared Core hooks are pointed at this class's handlers. The Ledger entry clears
            // each one only if it still points here.
            Core.ItemGems.Held = GemsIn;
            Core.ItemGems.Return = ReturnGems;
            Core.ItemSlots.SocketProvider = ReadDots;
            Core.ItemTips.Building += AddTooltip;
            Core.InventoryPersistence.ItemRestored += TopUp;
            _on.Changed += RefreshDots;
            // Teardown mirrors the setup above. Unhooking only its own delegates leaves in place
            // any hook another component has since installed. The Kinds cache and ItemTotals are
            // not reset here.
            Core.Ledger.Add("equipment sockets state", () =>
            {
                Core.ItemTips.Building -= AddTooltip;
                Core.InventoryPersistence.ItemRestored -= TopUp;
                if (Core.ItemGems.Held == GemsIn) Core.ItemGems.Held = null;
                if (Core.ItemGems.Return == ReturnGems) Core.ItemGems.Return = null;
                if (Core.ItemSlots.SocketProvider == ReadDots) Core.ItemSlots.SocketProvider = null;
                if (_on != null) _on.Changed -= RefreshDots;
                _on = null;
                _chestChance = null;
                _creatureChance = null;
                _eliteChance = null;
                _bossChance = null;
                _stationRpc = null;
                _targetIndex = -1;
                _harmony = null;
                HitRewards.Clear();
                Dots.Clear();
                Slows.Clear();
                _procClock = 0f;
                _foodHealGate = false;
                _incoming = default;
                _armorSums = null;
            });
            // GemItems starts last, after the settings and hooks it may depend on exist.
            TranspileGuard.Start(typeof(GemItems), GemItems.Init);
        }

        /// <summary>
        /// Fires when the Gems toggle flips. It passes null instead of a single item so the slot
        /// display can redraw as a whole.
        /// </summary>
        private static void RefreshDots()
        {
            Core.ItemSlots.SocketsChanged(null);
        }

        /// <summary>
        /// Returns a default row when the feature is off or the item has no readable socket data,
        /// so slot dots vanish without clearing item data.
        /// </summary>
        private static UI.SocketDotRow ReadDots(ItemDrop.ItemData item)
        {
            return Enabled && TryGet(item, out var state) ? SocketDisplayRules.Row(state) : default;
        }

        /// <summary>
        /// Eligibility is judged from the item type name, stack size, durability use and drain, and
        /// the harvest-tool kind. A null item or null shared data is never eligible.
        /// </summary>
        internal static bool CanAdd(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            return shared != null && SocketRules.IsEligible(shared.m_itemType.ToString(), shared.m_maxStackSize, shared.m_useDurability, shared.m_durabilityDrain, Core.GearEligibilityRules.HarvestToolOf(item, null));
        }

        /// <summary>
        /// Called once a rarity tier is assigned. Eligible items get socket data sized for that
        /// tier. Slot dots are refreshed, and an equipped item is also republished for the local
        /// player so other clients see the change.
        /// </summary>
        public static void OnRarityAssigned(ItemDrop.ItemData item, Tier tier)
        {
            if (item?.m_customData == null || TranspileGuard.Off(typeof(Sockets))) return;
            if (!CanAdd(item)) return;
            SocketRules.Ensure(item.m_customData, tier);
            Core.ItemSlots.SocketsChanged(item);
            // Only the equipped item is replicated, because ReplicatedWeaponSockets publishes worn
            // gear.
            if (item.m_equipped) ReplicatedWeaponSockets.Changed(Player.m_localPlayer, item);
        }

        /// <summary>
        /// Runs on load paths: inventory load, dropped-item load and the persistence restore event.
        /// It only touches items that already have a tier and that SocketRules reports as needing a
        /// top-up. It does not raise SocketsChanged.
        /// </summary>
        internal static void TopUp(ItemDrop.ItemData item)
        {
            if (TranspileGuard.Off(typeof(Sockets))) return;
            if (!Rarity.TryGetTier(item, out var tier) || !SocketRules.NeedsTopUp(item.m_customData, tier) || !CanAdd(item)) return;
            SocketRules.Ensure(item.m_customData, tier);
        }

        /// <summary>
        /// state is default whenever the result is false, including for a null item or null custom
        /// data.
        /// </summary>
        public static bool TryGet(ItemDrop.ItemData item, out SocketState state)
        {
            state = default;
            return item != null && item.m_customData != null && SocketRules.TryRead(item.m_customData, out state);
        }

        /// <summary>
        /// Maps an item type to its gem slot kind, such as Armor or Shield, which decides how a
        /// gem's effect is scaled and where it applies.
        /// </summary>
        private static GemSlotKind SlotKind(ItemDrop.ItemData.ItemType type)
        {
            int index = (int)type;
            if (index < 0 || index >= Kinds.Length) return SocketRules.KindOf(type.ToString());
            if (!KindKnown[index])
            {
                Kinds[index] = SocketRules.KindOf(type.ToString());
                KindKnown[index] = true;
            }
            return Kinds[index];
        }

        /// <summary>
        /// Empty or missing custom data returns NoTotals without touching the cache. Otherwise the
        /// cached totals are reused while the data stamp and shared data still match. Any change to
        /// the custom data gives a new stamp and forces ReadTotals.
        /// </summary>
        public static GemStatTotals Totals(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || item.m_customData == null || item.m_customData.Count == 0) return SocketRules.NoTotals();
            long stamp = TooltipSteps.DataStamp(item.m_customData);
            if (ItemTotals.TryGet(item, stamp, item.m_shared, null, out var cached)) return cached;
            return ItemTotals.Keep(item, stamp, item.m_shared, null, ReadTotals(item));
        }

        /// <summary>
        /// Per-item cache of gem totals, keyed by the data stamp and the item's shared data.
        /// </summary>
        private static readonly ItemValue<ItemDrop.ItemData, GemStatTotals> ItemTotals = new();

        private static GemStatTotals ReadTotals(ItemDrop.ItemData item)
        {
            if (!TryGet(item, out var state)) return SocketRules.NoTotals();
            var totals = SocketRules.Totals(state, SlotKind(item.m_shared.m_itemType));
            // Totals from SocketRules can carry zero multipliers. They are normalised here so
            // every consumer can rely on the value 1 meaning no change.
            NormalizeMults(ref totals);
            return totals;
        }

        /// <summary>
        /// Replaces each zero multiplier with 1. Otherwise checks like DamageMult != 1f would fire
        /// and multiply the damage down to nothing. For example, a sword whose totals come back
        /// with DamageMult 0 ends up with 1, and ApplyWeaponDamage then skips Modify.
        /// </summary>
        private static void NormalizeMults(ref GemStatTotals totals)
        {
            if (totals.DamageMult == 0f) totals.DamageMult = 1f;
            if (totals.BlockForceMult == 0f) totals.BlockForceMult = 1f;
            if (totals.AttackSpeedMult == 0f) totals.AttackSpeedMult = 1f;
            if (totals.SneakMult == 0f) totals.SneakMult = 1f;
            if (totals.EliteMult == 0f) totals.EliteMult = 1f;
            if (totals.ShieldArmorMult == 0f) totals.ShieldArmorMult = 1f;
            if (totals.BlockStaminaMult == 0f) totals.BlockStaminaMult = 1f;
            if (totals.ParryWindowMult == 0f) totals.ParryWindowMult = 1f;
            if (totals.ArmorWhileBlockingMult == 0f) totals.ArmorWhileBlockingMult = 1f;
        }

        /// <summary>
        /// Fills the shared tooltip model. Empty sockets are only counted. Known gems add their
        /// name and a compact effect for this item's slot kind and the gem's tier. Unreadable or
        /// unlisted gems add a localised "Unknown gem" name and no bonus.
        /// </summary>
        private static void AddTooltip(ItemDrop.ItemData item, Core.ItemTooltip tooltip)
        {
            if (!Enabled || !TryGet(item, out var state)) return;
            var kind = SlotKind(item.m_shared.m_itemType);
            for (int i = 0; i < state.Count; i++)
            {
                var fill = state.Fills[i];
                if (fill.Empty) { tooltip.EmptySockets++; continue; }
                if (fill.Known && SocketRules.TryGetGem(fill.GemId, out var def))
                {
                    tooltip.Gems.Add(def.Name);
                    tooltip.Bonuses.Add((def.Name, SocketRules.CompactEffect(def, kind, fill.GemTier)));
                }
                else tooltip.Gems.Add(Core.Lang.T("equipment.tooltip_unknown_gem", "Unknown gem"));
            }
        }

        /// <summary>
        /// Returns null when the feature is off, the item has no sockets, or it has zero sockets.
        /// The lines are coloured with the item's rarity hex, and the gray fallback is used when no
        /// tier is found.
        /// </summary>
        internal static List<string> EffectLines(ItemDrop.ItemData item)
        {
            if (!Enabled || item?.m_shared == null || !TryGet(item, out var state) || state.Count <= 0) return null;
            var kind = SlotKind(item.m_shared.m_itemType);
            string hex = Rarity.TryGetTier(item, out var tier) ? RarityStyle.Hex(tier) : "#a6a6a6";
            return SocketRules.TooltipLines(state, kind, hex);
        }

        /// <summary>
        /// Debug text. For example, two sockets with the second filled gives "sockets=2 s0=empty
        /// s1=" followed by that fill's raw stored value.
        /// </summary>
        public static string Describe(ItemDrop.ItemData item)
        {
            if (!TryGet(item, out var state)) return "sockets=none";
            var parts = new List<string> { "sockets=" + state.Count };
            for (int i = 0; i < state.Count; i++) parts.Add("s" + i + "=" + (state.Fills[i].Empty ? "empty" : state.Fills[i].Raw));
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Resolves the item a station request acts on from _targetIndex. An index that TargetIndex
        /// rejects for the current item count yields null, and ApplySocket reports that as "nothing
        /// held".
        /// </summary>
        private static ItemDrop.ItemData Target(Player player)
        {
            if (player == null) return null;
            if (_targetIndex < 0) return player.RightItem ?? player.LeftItem;
            var inv = player.GetInventory();
            if (inv == null) return null;
            var all = inv.GetAllItems();
            return SocketRules.TargetIndex(_targetIndex, all.Count) ? all[_targetIndex] : null;
        }

        private static void PickTarget(string itemIndexText)
        {
            // Empty text, text that is not a number, or a negative index all fall back to -1, the
            // held item.
            _targetIndex = string.IsNullOrEmpty(itemIndexText) || !int.TryParse(itemIndexText, out int idx) || idx < 0 ? -1 : idx;
        }

        /// <summary>
        /// Needs a crafting station and a numeric slot on the calling side. PickTarget stores the
        /// inventory index in a static field before Request, and Target reads that field when Apply
        /// runs.
        /// </summary>
        public static string StationSocket(Player player, string slotText, string gemText, string itemIndexText)
        {
            if (player == null || player.GetCurrentCraftingStation() == null || !int.TryParse(slotText, out int slot)) return "station required";
            PickTarget(itemIndexText);
            return Request(player, true, slot, gemText ?? "");
        }

        public static string StationUnsocket(Player player, string slotText, string itemIndexText)
        {
            if (player == null || player.GetCurrentCraftingStation() == null || !int.TryParse(slotText, out int slot)) return "station required";
            PickTarget(itemIndexText);
            return Request(player, false, slot, "");
        }

        /// <summary>
        /// Passes straight through to Enchant's station handler, which keeps the UI on this one
        /// entry point.
        /// </summary>
        public static string StationEnchant(Player player, string action, string item, string slot)
        {
            return Enchant.StationAction(player, action, item, slot);
        }

        /// <summary>
        /// Builds rows of [key, label] for a picker. For example, three stacked gems of one id and
        /// tier give the label "&lt;tier&gt; &lt;name&gt; x3".
        /// </summary>
        public static string[][] GemChoices(Player player)
        {
            var rows = new List<string[]>();
            foreach (var item in CardGems(player))
                rows.Add(new[] { item.Item1, item.Item2 + " x" + item.Item3 });
            return rows.ToArray();
        }

        /// <summary>
        /// Groups gems by "id:tier", summing stack sizes and keeping the first item seen as the
        /// row's representative. Items whose world level is below the current one are skipped,
        /// matching the filter ApplySocket uses when it consumes a gem. A null player returns an
        /// empty array.
        /// </summary>
        public static (string, string, int, ItemDrop.ItemData)[] CardGems(Player player)
        {
            var byGem = new Dictionary<string, (string, string, int, ItemDrop.ItemData)>();
            if (player != null)
                foreach (var item in player.GetInventory().GetAllItems())
                    if (item.m_worldLevel >= Game.m_worldLevel && Enchant.Gem(item, out var def, out var tier))
                    {
                        string key = def.Id + ":" + tier;
                        if (byGem.TryGetValue(key, out var old)) byGem[key] = (key, old.Item2, old.Item3 + item.m_stack, old.Item4);
                        else byGem.Add(key, (key, tier + " " + def.Name, item.m_stack, item));
                    }
            var rows = new (string, string, int, ItemDrop.ItemData)[byGem.Count];
            byGem.Values.CopyTo(rows, 0);
            return rows;
        }

        /// <summary>
        /// Slot labels only, in socket order, taken from CardSockets.
        /// </summary>
        public static string[] SlotChoices(ItemDrop.ItemData item)
        {
            return Array.ConvertAll(CardSockets(item), row => row.Item1);
        }

        /// <summary>
        /// Each row holds a 1-based label, whether the socket holds a gem, and whether that gem is
        /// known. An item with no socket data returns an empty array.
        /// </summary>
        public static (string, bool, bool)[] CardSockets(ItemDrop.ItemData item)
        {
            var rows = new List<(string, bool, bool)>();
            if (TryGet(item, out var state))
                for (int i = 0; i < state.Count; i++)
                {
                    var fill = state.Fills[i];
                    string text = fill.Empty
                        ? Core.Lang.T("equipment.slot_empty", "empty")
                        : fill.Known && SocketRules.TryGetGem(fill.GemId, out var def)
                            ? fill.GemTier + " " + def.Name + ": " + SocketRules.ScaledEffectText(def, SlotKind(item.m_shared.m_itemType), fill.GemTier)
                            : Core.Lang.T("equipment.unknown_gem", "unknown gem");
                    rows.Add(((i + 1) + ": " + text, !fill.Empty, fill.Known));
                }
            return rows.ToArray();
        }

        /// <summary>
        /// Needs an explicit tier ("id:tier"). Text with only an id returns an empty string,
        /// because the effect cannot be scaled without a tier.
        /// </summary>
        public static string GemEffect(ItemDrop.ItemData item, string request)
        {
            if (item?.m_shared == null || !GemChoice(request, out var gem, out var tier) || !tier.HasValue) return "";
            return gem.Name + ": " + SocketRules.ScaledEffectText(gem, SlotKind(item.m_shared.m_itemType), tier.Value);
        }

        /// <summary>
        /// Accepts "id" or "id:tier", for example "gemId:Rare". Three or more parts, an unknown id
        /// or an unparseable tier return false. tier stays null when it is omitted, which
        /// ApplySocket reads as "any tier".
        /// </summary>
        public static bool GemChoice(string text, out GemDef gem, out Tier? tier)
        {
            gem = null;
            tier = null;
            string[] parts = (text ?? "").Split(':');
            if (parts.Length > 2 || !SocketRules.TryGetGem(parts[0], out gem)) return false;
            if (parts.Length == 2)
            {
                if (!RarityRules.TryParseTier(parts[1], out var chosen)) return false;
                tier = chosen;
            }
            return true;
        }

        /// <summary>
        /// Sends through StationRpc. The returned string is shown to the player as the outcome or
        /// the error.
        /// </summary>
        private static string Request(Player player, bool add, int slot, string text)
        {
            return _stationRpc.Request(player, add, slot, text);
        }

        /// <summary>
        /// Null-conditional, so a ZNet.Awake after teardown does nothing.
        /// </summary>
        private static void EnsureRpc()
        {
            _stationRpc?.Register();
        }

        /// <summary>
        /// Handler invoked by StationRpc. Enabled and station access are checked again here because
        /// conditions can change between the request and its handling.
        /// </summary>
        private static string Apply(Player player, bool socket, int slot, string gemText)
        {
            if (!Enabled) return "sockets off";
            if (player == null || !StationRpc.Allowed(player, player.GetCurrentCraftingStation())) return "station unavailable";
            return ApplySocket(player, Target(player), socket, slot, gemText);
        }

        /// <summary>
        /// The unsocket branch returns the stored gem as an item. The socket branch consumes one
        /// matching gem from the inventory. Both work on a copy of the custom data and pass
        /// Enchant.Trade a callback that assigns the copy to the item.
        /// </summary>
        private static string ApplySocket(Player player, ItemDrop.ItemData item, bool socket, int slot, string gemText)
        {
            if (!Enabled) return "sockets off";
            if (item == null) return "nothing held";
            // Any non-empty string is an error, returned as is. On success, data holds a private
            // copy with sockets ensured for the item's tier.
            var prepared = PrepareSocketData(item, socket, out var data);
            if (prepared.Length > 0) return prepared;
            string error;
            if (!socket)
            {
                // oldData is the same copy as data. TryUnsocket edits it and reports the removed
                // raw fill, which is parsed back into a gem id and tier.
                var oldData = data;
                if (!SocketRules.TryUnsocket(oldData, slot, out var oldState, out var raw, out error)) return error;
                var old = SocketRules.ParseFill(raw);
                // A fill that is unreadable, or has no output item for its id and tier, cannot be
                // handed back, so the gem stays in place.
                if (!old.Known || !Enchant.TryGemOutput(old.GemId, old.GemTier, out var output)) return "unknown gem";
                // There are no costs and one gem item as output. The commit callback swaps in the
                // edited data, so the socket is cleared together with the gem's return.
                var oldResult = Enchant.Trade(player.GetInventory(), player, Array.Empty<ItemRequirement>(),
                    held => held.m_shared.m_name,
                    held => true, new[] { output }, () => item.m_customData = oldData);
                // Only a completed trade refreshes slot dots and replication. The TradeResult name
                // is returned as the message.
                if (oldResult == TradeResult.Done) Changed(player, item);
                return oldResult.ToString();
            }
            if (!GemChoice(gemText, out var gem, out var chosen)) return "unknown gem";
            ItemDrop.ItemData gemItem = null;
            // Takes the first inventory item of this gem id at the current world level or higher,
            // and matches the tier when one was given. With no tier, whichever qualifying stack
            // comes first is used.
            foreach (var held in player.GetInventory().GetAllItems())
                if (held.m_worldLevel >= Game.m_worldLevel && Enchant.Gem(held, out var def, out var tier) && def.Id == gem.Id)
                    if (!chosen.HasValue || chosen.Value == tier) { gemItem = held; break; }
            if (gemItem == null) return "no gem in inventory";
            // The tier is read again from the chosen item because the request may have left it
            // open. The socket stores the tier actually consumed.
            Enchant.Gem(gemItem, out _, out var chosenTier);
            var newData = data;
            if (!SocketRules.TrySocket(newData, slot, gem.Id, chosenTier, out _, out error)) return error;
            // The name selector maps only gemItem to gem.Id, so the one-gem requirement can match
            // that exact stack and no other gem of the same id.
            var result = Enchant.Trade(player.GetInventory(), player, new[] { new ItemRequirement(gem.Id, 1) },
                held => held == gemItem ? gem.Id : "", held => true, null, () => item.m_customData = newData);
            if (result == TradeResult.Done) Changed(player, item);
            return result.ToString();
        }

        /// <summary>
        /// Harvest tools skip the eligibility and rarity checks when gems are being removed, so
        /// gems can still be taken back out of them. Inserting always needs an eligible item that
        /// has a rarity tier.
        /// </summary>
        internal static string PrepareSocketData(ItemDrop.ItemData item, bool insert, out Dictionary<string, string> data)
        {
            data = null;
            if (!insert && Core.GearEligibilityRules.HarvestToolOf(item, null) != Core.HarvestToolKind.None)
            {
                // A null custom-data dictionary becomes an empty copy, so callers always receive a
                // non-null dictionary on success.
                data = new Dictionary<string, string>(item.m_customData ?? new Dictionary<string, string>());
                return "";
            }
            if (!CanAdd(item)) return "not eligible";
            if (!Rarity.TryGetTier(item, out var tier)) return "no rarity";
            // Ensure runs on the copy, so the item's own data stays untouched until a trade
            // commits.
            data = new Dictionary<string, string>(item.m_customData);
            SocketRules.Ensure(data, tier);
            return "";
        }

        /// <summary>
        /// Collects one output per known, returnable gem. When data is given, each of those slots
        /// is also cleared in that dictionary, so outputs and edits line up slot by slot. Unknown
        /// gems stay socketed.
        /// </summary>
        private static List<TradeOutput> GemOutputs(ItemDrop.ItemData item, IDictionary<string, string> data)
        {
            var outputs = new List<TradeOutput>();
            if (!TryGet(item, out var state)) return outputs;
            for (int i = 0; i < state.Count; i++)
            {
                var fill = state.Fills[i];
                if (!fill.Empty && fill.Known && Enchant.TryGemOutput(fill.GemId, fill.GemTier, out var gem))
                {
                    outputs.Add(gem);
                    if (data != null) SocketRules.TryUnsocket(data, i, out _, out _, out _);
                }
            }
            return outputs;
        }

        /// <summary>
        /// Counts returnable gems without editing anything, because data is null.
        /// </summary>
        private static int GemsIn(ItemDrop.ItemData item)
        {
            return GemOutputs(item, null).Count;
        }

        /// <summary>
        /// Returns true straight away when there is nothing to return. Otherwise all gems come back
        /// in one trade, and the cleared data is committed through the callback.
        /// </summary>
        private static bool ReturnGems(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null || player.GetInventory() == null) return false;
            var data = new Dictionary<string, string>(item.m_customData ?? new Dictionary<string, string>());
            var outputs = GemOutputs(item, data);
            if (outputs.Count == 0) return true;
            var result = Enchant.Trade(player.GetInventory(), player, Array.Empty<ItemRequirement>(), held => held.m_shared.m_name, held => true,
                outputs, () => item.m_customData = data);
            if (result == TradeResult.Done) Changed(player, item);
            return result == TradeResult.Done;
        }

        /// <summary>
        /// Refreshes slot dots for the item and republishes replicated weapon sockets for the
        /// player.
        /// </summary>
        internal static void Changed(Player player, ItemDrop.ItemData item)
        {
            Core.ItemSlots.SocketsChanged(item);
            ReplicatedWeaponSockets.Changed(player, item);
        }

        private static bool Equipped(ItemDrop.ItemData item)
        {
            return item != null && item.m_equipped;
        }

        /// <summary>
        /// True only for a live character whose network view is valid and owned locally. This
        /// limits effects to the instance that has authority over the character.
        /// </summary>
        private static bool Owned(Character c)
        {
            return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner() && !c.IsDead();
        }

        /// <summary>
        /// Per-player cache entry. It holds the hot revisions seen at the last sum, the worn items
        /// and their stamps, and the summed totals. Has marks the totals as filled.
        /// </summary>
        private sealed class ArmorSum
        {
            public int Inventory;
            public int Equipment;
            public int Data;
            public bool Has;
            public GemStatTotals Totals;
            public ItemDrop.ItemData[] Items;
            public long[] Stamps;
        }

        /// <summary>
        /// Weak keys let a destroyed player's entry be collected. The Ledger sets the field to
        /// null, and ArmorSums rebuilds it lazily.
        /// </summary>
        private static ConditionalWeakTable<Player, ArmorSum> _armorSums;

        private static ConditionalWeakTable<Player, ArmorSum> ArmorSums()
        {
            return _armorSums ??= new ConditionalWeakTable<Player, ArmorSum>();
        }

        // hot: called per incoming hit via ApplyIncomingResists — same revision + same equipped set + same socket stamps means the summed armor-gem resists cannot have changed. Cleared by Ledger.
        private static GemStatTotals EquippedArmorTotals(Player player)
        {
            // A null player gets empty totals. The record is created on first use for each player.
            var total = SocketRules.NoTotals();
            if (player == null) return total;
            var inv = player.GetInventory();
            int inventory = HotRevision.InventoryOf(inv);
            int equipment = HotRevision.EquipmentOf(player);
            int data = HotRevision.Data;
            var table = ArmorSums();
            if (!table.TryGetValue(player, out var rec)) table.Add(player, rec = new ArmorSum());
            // The cached sum is reused only when hot revisions are armed, a sum was stored, the
            // inventory, equipment and data revisions are fresh, and every worn item and its stamp
            // match the snapshot.
            if (HotRevision.Armed && rec.Has && PerfHotRules.WornFresh(inventory, equipment, data, rec.Inventory, rec.Equipment, rec.Data)
                && WornInputs.Same(rec.Items, rec.Stamps))
                return rec.Totals;
            var equipped = inv.GetEquippedItems();
            // The worn set is snapshotted before summing, so the next call can compare items and
            // stamps.
            WornInputs.Keep(equipped, out rec.Items, out rec.Stamps);
            // Only Armor-kind items count. For example, a helmet with FireResist 5 and a chest
            // piece with FireResist 10 sum to 15. Weapons and shields are ignored here.
            foreach (var item in equipped)
                if (item != null && item.m_shared != null && SlotKind(item.m_shared.m_itemType) == GemSlotKind.Armor)
                {
                    var t = Totals(item);
                    total.MaxHealth += t.MaxHealth;
                    total.MaxStamina += t.MaxStamina;
                    total.MaxEitr += t.MaxEitr;
                    total.ArmorAdd += t.ArmorAdd;
                    total.FireResist += t.FireResist;
                    total.FrostResist += t.FrostResist;
                    total.LightningResist += t.LightningResist;
                    total.PoisonResist += t.PoisonResist;
                    total.AllResist += t.AllResist;
                    total.HealthRegen += t.HealthRegen;
                    total.StaminaRegen += t.StaminaRegen;
                    total.FoodHealPercent += t.FoodHealPercent;
                }
            // The sum is stored only while hot revisions are armed. When they are not, the fast
            // path above never runs and every call sums again.
            if (HotRevision.Armed)
            {
                rec.Has = true;
                rec.Inventory = inventory;
                rec.Equipment = equipment;
                rec.Data = data;
                rec.Totals = total;
            }
            return total;
        }

        /// <summary>
        /// Uses only the left-hand item, and only when its slot kind is Shield. Any other left item
        /// yields NoTotals.
        /// </summary>
        internal static GemStatTotals EquippedShieldTotals(Humanoid human)
        {
            if (human == null) return SocketRules.NoTotals();
            var left = human.LeftItem;
            if (left == null || left.m_shared == null || SlotKind(left.m_shared.m_itemType) != GemSlotKind.Shield)
                return SocketRules.NoTotals();
            return Totals(left);
        }

        /// <summary>
        /// The multiplier is applied before the flat bonuses, so those bonuses are not scaled. For
        /// example, fire 10 with DamageMult 1.2 and Fire 5 becomes 12, then 17. AllElements adds to
        /// fire, frost, lightning, poison and spirit alike.
        /// </summary>
        private static void ApplyWeaponDamage(ItemDrop.ItemData item, ref HitData.DamageTypes damage)
        {
            if (!Enabled || !Equipped(item)) return;
            var t = Totals(item);
            if (t.DamageMult != 1f) damage.Modify(t.DamageMult);
            damage.m_fire += t.Fire + t.AllElements;
            damage.m_frost += t.Frost + t.AllElements;
            damage.m_lightning += t.Lightning + t.AllElements;
            damage.m_poison += t.AllElements;
            damage.m_spirit += t.AllElements;
        }

        /// <summary>
        /// The flat bonus is added before the multiplier. For example, armor 20 with ArmorAdd 4 and
        /// ShieldArmorMult 1.5 gives 36.
        /// </summary>
        private static void ApplyArmorBonus(ItemDrop.ItemData item, ref float armor)
        {
            if (!Enabled || !Equipped(item)) return;
            var t = Totals(item);
            armor += t.ArmorAdd;
            if (t.ShieldArmorMult != 1f) armor *= t.ShieldArmorMult;
        }

        /// <summary>
        /// The elite flag comes from the ZDO. SocketRules decides how elite and boss status
        /// combine.
        /// </summary>
        private static bool IsEliteOrBoss(Character c)
        {
            if (c == null) return false;
            bool elite = c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetInt(EliteKey, 0) > 0;
            return SocketRules.CountsAsElite(elite, c.IsBoss());
        }

        /// <summary>
        /// Only the owner of the dying creature rolls, and only when RarityDrops allows death loot.
        /// Elites and bosses use their own setting percentage, subject to DropsGem's veto (which
        /// sees the tamed state). Other creatures get a chance from SocketRules based on
        /// eligibility, elite flag, level and the creature setting.
        /// </summary>
        private static void TryDropGem(Character c, bool cheated)
        {
            if (!Enabled || c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;
            var zdo = c.m_nview.GetZDO();
            if (!RarityDrops.AllowsDeathLoot(c, zdo)) return;
            bool boss = c.IsBoss(), elite = zdo.GetInt(EliteKey, 0) > 0,
                tamed = c.IsTamed() || zdo.GetBool(ZDOVars.s_tamed, false),
                countsAsElite = SocketRules.CountsAsElite(elite, boss);
            float chance;
            if (countsAsElite)
            {
                if (!SocketRules.DropsGem(elite, tamed, boss)) return;
                // Settings are percentages. For example, an elite chance of 8 becomes 0.08.
                chance = (boss ? _bossChance.Value : _eliteChance.Value) / 100f;
            }
            else
                chance = SocketRules.CreatureGemChance(RarityDrops.EligibleCreature(c), elite, c.GetLevel(), _creatureChance.Value);
            // A chance of 0 or less never drops. A chance of 1 or more always drops without
            // rolling. In between, for example 0.08, a drop happens when Random.value is below
            // 0.08.
            if (chance <= 0f || (chance < 1f && UnityEngine.Random.value >= chance)) return;
            var prefab = PickGem(out var gem);
            if (prefab == null) return;
            var tier = SocketRules.GemDropTier(boss, UnityEngine.Random.value);
            // The gem spawns 0.3 units above the creature's centre with a random yaw.
            var pos = c.GetCenterPoint() + Vector3.up * 0.3f;
            var itemDrop = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f)).GetComponent<ItemDrop>();
            if (itemDrop == null) return;
            SetGem(itemDrop.m_itemData, gem, tier);
            // Only drops from ordinary creatures inherit the cheated flag from the CharacterDrop,
            // unless the profile bypasses cheat checks.
            if (!countsAsElite)
            {
                itemDrop.m_itemData.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
                Log.Debug("creature gem " + Utils.GetPrefabName(c.gameObject) + " level=" + c.GetLevel() + " tier=" + tier + " item=" + prefab.name);
            }
        }

        /// <summary>
        /// Chest rolls use the chest percentage and never use the boss tier table. tier stays Rare
        /// when no prefab is returned.
        /// </summary>
        internal static GameObject RollChestGem(out GemDef gem, out Tier tier)
        {
            gem = null;
            tier = Tier.Rare;
            if (!Enabled) return null;
            float chance = _chestChance.Value / 100f;
            if (chance <= 0f || (chance < 1f && UnityEngine.Random.value >= chance)) return null;
            var prefab = PickGem(out gem);
            if (prefab != null) tier = SocketRules.GemDropTier(false, UnityEngine.Random.value);
            return prefab;
        }

        private static GameObject PickGem(out GemDef gem)
        {
            // Uniform pick over the gem table. The prefab is null when the ObjectDB is missing or
            // lacks it, and callers then skip the drop.
            gem = SocketRules.Gems[UnityEngine.Random.Range(0, SocketRules.Gems.Length)];
            GemItems.Refresh();
            return ObjectDB.instance?.GetItemPrefab(gem.Prefab);
        }

        /// <summary>
        /// Forces a single stack at the current world level, which the CardGems and ApplySocket
        /// filters require. It writes the gem id and a rarity whose multipliers are all 1, so the
        /// tier marks the gem and does not boost it.
        /// </summary>
        internal static void SetGem(ItemDrop.ItemData item, GemDef gem, Tier tier)
        {
            item.m_stack = 1;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            item.m_customData ??= new Dictionary<string, string>();
            SocketRules.WriteGemId(item.m_customData, gem.Id);
            Rarity.Set(item, new RarityData { Tier = tier, Damage = 1f, Armor = 1f, Block = 1f, Durability = 1f });
        }

        /// <summary>
        /// Weapon poison is owner-only, so it stops ticking once this client no longer owns the
        /// target.
        /// </summary>
        internal static void PoisonFromWeapon(Character target, float perSecond, float seconds)
        {
            AddDot(target, perSecond, seconds, DotKind.Poison, true);
        }

        private enum DotKind { Fire, Poison, Lightning }

        /// <summary>
        /// One active damage-over-time entry. Left counts the seconds still to tick, and OwnerOnly
        /// drops the entry when ownership of the target moves away.
        /// </summary>
        private struct DotState
        {
            public Character Target;
            public float Left;
            public float PerSecond;
            public DotKind Kind;
            public bool OwnerOnly;
        }

        /// <summary>
        /// One slow per target. Fraction is the share of movement removed, and Left counts the
        /// seconds remaining.
        /// </summary>
        private struct SlowState
        {
            public Character Target;
            public float Left;
            public float Fraction;
        }

        /// <summary>
        /// Each call adds its own entry, so repeated burns on one target stack instead of
        /// refreshing. Non-positive rates or durations are ignored.
        /// </summary>
        private static void AddDot(Character target, float perSecond, float seconds, DotKind kind, bool ownerOnly = false)
        {
            if (target == null || perSecond <= 0f || seconds <= 0f) return;
            Dots.Add(new DotState { Target = target, Left = seconds, PerSecond = perSecond, Kind = kind, OwnerOnly = ownerOnly });
        }

        /// <summary>
        /// Merges into the target's existing slow by keeping the larger fraction and the longer
        /// time. For example, 0.5 for 1s merged with 0.3 for 3s becomes 0.5 for 3s.
        /// </summary>
        private static void SetSlow(Character target, float fraction, float seconds)
        {
            if (target == null || fraction <= 0f || seconds <= 0f) return;
            for (int i = 0; i < Slows.Count; i++)
                if (Slows[i].Target == target)
                {
                    var s = Slows[i];
                    s.Fraction = Mathf.Max(s.Fraction, fraction);
                    s.Left = Mathf.Max(s.Left, seconds);
                    Slows[i] = s;
                    return;
                }
            Slows.Add(new SlowState { Target = target, Left = seconds, Fraction = fraction });
        }

        /// <summary>
        /// Capped at 0.99, so the movement factor never drops to zero. For example, a fraction of
        /// 1.2 becomes 0.99, leaving a factor of 0.01.
        /// </summary>
        private static float ActiveSlow(Character target)
        {
            for (int i = 0; i < Slows.Count; i++)
                if (Slows[i].Target == target && Slows[i].Left > 0f)
                    return Mathf.Min(Slows[i].Fraction, 0.99f);
            return 0f;
        }

        /// <summary>
        /// Builds a hit with no attacker that carries a single damage type matching the kind.
        /// Poison and fire use their status hit types, and lightning uses EnemyHit. Targets whose
        /// network view is invalid are skipped.
        /// </summary>
        private static void HurtDot(Character target, float amount, DotKind kind)
        {
            if (target == null || amount <= 0f) return;
            if (target.m_nview == null || !target.m_nview.IsValid()) return;
            var hit = new HitData();
            if (kind == DotKind.Poison) hit.m_damage.m_poison = amount;
            else if (kind == DotKind.Fire) hit.m_damage.m_fire = amount;
            else hit.m_damage.m_lightning = amount;
            hit.m_point = target.GetCenterPoint();
            hit.m_hitType = kind == DotKind.Poison ? HitData.HitType.Poisoned
                : kind == DotKind.Fire ? HitData.HitType.Burning
                : HitData.HitType.EnemyHit;
            target.Damage(hit);
        }

        /// <summary>
        /// dt accumulates until a full second has passed. Subtracting 1 keeps the remainder, so
        /// 0.98 + 0.04 ticks once and carries 0.02. At most one tick runs per call.
        /// </summary>
        private static void TickProcs(float dt)
        {
            _procClock += dt;
            if (_procClock < 1f) return;
            _procClock -= 1f;
            TickDotsOnce();
            TickSlowsOnce();
            TickAllyAuras();
        }

        private static float _procClock;

        /// <summary>
        /// The loop runs in reverse so RemoveAt does not skip entries. Each tick deals PerSecond
        /// once, so a duration of 2.5 gives three ticks (Left goes 1.5, 0.5, then -0.5 and is
        /// removed). Dead or invalid targets, and owner-only targets this client no longer owns,
        /// are dropped without damage.
        /// </summary>
        private static void TickDotsOnce()
        {
            for (int i = Dots.Count - 1; i >= 0; i--)
            {
                var dot = Dots[i];
                var c = dot.Target;
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || c.IsDead() || (dot.OwnerOnly && !c.m_nview.IsOwner()))
                {
                    Dots.RemoveAt(i);
                    continue;
                }
                if (dot.PerSecond > 0f) HurtDot(c, dot.PerSecond, dot.Kind);
                dot.Left -= 1f;
                if (dot.Left <= 0f) Dots.RemoveAt(i);
                else Dots[i] = dot;
            }
        }

        /// <summary>
        /// Slows only count down here. Their effect is applied by the movement-factor patches
        /// through ActiveSlow.
        /// </summary>
        private static void TickSlowsOnce()
        {
            for (int i = Slows.Count - 1; i >= 0; i--)
            {
                var slow = Slows[i];
                if (slow.Target == null || slow.Target.m_nview == null || !slow.Target.m_nview.IsValid())
                {
                    Slows.RemoveAt(i);
                    continue;
                }
                slow.Left -= 1f;
                if (slow.Left <= 0f) Slows.RemoveAt(i);
                else Slows[i] = slow;
            }
        }

        /// <summary>
        /// Each tick, the local player is healed by the sum of ShieldHeal values from other players
        /// within ShieldHealRadius of their position.
        /// </summary>
        private static void TickAllyAuras()
        {
            var p = Player.m_localPlayer;
            if (!Enabled || !Owned(p) || p.IsDead()) return;
            float heal = 0f;
            var pos = p.transform.position;
            foreach (var other in Player.GetAllPlayers())
            {
                if (other == p) continue;
                heal += PlayerGearEffects.NearbyValue(other, pos, PlayerGearEffects.ShieldHeal, 0f, PlayerGearEffects.ShieldHealRadius);
            }
            if (heal > 0f) p.Heal(heal, true);
        }

        /// <summary>
        /// Regen values are rates per second, scaled by the fixed-update dt.
        /// </summary>
        private static void ApplyPlayerRegen(Player player, float dt)
        {
            if (!Enabled || !Owned(player)) return;
            var t = EquippedArmorTotals(player);
            if (t.HealthRegen > 0f) player.Heal(t.HealthRegen * dt, false);
            if (t.StaminaRegen > 0f) player.AddStamina(t.StaminaRegen * dt);
        }

        /// <summary>
        /// AllResist is added to each elemental resist. Fire, frost, lightning and poison are
        /// reduced through ApplyResist, while spirit and physical damage are left unchanged.
        /// </summary>
        private static void ApplyIncomingResists(Player player, HitData hit)
        {
            if (!Enabled || player == null || hit == null) return;
            var t = EquippedArmorTotals(player);
            float all = t.AllResist;
            hit.m_damage.m_fire = SocketRules.ApplyResist(hit.m_damage.m_fire, t.FireResist + all);
            hit.m_damage.m_frost = SocketRules.ApplyResist(hit.m_damage.m_frost, t.FrostResist + all);
            hit.m_damage.m_lightning = SocketRules.ApplyResist(hit.m_damage.m_lightning, t.LightningResist + all);
            hit.m_damage.m_poison = SocketRules.ApplyResist(hit.m_damage.m_poison, t.PoisonResist + all);
        }

        /// <summary>
        /// Each nearby ally's ShieldBlock value is turned into a multiplier, and the multipliers
        /// are multiplied together, so two allies compound instead of adding.
        /// </summary>
        private static float NearbyAuraBlock(Player self)
        {
            if (self == null) return 1f;
            float mult = 1f;
            var pos = self.transform.position;
            foreach (var other in Player.GetAllPlayers())
            {
                if (other == self) continue;
                float pct = PlayerGearEffects.NearbyValue(other, pos, PlayerGearEffects.ShieldBlock, 0f, PlayerGearEffects.ShieldBlockRadius);
                mult *= SocketRules.AuraBlockMult(pct);
            }
            return mult;
        }

        /// <summary>
        /// Runs after a successful block by a locally owned blocker. The shield's burn and slow hit
        /// the attacker, with durations of 3s and 2s when the gem gives none. A parry also heals,
        /// removes poison and sparks lightning at non-player enemies within ParrySparkRadius.
        /// </summary>
        private static void OnBlockOrParry(Humanoid blocker, Character attacker, bool parried)
        {
            if (!Enabled || blocker == null || !Owned(blocker)) return;
            var totals = EquippedShieldTotals(blocker);
            if (attacker != null)
            {
                if (totals.BurnPerSec > 0f)
                    AddDot(attacker, totals.BurnPerSec, totals.BurnSeconds > 0f ? totals.BurnSeconds : 3f, DotKind.Fire);
                if (totals.SlowFraction > 0f)
                    SetSlow(attacker, totals.SlowFraction, totals.SlowSeconds > 0f ? totals.SlowSeconds : 2f);
            }
            if (!parried) return;
            if (totals.ParryHeal > 0f) blocker.Heal(totals.ParryHeal, true);
            if (totals.ParryCleanse > 0f)
            {
                var se = blocker.GetSEMan();
                if (se != null) se.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            }
            if (totals.ParrySparkDamage > 0f && totals.ParrySparkRadius > 0f)
            {
                // The radius is compared squared so no square root is needed per character.
                float r2 = totals.ParrySparkRadius * totals.ParrySparkRadius;
                var pos = blocker.transform.position;
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsDead() || c.IsPlayer()) continue;
                    if (!BaseAI.IsEnemy(blocker, c)) continue;
                    if ((c.transform.position - pos).sqrMagnitude > r2) continue;
                    HurtDot(c, totals.ParrySparkDamage, DotKind.Lightning);
                }
            }
        }

        /// <summary>
        /// Harmony patches. Each one forwards to the helpers above, so the rules live outside the
        /// patch signatures.
        /// </summary>
        private static class Patches
        {
            /// <summary>
            /// Caches the extended tooltip string per item, keyed by the base string and the data
            /// stamp.
            /// </summary>
            private static readonly TooltipStep<ItemDrop.ItemData> TipStep = new();

            /// <summary>
            /// Ragdoll visual setups are skipped, so only a living player's equipment is published.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.SetupVisEquipment)), HarmonyPostfix]
            private static void HandVisualsChanged(Player __instance, bool isRagdoll)
            {
                if (!isRagdoll) ReplicatedWeaponSockets.Publish(__instance);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned)), HarmonyPostfix]
            private static void PlayerSpawned(Player __instance)
            {
                ReplicatedWeaponSockets.Publish(__instance);
            }

            /// <summary>
            /// The RPC and hit rewards register once the network object exists.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPostfix]
            private static void SceneReady()
            {
                EnsureRpc();
                HitRewards.Register();
            }

            /// <summary>
            /// Low priority lets other postfixes shape the base damage first, so gem multipliers
            /// scale their result.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float)),
                HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void GetDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                ApplyWeaponDamage(__instance, ref __result);
            }

            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float)),
                HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void GetArmor(ItemDrop.ItemData __instance, ref float __result)
            {
                ApplyArmorBonus(__instance, ref __result);
            }

            /// <summary>
            /// Block force is rounded after the gem multiplier. Nearby ally auras apply only when
            /// this item is the local player's current blocker.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), typeof(int)),
                HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void GetBaseBlockPower(ItemDrop.ItemData __instance, ref float __result)
            {
                if (!Enabled || !Equipped(__instance)) return;
                var t = Totals(__instance);
                if (t.BlockForceMult != 1f) __result = Mathf.Round(__result * t.BlockForceMult);
                var p = Player.m_localPlayer;
                if (Owned(p) && p.GetCurrentBlocker() == __instance) __result *= NearbyAuraBlock(p);
            }

            /// <summary>
            /// Skips appended tooltip passes, reads of native details, and items without custom
            /// data. A cached result is reused while the base text and stamp match, and the gem
            /// lines are appended on separate lines.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)),
                HarmonyPostfix, HarmonyPriority(Priority.Low)]
            private static void GetTooltip(ItemDrop.ItemData item, bool appending, ref string __result)
            {
                if (appending || Core.ItemTips.ReadingNativeDetails(item) || !Enabled || item == null || item.m_customData == null || item.m_customData.Count == 0) return;
                long stamp = TooltipSteps.DataStamp(item.m_customData);
                if (TipStep.TryGet(item, __result, stamp, 0, 0, out var cached))
                {
                    __result = cached;
                    return;
                }
                var lines = EffectLines(item);
                string next = lines == null || lines.Count == 0 ? __result : __result + "\n" + string.Join("\n", lines.ToArray());
                __result = TipStep.Keep(item, __result, stamp, 0, 0, next);
            }

            /// <summary>
            /// Armor gem max health, stamina and eitr are added to the food totals, which the
            /// player's max stats are built from.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue)), HarmonyPostfix]
            private static void FoodValue(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedArmorTotals(__instance);
                hp += t.MaxHealth;
                stamina += t.MaxStamina;
                eitr += t.MaxEitr;
            }

            // Heals are scaled only while the vanilla UpdateFood call runs.
            [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood)), HarmonyPrefix]
            private static void FoodHealPrefix(Player __instance)
            {
                _foodHealGate = Enabled && __instance != null;
            }

            /// <summary>
            /// A finalizer runs even when UpdateFood throws, so the gate can never stay open.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood)), HarmonyFinalizer]
            private static void FoodHealFinalizer()
            {
                _foodHealGate = false;
            }

            /// <summary>
            /// Only positive heals on a Player are scaled, and only while the food gate is open.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Heal)), HarmonyPrefix]
            private static void FoodHealAmount(Character __instance, ref float hp)
            {
                if (!_foodHealGate || hp <= 0f) return;
                if (!(__instance is Player p)) return;
                var t = EquippedArmorTotals(p);
                if (t.FoodHealPercent > 0f) hp = SocketRules.FoodHealAmount(hp, t.FoodHealPercent);
            }

            /// <summary>
            /// Only hits from a locally owned humanoid count, using the weapon DualWield reports
            /// for the hit. SneakMult scales an existing backstab bonus above 1. EliteMult scales
            /// the whole hit against elites and bosses.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix]
            private static void OutgoingAndResists(Character __instance, HitData hit)
            {
                if (!Enabled || hit == null || __instance == null) return;
                var attacker = hit.GetAttacker();
                if (!(attacker is Humanoid ah) || !Owned(attacker)) return;
                var weapon = DualWield.HitWeapon(ah, hit);
                if (weapon == null || !Equipped(weapon)) return;
                var t = Totals(weapon);
                if (t.SneakMult != 1f && hit.m_backstabBonus > 1f)
                    hit.m_backstabBonus *= t.SneakMult;
                if (t.EliteMult != 1f && IsEliteOrBoss(__instance))
                    hit.ApplyModifier(t.EliteMult);
            }

            /// <summary>
            /// HitRewards is prepared in a prefix and ended in a finalizer, so its per-hit state is
            /// released even if Damage throws.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyPrefix]
            private static void RecordHit(Character __instance, HitData hit)
            {
                HitRewards.Prepare(__instance, hit);
            }

            [HarmonyPatch(typeof(Character), nameof(Character.Damage)), HarmonyFinalizer]
            private static void EndHit(HitData hit)
            {
                HitRewards.End(hit);
            }

            /// <summary>
            /// The hit reward data travels inside the serialized HitData and is read back on the
            /// receiving side.
            /// </summary>
            [HarmonyPatch(typeof(HitData), nameof(HitData.Serialize)), HarmonyPostfix]
            private static void WriteHit(HitData __instance, ref ZPackage pkg)
            {
                HitRewards.Write(__instance, pkg);
            }

            [HarmonyPatch(typeof(HitData), nameof(HitData.Deserialize)), HarmonyPostfix]
            private static void ReadHit(HitData __instance, ref ZPackage pkg)
            {
                HitRewards.Read(__instance, pkg);
            }

            /// <summary>
            /// The previous _incoming is saved in __state so a nested RPC_Damage restores it. Only
            /// hits on a locally owned player are tracked.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyPrefix]
            private static void VerifyHit(Character __instance, long sender, HitData hit, out IncomingHit __state)
            {
                __state = _incoming;
                _incoming = __instance is Player p && Owned(p)
                    ? new IncomingHit { Hit = hit, Victim = p }
                    : default;
                HitRewards.Verify(__instance, sender, hit);
            }

            /// <summary>
            /// Restores the outer hit, or the default value, even when RPC_Damage throws.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage)), HarmonyFinalizer]
            private static void FinishIncoming(IncomingHit __state)
            {
                _incoming = __state;
            }

            /// <summary>
            /// High priority runs the socket resists ahead of normal-priority postfixes on the same
            /// resistance pass.
            /// </summary>
            [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance)), HarmonyPostfix,
                HarmonyPriority(Priority.High)]
            private static void IncomingSocketResistance(HitData __instance)
            {
                var player = IncomingVictim(__instance);
                if (player != null) ApplyIncomingResists(player, __instance);
            }

            /// <summary>
            /// Records health before damage only for victims HitRewards owns. A value of 0 tells
            /// the postfix to skip.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage)), HarmonyPrefix]
            private static void BeforeDamage(Character __instance, out float __state)
            {
                __state = HitRewards.OwnedVictim(__instance) ? __instance.GetHealth() : 0f;
            }

            [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage)), HarmonyPostfix]
            private static void Damaged(Character __instance, HitData hit, float __state)
            {
                if (__state <= 0f || !HitRewards.OwnedVictim(__instance)) return;
                float after = __instance.GetHealth();
                HitRewards.Accepted(__instance, hit, HitRewards.ConfirmedDamage(__state, after), after <= 0f);
            }

            /// <summary>
            /// Rolls a gem only when the original OnDeath ran, so a prefix that skipped loot also
            /// skips gems.
            /// </summary>
            [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)), HarmonyPostfix]
            private static void Died(CharacterDrop __instance, bool __runOriginal)
            {
                if (__runOriginal && __instance != null)
                    TryDropGem(__instance.GetComponent<Character>(), __instance.m_cheated);
            }

            /// <summary>
            /// Every loaded item is topped up, so items saved before a tier change gain their
            /// sockets.
            /// </summary>
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), typeof(ZPackage)), HarmonyPostfix]
            private static void InventoryLoaded(Inventory __instance, bool __runOriginal)
            {
                if (!__runOriginal) return;
                foreach (var item in __instance.GetAllItems()) TopUp(item);
            }

            [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.LoadFromZDO)), HarmonyPostfix]
            private static void DropLoaded(ItemDrop.ItemData itemData)
            {
                TopUp(itemData);
            }

            /// <summary>
            /// Only players are affected. The elapsed-attack clock is scaled so attack speed gems
            /// change how soon the next attack is allowed.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetTimeSinceLastAttack)), HarmonyPostfix]
            private static void AttackSpeed(Humanoid __instance, ref float __result)
            {
                if (!Enabled || __instance == null || !__instance.IsPlayer()) return;
                var weapon = __instance.GetCurrentWeapon();
                if (weapon == null || !Equipped(weapon)) return;
                var t = Totals(weapon);
                if (t.AttackSpeedMult != 1f) __result *= SocketRules.AttackClockScale(t.AttackSpeedMult);
            }

            /// <summary>
            /// The multiplier is applied additively to the modifier sum. For example, a
            /// BlockStaminaMult of 0.8 adds -0.2.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentBlockStaminaModifier)), HarmonyPostfix]
            private static void BlockStamina(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null) return;
                var t = EquippedShieldTotals(__instance);
                if (t.BlockStaminaMult != 1f) __result += t.BlockStaminaMult - 1f;
            }

            /// <summary>
            /// Applies only while the player is actively blocking.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor)), HarmonyPostfix]
            private static void ArmorWhileBlocking(Player __instance, ref float __result)
            {
                if (!Enabled || __instance == null || !__instance.IsBlocking()) return;
                var t = EquippedShieldTotals(__instance);
                if (t.ArmorWhileBlockingMult != 1f) __result = SocketRules.ArmorWhileBlocking(__result, t.ArmorWhileBlockingMult);
            }

            /// <summary>
            /// Extends the timed-block window. For example, if the window grows to 0.4, a timer of
            /// 0.3 is pulled back to 0.249, just below VanillaParryWindow. Timers already under
            /// 0.25, or items with no timed-block bonus above 1, are left alone.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPrefix]
            private static void BlockPrefix(Humanoid __instance)
            {
                if (!Enabled || __instance == null || !Owned(__instance)) return;
                var blocker = __instance.GetCurrentBlocker();
                if (blocker == null || blocker.m_shared == null) return;
                var totals = Totals(blocker);
                // The field is looked up by reflection on every block, and the patch does nothing
                // if the field is missing.
                var timer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
                if (timer == null) return;
                float current = (float)timer.GetValue(__instance);
                float window = SocketRules.ParryWindowSeconds(VanillaParryWindow, totals.ParryWindowMult);
                if (blocker.m_shared.m_timedBlockBonus > 1f && current >= 0f && current < window && current >= VanillaParryWindow)
                    timer.SetValue(__instance, 0.249f);
            }

            /// <summary>
            /// First priority raises the shield flag before any other BlockAttack prefix runs. The
            /// previous flag is kept in __state.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void EnterShieldPass(HitData hit, out bool __state)
            {
                __state = _incoming.Shield;
                if (_incoming.Hit == hit) _incoming.Shield = true;
            }

            /// <summary>
            /// The last finalizer puts the saved flag back after every other patch, even on
            /// exception.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyFinalizer, HarmonyPriority(Priority.Last)]
            private static void LeaveShieldPass(bool __state)
            {
                _incoming.Shield = __state;
            }

            /// <summary>
            /// The blocker reaction runs only when the block succeeded. Whether it counts as a
            /// parry comes from Inscriptions.ParryHeld.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyPostfix]
            private static void BlockPostfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
            {
                if (!__result || !Enabled || __instance == null) return;
                OnBlockOrParry(__instance, attacker, Inscriptions.ParryHeld(__instance));
            }

            /// <summary>
            /// Both the Character and the Humanoid versions are patched so every character picks up
            /// active slows.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.GetAttackSpeedFactorMovement)), HarmonyPostfix]
            private static void SlowMove(Character __instance, ref float __result)
            {
                float slow = ActiveSlow(__instance);
                if (slow > 0f) __result *= 1f - slow;
            }

            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackSpeedFactorMovement)), HarmonyPostfix]
            private static void SlowMoveHumanoid(Humanoid __instance, ref float __result)
            {
                float slow = ActiveSlow(__instance);
                if (slow > 0f) __result *= 1f - slow;
            }

            /// <summary>
            /// Regen is applied per fixed step, but only for players.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate)), HarmonyPostfix]
            private static void Fixed(Character __instance, float dt)
            {
                if (__instance == null) return;
                if (__instance is Player p) ApplyPlayerRegen(p, dt);
            }

            /// <summary>
            /// Procs tick on the network fixed update using the fixed timestep, independent of any
            /// single character.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.FixedUpdate)), HarmonyPostfix]
            private static void TickNetwork()
            {
                TickProcs(Time.fixedDeltaTime);
            }
        }
    }
}
