/*
 * Holds one inscription's fixed data: an identity (Id, Name, Kind, LowestTier), English display
 * text, and a long row of effect values. Each value is a public readonly field set exactly once by
 * the constructor. Every effect parameter is optional with a zero or false default, so a
 * definition passes the few effects it has by name and leaves the rest absent. ShownName and
 * ShownEffect build a locale key from the lowercased Id on each read and pass the English text
 * along as the fallback. InscriptionPoolRules.InPool reads Kind and Id to decide whether a station
 * of a given kind may roll the def, so those two fields drive both pool membership and text
 * lookup.
 */
using System;

namespace CyriBex.Equipment
{
    /// <summary>
    /// One inscription and every effect it carries, with the lowest tier it can start at. Every field defaults to no
    /// effect, so a definition names only the effects it actually has.
    /// </summary>
    public sealed class InscriptionDef
    {
        /// <summary>
        /// Used in two ways: lowercased with ToLowerInvariant to form the locale keys below, and
        /// matched against the shared pool lists in InscriptionPoolRules. Those sets compare with
        /// OrdinalIgnoreCase, so "I17" and "i17" both find the same entry there. Id must be
        /// non-null whenever Name or Effect is non-empty, because the getters call ToLowerInvariant
        /// on it in that case.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// English fallback for ShownName; when it is null or empty, ShownName returns it unchanged
        /// and builds no locale key.
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// InPool returns true as soon as this equals the station's kind, after its null and
        /// excluded-id check and before it looks at the shared lists, so a def never needs listing
        /// in the shared pool of its own kind.
        /// </summary>
        public readonly InscriptionKind Kind;
        public readonly Tier LowestTier;
        /// <summary>
        /// English fallback for ShownEffect; a null or empty value is returned as it is, with no
        /// lookup.
        /// </summary>
        public readonly string Effect;
        /// <summary>
        /// Kept apart from Effect: ShownEffect localizes Effect only and never reads this string.
        /// </summary>
        public readonly string Numbers;

        /// <summary>
        /// Every effect from here down follows one rule: 0f, 0 or false means the def lacks that
        /// effect. Each field is written only in the constructor, so a def's effects cannot change
        /// once it is built.
        /// </summary>
        public readonly float MoveSpeedPercent;
        public readonly float RunStaminaDrainPercent;
        public readonly float FireResist;
        public readonly float BurnTimeReduction;
        public readonly float SneakNoiseReduction;
        public readonly float DetectionRangeReduction;
        public readonly float WetColdBuildUpReduction;
        public readonly float FrostResist;
        public readonly float FrostDamageReduction;
        public readonly float PoisonResist;
        public readonly float PoisonTicksReduction;
        public readonly float LightningResist;
        /// <summary>
        /// Flags like this one are on/off effects rather than amounts, and false is their absent
        /// value.
        /// </summary>
        public readonly bool NoLightningStagger;
        public readonly float ArmorAdd;
        public readonly float FallDamageReduction;
        public readonly float JumpHeightPercent;
        public readonly float DodgeStaminaReduction;
        public readonly float NightDetectionReduction;
        public readonly float NightSneakNoiseReduction;
        public readonly float LowHpDamagePercent;
        public readonly float RestedDurationMinutes;
        public readonly float SwimStaminaReduction;
        public readonly float FoodDurationPercent;
        public readonly float BlockStaminaReduction;
        public readonly float GlideDuration;
        public readonly float MaxCarryWeight;
        public readonly float PackWeightReduction;
        public readonly float OverweightThresholdPercent;
        public readonly float SwapSpeedPercent;
        public readonly float ForageYieldPercent;
        public readonly float OreWeightReduction;
        public readonly float SwimSpeedPercent;
        public readonly float PotionHealPercent;
        public readonly float MapRevealRadiusPercent;
        public readonly float StaggerDurationReduction;
        public readonly float SailSpeedPercent;
        public readonly float TamedCreatureDamagePercent;
        public readonly float EatRestoreHp;
        public readonly float CartSlowdownReduction;
        public readonly float KillHealMaxHpPercent;
        public readonly float AttackStaminaReduction;
        public readonly float EliteDropChancePercent;
        public readonly float MaxHealth;
        public readonly float MaxStamina;
        public readonly float RangedDamagePercent;
        public readonly float UnarmedDamagePercent;
        public readonly float HealthRegen;
        public readonly float StaminaRegenPercent;
        public readonly float StaggerPowerPercent;
        public readonly float ParryDamageBuffPercent;
        public readonly float PanicMoveSpeedPercent;
        public readonly float StormWarningLeadSeconds;
        public readonly float NightVisionPercent;
        public readonly float AbsorbShield;
        public readonly float SkillGainPercent;
        public readonly float AuraDamagePercent;
        public readonly float PieceCostDiscountPercent;
        public readonly float BuildRangeAdd;
        public readonly float SnapRangePercent;
        public readonly float BuildTimeReduction;
        public readonly float StructuralSupportPercent;
        public readonly float RotationStepDegrees;
        public readonly float StressSightRange;
        public readonly float WeatherDamageReduction;
        public readonly float RepairSplashPercent;
        public readonly float RemovalTimeReduction;
        public readonly float FuelBurnRateReduction;
        public readonly float ComfortAdd;
        /// <summary>
        /// The only int among the effects; its absent value is 0.
        /// </summary>
        public readonly int LineLayerMax;
        public readonly bool MirrorPlan;
        public readonly bool GhostGrid;
        public readonly bool LanternGhost;
        public readonly bool HeightDial;
        public readonly float BuildNoiseReduction;
        public readonly float CropGrowthSpeedPercent;
        public readonly float SeedPreserveChance;
        public readonly float ExtraHarvestChance;
        public readonly float RainGrowthSpeedPercent;
        public readonly bool HardySeedbed;
        public readonly float PlantSpacing;
        public readonly float PlantingTimeReduction;
        public readonly bool EvenStand;
        public readonly float WildRespawnSpeedPercent;
        public readonly float CropDamageReduction;
        public readonly bool RipeMarker;
        /// <summary>
        /// Defaults to 0f like every other effect even though the name reads as a multiplier, so 0f
        /// here means the def sets no value.
        /// </summary>
        public readonly float TilthDurationMult;
        public readonly bool SeedSense;
        public readonly bool ReaperSweep;
        public readonly float MoonGrowthSpeedPercent;
        public readonly float BeehiveSpeedPercent;
        public readonly float CultivateStaminaReduction;
        public readonly float FishBiteWaitReduction;
        public readonly float RareCatchChancePercent;
        public readonly float LineEscapeReduction;
        public readonly float LineBreakReduction;
        public readonly float ReelSpeedPercent;
        public readonly float CastDistancePercent;
        public readonly float BaitPreserveChance;
        public readonly float FishWeightPercent;
        public readonly float FishingStaminaReduction;
        public readonly float NightBiteRatePercent;
        public readonly float StormCatchChancePercent;
        public readonly float SplashNoiseReduction;
        public readonly float HookWindowAdd;
        public readonly bool BrightFloat;
        public readonly bool SteadyDeck;
        public readonly float BiteRadiusPercent;
        public readonly float SeaDetectionReduction;
        public readonly bool HearthAngler;
        public readonly float AfflictionChance;
        public readonly float RarityFindChance;

        /// <summary>
        /// The display name. Resolves "equipment.inscription.&lt;id&gt;" in the active locale and falls back to the English
        /// <see cref="Name"/>.
        /// </summary>
        public string ShownName
        {
            // Computed on every read rather than stored, so each access builds the key string
            // again.
            get
            {
                // Example: Id "I17" with Name "Warden" passes key "equipment.inscription.i17" and
                // "Warden" as the fallback. A null or empty Name short-circuits and is returned as
                // it is, without touching Id or the locale.
                return string.IsNullOrEmpty(Name) ? Name : CyriBex.Core.Lang.Derived("equipment.inscription." + Id.ToLowerInvariant(), Name);
            }
        }

        /// <summary>
        /// The effect read-back. Resolves "equipment.inscription_text.&lt;id&gt;" and falls back to the English
        /// <see cref="Effect"/>.
        /// </summary>
        public string ShownEffect
        {
            // Uses the same key pattern as ShownName under a separate prefix, so an inscription's
            // name and its effect text are distinct locale entries.
            get
            {
                // Example: Id "I3" passes key "equipment.inscription_text.i3" with Effect as the
                // fallback. A null or empty Effect is returned unchanged and Id is not read.
                return string.IsNullOrEmpty(Effect) ? Effect : CyriBex.Core.Lang.Derived("equipment.inscription_text." + Id.ToLowerInvariant(), Effect);
            }
        }

        /// <summary>
        /// The first six parameters are required; every effect after them is optional, so
        /// definitions name only the effects they carry. Nothing is checked here: a null id, name
        /// or effect is stored as given and only matters when the getters or the pool rules read
        /// it. Callers pass effects by name, so renaming a parameter breaks each call that uses it.
        /// Inserting a parameter ahead of existing optional ones shifts any call that passes them
        /// by position.
        /// </summary>
        public InscriptionDef(
            string id,
            string name,
            InscriptionKind kind,
            Tier lowestTier,
            string effect,
            string numbers,
            float moveSpeedPercent = 0f,
            float runStaminaDrainPercent = 0f,
            float fireResist = 0f,
            float burnTimeReduction = 0f,
            float sneakNoiseReduction = 0f,
            float detectionRangeReduction = 0f,
            float wetColdBuildUpReduction = 0f,
            float frostResist = 0f,
            float frostDamageReduction = 0f,
            float poisonResist = 0f,
            float poisonTicksReduction = 0f,
            float lightningResist = 0f,
            bool noLightningStagger = false,
            float armorAdd = 0f,
            float fallDamageReduction = 0f,
            float jumpHeightPercent = 0f,
            float dodgeStaminaReduction = 0f,
            float nightDetectionReduction = 0f,
            float nightSneakNoiseReduction = 0f,
            float lowHpDamagePercent = 0f,
            float restedDurationMinutes = 0f,
            float swimStaminaReduction = 0f,
            float foodDurationPercent = 0f,
            float blockStaminaReduction = 0f,
            float glideDuration = 0f,
            float maxCarryWeight = 0f,
            float packWeightReduction = 0f,
            float overweightThresholdPercent = 0f,
            float swapSpeedPercent = 0f,
            float forageYieldPercent = 0f,
            float oreWeightReduction = 0f,
            float swimSpeedPercent = 0f,
            float potionHealPercent = 0f,
            float mapRevealRadiusPercent = 0f,
            float staggerDurationReduction = 0f,
            float sailSpeedPercent = 0f,
            float tamedCreatureDamagePercent = 0f,
            float eatRestoreHp = 0f,
            float cartSlowdownReduction = 0f,
            float killHealMaxHpPercent = 0f,
            float attackStaminaReduction = 0f,
            float eliteDropChancePercent = 0f,
            float maxHealth = 0f,
            float maxStamina = 0f,
            float rangedDamagePercent = 0f,
            float unarmedDamagePercent = 0f,
            float healthRegen = 0f,
            float staminaRegenPercent = 0f,
            float staggerPowerPercent = 0f,
            float parryDamageBuffPercent = 0f,
            float panicMoveSpeedPercent = 0f,
            float stormWarningLeadSeconds = 0f,
            float nightVisionPercent = 0f,
            float absorbShield = 0f,
            float skillGainPercent = 0f,
            float auraDamagePercent = 0f,
            float pieceCostDiscountPercent = 0f,
            float buildRangeAdd = 0f,
            float snapRangePercent = 0f,
            float buildTimeReduction = 0f,
            float structuralSupportPercent = 0f,
            float rotationStepDegrees = 0f,
            float stressSightRange = 0f,
            float weatherDamageReduction = 0f,
            float repairSplashPercent = 0f,
            float removalTimeReduction = 0f,
            float fuelBurnRateReduction = 0f,
            float comfortAdd = 0f,
            int lineLayerMax = 0,
            bool mirrorPlan = false,
            bool ghostGrid = false,
            bool lanternGhost = false,
            bool heightDial = false,
            float buildNoiseReduction = 0f,
            float cropGrowthSpeedPercent = 0f,
            float seedPreserveChance = 0f,
            float extraHarvestChance = 0f,
            float rainGrowthSpeedPercent = 0f,
            bool hardySeedbed = false,
            float plantSpacing = 0f,
            float plantingTimeReduction = 0f,
            bool evenStand = false,
            float wildRespawnSpeedPercent = 0f,
            float cropDamageReduction = 0f,
            bool ripeMarker = false,
            float tilthDurationMult = 0f,
            bool seedSense = false,
            bool reaperSweep = false,
            float moonGrowthSpeedPercent = 0f,
            float beehiveSpeedPercent = 0f,
            float cultivateStaminaReduction = 0f,
            float fishBiteWaitReduction = 0f,
            float rareCatchChancePercent = 0f,
            float lineEscapeReduction = 0f,
            float lineBreakReduction = 0f,
            float reelSpeedPercent = 0f,
            float castDistancePercent = 0f,
            float baitPreserveChance = 0f,
            float fishWeightPercent = 0f,
            float fishingStaminaReduction = 0f,
            float nightBiteRatePercent = 0f,
            float stormCatchChancePercent = 0f,
            float splashNoiseReduction = 0f,
            float hookWindowAdd = 0f,
            bool brightFloat = false,
            bool steadyDeck = false,
            float biteRadiusPercent = 0f,
            float seaDetectionReduction = 0f,
            bool hearthAngler = false,
            float afflictionChance = 0f,
            float rarityFindChance = 0f)
        {
            // Assignment order has no effect. Each line copies one parameter into its own field
            // and none reads another field, so setting AfflictionChance first changes nothing for
            // the rest.
            AfflictionChance = afflictionChance;
            Id = id;
            Name = name;
            Kind = kind;
            LowestTier = lowestTier;
            Effect = effect;
            Numbers = numbers;
            // Each line is a straight copy with no clamping or validation. Negative or
            // out-of-range values pass through unchanged to whatever reads the field.
            MoveSpeedPercent = moveSpeedPercent;
            RunStaminaDrainPercent = runStaminaDrainPercent;
            FireResist = fireResist;
            BurnTimeReduction = burnTimeReduction;
            SneakNoiseReduction = sneakNoiseReduction;
            DetectionRangeReduction = detectionRangeReduction;
            WetColdBuildUpReduction = wetColdBuildUpReduction;
            FrostResist = frostResist;
            FrostDamageReduction = frostDamageReduction;
            PoisonResist = poisonResist;
            PoisonTicksReduction = poisonTicksReduction;
            LightningResist = lightningResist;
            NoLightningStagger = noLightningStagger;
            ArmorAdd = armorAdd;
            FallDamageReduction = fallDamageReduction;
            JumpHeightPercent = jumpHeightPercent;
            DodgeStaminaReduction = dodgeStaminaReduction;
            NightDetectionReduction = nightDetectionReduction;
            NightSneakNoiseReduction = nightSneakNoiseReduction;
            LowHpDamagePercent = lowHpDamagePercent;
            RestedDurationMinutes = restedDurationMinutes;
            SwimStaminaReduction = swimStaminaReduction;
            FoodDurationPercent = foodDurationPercent;
            BlockStaminaReduction = blockStaminaReduction;
            GlideDuration = glideDuration;
            MaxCarryWeight = maxCarryWeight;
            PackWeightReduction = packWeightReduction;
            OverweightThresholdPercent = overweightThresholdPercent;
            SwapSpeedPercent = swapSpeedPercent;
            ForageYieldPercent = forageYieldPercent;
            OreWeightReduction = oreWeightReduction;
            SwimSpeedPercent = swimSpeedPercent;
            PotionHealPercent = potionHealPercent;
            MapRevealRadiusPercent = mapRevealRadiusPercent;
            StaggerDurationReduction = staggerDurationReduction;
            SailSpeedPercent = sailSpeedPercent;
            TamedCreatureDamagePercent = tamedCreatureDamagePercent;
            EatRestoreHp = eatRestoreHp;
            CartSlowdownReduction = cartSlowdownReduction;
            KillHealMaxHpPercent = killHealMaxHpPercent;
            AttackStaminaReduction = attackStaminaReduction;
            EliteDropChancePercent = eliteDropChancePercent;
            MaxHealth = maxHealth;
            MaxStamina = maxStamina;
            RangedDamagePercent = rangedDamagePercent;
            UnarmedDamagePercent = unarmedDamagePercent;
            HealthRegen = healthRegen;
            StaminaRegenPercent = staminaRegenPercent;
            StaggerPowerPercent = staggerPowerPercent;
            ParryDamageBuffPercent = parryDamageBuffPercent;
            PanicMoveSpeedPercent = panicMoveSpeedPercent;
            StormWarningLeadSeconds = stormWarningLeadSeconds;
            NightVisionPercent = nightVisionPercent;
            AbsorbShield = absorbShield;
            SkillGainPercent = skillGainPercent;
            AuraDamagePercent = auraDamagePercent;
            PieceCostDiscountPercent = pieceCostDiscountPercent;
            BuildRangeAdd = buildRangeAdd;
            SnapRangePercent = snapRangePercent;
            BuildTimeReduction = buildTimeReduction;
            StructuralSupportPercent = structuralSupportPercent;
            RotationStepDegrees = rotationStepDegrees;
            StressSightRange = stressSightRange;
            WeatherDamageReduction = weatherDamageReduction;
            RepairSplashPercent = repairSplashPercent;
            RemovalTimeReduction = removalTimeReduction;
            FuelBurnRateReduction = fuelBurnRateReduction;
            ComfortAdd = comfortAdd;
            LineLayerMax = lineLayerMax;
            MirrorPlan = mirrorPlan;
            GhostGrid = ghostGrid;
            LanternGhost = lanternGhost;
            HeightDial = heightDial;
            BuildNoiseReduction = buildNoiseReduction;
            CropGrowthSpeedPercent = cropGrowthSpeedPercent;
            SeedPreserveChance = seedPreserveChance;
            ExtraHarvestChance = extraHarvestChance;
            RainGrowthSpeedPercent = rainGrowthSpeedPercent;
            HardySeedbed = hardySeedbed;
            PlantSpacing = plantSpacing;
            PlantingTimeReduction = plantingTimeReduction;
            EvenStand = evenStand;
            WildRespawnSpeedPercent = wildRespawnSpeedPercent;
            CropDamageReduction = cropDamageReduction;
            RipeMarker = ripeMarker;
            TilthDurationMult = tilthDurationMult;
            SeedSense = seedSense;
            ReaperSweep = reaperSweep;
            MoonGrowthSpeedPercent = moonGrowthSpeedPercent;
            BeehiveSpeedPercent = beehiveSpeedPercent;
            CultivateStaminaReduction = cultivateStaminaReduction;
            FishBiteWaitReduction = fishBiteWaitReduction;
            RareCatchChancePercent = rareCatchChancePercent;
            LineEscapeReduction = lineEscapeReduction;
            LineBreakReduction = lineBreakReduction;
            ReelSpeedPercent = reelSpeedPercent;
            CastDistancePercent = castDistancePercent;
            BaitPreserveChance = baitPreserveChance;
            FishWeightPercent = fishWeightPercent;
            FishingStaminaReduction = fishingStaminaReduction;
            NightBiteRatePercent = nightBiteRatePercent;
            StormCatchChancePercent = stormCatchChancePercent;
            SplashNoiseReduction = splashNoiseReduction;
            HookWindowAdd = hookWindowAdd;
            BrightFloat = brightFloat;
            SteadyDeck = steadyDeck;
            BiteRadiusPercent = biteRadiusPercent;
            SeaDetectionReduction = seaDetectionReduction;
            HearthAngler = hearthAngler;
            // A new effect needs three matching edits: a readonly field, an optional parameter
            // with a zero or false default, and an assignment in this body. Readonly fields cannot
            // be set anywhere after construction, so a missing assignment leaves the field at its
            // default no matter what the caller passes.
            RarityFindChance = rarityFindChance;
        }
    }
}
