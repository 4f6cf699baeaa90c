/*
 * Gathers the combined strength of every inscription effect into one flat value type made of float
 * amounts, on/off flags and a single integer, all public and writable so totals can be built and
 * read field by field. Because it is a struct, assigning or passing it copies every field, so a
 * change made to a copy never alters the source. default(InscriptionTotals) already holds 0f,
 * false and 0 in every field.
 */
namespace CyriBex.Equipment
{
    /// <summary>
    /// The summed effects of InscriptionDef, field by field under the same names (AfflictionChance stays per def).
    /// Zero or false means none; the default is the empty sum.
    /// </summary>
    public struct InscriptionTotals
    {
        /// <summary>
        /// Each float starts at 0f, which counts as no effect, so any field that a total never
        /// touches stays neutral.
        /// </summary>
        public float MoveSpeedPercent, RunStaminaDrainPercent, FireResist, BurnTimeReduction, SneakNoiseReduction,
            DetectionRangeReduction, WetColdBuildUpReduction, FrostResist, FrostDamageReduction, PoisonResist,
            PoisonTicksReduction, LightningResist, ArmorAdd, FallDamageReduction, JumpHeightPercent,
            DodgeStaminaReduction, NightDetectionReduction, NightSneakNoiseReduction, LowHpDamagePercent,
            RestedDurationMinutes, SwimStaminaReduction, FoodDurationPercent, BlockStaminaReduction, GlideDuration,
            MaxCarryWeight, PackWeightReduction, OverweightThresholdPercent, SwapSpeedPercent, ForageYieldPercent,
            OreWeightReduction, SwimSpeedPercent, PotionHealPercent, MapRevealRadiusPercent, StaggerDurationReduction,
            SailSpeedPercent, TamedCreatureDamagePercent, EatRestoreHp, CartSlowdownReduction, KillHealMaxHpPercent,
            AttackStaminaReduction, EliteDropChancePercent, MaxHealth, MaxStamina, RangedDamagePercent,
            UnarmedDamagePercent, HealthRegen, StaminaRegenPercent, StaggerPowerPercent, ParryDamageBuffPercent,
            PanicMoveSpeedPercent, StormWarningLeadSeconds, NightVisionPercent, AbsorbShield, SkillGainPercent,
            AuraDamagePercent, PieceCostDiscountPercent, BuildRangeAdd, SnapRangePercent, BuildTimeReduction,
            StructuralSupportPercent, RotationStepDegrees, StressSightRange, WeatherDamageReduction,
            RepairSplashPercent, RemovalTimeReduction, FuelBurnRateReduction, ComfortAdd, BuildNoiseReduction,
            CropGrowthSpeedPercent, SeedPreserveChance, ExtraHarvestChance, RainGrowthSpeedPercent, PlantSpacing,
            PlantingTimeReduction, WildRespawnSpeedPercent, CropDamageReduction, TilthDurationMult,
            MoonGrowthSpeedPercent, BeehiveSpeedPercent, CultivateStaminaReduction, FishBiteWaitReduction,
            RareCatchChancePercent, LineEscapeReduction, LineBreakReduction, ReelSpeedPercent, CastDistancePercent,
            BaitPreserveChance, FishWeightPercent, FishingStaminaReduction, NightBiteRatePercent,
            StormCatchChancePercent, SplashNoiseReduction, HookWindowAdd, BiteRadiusPercent, SeaDetectionReduction,
            RarityFindChance;
        /// <summary>
        /// Flags start false, so an effect that no def supplies reads as absent.
        /// </summary>
        public bool NoLightningStagger, MirrorPlan, GhostGrid, LanternGhost, HeightDial, HardySeedbed, EvenStand,
            RipeMarker, SeedSense, ReaperSweep, BrightFloat, SteadyDeck, HearthAngler;
        /// <summary>
        /// The one integer total is 0 by default, which means none under the same rule.
        /// </summary>
        public int LineLayerMax;
    }
}
