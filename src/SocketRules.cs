/*
 * Keeps gem sockets for gear in a string-keyed item data dictionary, and turns the gems in them
 * into stat totals and tooltip text. Ensure sizes an item's sockets from its tier and any Master
 * cut, and TrySocket and TryUnsocket each change one slot. All three go through TryRead and Write,
 * which keep a count key plus one encoded "id:Tier" value per slot index. The static Gems table is
 * indexed by id, display name and prefab, so TryGetGem accepts any of them, and ParseFill maps a
 * known alias to the canonical id. Totals sums the socketed gems for one slot kind, scaled by each
 * gem's tier, and the small helpers apply those totals to damage, healing, blocking and parry
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    // Item sockets: every gear rarity (Common..Ascendant) has a fixed gem slot count,
    // given by CountFor. The live state is kept in item data keys - a count plus one
    // slot per index. An empty slot's value is "".
    public static class SocketRules
    {
        /// <summary>
        /// CountKey and CutKey repeat this text literally instead of building on Prefix, so
        /// changing the prefix means editing all three; SlotKey builds slot keys from it.
        /// </summary>
        public const string Prefix = "cyribex.sockets.";
        public const string CountKey = "cyribex.sockets.count";
        // Set once a Master socket cut has been applied (count takes +1).
        internal const string CutKey = "cyribex.sockets.cut";
        public const string GemPrefix = "cyribex.gem.";
        /// <summary>
        /// Starts with GemPrefix, not Prefix, so it sits outside the socket key space; in this
        /// class only WriteGemId and TryReadGemId use it.
        /// </summary>
        public const string GemIdKey = "cyribex.gem.id";

        // Gem tier scales: Uncommon x0.6, Rare x1, Legendary x1.6.
        public const float UncommonScale = 0.6f;
        public const float RareScale = 1f;
        public const float LegendaryScale = 1.6f;

        // The Ascendant count plus the Master socket cut.
        internal static readonly int MaxSockets = CountFor(Tier.Ascendant) + 1;

        // GemDef(id, name, hex, weapon text, armor text, shield text,
        //   weapon: damage, fire, frost, lightning, all elements, attack speed, sneak, elite,
        //           lifesteal, heal on hit, stamina on hit, poison/s, poison seconds,
        //   armor:  max health, max stamina, max eitr, armor, fire/frost/lightning/poison/all
        //           resist, health regen, stamina regen, food heal,
        //   shield: block force, shield armor, block stamina, parry window, armor while
        //           blocking, burn/s, burn seconds, slow, slow seconds, parry cleanse,
        //           parry heal, aura block, aura radius, spark damage, spark radius,
        //           ally heal/s, ally heal radius).
        public static readonly GemDef[] Gems = new GemDef[]
        {
            // G1 Garnet - combat
            new GemDef("G1", "Garnet", "#D1453B",
                "+8% damage", "+30 max health", "+25% block force",
                0.08f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                30f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0.25f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G2 Amber - fire
            new GemDef("G2", "Amber", "#E8903A",
                "+6 fire damage", "+15% fire resistance", "Attackers burn 2/s for 3 s",
                0f, 6f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0.15f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 2f, 3f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G3 Citrine - combat
            new GemDef("G3", "Citrine", "#E8CF4A",
                "+5% attack speed", "+20 max stamina", "Block stamina cost -10%",
                0f, 0f, 0f, 0f, 0f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 20f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, -0.1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G4 Peridot - nature
            new GemDef("G4", "Peridot", "#7EC24B",
                "+4 poison/s for 5 s on hit", "+10% poison resistance", "Parry cleanses one poison tick",
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 4f, 5f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.1f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G5 Jade - nature
            new GemDef("G5", "Jade", "#3FAE7E",
                "Heal 1% max HP on hit", "+0.5 health regen/s", "Parry heals 5",
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.01f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.5f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 5f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G6 Aquamarine - frost
            new GemDef("G6", "Aquamarine", "#4FC7C9",
                "+6 frost damage", "+15% frost resistance", "Attackers slowed 15% for 2 s",
                0f, 0f, 6f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0.15f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.15f, 2f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G7 Sapphire - combat
            new GemDef("G7", "Sapphire", "#3F78D6",
                "+2 stamina on hit", "+1 stamina regen/s", "+10% parry window",
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 2f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 0f,
                0f, 0f, 0f, 0.1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G8 Amethyst - ward
            new GemDef("G8", "Amethyst", "#9A63D6",
                "+15% sneak attack damage", "+20 max eitr", "Shield aura: allies in 4 m +3% block",
                0f, 0f, 0f, 0f, 0f, 0f, 0.15f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 20f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.03f, 4f, 0f, 0f, 0f, 0f),
            // G9 Onyx - combat
            new GemDef("G9", "Onyx", "#4D4452",
                "+10% damage to elites", "+4 armor", "+10% armor while blocking",
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.1f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 4f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0.1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
            // G10 Moonstone - storm
            new GemDef("G10", "Moonstone", "#E6E2F4",
                "+6 lightning damage", "+15% lightning resistance", "Parry sparks 8 damage nearby",
                0f, 0f, 0f, 6f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0.15f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 8f, 4f, 0f, 0f),
            // G11 Rose Quartz - ward
            new GemDef("G11", "Rose Quartz", "#E07FA6",
                "2% of damage returned as health", "Food healing +10%", "Heals allies within 4 m, 1/s",
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.02f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.1f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 4f),
            // G12 Opal - ward
            new GemDef("G12", "Opal", "#79D6C0",
                "+2 damage of each element", "+5% all resistances", "+5% block force and armor",
                0f, 0f, 0f, 0f, 2f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
                0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.05f, 0f, 0f, 0f,
                0.05f, 0.05f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f),
        };

        /// <summary>
        /// These three indexes are static initializers that read Gems, so they must stay below the
        /// Gems array: static fields initialise in source order, and above it Gems would still be
        /// null. All three compare case-insensitively, and on a duplicate key the later gem wins
        /// because the indexer overwrites.
        /// </summary>
        private static readonly Dictionary<string, GemDef> ById = BuildIndex();
        // Display names resolve too.
        private static readonly Dictionary<string, GemDef> ByName = BuildNameIndex();
        // Prefab names resolve too.
        private static readonly Dictionary<string, GemDef> ByPrefab = BuildPrefabIndex();

        private static Dictionary<string, GemDef> BuildIndex()
        {
            Dictionary<string, GemDef> map = new Dictionary<string, GemDef>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Gems.Length; i++) map[Gems[i].Id] = Gems[i];
            return map;
        }

        private static Dictionary<string, GemDef> BuildNameIndex()
        {
            Dictionary<string, GemDef> map = new Dictionary<string, GemDef>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Gems.Length; i++) map[Gems[i].Name] = Gems[i];
            return map;
        }

        private static Dictionary<string, GemDef> BuildPrefabIndex()
        {
            Dictionary<string, GemDef> map = new Dictionary<string, GemDef>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Gems.Length; i++) map[Gems[i].Prefab] = Gems[i];
            return map;
        }

        // Gear socket count: Common 0 ... Ascendant 5.
        public static int CountFor(Tier tier)
        {
            // Returns the tier's underlying integer, so the socket count follows the enum's
            // numeric values; any value outside Common..Ascendant, such as a cast integer, gives 0
            // sockets.
            if (tier < Tier.Common || tier > Tier.Ascendant) return 0;
            return (int)tier;
        }

        internal static bool HasCut(IDictionary<string, string> data, Tier tier)
        {
            // A cut counts when CutKey is present, whatever its value, or when the legacy rule in
            // LegacyCut matches; null data never has a cut.
            return data != null && (data.ContainsKey(CutKey) || LegacyCut(data, tier));
        }

        private static bool LegacyCut(IDictionary<string, string> data, Tier tier)
        {
            int c;
            // A Common item whose stored count parses to exactly 1 is read as cut even without
            // CutKey; any other tier or count is not.
            return tier == Tier.Common && StoredCount(data, out c) && c == 1;
        }

        internal static void RememberLegacyCut(IDictionary<string, string> data, Tier tier)
        {
            // Writes CutKey only when it is missing and the legacy rule matches, so the cut
            // survives once the count moves away from 1; a second call changes nothing.
            if (data != null && !data.ContainsKey(CutKey) && LegacyCut(data, tier)) data[CutKey] = "1";
        }

        internal static bool StoredCount(IDictionary<string, string> data, out int count)
        {
            // int.TryParse zeroes count on failure, and NumberStyles.Integer accepts surrounding
            // whitespace and a sign, so a stored "-2" parses and is clamped later by TryRead and
            // Write. Null data, a missing key or unparsable text all return false.
            count = 0;
            string raw;
            return data != null && data.TryGetValue(CountKey, out raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
        }

        internal static bool NeedsTopUp(IDictionary<string, string> data, Tier tier)
        {
            int stored;
            // True when the count is absent or unparsable, when it is below the tier count plus
            // the cut, or when a legacy cut is not yet stored as CutKey, so Ensure still runs to
            // record it. The first test short-circuits before data is dereferenced, so null data
            // returns true.
            return !StoredCount(data, out stored)
                || stored < CountFor(tier) + (HasCut(data, tier) ? 1 : 0)
                || (!data.ContainsKey(CutKey) && LegacyCut(data, tier));
        }

        public static float ScaleOf(Tier gemTier)
        {
            // Only Uncommon and Legendary change the scale; every other tier, Common and Ascendant
            // included, falls back to the Rare scale of 1.
            switch (gemTier)
            {
                case Tier.Uncommon: return UncommonScale;
                case Tier.Legendary: return LegendaryScale;
                default: return RareScale;
            }
        }

        // Accepts a gem id ("G1"), a display name ("Garnet") or a prefab name.
        public static bool TryGetGem(string idOrName, out GemDef gem)
        {
            // Lookups go id, then display name, then prefab, all case-insensitive, so "g1" and
            // "garnet" both resolve; a string that is a key in more than one index takes the first
            // match. gem is null whenever this returns false.
            gem = null;
            if (string.IsNullOrEmpty(idOrName)) return false;
            if (ById.TryGetValue(idOrName, out gem)) return true;
            if (ByName.TryGetValue(idOrName, out gem)) return true;
            if (ByPrefab.TryGetValue(idOrName, out gem)) return true;
            return false;
        }

        public static GemSlotKind KindOf(string itemType)
        {
            // The match is exact and case-sensitive; null or any unlisted type becomes Weapon.
            switch (itemType)
            {
                case "Shield": return GemSlotKind.Shield;
                case "Helmet": case "Chest": case "Legs": case "Shoulder": case "Utility": case "Trinket":
                    return GemSlotKind.Armor;
                default: return GemSlotKind.Weapon;
            }
        }

        // Same gate as the tiering pass (RarityRules.IsEligible), but harvest tools
        // never take sockets.
        public static bool IsEligible(string itemType, int maxStack, bool useDurability = false,
            float durabilityDrain = 0f, HarvestToolKind harvestTool = HarvestToolKind.None)
        {
            // RarityRules.IsEligible always receives HarvestToolKind.None here, so the
            // harvest-tool rule is decided only by the first test.
            return harvestTool == HarvestToolKind.None
                && RarityRules.IsEligible(itemType, maxStack, useDurability, durabilityDrain, HarvestToolKind.None);
        }

        // Bosses: 35% Rare, else Legendary. Others: 50% Uncommon, 35% Rare, 15% Legendary.
        // roll is the caller's uniform [0,1) sample.
        public static Tier GemDropTier(bool boss, float roll)
        {
            // Example: roll 0.60 gives Legendary for a boss but Rare otherwise (0.50 <= 0.60 <
            // 0.85); roll 0.20 gives Rare for a boss and Uncommon otherwise. Bosses never get
            // Uncommon.
            if (boss) return roll < 0.35f ? Tier.Rare : Tier.Legendary;
            return roll < 0.50f ? Tier.Uncommon : (roll < 0.85f ? Tier.Rare : Tier.Legendary);
        }

        public static bool TargetIndex(int index, int count)
        {
            // Half-open range: indexes 0 through count - 1 pass, so a count of 0 accepts nothing.
            return index >= 0 && index < count;
        }

        public static string SlotKey(int index)
        {
            // Slot 0 maps to "cyribex.sockets.0". The count and cut keys share the prefix but are
            // not numeric, so they never clash with a slot.
            return Prefix + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string Encode(string gemId, Tier gemTier)
        {
            // An empty id encodes to the empty string, which ParseFill reads as an empty slot;
            // otherwise the tier's enum name follows a colon, e.g. "G1:Legendary".
            if (string.IsNullOrEmpty(gemId)) return "";
            return gemId + ":" + gemTier.ToString();
        }

        public static SocketFill ParseFill(string raw)
        {
            // Defaults describe an empty slot with a Rare tier. Raw keeps the input (null becomes
            // ""), so Write stores it back unchanged, aliases included.
            SocketFill fill = new SocketFill { Raw = raw ?? "", Empty = true, Known = false, GemId = "", GemTier = Tier.Rare };
            if (string.IsNullOrEmpty(raw)) return fill;
            fill.Empty = false;
            // Splits at the first colon only; without a colon the whole string is the id and the
            // tier defaults to Rare, so "G3" reads as a Rare Citrine.
            int colon = raw.IndexOf(':');
            string idPart = colon >= 0 ? raw.Substring(0, colon) : raw;
            string tierPart = colon >= 0 ? raw.Substring(colon + 1) : "";

            Tier t;
            if (!string.IsNullOrEmpty(tierPart) && RarityRules.TryParseTier(tierPart, out t)) fill.GemTier = t;
            else fill.GemTier = Tier.Rare;

            GemDef gem;
            // Unknown ids keep their text with Known false: Totals skips such slots and
            // TooltipLines shows their raw text, so the stored value is kept rather than dropped.
            if (TryGetGem(idPart, out gem))
            {
                fill.Known = true;
                // Any accepted alias maps to the canonical id.
                fill.GemId = gem.Id;
            }
            else
            {
                fill.GemId = idPart;
            }
            return fill;
        }

        public static bool TryRead(IDictionary<string, string> data, out SocketState state)
        {
            state = default(SocketState);
            int count;
            // Returns false only when no parsable count exists; a missing slot key leaves raw
            // null, which ParseFill treats as empty.
            if (!StoredCount(data, out count)) return false;
            // Clamps to 0..MaxSockets, so a negative or oversized stored count cannot size the
            // array out of range; slot keys past the clamped count are ignored but left in data.
            count = Math.Min(MaxSockets, Math.Max(0, count));
            state.Count = count;
            state.Fills = new SocketFill[count];
            for (int i = 0; i < count; i++)
            {
                string raw;
                data.TryGetValue(SlotKey(i), out raw);
                state.Fills[i] = ParseFill(raw);
            }
            return true;
        }

        public static void Write(IDictionary<string, string> data, SocketState state)
        {
            if (data == null) return;
            // Uses the same clamp as TryRead, so a write followed by a read gives the same count.
            // Slot keys beyond count are not removed, and Ensure can find those values again when
            // it grows.
            int count = Math.Min(MaxSockets, Math.Max(0, state.Count));
            data[CountKey] = count.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < count; i++)
            {
                string v = "";
                // A missing fill, a Fills array shorter than count, or a null Raw is written as
                // "", an empty slot.
                if (state.Fills != null && i < state.Fills.Length && state.Fills[i].Raw != null) v = state.Fills[i].Raw;
                data[SlotKey(i)] = v;
            }
        }

        // Sizes the sockets for the tier, plus one if a Master socket cut was applied.
        public static SocketState Ensure(IDictionary<string, string> data, Tier tier)
        {
            // Records a legacy cut first. Once the count grows away from 1, LegacyCut no longer
            // matches, and without CutKey the +1 would be lost. Example: a Common item stored with
            // count 1 gets CutKey, so want becomes CountFor(Common) + 1.
            RememberLegacyCut(data, tier);
            int want = CountFor(tier) + (HasCut(data, tier) ? 1 : 0);
            SocketState state;
            if (!TryRead(data, out state))
            {
                // Not initialised yet: start empty at the right size (can be 0 for Common).
                state = new SocketState { Fills = Array.Empty<SocketFill>() };
                // Only the zero-socket case writes here, storing a count of 0 so later TryRead
                // calls succeed; a non-zero want falls through to the growth path with Count 0.
                if (want == 0)
                {
                    Write(data, state);
                    return state;
                }
            }
            // Grow only; never drops a socket a stale save or tier swap shrank away.
            want = Math.Max(want, state.Count);
            // An already-correct count returns without writing, so repeated calls on a sized item
            // leave data untouched.
            if (state.Count == want) return state;
            SocketFill[] resized = new SocketFill[want];
            for (int i = 0; i < want; i++)
            {
                // Existing fills are kept by index; new indexes reuse any value still stored under
                // their slot key, otherwise they start empty. Example: stored count 2 with want 4
                // keeps slots 0 and 1 and reads slots 2 and 3 from data.
                if (state.Fills != null && i < state.Fills.Length) resized[i] = state.Fills[i];
                else { string raw; resized[i] = data != null && data.TryGetValue(SlotKey(i), out raw) ? ParseFill(raw) : ParseFill(""); }
            }
            state.Count = want;
            state.Fills = resized;
            // Persists the new count and every slot value, so the next TryRead sees the grown
            // size; with null data nothing is stored, but the sized state is still returned.
            Write(data, state);
            return state;
        }

        public static bool TrySocket(IDictionary<string, string> data, int slot, string gemId, Tier gemTier,
            out SocketState state, out string error)
        {
            state = default(SocketState);
            error = "";
            // Checks run in a fixed order and the first failure sets error. After TryRead
            // succeeds, state holds the read sockets even when a later check fails.
            if (data == null) { error = "no data"; return false; }
            if (!TryRead(data, out state)) { error = "no sockets"; return false; }
            if (slot < 0 || slot >= state.Count) { error = "bad slot"; return false; }
            GemDef gem;
            // Unlike ParseFill, socketing refuses ids that no index knows, so only table gems get
            // written; the gem tier is not checked.
            if (!TryGetGem(gemId, out gem)) { error = "unknown gem"; return false; }
            // A filled slot, known or not, must be emptied with TryUnsocket first; there is no
            // swap.
            if (!state.Fills[slot].Empty) { error = "occupied"; return false; }
            // Normalise any accepted alias (display name / prefab) to the canonical id.
            state.Fills[slot] = ParseFill(Encode(gem.Id, gemTier));
            Write(data, state);
            return true;
        }

        public static bool TryUnsocket(IDictionary<string, string> data, int slot,
            out SocketState state, out string removed, out string error)
        {
            state = default(SocketState);
            removed = "";
            error = "";
            if (data == null) { error = "no data"; return false; }
            if (!TryRead(data, out state)) { error = "no sockets"; return false; }
            if (slot < 0 || slot >= state.Count) { error = "bad slot"; return false; }
            if (state.Fills[slot].Empty) { error = "empty"; return false; }
            // removed is the stored raw text, alias or unknown id included, so the caller gets
            // back exactly what was in the slot; the slot is then written as "".
            removed = state.Fills[slot].Raw;
            state.Fills[slot] = ParseFill("");
            Write(data, state);
            return true;
        }

        // Multipliers start at 1, the "no effect" identity; socketed percents add onto
        // them, so +8% damage gives a DamageMult of 1.08.
        public static GemStatTotals NoTotals()
        {
            // Every field not named here keeps its default value, and Totals adds onto it.
            return new GemStatTotals
            {
                DamageMult = 1f, AttackSpeedMult = 1f, SneakMult = 1f, EliteMult = 1f, BlockForceMult = 1f,
                ShieldArmorMult = 1f, BlockStaminaMult = 1f, ParryWindowMult = 1f, ArmorWhileBlockingMult = 1f,
            };
        }

        // Sums the gems socketed in state for one slot kind, scaling each by its gem tier.
        public static GemStatTotals Totals(SocketState state, GemSlotKind kind)
        {
            GemStatTotals totals = NoTotals();
            // A null Fills array gives the neutral totals. Count is never read; only the Fills
            // entries are summed.
            if (state.Fills == null) return totals;
            for (int i = 0; i < state.Fills.Length; i++)
            {
                SocketFill fill = state.Fills[i];
                // Empty slots and unknown ids add nothing; for the rest, the gem is looked up
                // again by its canonical id.
                if (fill.Empty || !fill.Known) continue;
                GemDef gem;
                if (!TryGetGem(fill.GemId, out gem)) continue;
                // Each gem value is multiplied by its tier scale before adding. Example: a
                // Legendary Garnet in a weapon adds 0.08 * 1.6, giving DamageMult 1.128.
                float scale = ScaleOf(fill.GemTier);
                switch (kind)
                {
                    case GemSlotKind.Weapon:
                        totals.DamageMult += gem.WeaponDamagePercent * scale;
                        totals.AttackSpeedMult += gem.WeaponAttackSpeedPercent * scale;
                        totals.SneakMult += gem.WeaponSneakPercent * scale;
                        totals.EliteMult += gem.WeaponElitePercent * scale;
                        totals.Fire += gem.WeaponFire * scale;
                        totals.Frost += gem.WeaponFrost * scale;
                        totals.Lightning += gem.WeaponLightning * scale;
                        totals.AllElements += gem.WeaponAllElements * scale;
                        totals.PoisonPerSec += gem.WeaponPoisonPerSec * scale;
                        // Durations take the largest scaled value rather than a sum, while the
                        // per-second amount stacks: two Rare Peridots give 8 poison/s for 5 s, not
                        // for 10 s.
                        if (gem.WeaponPoisonSeconds * scale > totals.PoisonSeconds) totals.PoisonSeconds = gem.WeaponPoisonSeconds * scale;
                        totals.HealOnHitPercent += gem.WeaponHealOnHitPercent * scale;
                        totals.StaminaOnHit += gem.WeaponStaminaOnHit * scale;
                        totals.LifestealPercent += gem.WeaponLifestealPercent * scale;
                        break;
                    case GemSlotKind.Armor:
                        totals.MaxHealth += gem.ArmorMaxHealth * scale;
                        totals.MaxStamina += gem.ArmorMaxStamina * scale;
                        totals.MaxEitr += gem.ArmorMaxEitr * scale;
                        totals.ArmorAdd += gem.ArmorAdd * scale;
                        totals.FireResist += gem.ArmorFireResist * scale;
                        totals.FrostResist += gem.ArmorFrostResist * scale;
                        totals.LightningResist += gem.ArmorLightningResist * scale;
                        totals.PoisonResist += gem.ArmorPoisonResist * scale;
                        totals.AllResist += gem.ArmorAllResist * scale;
                        totals.HealthRegen += gem.ArmorHealthRegen * scale;
                        totals.StaminaRegen += gem.ArmorStaminaRegen * scale;
                        totals.FoodHealPercent += gem.ArmorFoodHealPercent * scale;
                        break;
                    case GemSlotKind.Shield:
                        totals.BlockForceMult += gem.ShieldBlockPercent * scale;
                        totals.ShieldArmorMult += gem.ShieldArmorPercent * scale;
                        // A negative gem value lowers a multiplier: a Rare Citrine takes
                        // BlockStaminaMult from 1 to 0.9, which BlockStaminaCost then applies.
                        totals.BlockStaminaMult += gem.ShieldBlockStaminaPercent * scale;
                        totals.ParryWindowMult += gem.ShieldParryWindowPercent * scale;
                        totals.ArmorWhileBlockingMult += gem.ShieldArmorWhileBlockingPercent * scale;
                        totals.BurnPerSec += gem.ShieldBurnPerSec * scale;
                        if (gem.ShieldBurnSeconds * scale > totals.BurnSeconds) totals.BurnSeconds = gem.ShieldBurnSeconds * scale;
                        totals.SlowFraction += gem.ShieldSlowFraction * scale;
                        if (gem.ShieldSlowSeconds * scale > totals.SlowSeconds) totals.SlowSeconds = gem.ShieldSlowSeconds * scale;
                        totals.ParryCleanse += gem.ShieldParryCleanse * scale;
                        totals.ParryHeal += gem.ShieldParryHeal * scale;
                        totals.AuraBlockPercent += gem.ShieldAuraBlockPercent * scale;
                        // Radii take the largest raw value and are not scaled by tier, while the
                        // aura, spark and ally-heal strengths are scaled and summed.
                        if (gem.ShieldAuraRadius > totals.AuraRadius) totals.AuraRadius = gem.ShieldAuraRadius;
                        totals.ParrySparkDamage += gem.ShieldParrySparkDamage * scale;
                        if (gem.ShieldParrySparkRadius > totals.ParrySparkRadius) totals.ParrySparkRadius = gem.ShieldParrySparkRadius;
                        totals.AllyHealPerSec += gem.ShieldAllyHealPerSec * scale;
                        if (gem.ShieldAllyHealRadius > totals.AllyHealRadius) totals.AllyHealRadius = gem.ShieldAllyHealRadius;
                        break;
                }
            }
            return totals;
        }

        internal static bool BodyResistancePass(bool incomingHit, bool shieldPass)
        {
            // True only for an incoming hit outside the shield pass.
            return incomingHit && !shieldPass;
        }

        // Resistance is a strict net damage cut.
        public static float ApplyResist(float damage, float resistFraction)
        {
            // Zero or negative damage returns 0, a zero or negative resist leaves damage
            // unchanged, and a resist of 1 or more removes it all. Example: 100 damage at 0.15
            // resist gives 85.
            if (damage <= 0f) return 0f;
            if (resistFraction <= 0f) return damage;
            float remaining = 1f - resistFraction;
            if (remaining < 0f) remaining = 0f;
            return damage * remaining;
        }

        public static float FoodHealAmount(float baseHeal, float foodHealPercent)
        {
            // Non-positive base heals give 0, and a non-positive bonus is ignored rather than
            // lowering the heal. Example: a Rare Rose Quartz adds 0.1, so 20 base heal becomes 22.
            if (baseHeal <= 0f) return 0f;
            if (foodHealPercent <= 0f) return baseHeal;
            return baseHeal * (1f + foodHealPercent);
        }

        public static float AttackClockScale(float attackSpeedMult)
        {
            // Returns the multiplier unchanged, except that a zero or negative value becomes the
            // neutral 1.
            if (attackSpeedMult <= 0f) return 1f;
            return attackSpeedMult;
        }

        public static float BlockStaminaCost(float baseCost, float blockStaminaMult)
        {
            // A zero cost stays zero and a zero multiplier means no change. Example: base 10 with
            // a Rare Citrine's 0.9 costs 9.
            if (baseCost == 0f) return 0f;
            if (blockStaminaMult == 0f) return baseCost;
            return baseCost * blockStaminaMult;
        }

        // base 0.25 s becomes 0.275 s at +10%.
        public static float ParryWindowSeconds(float baseWindow, float parryWindowMult)
        {
            // Non-positive windows give 0, and a non-positive multiplier leaves the window as it
            // is.
            if (baseWindow <= 0f) return 0f;
            if (parryWindowMult <= 0f) return baseWindow;
            return baseWindow * parryWindowMult;
        }

        // Scales armor while blocking; a zero multiplier leaves it unchanged.
        public static float ArmorWhileBlocking(float armor, float armorWhileBlockingMult)
        {
            if (armorWhileBlockingMult == 0f) return armor;
            // Example: 40 armor with a Rare Onyx's 1.1 multiplier gives 44 while blocking.
            return armor * armorWhileBlockingMult;
        }

        // Bosses count as elites too.
        public static bool CountsAsElite(bool eliteFlag, bool boss)
        {
            return eliteFlag || boss;
        }

        // Bosses always drop; otherwise the creature must be an effective elite.
        public static bool DropsGem(bool storedElite, bool tamed, bool boss)
        {
            // For non-bosses, RarityRules.EffectiveElite decides from the stored elite flag and
            // the tamed state.
            return boss || RarityRules.EffectiveElite(storedElite, tamed);
        }

        internal static float CreatureGemChance(bool eligible, bool elite, int level, float percent = 1f)
        {
            // Ineligible and elite creatures get 0 here. Otherwise the chance comes from
            // RarityRules.CreatureChance with the Uncommon tier's integer value, the level and
            // percent.
            if (!eligible || elite) return 0f;
            return RarityRules.CreatureChance((int)Tier.Uncommon, level, percent);
        }

        public static float AuraBlockMult(float auraBlockPercent)
        {
            // Non-positive percents give the neutral 1; a Rare Amethyst's 0.03 gives 1.03, a
            // Legendary one 1.048.
            if (auraBlockPercent <= 0f) return 1f;
            return 1f + auraBlockPercent;
        }

        public static List<string> TooltipLines(SocketState state, GemSlotKind kind, string hex)
        {
            List<string> lines = new List<string>();
            // No sockets or no fills give an empty list rather than null.
            if (state.Count <= 0 || state.Fills == null) return lines;
            // Empty and unknown sockets use the given colour, or a grey default when none is
            // passed; known gems use their own hex.
            string sockHex = string.IsNullOrEmpty(hex) ? "#a6a6a6" : hex;
            // Loops to Count, not Fills.Length, so slots missing from a shorter Fills array still
            // show as empty; socket numbers shown are 1-based.
            for (int i = 0; i < state.Count; i++)
            {
                SocketFill fill = i < state.Fills.Length ? state.Fills[i] : ParseFill("");
                if (fill.Empty)
                {
                    lines.Add("<color=" + sockHex + ">" + Lang.T("equipment.socket_empty", "Socket {0}: empty", i + 1) + "</color>");
                    continue;
                }
                GemDef gem;
                if (fill.Known && TryGetGem(fill.GemId, out gem))
                {
                    // The effect text comes from Totals run on this gem alone, so it reflects the
                    // gem tier's scale.
                    string effect = ScaledEffectText(gem, kind, fill.GemTier);
                    lines.Add("<color=" + gem.Hex + ">" + gem.Name + "</color>: " + effect);
                }
                else
                {
                    lines.Add("<color=" + sockHex + ">" + Lang.T("equipment.socket_other", "Socket {0}: {1}", i + 1, fill.Raw) + "</color>");
                }
            }
            return lines;
        }

        // The gem's effect for one slot kind, scaled by its tier.
        public static string ScaledEffectText(GemDef gem, GemSlotKind kind, Tier gemTier)
        {
            // A null gem gives empty text; otherwise this is the non-compact summary.
            return gem == null ? "" : ScaledEffects(gem, kind, gemTier, false).Summary();
        }

        private static GearEffectRules ScaledEffects(GemDef gem, GemSlotKind kind, Tier gemTier, bool compact)
        {
            // Wraps the one gem in a single-slot state and runs Totals, so displayed values use
            // the same scaling and 1-based multipliers as live stats.
            SocketFill fill = new SocketFill { Known = true, GemId = gem.Id, GemTier = gemTier };
            GearEffectRules rules = new GearEffectRules(compact);
            rules.Add(Totals(new SocketState { Count = 1, Fills = new SocketFill[] { fill } }, kind));
            return rules;
        }

        // The one-line socketed effect; a few two-value effects read as a sentence.
        internal static string CompactEffect(GemDef gem, GemSlotKind kind, Tier tier)
        {
            // Fewer than two rows use the plain summary; otherwise the first two row values fill
            // {0} and {1} of the sentence for a matching gem.
            KeyValuePair<string, string>[] rows = ScaledEffects(gem, kind, tier, true).Rows();
            if (rows.Length < 2) return GearEffectRules.Summary(rows);
            string v0 = rows[0].Value, v1 = rows[1].Value;
            // Only Peridot in a weapon and six shield gems get a sentence. Four of the seven
            // sentences strip leading plus signs from the first value with TrimStart('+'), and a
            // shield gem without a case falls through to the plain summary.
            if (kind == GemSlotKind.Weapon && gem.Id == "G4")
                return Lang.T("equipment.tip_gem_poison", "Hits poison for {0}, {1}", v0.TrimStart('+'), v1);
            if (kind == GemSlotKind.Shield)
                switch (gem.Id)
                {
                    case "G2": return Lang.T("equipment.tip_gem_burn", "Attackers burn {0} for {1}", v0.TrimStart('+'), v1);
                    case "G6": return Lang.T("equipment.tip_gem_slow", "Attacker speed {0} for {1}", v0, v1);
                    case "G8": return Lang.T("equipment.tip_gem_ally_block", "Ally block {0} within {1}", v0, v1);
                    case "G10": return Lang.T("equipment.tip_gem_sparks", "Parry sparks {0} damage in {1}", v0.TrimStart('+'), v1);
                    case "G11": return Lang.T("equipment.tip_gem_ally_heal", "Heal allies {0} within {1}", v0.TrimStart('+'), v1);
                    case "G12": return Lang.T("equipment.tip_gem_block_armor", "Block force {0} · armor {1}", v0, v1);
                }
            return GearEffectRules.Summary(rows);
        }

        public static void WriteGemId(IDictionary<string, string> data, string gemId)
        {
            // Null data or an empty id writes nothing; the id is stored as given, without
            // resolving aliases through TryGetGem.
            if (data == null || string.IsNullOrEmpty(gemId)) return;
            data[GemIdKey] = gemId;
        }

        public static bool TryReadGemId(IDictionary<string, string> data, out string gemId)
        {
            gemId = "";
            string raw;
            // Null data, a missing key and a stored empty string all return false with gemId set
            // to ""; otherwise the value comes back exactly as stored.
            if (data == null || !data.TryGetValue(GemIdKey, out raw) || string.IsNullOrEmpty(raw)) return false;
            gemId = raw;
            return true;
        }
    }
}
