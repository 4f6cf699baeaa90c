/*
 * Holds the rarity arithmetic for gear and the format that stores it in an item's string
 * dictionary. It covers the tier table, the chances for crafting, loot, creatures and boss drops,
 * weighted tier picks, and reading and writing the cyribex.rarity keys. Callers supply randomness
 * as a Func<float>, and each roll draws its values in a fixed order. Chances are clamped to 0..1
 * and tested by Passes. Tiers are capped by CraftCap's boss bit masks. Write stores rolls clamped
 * to 0..1 at three decimals, and TryRead reads them back the same way, with a missing or bad roll
 * read as 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;

namespace CyriBex.Equipment {
    // Pure rarity math.
    public static class RarityRules {
        /// <summary>
        /// Every key below starts with Prefix, so Clear also removes the owner keys along with the
        /// rolls.
        /// </summary>
        public const string Prefix = "cyribex.rarity.";
        public const string TierKey = Prefix + "tier";
        public const string DamageKey = Prefix + "damage";
        public const string ArmorKey = Prefix + "armor";
        public const string BlockKey = Prefix + "block";
        public const string DurabilityKey = Prefix + "durability";
        public const string OwnerIdKey = Prefix + "ownerid";
        public const string OwnerNameKey = Prefix + "ownername";
        /// <summary>
        /// These are percents, and CraftChance divides them by 100.
        /// </summary>
        public const float CraftBasePercent = 3f;
        public const float CraftPerBossPercent = 1.5f;
        public const float CreatureBasePercent = 0.5f;
        public const float CreaturePerBossPercent = 0.5f;

        // Order matters: the index is the Tier value.
        public static readonly TierDef[] Defs = {
            new TierDef(Tier.Common,  "Common",  "#a6a6a6", false, 1.00f, 1.00f),
            new TierDef(Tier.Uncommon,"Uncommon","#6fbf5a", true,  1.05f, 1.10f),
            new TierDef(Tier.Rare,    "Rare",    "#4f9be0", true,  1.10f, 1.25f),
            new TierDef(Tier.Legendary, "Legendary", "#f2bc48", true, 1.35f, 2.00f),
            new TierDef(Tier.Mythic,  "Mythic",  "#e13b33", true,  1.50f, 2.50f),
            new TierDef(Tier.Ascendant, "Ascendant", "#a873e0", true, 1.70f, 3.00f),
        };

        /// <summary>
        /// Static initializers run in the order they appear in the source, so these arrays must
        /// stay below Defs, or ConvertAll would see a null array.
        /// </summary>
        public static readonly Tier[] Tiers = Array.ConvertAll(Defs, d => d.Tier);
        public static readonly float[] DefaultStatMultipliers = Array.ConvertAll(Defs, d => d.Stat);
        public static readonly float[] DefaultDurabilityMultipliers = Array.ConvertAll(Defs, d => d.Durability);

        // Anything outside 0..0.5 (or not a number) counts as no chance.
        public static float InscriptionChance(float chance) {
            return chance >= 0f && chance <= 0.5f ? chance : 0f;
        }

        /// <summary>
        /// Takes the larger of the two chances. With inscriptions off, only baseChance remains, so
        /// a base of 0.02 with an inscription of 0.3 gives 0.3 when inscriptions are enabled and
        /// 0.02 when they are not.
        /// </summary>
        public static float EliteChance(float baseChance, float inscriptionChance, bool inscriptionsEnabled) {
            return Math.Max(baseChance, inscriptionsEnabled ? InscriptionChance(inscriptionChance) : 0f);
        }

        /// <summary>
        /// A tamed creature is never treated as elite, whatever flag it has stored.
        /// </summary>
        public static bool EffectiveElite(bool storedElite, bool tamed) {
            return storedElite && !tamed;
        }

        /// <summary>
        /// Same range test as InscriptionChance. For example, 0.6 becomes 0, and NaN fails both
        /// comparisons and also becomes 0.
        /// </summary>
        public static float FindChance(float chance) {
            return chance >= 0f && chance <= 0.5f ? chance : 0f;
        }

        // Unlike FindChance, a value above the cap is lowered to it rather than dropped.
        public static float ClampFindChance(float chance) {
            // NaN, infinities and non-positive values all give 0, so 0.7 becomes 0.5 here while
            // FindChance(0.7) gives 0.
            if (float.IsNaN(chance) || float.IsInfinity(chance) || chance <= 0f) return 0f;
            return Math.Min(chance, 0.5f);
        }

        // The gear owner's own chance is trusted; another peer's published chance only
        // counts when that peer landed the killing blow.
        public static float AcceptedFindChance(bool enabled, bool ownsGear, float equipped, float published,
            long sender, long killingBlowPeer) {
            // The owner's equipped chance goes through FindChance, so an owner value above 0.5
            // counts as nothing. A sender of 0 never matches, even if killingBlowPeer is also 0.
            if (!enabled) return 0f;
            if (ownsGear) return FindChance(equipped);
            if (sender == 0 || sender != killingBlowPeer) return 0f;
            return ClampFindChance(published);
        }

        // The id with the highest positive amount, else lastId.
        public static long TopDamage(long lastId, IEnumerable<KeyValuePair<long, float>> amounts) {
            // Comparison is strict, so among equal amounts the first one enumerated wins. For
            // example, {5:10, 7:10} gives 5, and when no amount is above 0 the result is lastId.
            long top = lastId;
            float best = 0f;
            if (amounts == null) return top;
            foreach (KeyValuePair<long, float> amount in amounts) {
                if (amount.Value > best) {
                    best = amount.Value;
                    top = amount.Key;
                }
            }
            return top;
        }

        public static Tier FindTier(Tier tier, float chance, float roll) {
            float effective = FindChance(chance);
            // Moves up one tier when roll < chance. For example, Rare with chance 0.2 and roll 0.1
            // becomes Legendary. The bump stops below Mythic, so Mythic and Ascendant never move
            // here, and a negative tier value is returned unchanged.
            if ((int)tier < 0 || (int)tier >= (int)Tier.Mythic || effective <= 0f || roll >= effective) return tier;
            return (Tier)((int)tier + 1);
        }

        public static bool EffectiveLucky(bool master, bool mutation, bool storedLucky, bool spent, bool tamed = false) {
            // All five conditions must hold. A spent or tamed source cancels the luck even when
            // the stored flag is set.
            return master && mutation && storedLucky && !spent && !tamed;
        }

        public static Tier LuckyTier(Tier tier, bool lucky) {
            // Unlike FindTier, luck can lift Mythic to Ascendant. Only Ascendant itself stays
            // where it is.
            if (!lucky || (int)tier >= (int)Tier.Ascendant) return tier;
            return (Tier)((int)tier + 1);
        }

        public static TierDef Of(Tier tier) {
            int i = (int)tier;
            // A tier value outside the table reads as the Common definition instead of throwing.
            return Defs[i < 0 || i >= Defs.Length ? (int)Tier.Common : i];
        }

        public static bool CanCraft(Tier tier) {
            // Ascendant is excluded, so crafting can yield at most Mythic.
            return (int)tier >= (int)Tier.Common && (int)tier <= (int)Tier.Mythic;
        }

        // Case-insensitive name lookup for the debug console. False for an unknown name.
        public static bool TryParseTier(string text, out Tier tier) {
            // On failure the out value is Common.
            tier = Tier.Common;
            if (string.IsNullOrEmpty(text)) return false;
            foreach (TierDef def in Defs) {
                if (string.Equals(def.Name, text, StringComparison.OrdinalIgnoreCase)) {
                    tier = def.Tier;
                    return true;
                }
            }
            return false;
        }

        private static bool TryParseSaved(string text, out Tier tier) {
            if (TryParseTier(text, out tier)) return true;
            // Saved data may hold "Epic", which reads back as Rare. TryParseTier alone rejects
            // that name.
            if (string.Equals(text, "Epic", StringComparison.OrdinalIgnoreCase)) {
                tier = Tier.Rare;
                return true;
            }
            tier = Tier.Common;
            return false;
        }

        public static bool IsEligible(string itemType, int maxStack, bool useDurability = false,
            float durabilityDrain = 0f, HarvestToolKind harvestTool = HarvestToolKind.None) {
            return GearEligibilityRules.CanRollRarity(itemType, maxStack, useDurability, durabilityDrain, harvestTool);
        }

        // worldKey is the per-world defeat check.
        public static int CraftBosses(Func<string, bool> worldKey) {
            return LootProgression.Bosses(worldKey);
        }

        public static int CraftBossCount(int bosses) {
            return LootProgression.BossCount(bosses);
        }

        // Base odds plus a share per boss, capped at BossLimit.
        public static float CraftChance(int bossCount, float basePercent = CraftBasePercent, float perBossPercent = CraftPerBossPercent) {
            // A negative count becomes 0 and the count is capped at BossLimit. With the defaults
            // and 2 bosses, (3 + 2 × 1.5) / 100 = 0.06.
            int capped = Math.Min(LootProgression.BossLimit, Math.Max(0, bossCount));
            return Clamp01((basePercent + capped * perBossPercent) / 100f);
        }

        // Wild world creatures use a slimmer curve, scaled by level 1-3.
        public static float CreatureChance(int bossCount, int level, float basePercent = CreatureBasePercent, float perBossPercent = CreaturePerBossPercent) {
            // The level is clamped to 1..3 and multiplies the chance. With 2 bosses at level 3:
            // (0.5 + 2 × 0.5) / 100 = 0.015, times 3 = 0.045.
            int capped = Math.Min(3, Math.Max(1, level));
            return Clamp01(CraftChance(bossCount, basePercent, perBossPercent) * capped);
        }

        // Only untamed, unsummoned, non-boss creatures of the open world.
        public static bool CanRollCreature(bool worldCreature, bool boss, bool tamed, bool summoned) {
            return worldCreature && !boss && !tamed && !summoned;
        }

        // Loot never rolls above Rare.
        public static Tier LootCap(int bosses) {
            // A craft cap of Legendary or Mythic is cut to Rare, while lower caps pass through
            // unchanged.
            return (Tier)Math.Min((int)CraftCap(bosses), (int)Tier.Rare);
        }

        public static Tier BumpLootTier(Tier tier, int bosses, bool lucky, float findChance, float roll) {
            // Luck ignores findChance and roll. Either way the result is clipped to LootCap, so a
            // lucky Rare item under a Rare cap stays Rare.
            return (Tier)Math.Min((int)(lucky ? LuckyTier(tier, true) : FindTier(tier, findChance, roll)), (int)LootCap(bosses));
        }

        public static RarityData? RollLoot(int bosses, float chance, Func<float> random) {
            // random is called once for the gate. Roll then calls it five more times, so a seeded
            // source must keep this order.
            return Passes(chance, random()) ? (RarityData?)Roll(HalvingWeights(LootCap(bosses)), random) : null;
        }

        // Each grade unlocks once a longer run of boss bits is all set.
        public static Tier CraftCap(int bosses) {
            // bosses is a bit mask. Uncommon needs the low 2 bits, Rare the low 4, Legendary the
            // low 6 and Mythic the low 7. For example, 0b1111 passes the first two checks, fails
            // the 6-bit one, and returns Rare.
            if ((bosses & 0b11) != 0b11) return Tier.Common;
            if ((bosses & 0b1111) != 0b1111) return Tier.Uncommon;
            if ((bosses & 0b111111) != 0b111111) return Tier.Rare;
            if ((bosses & 0b1111111) != 0b1111111) return Tier.Legendary;
            return Tier.Mythic;
        }

        // Halving weights under the earned cap.
        public static float[] CraftWeights(int bosses) {
            return HalvingWeights(CraftCap(bosses));
        }

        private static float[] HalvingWeights(Tier cap) {
            // The array spans every tier, and tiers above the cap keep weight 0, so Pick never
            // returns them. For example, a cap of Rare gives [1, 0.5, 0.25, 0, 0, 0].
            float[] weights = new float[Tiers.Length];
            float weight = 1f;
            for (int i = 0; i <= (int)cap; i++) { weights[i] = weight; weight *= 0.5f; }
            return weights;
        }

        public static RarityData? RollCraft(int bosses, float basePercent, float perBossPercent, Func<float> random) {
            // The odds use the converted boss count, while the weights use the raw mask for the
            // cap.
            if (!Passes(CraftChance(CraftBossCount(bosses), basePercent, perBossPercent), random())) return null;
            return Roll(CraftWeights(bosses), random);
        }

        public static Tier Pick(float[] weights, float value) {
            float total = 0f;
            // Negative weights count as 0. For example, with [1, 0.5, 0.25] the total is 1.75, and
            // a value of 0.6 gives a pick of 1.05. The cursor reaches 1 and then 1.5, so the
            // result is Uncommon.
            for (int i = 0; i < weights.Length; i++) total += Math.Max(0f, weights[i]);
            if (total <= 0f) return Tier.Common;
            // Keeping the value just below 1 keeps the pick inside the total, so a value of 1
            // lands on the last tier with weight instead of running off the end.
            float clamped = Math.Min(Math.Max(value, 0f), 0.999999f);
            float pick = clamped * total;
            float cursor = 0f;
            for (int i = 0; i < weights.Length && i < Tiers.Length; i++) {
                cursor += Math.Max(0f, weights[i]);
                if (pick < cursor) return Tiers[i];
            }
            return Tier.Common;
        }

        public static float Effective(float tierMultiplier, float roll) {
            float clamped = Math.Min(Math.Max(roll, 0f), 1f);
            // The roll scales the tier's bonus between half and all of it. A multiplier of 1.25
            // gives 1.125 at roll 0 and 1.25 at roll 1, and a multiplier of 1 always gives 1.
            return 1f + (tierMultiplier - 1f) * (0.5f + 0.5f * clamped);
        }

        public static bool ForCraft(bool upgrading, bool hadRarity, RarityData old, Func<RarityData?> roll, out RarityData result) {
            result = default(RarityData);
            // An upgrade keeps the old rarity and never calls roll. An upgraded item that had no
            // rarity gets none.
            if (upgrading) {
                if (!hadRarity) return false;
                result = old;
                return true;
            }

            RarityData? rolled = roll();
            if (rolled == null) return false;
            result = rolled.Value;
            return true;
        }

        public static float ClampDurability(float durability, float max) {
            // Never above a positive maximum.
            return max > 0f && durability > max ? max : durability;
        }

        public static RarityData Roll(float[] scaledWeights, Func<float> random) {
            // Draw order is tier, damage, armor, block, durability, one random() call each.
            Tier tier = Pick(scaledWeights, random());
            return new RarityData {
                Tier = tier,
                Damage = random(),
                Armor = random(),
                Block = random(),
                Durability = random(),
            };
        }

        public static void Write(IDictionary<string, string> data, RarityData rarity) {
            // The tier is saved by its enum name, which TryParseSaved matches against the Defs
            // names.
            data[TierKey] = rarity.Tier.ToString();
            // Values are clamped to 0..1 and written with three decimals, so 0.12345 is stored as
            // "0.123". The owner keys are not touched.
            data[DamageKey] = Format(rarity.Damage);
            data[ArmorKey] = Format(rarity.Armor);
            data[BlockKey] = Format(rarity.Block);
            data[DurabilityKey] = Format(rarity.Durability);
        }

        public static void Clear(IDictionary<string, string> data) {
            // Keys are gathered first because removing entries while enumerating the Keys of a
            // Dictionary throws.
            var keys = new List<string>();
            foreach (string key in data.Keys) if (key.StartsWith(Prefix, StringComparison.Ordinal)) keys.Add(key);
            foreach (string key in keys) data.Remove(key);
        }

        public static bool TryRead(IDictionary<string, string> data, out RarityData rarity) {
            rarity = default(RarityData);
            // Without a readable tier key the result is false and the rolls are not read.
            if (data == null || data.Count == 0 || !data.TryGetValue(TierKey, out string tierText) ||
                !TryParseSaved(tierText, out rarity.Tier)) return false;
            // Each missing, unparsable or non-finite roll becomes 0.
            rarity.Damage = Roll(data, DamageKey);
            rarity.Armor = Roll(data, ArmorKey);
            rarity.Block = Roll(data, BlockKey);
            rarity.Durability = Roll(data, DurabilityKey);
            return true;
        }

        // Reads the tier alone, without the rolls.
        public static bool TryReadTier(IDictionary<string, string> data, out Tier tier) {
            tier = Tier.Common;
            return data != null && data.Count > 0 && data.TryGetValue(TierKey, out string tierText) &&
                TryParseSaved(tierText, out tier);
        }

        // Returns the stored Tier int, or -1 to read as plain gear.
        public static int SlotTier(IDictionary<string, string> data, bool enabled) {
            // Gives -1 when rarity is disabled or the data has no readable tier.
            return enabled && TryReadTier(data, out Tier tier) ? (int)tier : -1;
        }

        // Two items with the same tier are stack-compatible.
        public static bool SameRarity(IDictionary<string, string> a, IDictionary<string, string> b) {
            // Data without a rarity reads as Common, so plain gear and Common gear compare equal.
            return TierOf(a) == TierOf(b);
        }

        public static bool SameStackData(IDictionary<string, string> a, IDictionary<string, string> b) {
            return InventoryStackRules.SameCustomData(a, b);
        }

        public static Tier TierOf(IDictionary<string, string> data) {
            return TryRead(data, out RarityData rarity) ? rarity.Tier : Tier.Common;
        }

        public static void WriteOwner(IDictionary<string, string> data, long id, string name) {
            if (data == null) return;
            // The id is written in invariant culture to match TryReadOwner's parse. An empty name
            // removes any name stored earlier.
            data[OwnerIdKey] = id.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(name)) data[OwnerNameKey] = name;
            else data.Remove(OwnerNameKey);
        }

        public static bool TryReadOwner(IDictionary<string, string> data, out long id, out string name) {
            id = 0;
            name = "";
            // A missing or unparsable id returns false with id 0. A missing name still succeeds,
            // with an empty name.
            if (data == null || data.Count == 0 || !data.TryGetValue(OwnerIdKey, out string text)) return false;
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)) return false;
            id = parsed;
            if (data.TryGetValue(OwnerNameKey, out string stored)) name = stored;
            return true;
        }

        public static bool CanEquip(IDictionary<string, string> data, long playerId) {
            // Gear with no owner, or with an owner id that cannot be parsed, can be equipped by
            // anyone.
            return !TryReadOwner(data, out long id, out string unused) || id == playerId;
        }

        public static bool AscendantFits(Tier tier, int itemType, IEnumerable<int> wornAscendantTypes) {
            // Non-Ascendant tiers always fit. An Ascendant item fits only when every worn
            // Ascendant type equals itemType, which includes the case where none are worn.
            if (tier != Tier.Ascendant || wornAscendantTypes == null) return true;
            foreach (int wornType in wornAscendantTypes) if (wornType != itemType) return false;
            return true;
        }

        // Earlier Frozen King phases never roll end-game loot; the final phase does when
        // any Frozen King name is configured.
        public static bool RollsEndGame(string prefab, string configured) {
            // configured is a comma list whose blank entries are skipped. A name equal to the
            // prefab matches. For FrozenKing_p3, any FrozenKing phase name in the list also
            // matches, so configuring "FrozenKing" is enough for the final phase.
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(configured)) return false;
            bool finalShatter = FinalFrozenKing(prefab);
            if (EarlierFrozenKing(prefab)) return false;
            foreach (string name in configured.Split(',')) {
                string trimmed = name.Trim();
                if (trimmed.Length == 0) continue;
                if (string.Equals(trimmed, prefab, StringComparison.OrdinalIgnoreCase)) return true;
                if (finalShatter && FrozenKingName(trimmed)) return true;
            }
            return false;
        }

        // Splinters, summons and earlier Frozen King phases never drop gear.
        public static bool AllowsDeathLoot(string prefab, int splinterGeneration, bool headsmanSummon) {
            // Any splinter generation above 0 blocks gear.
            return splinterGeneration <= 0 && !headsmanSummon && !EarlierFrozenKing(prefab);
        }

        private static bool FinalFrozenKing(string name) {
            return string.Equals(name, "FrozenKing_p3", StringComparison.OrdinalIgnoreCase);
        }

        private static bool EarlierFrozenKing(string name) {
            return string.Equals(name, "FrozenKing", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "FrozenKing_p2", StringComparison.OrdinalIgnoreCase);
        }

        private static bool FrozenKingName(string name) {
            return FinalFrozenKing(name) || EarlierFrozenKing(name);
        }

        public static DropSource ClassifyDrop(bool elite, bool boss, bool endGameBoss, bool tamed = false) {
            // A boss is classified as a boss even when it is also elite, and the elite case goes
            // through EffectiveElite.
            if (boss) return endGameBoss ? DropSource.EndGameBoss : DropSource.Boss;
            return EffectiveElite(elite, tamed) ? DropSource.Elite : DropSource.None;
        }

        public static Tier DropTier(DropSource source) {
            switch (source) {
                case DropSource.Elite: return Tier.Legendary;
                case DropSource.Boss: return Tier.Mythic;
                case DropSource.EndGameBoss: return Tier.Ascendant;
                default: return Tier.Common;
            }
        }

        /// <summary>
        /// Each source is tested against its own chance. None never rolls.
        /// </summary>
        public static bool DropRolls(DropSource source, float eliteChance, float bossChance, float endGameChance, float roll) {
            switch (source) {
                case DropSource.Elite: return Passes(eliteChance, roll);
                case DropSource.Boss: return Passes(bossChance, roll);
                case DropSource.EndGameBoss: return Passes(endGameChance, roll);
                default: return false;
            }
        }

        private static bool Passes(float chance, float roll) {
            float clamped = Clamp01(chance);
            // A chance of 1 or more passes even with a roll of 1. A chance of 0 fails for any roll
            // in 0..1.
            return clamped >= 1f || roll < clamped;
        }

        private static float Clamp01(float v) {
            // NaN falls through unchanged, and Passes then rejects it because both comparisons are
            // false.
            return v < 0f ? 0f : v > 1f ? 1f : v;
        }

        private static float Roll(IDictionary<string, string> data, string key) {
            // Parsed in invariant culture. Non-finite values become 0 and the rest are clamped to
            // 0..1.
            return data.TryGetValue(key, out string text) &&
                float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) &&
                !float.IsNaN(value) && !float.IsInfinity(value) ? Math.Min(Math.Max(value, 0f), 1f) : 0f;
        }

        private static string Format(float value) {
            return Math.Min(Math.Max(value, 0f), 1f).ToString("0.000", CultureInfo.InvariantCulture);
        }
    }
}
