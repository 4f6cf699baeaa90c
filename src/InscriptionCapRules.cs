/*
 * Holds the upper limits for inscription effects and the arithmetic that combines them. Add folds
 * one inscription's totals into a running sum, Clamp cuts each summed value down to its entry in
 * Caps, and the armour helpers split a flat armour ceiling between a body's own armour and an
 * outside amount. Most fields stack by plain addition, boolean flags combine by logical OR, and
 * the five fields named in NotSummed are either replaced by a later positive value or kept at
 * their maximum. Clamp is a separate step, so a total stays under its ceilings only if Clamp runs
 * after the last Add; a total clamped earlier can be pushed past a cap by later additions. The
 * armour helpers never read InscriptionTotals and share only the Caps.ArmorAdd ceiling with Clamp.
 */
namespace CyriBex.Equipment;
using System;

// hard stat ceilings for every inscription effect, and the flat-sum rules.
public static class InscriptionCapRules
{
    /// <summary>
    /// Shared ceiling for mitigation-style effects; many Caps entries are defined as this value, so
    /// changing it moves all of them together. Because it and the Caps entries are const, other
    /// assemblies that read them keep the old values until they are rebuilt.
    /// </summary>
    public const float Reduction = 0.6f; // anything that already mitigates
    public const float Chance = 0.5f;

    // armour the inscriptions may still add on top of the body's own before
    // the flat cap; negative when the body alone is already past it
    public static float ArmorOwed(float body, float outside)
    {
        // Any NaN, infinite or negative input is treated as zero armour, so a NaN body cannot
        // reach the result. A positive infinity also becomes zero rather than a huge value.
        if (float.IsNaN(body) || float.IsInfinity(body) || body < 0f) body = 0f;
        // After this line both inputs are finite and at least zero. So body + outside is never
        // below body, and the result can only be negative when body alone is above Caps.ArmorAdd.
        if (float.IsNaN(outside) || float.IsInfinity(outside) || outside < 0f) outside = 0f;
        // The ceiling applies to body plus outside, and the body is then taken back off. With body
        // 20 and outside 15, Min(30, 35) is 30 and the result is 10. With body 40 and outside 5,
        // Min(30, 45) is 30 and the result is -10. With body 10 and outside 5, Min(30, 15) is 15
        // and the result is 5, the whole outside amount.
        return Math.Min(Caps.ArmorAdd, body + outside) - body;
    }

    /// <summary>
    /// Returns only the negative part of ArmorOwed: how far the body's own armour is above
    /// Caps.ArmorAdd, given as a negative number, or zero otherwise. Body 40 gives -10 whatever
    /// outside is; body 20 gives 0 whatever outside is.
    /// </summary>
    public static float BodyTrim(float body, float outside)
    {
        // ArmorOwed cleans its own inputs, so this method and ArmorAfterCap take the same raw
        // values and give matching results.
        float owed = ArmorOwed(body, outside);
        // The result is never positive. For any one pair of inputs, at most one of BodyTrim and
        // ArmorAfterCap is nonzero, and the two added together equal ArmorOwed.
        return owed < 0f ? owed : 0f;
    }

    /// <summary>
    /// Returns only the positive part of ArmorOwed: the armour still allowed on top of the body
    /// before the total reaches Caps.ArmorAdd. Body 20 with outside 15 gives 10, body 10 with
    /// outside 5 gives 5, and body 40 gives 0.
    /// </summary>
    public static float ArmorAfterCap(float body, float outside)
    {
        float owed = ArmorOwed(body, outside);
        // Zero covers both a body already at or over the ceiling and an outside amount of zero.
        return owed > 0f ? owed : 0f;
    }

    /// <summary>
    /// Folds one inscription's totals t into sum in place. Sum is passed by ref so the caller's
    /// variable receives every change, and t is only read. No ceiling is applied here, which is why
    /// Clamp has to follow the last call. Call order matters only for the three overwrite fields;
    /// everything else gives the same sum in any order.
    /// </summary>
    public static void Add(ref InscriptionTotals sum, InscriptionTotals t)
    {
        // Additive fields stack linearly. Two inscriptions with MoveSpeedPercent 0.15 make 0.30,
        // which Clamp later cuts to 0.25.
        sum.MoveSpeedPercent += t.MoveSpeedPercent;
        sum.RunStaminaDrainPercent += t.RunStaminaDrainPercent;
        sum.FireResist += t.FireResist;
        sum.BurnTimeReduction += t.BurnTimeReduction;
        sum.SneakNoiseReduction += t.SneakNoiseReduction;
        sum.DetectionRangeReduction += t.DetectionRangeReduction;
        sum.WetColdBuildUpReduction += t.WetColdBuildUpReduction;
        sum.FrostResist += t.FrostResist;
        sum.FrostDamageReduction += t.FrostDamageReduction;
        sum.PoisonResist += t.PoisonResist;
        sum.PoisonTicksReduction += t.PoisonTicksReduction;
        sum.LightningResist += t.LightningResist;
        // Flags combine by OR. Once any inscription sets one, a later false leaves it set, so a
        // flag cannot be cleared through Add.
        if (t.NoLightningStagger) sum.NoLightningStagger = true;
        // Summed here and held to Caps.ArmorAdd by Clamp. ArmorOwed uses the same 30 ceiling, but
        // for body armour plus an outside amount rather than for this sum.
        sum.ArmorAdd += t.ArmorAdd;
        sum.FallDamageReduction += t.FallDamageReduction;
        sum.JumpHeightPercent += t.JumpHeightPercent;
        sum.DodgeStaminaReduction += t.DodgeStaminaReduction;
        sum.NightDetectionReduction += t.NightDetectionReduction;
        sum.NightSneakNoiseReduction += t.NightSneakNoiseReduction;
        sum.LowHpDamagePercent += t.LowHpDamagePercent;
        sum.RestedDurationMinutes += t.RestedDurationMinutes;
        sum.SwimStaminaReduction += t.SwimStaminaReduction;
        sum.FoodDurationPercent += t.FoodDurationPercent;
        sum.BlockStaminaReduction += t.BlockStaminaReduction;
        sum.GlideDuration += t.GlideDuration;
        sum.MaxCarryWeight += t.MaxCarryWeight;
        sum.PackWeightReduction += t.PackWeightReduction;
        sum.OverweightThresholdPercent += t.OverweightThresholdPercent;
        sum.SwapSpeedPercent += t.SwapSpeedPercent;
        sum.ForageYieldPercent += t.ForageYieldPercent;
        sum.OreWeightReduction += t.OreWeightReduction;
        sum.SwimSpeedPercent += t.SwimSpeedPercent;
        sum.PotionHealPercent += t.PotionHealPercent;
        sum.MapRevealRadiusPercent += t.MapRevealRadiusPercent;
        sum.StaggerDurationReduction += t.StaggerDurationReduction;
        sum.SailSpeedPercent += t.SailSpeedPercent;
        sum.TamedCreatureDamagePercent += t.TamedCreatureDamagePercent;
        sum.EatRestoreHp += t.EatRestoreHp;
        sum.CartSlowdownReduction += t.CartSlowdownReduction;
        sum.KillHealMaxHpPercent += t.KillHealMaxHpPercent;
        sum.AttackStaminaReduction += t.AttackStaminaReduction;
        sum.EliteDropChancePercent += t.EliteDropChancePercent;
        // honour tier - capped like the rest
        sum.MaxHealth += t.MaxHealth;
        // These stack and are capped like the fields above. Clamp holds MaxHealth and MaxStamina
        // at 100 each and HealthRegen at 2.
        sum.MaxStamina += t.MaxStamina;
        sum.RangedDamagePercent += t.RangedDamagePercent;
        sum.UnarmedDamagePercent += t.UnarmedDamagePercent;
        sum.HealthRegen += t.HealthRegen;
        sum.StaminaRegenPercent += t.StaminaRegenPercent;
        sum.StaggerPowerPercent += t.StaggerPowerPercent;
        sum.ParryDamageBuffPercent += t.ParryDamageBuffPercent;
        // circumstance turnkey effects
        sum.PanicMoveSpeedPercent += t.PanicMoveSpeedPercent;
        sum.StormWarningLeadSeconds += t.StormWarningLeadSeconds;
        sum.NightVisionPercent += t.NightVisionPercent;
        sum.AbsorbShield += t.AbsorbShield;
        sum.SkillGainPercent += t.SkillGainPercent;
        sum.AuraDamagePercent += t.AuraDamagePercent;
        // building turnkey effects
        sum.PieceCostDiscountPercent += t.PieceCostDiscountPercent;
        // Summed and capped at 10 by Clamp, unlike the building percent fields beside it, whose
        // caps are 0.6, 1.5 or 0.5.
        sum.BuildRangeAdd += t.BuildRangeAdd;
        sum.SnapRangePercent += t.SnapRangePercent;
        sum.BuildTimeReduction += t.BuildTimeReduction;
        sum.StructuralSupportPercent += t.StructuralSupportPercent;
        // keystone and utility effects
        if (t.RotationStepDegrees > 0f)
            sum.RotationStepDegrees = t.RotationStepDegrees;
        // Keeps the larger value instead of adding, so inscriptions with 8 and 12 give 12, not 20;
        // LineLayerMax below works the same way. RotationStepDegrees, just above, is replaced
        // whenever t's value is positive. Clamp touches none of these three.
        sum.StressSightRange = Math.Max(sum.StressSightRange, t.StressSightRange);
        sum.WeatherDamageReduction += t.WeatherDamageReduction;
        sum.RepairSplashPercent += t.RepairSplashPercent;
        sum.RemovalTimeReduction += t.RemovalTimeReduction;
        sum.FuelBurnRateReduction += t.FuelBurnRateReduction;
        sum.ComfortAdd += t.ComfortAdd;
        // max-aggregated, not stacked
        sum.LineLayerMax = Math.Max(sum.LineLayerMax, t.LineLayerMax);
        // The build-aid flags are combined by OR, like the other flags.
        if (t.MirrorPlan) sum.MirrorPlan = true;
        if (t.GhostGrid) sum.GhostGrid = true;
        if (t.LanternGhost) sum.LanternGhost = true;
        if (t.HeightDial) sum.HeightDial = true;
        // Back to plain addition for the remaining building, farming and fishing amounts; each of
        // them has a matching Caps entry.
        sum.BuildNoiseReduction += t.BuildNoiseReduction;
        sum.CropGrowthSpeedPercent += t.CropGrowthSpeedPercent;
        sum.SeedPreserveChance += t.SeedPreserveChance;
        sum.ExtraHarvestChance += t.ExtraHarvestChance;
        sum.RainGrowthSpeedPercent += t.RainGrowthSpeedPercent;
        if (t.HardySeedbed) sum.HardySeedbed = true;
        // Like RotationStepDegrees and TilthDurationMult, this is replaced by t's value when that
        // value is positive, so the last positive value in call order wins. Adding 2 then 3 leaves
        // 3; adding 3 then 0 leaves 3. A zero or negative entry never resets it.
        if (t.PlantSpacing > 0f) sum.PlantSpacing = t.PlantSpacing;
        sum.PlantingTimeReduction += t.PlantingTimeReduction;
        if (t.EvenStand) sum.EvenStand = true;
        sum.WildRespawnSpeedPercent += t.WildRespawnSpeedPercent;
        sum.CropDamageReduction += t.CropDamageReduction;
        if (t.RipeMarker) sum.RipeMarker = true;
        // Replaced in the same last-positive-wins way as PlantSpacing, and not capped by Clamp.
        if (t.TilthDurationMult > 0f) sum.TilthDurationMult = t.TilthDurationMult;
        if (t.SeedSense) sum.SeedSense = true;
        if (t.ReaperSweep) sum.ReaperSweep = true;
        sum.MoonGrowthSpeedPercent += t.MoonGrowthSpeedPercent;
        sum.BeehiveSpeedPercent += t.BeehiveSpeedPercent;
        sum.CultivateStaminaReduction += t.CultivateStaminaReduction;
        sum.FishBiteWaitReduction += t.FishBiteWaitReduction;
        sum.RareCatchChancePercent += t.RareCatchChancePercent;
        sum.LineEscapeReduction += t.LineEscapeReduction;
        sum.LineBreakReduction += t.LineBreakReduction;
        sum.ReelSpeedPercent += t.ReelSpeedPercent;
        sum.CastDistancePercent += t.CastDistancePercent;
        sum.BaitPreserveChance += t.BaitPreserveChance;
        sum.FishWeightPercent += t.FishWeightPercent;
        sum.FishingStaminaReduction += t.FishingStaminaReduction;
        sum.NightBiteRatePercent += t.NightBiteRatePercent;
        sum.StormCatchChancePercent += t.StormCatchChancePercent;
        sum.SplashNoiseReduction += t.SplashNoiseReduction;
        sum.HookWindowAdd += t.HookWindowAdd;
        if (t.BrightFloat) sum.BrightFloat = true;
        if (t.SteadyDeck) sum.SteadyDeck = true;
        sum.BiteRadiusPercent += t.BiteRadiusPercent;
        sum.SeaDetectionReduction += t.SeaDetectionReduction;
        if (t.HearthAngler) sum.HearthAngler = true;
        // Last additive field; Clamp holds it to 0.5.
        sum.RarityFindChance += t.RarityFindChance;
    }

    // holds every summed effect under its ceiling in Caps
    public static void Clamp(ref InscriptionTotals t)
    {
        // Enforces only upper bounds. Each field above its Caps entry is set to that entry, so
        // FireResist 0.9 becomes 0.6. Values at or below the cap, negatives included, pass
        // unchanged, and a NaN also passes because the comparison is false. Flags and the five
        // NotSummed fields are not touched. Running Clamp twice gives the same result as running
        // it once.
        if (t.MoveSpeedPercent > Caps.MoveSpeedPercent) t.MoveSpeedPercent = Caps.MoveSpeedPercent;
        if (t.RunStaminaDrainPercent > Caps.RunStaminaDrainPercent) t.RunStaminaDrainPercent = Caps.RunStaminaDrainPercent;
        if (t.FireResist > Caps.FireResist) t.FireResist = Caps.FireResist;
        if (t.BurnTimeReduction > Caps.BurnTimeReduction) t.BurnTimeReduction = Caps.BurnTimeReduction;
        if (t.SneakNoiseReduction > Caps.SneakNoiseReduction) t.SneakNoiseReduction = Caps.SneakNoiseReduction;
        if (t.DetectionRangeReduction > Caps.DetectionRangeReduction) t.DetectionRangeReduction = Caps.DetectionRangeReduction;
        if (t.WetColdBuildUpReduction > Caps.WetColdBuildUpReduction) t.WetColdBuildUpReduction = Caps.WetColdBuildUpReduction;
        if (t.FrostResist > Caps.FrostResist) t.FrostResist = Caps.FrostResist;
        if (t.FrostDamageReduction > Caps.FrostDamageReduction) t.FrostDamageReduction = Caps.FrostDamageReduction;
        if (t.PoisonResist > Caps.PoisonResist) t.PoisonResist = Caps.PoisonResist;
        if (t.PoisonTicksReduction > Caps.PoisonTicksReduction) t.PoisonTicksReduction = Caps.PoisonTicksReduction;
        if (t.LightningResist > Caps.LightningResist) t.LightningResist = Caps.LightningResist;
        // The same 30 is the ceiling ArmorOwed applies to body plus outside armour.
        if (t.ArmorAdd > Caps.ArmorAdd) t.ArmorAdd = Caps.ArmorAdd;
        if (t.FallDamageReduction > Caps.FallDamageReduction) t.FallDamageReduction = Caps.FallDamageReduction;
        if (t.JumpHeightPercent > Caps.JumpHeightPercent) t.JumpHeightPercent = Caps.JumpHeightPercent;
        if (t.DodgeStaminaReduction > Caps.DodgeStaminaReduction) t.DodgeStaminaReduction = Caps.DodgeStaminaReduction;
        if (t.NightDetectionReduction > Caps.NightDetectionReduction) t.NightDetectionReduction = Caps.NightDetectionReduction;
        if (t.NightSneakNoiseReduction > Caps.NightSneakNoiseReduction) t.NightSneakNoiseReduction = Caps.NightSneakNoiseReduction;
        if (t.LowHpDamagePercent > Caps.LowHpDamagePercent) t.LowHpDamagePercent = Caps.LowHpDamagePercent;
        if (t.RestedDurationMinutes > Caps.RestedDurationMinutes) t.RestedDurationMinutes = Caps.RestedDurationMinutes;
        if (t.SwimStaminaReduction > Caps.SwimStaminaReduction) t.SwimStaminaReduction = Caps.SwimStaminaReduction;
        if (t.FoodDurationPercent > Caps.FoodDurationPercent) t.FoodDurationPercent = Caps.FoodDurationPercent;
        if (t.BlockStaminaReduction > Caps.BlockStaminaReduction) t.BlockStaminaReduction = Caps.BlockStaminaReduction;
        if (t.GlideDuration > Caps.GlideDuration) t.GlideDuration = Caps.GlideDuration;
        if (t.MaxCarryWeight > Caps.MaxCarryWeight) t.MaxCarryWeight = Caps.MaxCarryWeight;
        if (t.PackWeightReduction > Caps.PackWeightReduction) t.PackWeightReduction = Caps.PackWeightReduction;
        if (t.OverweightThresholdPercent > Caps.OverweightThresholdPercent) t.OverweightThresholdPercent = Caps.OverweightThresholdPercent;
        if (t.SwapSpeedPercent > Caps.SwapSpeedPercent) t.SwapSpeedPercent = Caps.SwapSpeedPercent;
        if (t.ForageYieldPercent > Caps.ForageYieldPercent) t.ForageYieldPercent = Caps.ForageYieldPercent;
        if (t.OreWeightReduction > Caps.OreWeightReduction) t.OreWeightReduction = Caps.OreWeightReduction;
        if (t.SwimSpeedPercent > Caps.SwimSpeedPercent) t.SwimSpeedPercent = Caps.SwimSpeedPercent;
        if (t.PotionHealPercent > Caps.PotionHealPercent) t.PotionHealPercent = Caps.PotionHealPercent;
        if (t.MapRevealRadiusPercent > Caps.MapRevealRadiusPercent) t.MapRevealRadiusPercent = Caps.MapRevealRadiusPercent;
        if (t.StaggerDurationReduction > Caps.StaggerDurationReduction) t.StaggerDurationReduction = Caps.StaggerDurationReduction;
        if (t.SailSpeedPercent > Caps.SailSpeedPercent) t.SailSpeedPercent = Caps.SailSpeedPercent;
        if (t.TamedCreatureDamagePercent > Caps.TamedCreatureDamagePercent) t.TamedCreatureDamagePercent = Caps.TamedCreatureDamagePercent;
        if (t.EatRestoreHp > Caps.EatRestoreHp) t.EatRestoreHp = Caps.EatRestoreHp;
        if (t.CartSlowdownReduction > Caps.CartSlowdownReduction) t.CartSlowdownReduction = Caps.CartSlowdownReduction;
        if (t.KillHealMaxHpPercent > Caps.KillHealMaxHpPercent) t.KillHealMaxHpPercent = Caps.KillHealMaxHpPercent;
        if (t.AttackStaminaReduction > Caps.AttackStaminaReduction) t.AttackStaminaReduction = Caps.AttackStaminaReduction;
        if (t.EliteDropChancePercent > Caps.EliteDropChancePercent) t.EliteDropChancePercent = Caps.EliteDropChancePercent;
        // These cap values are 100, where nearby percent entries are fractions below 1.
        if (t.MaxHealth > Caps.MaxHealth) t.MaxHealth = Caps.MaxHealth;
        if (t.MaxStamina > Caps.MaxStamina) t.MaxStamina = Caps.MaxStamina;
        if (t.RangedDamagePercent > Caps.RangedDamagePercent) t.RangedDamagePercent = Caps.RangedDamagePercent;
        if (t.UnarmedDamagePercent > Caps.UnarmedDamagePercent) t.UnarmedDamagePercent = Caps.UnarmedDamagePercent;
        if (t.HealthRegen > Caps.HealthRegen) t.HealthRegen = Caps.HealthRegen;
        if (t.StaminaRegenPercent > Caps.StaminaRegenPercent) t.StaminaRegenPercent = Caps.StaminaRegenPercent;
        if (t.StaggerPowerPercent > Caps.StaggerPowerPercent) t.StaggerPowerPercent = Caps.StaggerPowerPercent;
        if (t.ParryDamageBuffPercent > Caps.ParryDamageBuffPercent) t.ParryDamageBuffPercent = Caps.ParryDamageBuffPercent;
        if (t.PanicMoveSpeedPercent > Caps.PanicMoveSpeedPercent) t.PanicMoveSpeedPercent = Caps.PanicMoveSpeedPercent;
        if (t.StormWarningLeadSeconds > Caps.StormWarningLeadSeconds) t.StormWarningLeadSeconds = Caps.StormWarningLeadSeconds;
        if (t.NightVisionPercent > Caps.NightVisionPercent) t.NightVisionPercent = Caps.NightVisionPercent;
        if (t.AbsorbShield > Caps.AbsorbShield) t.AbsorbShield = Caps.AbsorbShield;
        if (t.SkillGainPercent > Caps.SkillGainPercent) t.SkillGainPercent = Caps.SkillGainPercent;
        if (t.AuraDamagePercent > Caps.AuraDamagePercent) t.AuraDamagePercent = Caps.AuraDamagePercent;
        if (t.PieceCostDiscountPercent > Caps.PieceCostDiscountPercent) t.PieceCostDiscountPercent = Caps.PieceCostDiscountPercent;
        if (t.BuildRangeAdd > Caps.BuildRangeAdd) t.BuildRangeAdd = Caps.BuildRangeAdd;
        if (t.SnapRangePercent > Caps.SnapRangePercent) t.SnapRangePercent = Caps.SnapRangePercent;
        if (t.BuildTimeReduction > Caps.BuildTimeReduction) t.BuildTimeReduction = Caps.BuildTimeReduction;
        if (t.StructuralSupportPercent > Caps.StructuralSupportPercent) t.StructuralSupportPercent = Caps.StructuralSupportPercent;
        if (t.WeatherDamageReduction > Caps.WeatherDamageReduction) t.WeatherDamageReduction = Caps.WeatherDamageReduction;
        if (t.RepairSplashPercent > Caps.RepairSplashPercent) t.RepairSplashPercent = Caps.RepairSplashPercent;
        if (t.RemovalTimeReduction > Caps.RemovalTimeReduction) t.RemovalTimeReduction = Caps.RemovalTimeReduction;
        if (t.FuelBurnRateReduction > Caps.FuelBurnRateReduction) t.FuelBurnRateReduction = Caps.FuelBurnRateReduction;
        if (t.ComfortAdd > Caps.ComfortAdd) t.ComfortAdd = Caps.ComfortAdd;
        if (t.BuildNoiseReduction > Caps.BuildNoiseReduction) t.BuildNoiseReduction = Caps.BuildNoiseReduction;
        if (t.CropGrowthSpeedPercent > Caps.CropGrowthSpeedPercent) t.CropGrowthSpeedPercent = Caps.CropGrowthSpeedPercent;
        if (t.SeedPreserveChance > Caps.SeedPreserveChance) t.SeedPreserveChance = Caps.SeedPreserveChance;
        if (t.ExtraHarvestChance > Caps.ExtraHarvestChance) t.ExtraHarvestChance = Caps.ExtraHarvestChance;
        if (t.RainGrowthSpeedPercent > Caps.RainGrowthSpeedPercent) t.RainGrowthSpeedPercent = Caps.RainGrowthSpeedPercent;
        if (t.PlantingTimeReduction > Caps.PlantingTimeReduction) t.PlantingTimeReduction = Caps.PlantingTimeReduction;
        if (t.WildRespawnSpeedPercent > Caps.WildRespawnSpeedPercent) t.WildRespawnSpeedPercent = Caps.WildRespawnSpeedPercent;
        if (t.CropDamageReduction > Caps.CropDamageReduction) t.CropDamageReduction = Caps.CropDamageReduction;
        if (t.MoonGrowthSpeedPercent > Caps.MoonGrowthSpeedPercent) t.MoonGrowthSpeedPercent = Caps.MoonGrowthSpeedPercent;
        if (t.BeehiveSpeedPercent > Caps.BeehiveSpeedPercent) t.BeehiveSpeedPercent = Caps.BeehiveSpeedPercent;
        if (t.CultivateStaminaReduction > Caps.CultivateStaminaReduction) t.CultivateStaminaReduction = Caps.CultivateStaminaReduction;
        if (t.FishBiteWaitReduction > Caps.FishBiteWaitReduction) t.FishBiteWaitReduction = Caps.FishBiteWaitReduction;
        if (t.RareCatchChancePercent > Caps.RareCatchChancePercent) t.RareCatchChancePercent = Caps.RareCatchChancePercent;
        if (t.LineEscapeReduction > Caps.LineEscapeReduction) t.LineEscapeReduction = Caps.LineEscapeReduction;
        if (t.LineBreakReduction > Caps.LineBreakReduction) t.LineBreakReduction = Caps.LineBreakReduction;
        if (t.ReelSpeedPercent > Caps.ReelSpeedPercent) t.ReelSpeedPercent = Caps.ReelSpeedPercent;
        if (t.CastDistancePercent > Caps.CastDistancePercent) t.CastDistancePercent = Caps.CastDistancePercent;
        if (t.BaitPreserveChance > Caps.BaitPreserveChance) t.BaitPreserveChance = Caps.BaitPreserveChance;
        if (t.FishWeightPercent > Caps.FishWeightPercent) t.FishWeightPercent = Caps.FishWeightPercent;
        if (t.FishingStaminaReduction > Caps.FishingStaminaReduction) t.FishingStaminaReduction = Caps.FishingStaminaReduction;
        if (t.NightBiteRatePercent > Caps.NightBiteRatePercent) t.NightBiteRatePercent = Caps.NightBiteRatePercent;
        if (t.StormCatchChancePercent > Caps.StormCatchChancePercent) t.StormCatchChancePercent = Caps.StormCatchChancePercent;
        if (t.SplashNoiseReduction > Caps.SplashNoiseReduction) t.SplashNoiseReduction = Caps.SplashNoiseReduction;
        if (t.HookWindowAdd > Caps.HookWindowAdd) t.HookWindowAdd = Caps.HookWindowAdd;
        if (t.BiteRadiusPercent > Caps.BiteRadiusPercent) t.BiteRadiusPercent = Caps.BiteRadiusPercent;
        if (t.SeaDetectionReduction > Caps.SeaDetectionReduction) t.SeaDetectionReduction = Caps.SeaDetectionReduction;
        if (t.RarityFindChance > Caps.RarityFindChance) t.RarityFindChance = Caps.RarityFindChance;
    }

    /// <summary>
    /// Names of the five fields that Add overwrites or maximises instead of adding; they match
    /// those fields exactly, and Clamp skips the same five. Because they are plain strings,
    /// renaming one of those fields does not update this list.
    /// </summary>
    public static readonly string[] NotSummed =
        { "RotationStepDegrees", "PlantSpacing", "TilthDurationMult",
          "StressSightRange", "LineLayerMax" };

    /// <summary>
    /// One ceiling per additive field, named like the field it caps and read by Clamp. Values for
    /// the percent-named fields are written as fractions such as 0.25, and a few go above 1. Many
    /// entries are defined as Reduction, so they move whenever Reduction does.
    /// </summary>
    public static class Caps
    {
        /// <summary>
        /// Two 0.15 inscriptions sum to 0.30, and Clamp trims that to this 0.25.
        /// </summary>
        public const float MoveSpeedPercent = 0.25f;
        public const float RunStaminaDrainPercent = 0.4f;
        public const float FireResist = Reduction;
        public const float BurnTimeReduction = Reduction;
        public const float SneakNoiseReduction = Reduction;
        public const float DetectionRangeReduction = Reduction;
        public const float WetColdBuildUpReduction = Reduction;
        public const float FrostResist = Reduction;
        public const float FrostDamageReduction = Reduction;
        public const float PoisonResist = Reduction;
        public const float PoisonTicksReduction = Reduction;
        public const float LightningResist = Reduction;
        /// <summary>
        /// Read by both Clamp and ArmorOwed, so changing it moves the inscription-sum cap and the
        /// body-plus-outside ceiling together.
        /// </summary>
        public const float ArmorAdd = 30f;
        public const float FallDamageReduction = Reduction;
        public const float JumpHeightPercent = 0.3f;
        public const float DodgeStaminaReduction = 0.5f;
        public const float NightDetectionReduction = Reduction;
        public const float NightSneakNoiseReduction = Reduction;
        public const float LowHpDamagePercent = 0.4f;
        public const float RestedDurationMinutes = 15f;
        public const float SwimStaminaReduction = Reduction;
        public const float FoodDurationPercent = 0.3f;
        public const float BlockStaminaReduction = 0.4f;
        public const float GlideDuration = 5f;
        public const float MaxCarryWeight = 150f;
        public const float PackWeightReduction = Reduction;
        public const float OverweightThresholdPercent = 0.5f;
        public const float SwapSpeedPercent = 0.75f;
        public const float ForageYieldPercent = 0.5f;
        public const float OreWeightReduction = Reduction;
        public const float SwimSpeedPercent = 0.5f;
        public const float PotionHealPercent = 0.5f;
        /// <summary>
        /// One of the caps above 1, like SnapRangePercent, CastDistancePercent, BiteRadiusPercent
        /// and RepairSplashPercent, so Clamp lets these sums exceed 1.0.
        /// </summary>
        public const float MapRevealRadiusPercent = 1.5f;
        public const float StaggerDurationReduction = Reduction;
        public const float SailSpeedPercent = 0.2f;
        public const float TamedCreatureDamagePercent = 0.4f;
        public const float EatRestoreHp = 25f;
        public const float CartSlowdownReduction = Reduction;
        public const float KillHealMaxHpPercent = 0.08f;
        public const float AttackStaminaReduction = 0.4f;
        public const float EliteDropChancePercent = 0.5f;
        public const float MaxHealth = 100f;
        public const float MaxStamina = 100f;
        public const float RangedDamagePercent = 0.4f;
        /// <summary>
        /// Exactly 1.0, so two 0.6 inscriptions summing to 1.2 are cut to 1.0.
        /// </summary>
        public const float UnarmedDamagePercent = 1.0f;
        public const float HealthRegen = 2f;
        public const float StaminaRegenPercent = 0.5f;
        public const float StaggerPowerPercent = Reduction;
        public const float ParryDamageBuffPercent = Reduction;
        public const float PanicMoveSpeedPercent = 0.25f;
        public const float StormWarningLeadSeconds = 90f;
        public const float NightVisionPercent = 0.75f;
        public const float AbsorbShield = 75f;
        public const float SkillGainPercent = 0.30f;
        public const float AuraDamagePercent = 0.10f;
        // building caps
        public const float PieceCostDiscountPercent = Reduction;
        /// <summary>
        /// A plain amount rather than a fraction; a sum of 12 from two inscriptions is cut to 10.
        /// </summary>
        public const float BuildRangeAdd = 10f;
        public const float SnapRangePercent = 1.5f;
        public const float BuildTimeReduction = Reduction;
        public const float StructuralSupportPercent = 0.5f;
        // keystone and utility caps
        public const float WeatherDamageReduction = Reduction;
        /// <summary>
        /// Set at 1.25, so this sum may rise past 1.0 before Clamp trims it.
        /// </summary>
        public const float RepairSplashPercent = 1.25f;
        public const float RemovalTimeReduction = Reduction;
        public const float FuelBurnRateReduction = Reduction;
        public const float ComfortAdd = 0.75f;
        public const float BuildNoiseReduction = Reduction;
        public const float CropGrowthSpeedPercent = 0.3f;
        public const float SeedPreserveChance = 0.5f;
        public const float ExtraHarvestChance = 0.5f;
        public const float RainGrowthSpeedPercent = 0.75f;
        public const float PlantingTimeReduction = Reduction;
        public const float WildRespawnSpeedPercent = 0.75f;
        public const float CropDamageReduction = Reduction;
        public const float MoonGrowthSpeedPercent = 0.75f;
        public const float BeehiveSpeedPercent = 0.5f;
        public const float CultivateStaminaReduction = Reduction;
        public const float FishBiteWaitReduction = Reduction;
        public const float RareCatchChancePercent = 0.5f;
        public const float LineEscapeReduction = Reduction;
        public const float LineBreakReduction = Reduction;
        public const float ReelSpeedPercent = 0.75f;
        public const float CastDistancePercent = 1.5f;
        public const float BaitPreserveChance = 0.5f;
        public const float FishWeightPercent = 0.5f;
        public const float FishingStaminaReduction = Reduction;
        public const float NightBiteRatePercent = 0.5f;
        public const float StormCatchChancePercent = 0.5f;
        public const float SplashNoiseReduction = Reduction;
        /// <summary>
        /// A plain amount of 1; two 0.75 inscriptions summing to 1.5 are cut to 1.
        /// </summary>
        public const float HookWindowAdd = 1f;
        public const float BiteRadiusPercent = 1.5f;
        public const float SeaDetectionReduction = Reduction;
        /// <summary>
        /// Last ceiling, matching the last additive field in Add and Clamp.
        /// </summary>
        public const float RarityFindChance = 0.5f;
    }
}
