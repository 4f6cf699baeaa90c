/*
 * Holds the inscription catalogue and reads, writes and sums an item's inscriptions stored in its
 * string-keyed data. TryRead parses the count key and one key per slot into InscriptionFill values
 * through ParseFill. Write and EnsureCount store fills back in the same id:Tier:roll form, so
 * reading after writing gives the same state. Totals, TotalsFor and the tooltip text go through
 * One, which copies each def field that InscriptionTotals shares by name and type and scales its
 * floats by slot tier and roll. The rest sorts items into inscription kinds, decides which items
 * may carry inscriptions, and works out small stamina, forage, shield and parry figures.
 */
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
        /// <summary>
        /// Every key shares this prefix: the count, the extra-slot count, and one key per slot
        /// index, so slot 2 lives under the prefix plus "2".
        /// </summary>
        public const string Prefix = "cyribex.inscriptions.";
        public const string CountKey = Prefix + "count";
        /// <summary>
        /// Only ExtraOf reads this key; TryRead, Write and EnsureCount never touch it.
        /// </summary>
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
        /// use, and one for each other effect a hook or total reads, of the kind whose item that reader
        /// totals. I82 is kept although it never rolls (InscriptionPoolRules).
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
            new InscriptionDef("I4", "Softstep", InscriptionKind.Cape, Tier.Uncommon, "Sneak noise -10%", "", sneakNoiseReduction: 0.1f),
            new InscriptionDef("I6", "Shade", InscriptionKind.Cape, Tier.Uncommon, "Detection range -10%", "", detectionRangeReduction: 0.1f),
            new InscriptionDef("I7", "Dryweave", InscriptionKind.Cape, Tier.Uncommon, "Wet and cold build-up -15%", "", wetColdBuildUpReduction: 0.15f),
            new InscriptionDef("I8", "Warm Lining", InscriptionKind.Armor, Tier.Uncommon, "Frost damage taken -10%", "", frostDamageReduction: 0.1f),
            new InscriptionDef("I11", "Purging", InscriptionKind.Armor, Tier.Uncommon, "Poison duration -20%", "", poisonTicksReduction: 0.2f),
            new InscriptionDef("I13", "Nimble", InscriptionKind.Armor, Tier.Uncommon, "Dodge stamina cost -10%", "", dodgeStaminaReduction: 0.1f),
            new InscriptionDef("I14", "Moonshade", InscriptionKind.Cape, Tier.Uncommon, "Detection range at night -10%", "", nightDetectionReduction: 0.1f),
            new InscriptionDef("I15", "Nightstep", InscriptionKind.Cape, Tier.Uncommon, "Sneak noise at night -10%", "", nightSneakNoiseReduction: 0.1f),
            new InscriptionDef("I16", "Strongstroke", InscriptionKind.Cape, Tier.Uncommon, "Swim stamina drain -10%", "", swimStaminaReduction: 0.1f),
            new InscriptionDef("I22", "Bulwark", InscriptionKind.Shield, Tier.Uncommon, "Block stamina cost -10%", "", blockStaminaReduction: 0.1f),
            new InscriptionDef("I23", "Gliding", InscriptionKind.Cape, Tier.Uncommon, "Glide duration 1 s (hold jump)", "", glideDuration: 1f),
            new InscriptionDef("I24", "Carapack", InscriptionKind.Backpack, Tier.Uncommon, "Pack contents weight -10%", "", packWeightReduction: 0.1f),
            new InscriptionDef("I26", "Broad Straps", InscriptionKind.Backpack, Tier.Uncommon, "Overweight threshold +10%", "", overweightThresholdPercent: 0.1f),
            new InscriptionDef("I27", "Counterweight", InscriptionKind.Ring, Tier.Uncommon, "Extra forage chance 10%", "", forageYieldPercent: 0.1f),
            new InscriptionDef("I28", "Ore Sling", InscriptionKind.Backpack, Tier.Uncommon, "Ore and scrap weight in pack -15%", "", oreWeightReduction: 0.15f),
            new InscriptionDef("I29", "Tonic", InscriptionKind.Ring, Tier.Uncommon, "Potion healing over time +10%", "", potionHealPercent: 0.1f),
            new InscriptionDef("I30", "Pathfinder", InscriptionKind.Armor, Tier.Uncommon, "Map reveal radius +25%", "", mapRevealRadiusPercent: 0.25f),
            new InscriptionDef("I31", "Seawind", InscriptionKind.Cape, Tier.Uncommon, "Sailing speed +5%", "", sailSpeedPercent: 0.05f),
            new InscriptionDef("I32", "Feast", InscriptionKind.Ring, Tier.Uncommon, "Health restored on eating 5 (10 s cooldown)", "", eatRestoreHp: 5f),
            new InscriptionDef("I33", "Yoke", InscriptionKind.Cape, Tier.Uncommon, "Cart pulling slowdown -10%", "", cartSlowdownReduction: 0.1f),
            new InscriptionDef("I34", "Second Wind", InscriptionKind.Ring, Tier.Uncommon, "Stamina regeneration +1/s", "", staminaRegenPercent: 0.1f),
            new InscriptionDef("I35", "Flight", InscriptionKind.Armor, Tier.Uncommon, "Movement speed after a hit of 20+ damage +10% (4 s)", "", panicMoveSpeedPercent: 0.1f),
            new InscriptionDef("I36", "Stormsense", InscriptionKind.Ring, Tier.Uncommon, "Severe storm warning lead time +15 s", "", stormWarningLeadSeconds: 15f),
            new InscriptionDef("I37", "Owl Eyes", InscriptionKind.Armor, Tier.Uncommon, "Night vision +15%", "", nightVisionPercent: 0.15f),
            new InscriptionDef("I38", "Snapping", InscriptionKind.Hammer, Tier.Uncommon, "Snap range +25%", "", snapRangePercent: 0.25f),
            new InscriptionDef("I40", "Swift Builder", InscriptionKind.Hammer, Tier.Uncommon, "Build time -15%", "", buildTimeReduction: 0.15f),
            new InscriptionDef("I41", "Fine Turn", InscriptionKind.Hammer, Tier.Uncommon, "Build rotation step 5°", "", rotationStepDegrees: 5f),
            new InscriptionDef("I42", "Stress Sight", InscriptionKind.Hammer, Tier.Uncommon, "Structural stress display range 20 m", "", stressSightRange: 20f),
            new InscriptionDef("I43", "Weatherproof", InscriptionKind.Hammer, Tier.Uncommon, "Weather damage to your structures -15%", "", weatherDamageReduction: 0.15f),
            new InscriptionDef("I44", "Wide Repair", InscriptionKind.Hammer, Tier.Uncommon, "Repair applied to pieces within 2 m 50%", "", repairSplashPercent: 0.5f),
            new InscriptionDef("I48", "Quick Dismantle", InscriptionKind.Hammer, Tier.Uncommon, "Dismantle time -15%", "", removalTimeReduction: 0.15f),
            new InscriptionDef("I52", "Cozy", InscriptionKind.Hammer, Tier.Uncommon, "Comfort from furniture you place +25%", "", comfortAdd: 0.25f),
            new InscriptionDef("I55", "Line Layer", InscriptionKind.Hammer, Tier.Uncommon, "Pieces per hold 5 (one per 0.3 s)", "", lineLayerMax: 5),
            new InscriptionDef("I56", "Mirror Plan", InscriptionKind.Hammer, Tier.Uncommon, "Places a mirrored piece at full material cost", "", mirrorPlan: true),
            new InscriptionDef("I57", "Ghost Grid", InscriptionKind.Hammer, Tier.Uncommon, "1 m grid within 6 m of build preview", "", ghostGrid: true),
            new InscriptionDef("I58", "Lantern Ghost", InscriptionKind.Hammer, Tier.Uncommon, "Lights 6 m around build preview at night", "", lanternGhost: true),
            new InscriptionDef("I61", "Height Dial", InscriptionKind.Hammer, Tier.Uncommon, "Adjust build preview height ±2 m in 0.25 m steps", "", heightDial: true),
            new InscriptionDef("I62", "Quiet Hammer", InscriptionKind.Hammer, Tier.Uncommon, "Build and repair noise -20%", "", buildNoiseReduction: 0.2f),
            new InscriptionDef("I63", "Green Thumb", InscriptionKind.Cultivator, Tier.Uncommon, "Crop growth speed +10%", "", cropGrowthSpeedPercent: 0.1f),
            new InscriptionDef("I64", "Seedsaver", InscriptionKind.Cultivator, Tier.Uncommon, "Chance to keep planted seed 10%", "", seedPreserveChance: 0.1f),
            new InscriptionDef("I66", "Bountiful", InscriptionKind.Cultivator, Tier.Uncommon, "Chance for one extra harvest item 10%", "", extraHarvestChance: 0.1f),
            new InscriptionDef("I67", "Rainblessed", InscriptionKind.Cultivator, Tier.Uncommon, "Crop growth speed in rain +20%", "", rainGrowthSpeedPercent: 0.2f),
            new InscriptionDef("I68", "Hardy Seedbed", InscriptionKind.Cultivator, Tier.Uncommon, "Prevents crop wilt from hail and frost", "", hardySeedbed: true),
            new InscriptionDef("I69", "Close Rows", InscriptionKind.Cultivator, Tier.Uncommon, "Plant spacing 0.4 m", "", plantSpacing: 0.4f),
            new InscriptionDef("I70", "Quick Sowing", InscriptionKind.Cultivator, Tier.Uncommon, "Planting time -15%", "", plantingTimeReduction: 0.15f),
            new InscriptionDef("I71", "Even Stand", InscriptionKind.Cultivator, Tier.Uncommon, "Crops from one sweep ripen within 2% of each other", "", evenStand: true),
            new InscriptionDef("I72", "Wildgrowth", InscriptionKind.Cultivator, Tier.Uncommon, "Wild plant respawn speed within 20 m +15%", "", wildRespawnSpeedPercent: 0.15f),
            new InscriptionDef("I73", "Scarecrow", InscriptionKind.Cultivator, Tier.Uncommon, "Creature damage to crops -15%", "", cropDamageReduction: 0.15f),
            new InscriptionDef("I74", "Ripe Marker", InscriptionKind.Cultivator, Tier.Uncommon, "Highlights ripe crops within 20 m", "", ripeMarker: true),
            new InscriptionDef("I75", "Deep Tilth", InscriptionKind.Cultivator, Tier.Uncommon, "Tilth duration x1.5", "", tilthDurationMult: 1.5f),
            new InscriptionDef("I76", "Seed Sense", InscriptionKind.Cultivator, Tier.Uncommon, "Shows whether seeds grow in this biome", "", seedSense: true),
            new InscriptionDef("I77", "Reaper Sweep", InscriptionKind.Cultivator, Tier.Uncommon, "Harvests ripe crops in a 3×3 area", "", reaperSweep: true),
            new InscriptionDef("I78", "Moonblessed", InscriptionKind.Cultivator, Tier.Uncommon, "Crop growth speed at night +20%", "", moonGrowthSpeedPercent: 0.2f),
            new InscriptionDef("I79", "Pollinator", InscriptionKind.Cultivator, Tier.Uncommon, "Beehive production within 12 m of crops +15%", "", beehiveSpeedPercent: 0.15f),
            new InscriptionDef("I80", "Easy Tilling", InscriptionKind.Cultivator, Tier.Uncommon, "Cultivating stamina cost -15%", "", cultivateStaminaReduction: 0.15f),
            new InscriptionDef("I81", "Lure", InscriptionKind.FishingRod, Tier.Uncommon, "Fish bite wait -20%", "", fishBiteWaitReduction: 0.2f),
            new InscriptionDef("I83", "Lucky Hook", InscriptionKind.FishingRod, Tier.Uncommon, "Rare catch chance +5%", "", rareCatchChancePercent: 0.05f),
            new InscriptionDef("I84", "Barbed Hook", InscriptionKind.FishingRod, Tier.Uncommon, "Fish escape chance -15%", "", lineEscapeReduction: 0.15f),
            new InscriptionDef("I85", "Strong Line", InscriptionKind.FishingRod, Tier.Uncommon, "Line break chance -15%", "", lineBreakReduction: 0.15f),
            new InscriptionDef("I86", "Quick Reel", InscriptionKind.FishingRod, Tier.Uncommon, "Reel speed +15%", "", reelSpeedPercent: 0.15f),
            new InscriptionDef("I87", "Long Cast", InscriptionKind.FishingRod, Tier.Uncommon, "Cast distance +20%", "", castDistancePercent: 0.2f),
            new InscriptionDef("I88", "Bait Saver", InscriptionKind.FishingRod, Tier.Uncommon, "Chance to keep bait 15%", "", baitPreserveChance: 0.15f),
            new InscriptionDef("I89", "Heavy Catch", InscriptionKind.FishingRod, Tier.Uncommon, "Fish weight +10%", "", fishWeightPercent: 0.1f),
            new InscriptionDef("I90", "Patient Angler", InscriptionKind.FishingRod, Tier.Uncommon, "Fishing stamina cost -15%", "", fishingStaminaReduction: 0.15f),
            new InscriptionDef("I91", "Night Angler", InscriptionKind.FishingRod, Tier.Uncommon, "Fish bite rate at night +15%", "", nightBiteRatePercent: 0.15f),
            new InscriptionDef("I92", "Storm Angler", InscriptionKind.FishingRod, Tier.Uncommon, "Catch chance in a storm +10%", "", stormCatchChancePercent: 0.1f),
            new InscriptionDef("I93", "Quiet Cast", InscriptionKind.FishingRod, Tier.Uncommon, "Fishing splash noise -20%", "", splashNoiseReduction: 0.2f),
            new InscriptionDef("I94", "Steady Hands", InscriptionKind.FishingRod, Tier.Uncommon, "Time to hook a fish +0.25 s", "", hookWindowAdd: 0.25f),
            new InscriptionDef("I95", "Bright Float", InscriptionKind.FishingRod, Tier.Uncommon, "Fishing float lights up at night", "", brightFloat: true),
            new InscriptionDef("I96", "Steady Deck", InscriptionKind.FishingRod, Tier.Uncommon, "Reduces fishing disruption from waves", "", steadyDeck: true),
            new InscriptionDef("I97", "Wide Lure", InscriptionKind.FishingRod, Tier.Uncommon, "Fishing bite radius +25%", "", biteRadiusPercent: 0.25f),
            new InscriptionDef("I98", "Sea Shadow", InscriptionKind.FishingRod, Tier.Uncommon, "Detection range at sea -15%", "", seaDetectionReduction: 0.15f),
            new InscriptionDef("I99", "Hearth Angler", InscriptionKind.FishingRod, Tier.Uncommon, "Removes cold and freezing while fishing near a fire", "", hearthAngler: true),
        };

        /// <summary>
        /// Lookup ignores case, so "i17" finds I17. ToDictionary throws on a repeated id, so the
        /// static setup of this class fails if two defs share one.
        /// </summary>
        private static readonly Dictionary<string, InscriptionDef> ById =
            Defs.ToDictionary(def => def.Id, StringComparer.OrdinalIgnoreCase);

        /// <summary>Def fields that have an InscriptionTotals field of the same name and type.</summary>
        private static readonly (FieldInfo From, FieldInfo To)[] EffectFields = typeof(InscriptionDef).GetFields()
            .Select(field => (From: field, To: typeof(InscriptionTotals).GetField(field.Name)))
            .Where(pair => pair.To != null && pair.To.FieldType == pair.From.FieldType).ToArray();

        /// <summary>
        /// Exposes the catalogue in its declared order.
        /// </summary>
        public static IEnumerable<InscriptionDef> All => Defs;

        public static bool TryGet(string id, out InscriptionDef def)
        {
            // def is null whenever false is returned.
            def = null;
            // A null or empty id finds nothing without reaching the dictionary, whose lookup would
            // throw on null.
            return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out def);
        }

        // Base slots per tier: Common 0 ... Ascendant 3.
        public static int CountFor(Tier tier) => tier < Tier.Common || tier > Tier.Ascendant ? 0 : Slots[(int)tier];

        /// <summary>
        /// CountFor never exceeds 3, so this is RolledCap, 3, for every tier.
        /// </summary>
        public static int CapFor(Tier tier) => Math.Max(RolledCap, CountFor(tier));

        public static int ExtraOf(IDictionary<string, string> data)
        {
            // Null data, a missing key or unparsable text gives 0; a parsed value is held to
            // 0..MaxCount, so "9" reads as 6 and "-2" as 0.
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
            // Starts as an empty slot: a blank id, Common tier and a full roll of 1, with Raw
            // never null.
            var fill = new InscriptionFill { Raw = raw ?? "", Empty = true, Known = false, Id = "", Tier = Tier.Common, Roll = 1f };
            // Both null and "" give the empty fill.
            if (string.IsNullOrEmpty(raw)) return fill;
            // Any other text is a filled slot, even one whose id is unknown or whose tier and roll
            // are missing.
            fill.Empty = false;
            // A missing tier stays Common, so the fill acts at the item's tier (SlotTier); a
            // missing roll is a full roll.
            string[] parts = raw.Split(':');
            // The id is whatever comes before the first colon: "I17:Rare:0.5" yields I17, the tier
            // Rare and the roll 0.5, while "I17" alone keeps Common and 1.
            fill.Id = parts[0];
            // An unreadable tier is ignored like a missing one, leaving Common.
            if (parts.Length > 1 && RarityRules.TryParseTier(parts[1], out Tier tier)) fill.Tier = tier;
            // Rolls parse with the invariant culture and are clamped, so "1.7" stores 1 and "-0.2"
            // stores 0.
            if (parts.Length > 2 && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float roll))
                fill.Roll = ClampRoll(roll);
            // An unknown id is kept as written with Known false; it adds nothing.
            if (TryGet(parts[0], out InscriptionDef def))
            {
                // Known fills take the catalogue's spelling of the id, whatever case the data
                // used.
                fill.Known = true;
                fill.Id = def.Id;
            }
            return fill;
        }

        public static bool TryRead(IDictionary<string, string> data, out InscriptionState state)
        {
            // state stays default, with null Fills, whenever false is returned.
            state = default(InscriptionState);
            // No data, no count key, or a count that does not parse means the item has no
            // inscription state, and the caller gets false.
            if (data == null || !data.TryGetValue(CountKey, out string raw)
                || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)) return false;
            // The count is held to 0..6, and only that many slot keys are read; any keys beyond it
            // are ignored.
            count = Math.Min(MaxCount, Math.Max(0, count));
            var fills = new InscriptionFill[count];
            for (int i = 0; i < count; i++)
            {
                // A missing slot key leaves slot null, which ParseFill turns into an empty slot.
                data.TryGetValue(Prefix + i.ToString(CultureInfo.InvariantCulture), out string slot);
                fills[i] = ParseFill(slot);
            }
            state = new InscriptionState { Count = count, Fills = fills };
            return true;
        }

        /// <summary>Known fills are stored from their id, tier and roll, and their Raw follows; others keep Raw.</summary>
        public static void Write(IDictionary<string, string> data, InscriptionState state)
        {
            // Null data writes nothing.
            if (data == null) return;
            // The count is clamped the same way TryRead clamps it, so a write followed by a read
            // round-trips up to six slots; slot keys above the count are left in the data as they
            // were.
            int count = Math.Min(MaxCount, Math.Max(0, state.Count));
            // The count key is always written, even when the count is 0.
            data[CountKey] = count.ToString(CultureInfo.InvariantCulture);
            for (int i = 0; i < count; i++)
            {
                string value = "";
                // Slots past the end of Fills, or all slots when Fills is null, are written as
                // empty strings.
                if (state.Fills != null && i < state.Fills.Length)
                {
                    InscriptionFill fill = state.Fills[i];
                    // Known fills are re-encoded as id:Tier:roll, with the roll clamped and
                    // printed with "R" so it reads back exactly; I17, Rare and 0.5 give
                    // "I17:Rare:0.5". Empty or unknown fills keep Raw.
                    value = fill.Known && !fill.Empty
                        ? Encode(fill.Id, fill.Tier) + ":" + ClampRoll(fill.Roll).ToString("R", CultureInfo.InvariantCulture)
                        : fill.Raw ?? "";
                    // The struct copy is written back into the caller's array, so Fills shows
                    // exactly what was stored.
                    fill.Raw = value;
                    state.Fills[i] = fill;
                }
                // Every slot below the count gets a key, blank ones as "", so a later TryRead sees
                // exactly count slots.
                data[Prefix + i.ToString(CultureInfo.InvariantCulture)] = value;
            }
        }

        /// <summary>Grows to count with empty slots and writes it back; never shrinks.</summary>
        public static InscriptionState EnsureCount(IDictionary<string, string> data, int count)
        {
            // Unreadable or missing state counts as zero slots.
            if (!TryRead(data, out InscriptionState state))
                state = new InscriptionState { Count = 0, Fills = Array.Empty<InscriptionFill>() };
            // Only the upper bound is applied here; a requested count at or below the current one
            // returns the state unchanged and writes nothing.
            count = Math.Min(MaxCount, count);
            if (state.Count >= count) return state;
            // A new array of the requested length; the old Fills array is not changed.
            var fills = new InscriptionFill[count];
            // Existing fills keep their places and the new slots are empty, so growing from 1 to 3
            // adds two blank slots after the first.
            for (int i = 0; i < count; i++) fills[i] = i < state.Fills.Length ? state.Fills[i] : ParseFill("");
            state = new InscriptionState { Count = count, Fills = fills };
            // Written back before returning, so the data holds the new count and a blank key for
            // each new slot.
            Write(data, state);
            // The returned state's Raw values are those Write filled in.
            return state;
        }

        // A Common fill takes the item's tier.
        public static Tier SlotTier(InscriptionFill fill, Tier itemTier) => fill.Tier == Tier.Common ? itemTier : fill.Tier;

        /// <summary>The def's own kind always qualifies, other kinds through the shared pool; never below LowestTier.</summary>
        public static bool EligibleAtTier(InscriptionDef def, InscriptionKind kind, Tier tier) =>
            def != null && tier >= def.LowestTier && InscriptionPoolRules.InPool(def, kind);

        /// <summary>
        /// Lazy: the filter runs again each time the result is enumerated.
        /// </summary>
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
            // A state with no fills sums to all-zero totals.
            if (state.Fills == null) return sum;
            // Empty, unknown and filtered-out fills add nothing; the rest are combined by
            // InscriptionCapRules.Add.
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
            // The scale is 1 plus TierStep for each tier the slot sits above the def's lowest,
            // times the clamped roll. A def in a slot two tiers above its lowest with roll 0.8
            // gives (1 + 0.25 times 2) times 0.8 = 1.2. A slot below the lowest tier adds no step,
            // so the base is never shrunk by tier.
            float scale = (1f + TierStep * Math.Max(0, (int)SlotTier(fill, itemTier) - (int)def.LowestTier)) * ClampRoll(fill.Roll);
            // Boxed as an object so that FieldInfo.SetValue writes into this one copy; setting
            // fields on an unboxed struct would change a temporary copy and lose the change.
            object one = default(InscriptionTotals);
            // EffectFields pairs each public def field with the InscriptionTotals field of the
            // same name and type, found once by reflection; a def field with no such twin never
            // reaches the totals.
            foreach ((FieldInfo from, FieldInfo to) in EffectFields)
            {
                object value = from.GetValue(def);
                // Float fields outside InscriptionCapRules.NotSummed are scaled, so 0.1 at scale
                // 1.2 becomes 0.12; other floats, flags and counts are copied as the def holds
                // them.
                to.SetValue(one, value is float amount && Array.IndexOf(InscriptionCapRules.NotSummed, from.Name) < 0
                    ? amount * scale : value);
            }
            return (InscriptionTotals)one;
        }

        /// <summary>
        /// Covers one fill only: the text is built from its scaled values, not from the item's
        /// summed totals.
        /// </summary>
        private static GearEffectRules Effects(InscriptionFill fill, InscriptionDef def, Tier tier, bool compact)
        {
            // A fresh GearEffectRules per call holds this fill's scaled values plus any affliction
            // the def carries, and Summary renders them; compact picks the shorter form.
            var rules = new GearEffectRules(compact);
            rules.Add(One(fill, def, tier));
            // The affliction is read from the def itself, not from the scaled values.
            rules.AddAffliction(def);
            return rules;
        }

        /// <summary>
        /// Full and compact texts share Effects and differ only in the compact flag; a null def
        /// gives "" without building anything.
        /// </summary>
        public static string EffectSummary(InscriptionFill fill, InscriptionDef def, Tier tier) =>
            def == null ? "" : Effects(fill, def, tier, false).Summary();

        public static string CompactEffect(InscriptionFill fill, InscriptionDef def, Tier tier) =>
            def == null ? "" : Effects(fill, def, tier, true).Summary();

        public static List<string> TooltipLines(InscriptionState state, Tier tier, string hex)
        {
            var lines = new List<string>();
            // No slots, or no fill array, gives no lines.
            if (state.Count <= 0 || state.Fills == null) return lines;
            // A missing hex falls back to a fixed default tint for the name part of every line.
            string tint = string.IsNullOrEmpty(hex) ? "#a6a6a6" : hex;
            // Lines follow Count rather than Fills, so there is one line per slot even when Fills
            // is shorter.
            for (int i = 0; i < state.Count; i++)
            {
                // A slot beyond the end of Fills is shown as empty.
                InscriptionFill fill = i < state.Fills.Length ? state.Fills[i] : ParseFill("");
                // An empty slot shows its 1-based number, a known fill its shown name and effect
                // at the item tier, and anything else its raw stored text.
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
            // Order decides overlapping cases: the fishing flag wins first, then backpack prefabs,
            // then the hammer and cultivator by prefab or item name, and only then the item type.
            if (fishing) return InscriptionKind.FishingRod;
            if (!string.IsNullOrEmpty(prefab) && PackRules.Is(prefab)) return InscriptionKind.Backpack;
            // Either the exact prefab name or the name token is enough on its own.
            if (prefab == "Hammer" || itemName == "$item_hammer") return InscriptionKind.Hammer;
            if (prefab == "Cultivator" || itemName == "$item_cultivator") return InscriptionKind.Cultivator;
            // No def in the catalogue has kind Bow or Tool, so such items get effects only through
            // InscriptionPoolRules.InPool.
            switch (itemType)
            {
                case "Bow": return InscriptionKind.Bow;
                case "Shield": return InscriptionKind.Shield;
                // Helmet, chest and legs count as Armor, while shoulder items are Cape, unlike
                // SumsIntoBodyArmor, which counts shoulders as body armor.
                case "Helmet": case "Chest": case "Legs": return InscriptionKind.Armor;
                case "Shoulder": return InscriptionKind.Cape;
                // Utility and trinket items take Ring, the kind of Vigor, Wardstone and the other
                // ring defs.
                case "Utility": case "Trinket": return InscriptionKind.Ring;
                case "Tool": case "Torch": return InscriptionKind.Tool;
                // Any unlisted type, including an empty or null one, counts as Weapon.
                default: return InscriptionKind.Weapon;
            }
        }

        /// <summary>
        /// The rarity gate, as for sockets; harvest tools other than fishing rods never. Fishing rods,
        /// hammers and cultivators, whose inscriptions have their own hooks, qualify when unstackable.
        /// </summary>
        public static bool IsEligible(string itemType, string prefab, string itemName, int maxStack, bool fishing,
            bool useDurability, float durabilityDrain, HarvestToolKind harvestTool)
        {
            // Harvest tools other than fishing rods are refused before the rarity gate is asked.
            if (harvestTool != HarvestToolKind.None && harvestTool != HarvestToolKind.FishingRod) return false;
            // Whatever passes the shared rarity gate qualifies. The check below only adds rods,
            // hammers and cultivators: a hammer with maxStack 1 qualifies even when the gate
            // refuses it, while one with maxStack 20 does not.
            if (RarityRules.IsEligible(itemType, maxStack, useDurability, durabilityDrain, harvestTool)) return true;
            // The kind is only worked out for items the rarity gate refused.
            InscriptionKind kind = KindOf(itemType, prefab, itemName, fishing);
            // Stackable items never qualify this way, since maxStack must be exactly 1.
            return maxStack == 1 && (kind == InscriptionKind.FishingRod || kind == InscriptionKind.Hammer || kind == InscriptionKind.Cultivator);
        }

        // The pieces the game sums as body armor.
        public static bool SumsIntoBodyArmor(string itemType) =>
            itemType == "Helmet" || itemType == "Chest" || itemType == "Legs" || itemType == "Shoulder";

        // An Unarmed-skill weapon, not the bare hands.
        public static bool FistwrightWeapon(string itemType, string skillType) => skillType == "Unarmed" && itemType != "Hands";

        /// <summary>
        /// A StaminaRegenPercent of 0.1 gives 0.1 times 10 = 1 stamina per second, the +1/s that
        /// Second Wind shows.
        /// </summary>
        public static float StaminaRecoveryPerSecond(float staminaRegenPercent) => staminaRegenPercent * StaminaRegenBase;

        // One more item when the roll falls under the chance.
        public static int ForageYield(int bonus, float chance, float roll) => roll < chance ? bonus + 1 : bonus;

        /// <summary>The share of a hit left after the shield takes up to absorbShield of it; 1 leaves the hit alone.</summary>
        public static float WardstoneDamageMultiplier(float hitTotal, float absorbShield)
        {
            // A hit of zero or less, NaN or infinite, or a shield of zero or less, leaves the hit
            // whole; the negated comparisons also catch NaN.
            if (!(hitTotal > 0f) || !IsFinite(hitTotal) || !(absorbShield > 0f)) return 1f;
            // The shield takes up to its amount: 40 damage against a 25 shield keeps 15/40 = 0.375
            // of the hit, and 20 against 25 keeps 0.
            return Math.Max(0f, hitTotal - absorbShield) / hitTotal;
        }

        /// <summary>A timed block that held: a parrying blocker within the window, not staggered, with stamina and an attacker.</summary>
        public static bool IsSuccessfulParry(float timedBlockBonus, float blockTimer, bool staggerResult, bool haveStamina, bool hasAttacker) =>
            hasAttacker && haveStamina && !staggerResult && timedBlockBonus > 1f && blockTimer >= 0f && blockTimer < ParryWindow;
    }
}
