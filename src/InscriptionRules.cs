using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CyriBex.Core;

namespace CyriBex.Equipment
{
    /// <summary>
    /// The inscription catalogue and its rules. An item keeps its inscriptions in data keys, like its
    /// sockets (SocketRules): a count, an optional extra-slot count and one "id:Tier:roll" per slot.
    /// </summary>
    public static class InscriptionRules
    {
        public const string Prefix = "cyribex.inscriptions.";
        public const string CountKey = Prefix + "count";
        public const string ExtraKey = Prefix + "extra";
        /// <summary>
        /// New base slots open up to RolledCap (EnchantRules.RollBonuses); a stored count is held
        /// to MaxCount.
        /// </summary>
        public const int RolledCap = 3, MaxCount = 6;
        /// <summary>Each tier a slot acts above its def's lowest tier adds this share of the def's values.</summary>
        public const float TierStep = 0.25f;
        /// <summary>Stamina per second that a StaminaRegenPercent of 1 gives.</summary>
        public const float StaminaRegenBase = 10f;
        /// <summary>Seconds after raising the block that still count as a timed block.</summary>
        public const float ParryWindow = 0.25f;
        // Base slots per tier, Common to Ascendant.
        private static readonly int[] Slots = { 0, 1, 1, 2, 2, 3 };

        /// <summary>
        /// The inscriptions the code names by id, with the kind, lowest tier and effect its readers
        /// use, and one each for the armor, carry, burning and build-cost hooks. I82 is kept although
        /// it never rolls (InscriptionPoolRules).
        /// </summary>
        private static readonly InscriptionDef[] Defs =
        {
            new InscriptionDef("I1", "Ironskin", InscriptionKind.Armor, Tier.Uncommon, "Armor +6", "", armorAdd: 6f),
            new InscriptionDef("I5", "Packmule", InscriptionKind.Cape, Tier.Uncommon, "Max carry weight +25", "", maxCarryWeight: 25f),
            new InscriptionDef("I10", "Ashen", InscriptionKind.Cape, Tier.Uncommon, "Burning duration -25%", "", burnTimeReduction: 0.25f),
            new InscriptionDef("I60", "Thrift", InscriptionKind.Hammer, Tier.Uncommon, "Build cost -20%", "", pieceCostDiscountPercent: 0.2f),
            new InscriptionDef("I2", "Windrunner", InscriptionKind.Cape, Tier.Uncommon, "Run stamina drain -10%", "", runStaminaDrainPercent: 0.1f),
            new InscriptionDef("I3", "Swiftness", InscriptionKind.Cape, Tier.Uncommon, "Movement speed +5%", "", moveSpeedPercent: 0.05f),
            new InscriptionDef("I9", "Emberward", InscriptionKind.Cape, Tier.Uncommon, "Fire resistance +10%", "", fireResist: 0.1f),
            new InscriptionDef("I12", "Bracing", InscriptionKind.Hammer, Tier.Uncommon, "Structural support +10%", "", structuralSupportPercent: 0.1f),
            new InscriptionDef("I17", "Frostward", InscriptionKind.Cape, Tier.Uncommon, "Frost resistance +10%", "", frostResist: 0.1f),
            new InscriptionDef("I18", "Venomward", InscriptionKind.Cape, Tier.Uncommon, "Poison resistance +10%", "", poisonResist: 0.1f),
            new InscriptionDef("I19", "Stormward", InscriptionKind.Cape, Tier.Uncommon, "Lightning resistance +10%", "", lightningResist: 0.1f),
            new InscriptionDef("I20", "Featherfall", InscriptionKind.Cape, Tier.Uncommon, "Fall damage taken -20%", "", fallDamageReduction: 0.2f),
            new InscriptionDef("I21", "Steadfast", InscriptionKind.Cape, Tier.Rare, "Stagger duration -15%", "", staggerDurationReduction: 0.15f),
            new InscriptionDef("I25", "Springstep", InscriptionKind.Cape, Tier.Uncommon, "Jump height +10%", "", jumpHeightPercent: 0.1f),
            new InscriptionDef("I39", "Restful", InscriptionKind.Ring, Tier.Uncommon, "Rested duration +3 min", "", restedDurationMinutes: 3f),
            new InscriptionDef("I45", "Vigor", InscriptionKind.Ring, Tier.Uncommon, "Max health +15", "", maxHealth: 15f),
            new InscriptionDef("I46", "Fletcher", InscriptionKind.Ring, Tier.Uncommon, "Ranged damage +10%", "", rangedDamagePercent: 0.1f),
            new InscriptionDef("I47", "Hearty", InscriptionKind.Ring, Tier.Uncommon, "Food duration +10%", "", foodDurationPercent: 0.1f),
            new InscriptionDef("I49", "Endurance", InscriptionKind.Ring, Tier.Uncommon, "Max stamina +15", "", maxStamina: 15f),
            new InscriptionDef("I50", "Mending", InscriptionKind.Ring, Tier.Rare, "Health regeneration +0.5/s", "", healthRegen: 0.5f),
            new InscriptionDef("I51", "Riposte", InscriptionKind.Ring, Tier.Rare, "Damage after parry +15%", "", parryDamageBuffPercent: 0.15f),
            new InscriptionDef("I53", "Tidewalker", InscriptionKind.Cape, Tier.Uncommon, "Swim speed +10%", "", swimSpeedPercent: 0.1f),
            new InscriptionDef("I54", "Quickhands", InscriptionKind.Cape, Tier.Uncommon, "Equip and unequip speed +20%", "", swapSpeedPercent: 0.2f),
            new InscriptionDef("I59", "Slow Burn", InscriptionKind.Hammer, Tier.Uncommon, "Fuel burn rate -15%", "", fuelBurnRateReduction: 0.15f),
            new InscriptionDef("I65", "Long Reach", InscriptionKind.Hammer, Tier.Uncommon, "Build range +2 m", "", buildRangeAdd: 2f),
            new InscriptionDef("I82", "Grounding", InscriptionKind.Armor, Tier.Rare, "Prevents lightning stagger", "", noLightningStagger: true),
            new InscriptionDef("I103", "Hush", InscriptionKind.Weapon, Tier.Rare, "Hush chance on hit 10%", "", afflictionChance: 0.1f),
            new InscriptionDef("I104", "Silence", InscriptionKind.Weapon, Tier.Rare, "Silence chance on hit 10%", "", afflictionChance: 0.1f),
            new InscriptionDef("I105", "Blind", InscriptionKind.Weapon, Tier.Rare, "Blind chance on hit 10%", "", afflictionChance: 0.1f),
            new InscriptionDef("I106", "Desperation", InscriptionKind.Weapon, Tier.Uncommon, "Damage below 40% health +15%", "", lowHpDamagePercent: 0.15f),
            new InscriptionDef("I107", "Staggering", InscriptionKind.Weapon, Tier.Uncommon, "Stagger power +15%", "", staggerPowerPercent: 0.15f),
            new InscriptionDef("I108", "Reaping", InscriptionKind.Weapon, Tier.Rare, "Max health restored on kill 3%", "", killHealMaxHpPercent: 0.03f),
            new InscriptionDef("I109", "Tireless", InscriptionKind.Weapon, Tier.Uncommon, "Attack stamina cost -10%", "", attackStaminaReduction: 0.1f),
            new InscriptionDef("I111", "Hunter's Mark", InscriptionKind.Weapon, Tier.Rare, "Elite drop chance +10%", "", eliteDropChancePercent: 0.1f),
            new InscriptionDef("I112", "Learned", InscriptionKind.Weapon, Tier.Uncommon, "Skill gain +10%", "", skillGainPercent: 0.1f),
            new InscriptionDef("I114", "Fistwright", InscriptionKind.Weapon, Tier.Uncommon, "Unarmed damage +20%", "", unarmedDamagePercent: 0.2f),
            new InscriptionDef("I115", "Packleader", InscriptionKind.Weapon, Tier.Rare, "Tamed creature damage +15%", "", tamedCreatureDamagePercent: 0.15f),
            new InscriptionDef("I116", "Fortune", InscriptionKind.Weapon, Tier.Legendary, "Rarity find chance +10%", "", rarityFindChance: 0.1f),
            new InscriptionDef("I117", "Warcry", InscriptionKind.Weapon, Tier.Legendary, "Party damage +5%", "", auraDamagePercent: 0.05f),
            new InscriptionDef("I118", "Wardstone", InscriptionKind.Ring, Tier.Legendary, "Absorbs 25 damage of one hit (30 s cooldown)", "", absorbShield: 25f),
        };

        private static readonly Dictionary<string, InscriptionDef> ById =
            Defs.ToDictionary(def => def.Id, StringComparer.OrdinalIgnoreCase);

        /// <summary>Def fields that have an InscriptionTotals field of the same name and type.</summary>
        private static readonly (FieldInfo From, FieldInfo To)[] EffectFields = typeof(InscriptionDef).GetFields()
            .Select(field => (From: field, To: typeof(InscriptionTotals).GetField(field.Name)))
            .Where(pair => pair.To != null && pair.To.FieldType == pair.From.FieldType).ToArray();

        public static IEnumerable<InscriptionDef> All => Defs;

        public static bool TryGet(string id, out InscriptionDef def)
        {
            def = null;
            return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out def);
        }

        // Base slots per tier: Common 0 ... Ascendant 3.
        public static int CountFor(Tier tier) => tier < Tier.Common || tier > Tier.Ascendant ? 0 : Slots[(int)tier];

        public static int CapFor(Tier tier) => Math.Max(RolledCap, CountFor(tier));

        public static int ExtraOf(IDictionary<string, string> data)
        {
            return data != null && data.TryGetValue(ExtraKey, out string raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int extra)
                ? Math.Max(0, Math.Min(MaxCount, extra)) : 0;
        }

        public static bool IsFinite(float value) => ItemCatalogRules.Finite(value);

        /// <summary>Rolls live in 0..1; one that is not finite counts as a full roll.</summary>
        public static float ClampRoll(float roll) => IsFinite(roll) ? Math.Max(0f, Math.Min(1f, roll)) : 1f;

        // "I17:Rare"; an empty id encodes to "", an empty slot.
        public static string Encode(string id, Tier tier) => string.IsNullOrEmpty(id) ? "" : id + ":" + tier;

        public static InscriptionFill ParseFill(string raw)
        {
            var fill = new InscriptionFill { Raw = raw ?? "", Empty = true, Known = false, Id = "", Tier = Tier.Common, Roll = 1f };
            if (string.IsNullOrEmpty(raw)) return fill;
            fill.Empty = false;
            // A missing tier stays Common, so the fill acts at the item's tier (SlotTier); a
            // missing roll is a full roll.
            string[] parts = raw.Split(':');
            fill.Id = parts[0];
            if (parts.Length > 1 && RarityRules.TryParseTier(parts[1], out Tier tier)) fill.Tier = tier;
            if (parts.Length > 2 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float roll))
                fill.Roll = ClampRoll(roll);
            // An unknown id is kept as written with Known false; it adds nothing.
            if (TryGet(parts[0], out InscriptionDef def))
            {
                fill.Known = true;
                fill.Id = def.Id;
            }
            return fill;
        }

        public static bool TryRead(IDictionary<string, string> data, out InscriptionState state)
        {
            state = default(InscriptionState);
            if (data == null || !data.TryGetValue(CountKey, out string raw)
                || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) return false;
            count = Math.Min(MaxCount, Math.Max(0, count));
            var fills = new InscriptionFill[count];
            for (int i = 0; i < count; i++)
            {
                data.TryGetValue(Prefix + i.ToString(CultureInfo.InvariantCulture), out string slot);
                fills[i] = ParseFill(slot);
            }
            state = new InscriptionState { Count = count, Fills = fills };
            return true;
        }

        /// <summary>Known fills are stored from their id, tier and roll, and their Raw follows; others keep Raw.</summary>
        public static void Write(IDictionary<string, string> data, InscriptionState state)
        {
            if (data == null) return;
            int count = Math.Min(MaxCount, Math.Max(0, state.Count));
            data[CountKey] = count.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < count; i++)
            {
                string value = "";
                if (state.Fills != null && i < state.Fills.Length)
                {
                    InscriptionFill fill = state.Fills[i];
                    value = fill.Known && !fill.Empty
                        ? Encode(fill.Id, fill.Tier) + ":" + ClampRoll(fill.Roll).ToString("R", CultureInfo.InvariantCulture)
                        : fill.Raw ?? "";
                    fill.Raw = value;
                    state.Fills[i] = fill;
                }
                data[Prefix + i.ToString(CultureInfo.InvariantCulture)] = value;
            }
        }

        /// <summary>Grows to count with empty slots and writes it back; never shrinks.</summary>
        public static InscriptionState EnsureCount(IDictionary<string, string> data, int count)
        {
            if (!TryRead(data, out InscriptionState state))
                state = new InscriptionState { Count = 0, Fills = Array.Empty<InscriptionFill>() };
            count = Math.Min(MaxCount, count);
            if (state.Count >= count) return state;
            var fills = new InscriptionFill[count];
            for (int i = 0; i < count; i++) fills[i] = i < state.Fills.Length ? state.Fills[i] : ParseFill("");
            state = new InscriptionState { Count = count, Fills = fills };
            Write(data, state);
            return state;
        }

        // A Common fill takes the item's tier.
        public static Tier SlotTier(InscriptionFill fill, Tier itemTier) => fill.Tier == Tier.Common ? itemTier : fill.Tier;

        /// <summary>The def's own kind always qualifies, other kinds through the shared pool; never below LowestTier.</summary>
        public static bool EligibleAtTier(InscriptionDef def, InscriptionKind kind, Tier tier) =>
            def != null && tier >= def.LowestTier && InscriptionPoolRules.InPool(def, kind);

        public static IEnumerable<InscriptionDef> Choices(InscriptionKind kind, Tier tier) =>
            Defs.Where(def => EligibleAtTier(def, kind, tier));

        /// <summary>The item's totals: the fills a station of its kind can carry.</summary>
        public static InscriptionTotals Totals(InscriptionState state, InscriptionKind kind, Tier tier) =>
            Sum(state, tier, def => def.Kind == kind || InscriptionPoolRules.InPool(def, kind));

        /// <summary>Only the fills whose def is of this kind.</summary>
        public static InscriptionTotals TotalsFor(InscriptionState state, InscriptionKind kind, Tier tier) =>
            Sum(state, tier, def => def.Kind == kind);

        private static InscriptionTotals Sum(InscriptionState state, Tier tier, Func<InscriptionDef, bool> counts)
        {
            var sum = default(InscriptionTotals);
            if (state.Fills == null) return sum;
            foreach (InscriptionFill fill in state.Fills)
                if (!fill.Empty && fill.Known && TryGet(fill.Id, out InscriptionDef def) && counts(def))
                    InscriptionCapRules.Add(ref sum, One(fill, def, tier));
            return sum;
        }

        /// <summary>
        /// One fill's effects: every float scaled by its slot tier above the def's lowest and by its
        /// roll, except the NotSummed values; flags and counts as they are.
        /// </summary>
        private static InscriptionTotals One(InscriptionFill fill, InscriptionDef def, Tier itemTier)
        {
            float scale = (1f + TierStep * Math.Max(0, (int)SlotTier(fill, itemTier) - (int)def.LowestTier)) * ClampRoll(fill.Roll);
            object one = default(InscriptionTotals);
            foreach ((FieldInfo from, FieldInfo to) in EffectFields)
            {
                object value = from.GetValue(def);
                to.SetValue(one, value is float amount && Array.IndexOf(InscriptionCapRules.NotSummed, from.Name) < 0
                    ? amount * scale : value);
            }
            return (InscriptionTotals)one;
        }

        private static GearEffectRules Effects(InscriptionFill fill, InscriptionDef def, Tier tier, bool compact)
        {
            var rules = new GearEffectRules(compact);
            rules.Add(One(fill, def, tier));
            rules.AddAffliction(def);
            return rules;
        }

        public static string EffectSummary(InscriptionFill fill, InscriptionDef def, Tier tier) =>
            def == null ? "" : Effects(fill, def, tier, false).Summary();

        public static string CompactEffect(InscriptionFill fill, InscriptionDef def, Tier tier) =>
            def == null ? "" : Effects(fill, def, tier, true).Summary();

        public static List<string> TooltipLines(InscriptionState state, Tier tier, string hex)
        {
            var lines = new List<string>();
            if (state.Count <= 0 || state.Fills == null) return lines;
            string tint = string.IsNullOrEmpty(hex) ? "#a6a6a6" : hex;
            for (int i = 0; i < state.Count; i++)
            {
                InscriptionFill fill = i < state.Fills.Length ? state.Fills[i] : ParseFill("");
                if (fill.Empty)
                    lines.Add("<color=" + tint + ">" + Lang.T("equipment.inscription_empty", "Inscription {0}: empty", i + 1) + "</color>");
                else if (fill.Known && TryGet(fill.Id, out InscriptionDef def))
                    lines.Add("<color=" + tint + ">" + def.ShownName + "</color>: " + EffectSummary(fill, def, tier));
                else
                    lines.Add("<color=" + tint + ">" + Lang.T("equipment.inscription_other", "Inscription {0}: {1}", i + 1, fill.Raw) + "</color>");
            }
            return lines;
        }

        public static InscriptionKind KindOf(string itemType, string prefab, string itemName, bool fishing)
        {
            if (fishing) return InscriptionKind.FishingRod;
            if (!string.IsNullOrEmpty(prefab) && PackRules.Is(prefab)) return InscriptionKind.Backpack;
            if (prefab == "Hammer" || itemName == "$item_hammer") return InscriptionKind.Hammer;
            if (prefab == "Cultivator" || itemName == "$item_cultivator") return InscriptionKind.Cultivator;
            switch (itemType)
            {
                case "Bow": return InscriptionKind.Bow;
                case "Shield": return InscriptionKind.Shield;
                case "Helmet": case "Chest": case "Legs": return InscriptionKind.Armor;
                case "Shoulder": return InscriptionKind.Cape;
                case "Utility": case "Trinket": return InscriptionKind.Ring;
                case "Tool": case "Torch": return InscriptionKind.Tool;
                default: return InscriptionKind.Weapon;
            }
        }

        /// <summary>
        /// The rarity gate, as for sockets; harvest tools never. Fishing rods, hammers and
        /// cultivators, whose inscriptions have their own hooks, qualify when unstackable.
        /// </summary>
        public static bool IsEligible(string itemType, string prefab, string itemName, int maxStack, bool fishing,
            bool useDurability, float durabilityDrain, HarvestToolKind harvestTool)
        {
            if (harvestTool != HarvestToolKind.None) return false;
            if (RarityRules.IsEligible(itemType, maxStack, useDurability, durabilityDrain, harvestTool)) return true;
            InscriptionKind kind = KindOf(itemType, prefab, itemName, fishing);
            return maxStack == 1 && (kind == InscriptionKind.FishingRod || kind == InscriptionKind.Hammer || kind == InscriptionKind.Cultivator);
        }

        // The pieces the game sums as body armor.
        public static bool SumsIntoBodyArmor(string itemType) =>
            itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" || itemType == "Shoulder";

        // An Unarmed-skill weapon, not the bare hands.
        public static bool FistwrightWeapon(string itemType, string skillType) => skillType == "Unarmed" && itemType != "Hands";

        public static float StaminaRecoveryPerSecond(float staminaRegenPercent) => staminaRegenPercent * StaminaRegenBase;

        // One more item when the roll falls under the chance.
        public static int ForageYield(int bonus, float chance, float roll) => roll < chance ? bonus + 1 : bonus;

        /// <summary>The share of a hit left after the shield takes up to absorbShield of it; 1 leaves the hit alone.</summary>
        public static float WardstoneDamageMultiplier(float hitTotal, float absorbShield)
        {
            if (!(hitTotal > 0f) || !IsFinite(hitTotal) || !(absorbShield > 0f)) return 1f;
            return Math.Max(0f, hitTotal - absorbShield) / hitTotal;
        }

        /// <summary>A timed block that held: a parrying blocker within the window, not staggered, with stamina and an attacker.</summary>
        public static bool IsSuccessfulParry(float timedBlockBonus, float blockTimer, bool staggerResult, bool haveStamina, bool hasAttacker) =>
            hasAttacker && haveStamina && !staggerResult && timedBlockBonus > 1f && blockTimer >= 0f && blockTimer < ParryWindow;
    }
}
