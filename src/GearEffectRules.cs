/*
 * Collects equipment effect amounts into rows that each have a label and a unit, then turns them
 * into display text. Callers feed totals through the Add overloads for inscription and gem totals,
 * and through AddAffliction for single definitions. The private Add merges each amount by its
 * resolved label text and unit, either summing it or keeping the larger one, while _order records
 * the order in which rows first appear. Rows drops totals that are near zero and formats the rest
 * with Value, Summary joins them into one line, and CompactValue reads one total by a stable key.
 * Nothing in the class clears its state, so an instance keeps everything added to it, and readers
 * see only what was added before they are called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using EquipmentLang = CyriBex.Core.Lang;

namespace CyriBex.Equipment
{
    /// Totals allocation, effect text rules, and summary text for equipment effects.
    internal sealed class GearEffectRules
    {
        /// <summary>
        /// Picks how Value renders a total. Add is the default and gives a signed plain number.
        /// Percent and ExactPercent expect fractions and multiply by 100. The Exact variants drop
        /// the forced plus sign, and Flag renders no value at all.
        /// </summary>
        private enum Format
        {
            /// <summary>
            /// Default unit of the private Add; Value handles it in its default branch as a signed
            /// number.
            /// </summary>
            Add,
            /// <summary>
            /// Signed percentage of a stored fraction: 0.15 renders as "+15%".
            /// </summary>
            Percent,
            /// <summary>
            /// Unsigned percentage, used for chances and splash amounts, so 0.25 renders as "25%"
            /// without a plus.
            /// </summary>
            ExactPercent,
            Minutes,
            Seconds,
            ExactSeconds,
            Meters,
            ExactMeters,
            PerSecond,
            Exact,
            Degrees,
            /// <summary>
            /// Amount is 1 when the effect is on. Only the label is shown.
            /// </summary>
            Flag,
            Multiplier,
            /// <summary>
            /// Used only for carry weight in compact mode.
            /// </summary>
            Kilograms
        }

        /// <summary>
        /// Running total per row. The key holds the label text already resolved, not the lookup
        /// key, so two effects whose text and unit match share one total.
        /// </summary>
        private readonly Dictionary<(string Label, Format Unit), float> _effects =
            new Dictionary<(string, Format), float>();
        /// <summary>
        /// Insertion order of keys, kept apart from the dictionary because Rows must list effects
        /// in the order they were first added.
        /// </summary>
        private readonly List<(string Label, Format Unit)> _order =
            new List<(string, Format)>();
        /// <summary>
        /// Null until the first compact registration, so non-compact instances never allocate it
        /// and CompactValue returns "" for them.
        /// </summary>
        private Dictionary<string, (string Label, Format Unit)> _compactKeys;
        /// <summary>
        /// Fixed at construction. It chooses the short or long label for many effects, switches
        /// carry weight to kilograms, and enables compact key registration.
        /// </summary>
        private readonly bool _compact;

        /// <summary>
        /// Defaults to the full labels, which leaves CompactValue always returning "" for this
        /// instance.
        /// </summary>
        internal GearEffectRules(bool compact = false)
        {
            _compact = compact;
        }

        /// largest takes the strongest amount instead of stacking.
        private void Add(Func<string> label, float value, Format unit = Format.Add,
                         bool largest = false, string compactKey = null)
        {
            // Runs before label() is called, so amounts under 0.00001 never resolve their text and
            // never create a row or a compact key.
            if (Math.Abs(value) < 0.00001f) return;
            (string Label, Format Unit) key = (label(), unit);
            // The key is the resolved text plus the unit. Armor added as 5 from inscriptions and 3
            // from gems has the same text and unit Add, so it ends as 8 and renders "+8".
            if (_effects.TryGetValue(key, out float current))
            {
                // Math.Max compares signed values, so largest amounts of 3 s then 5 s keep 5. This
                // applies only once a total exists; the first amount is stored as given.
                value = largest ? Math.Max(current, value) : current + value;
            }
            else
            {
                // Only a new key is appended, so a later contribution changes the total but not
                // the row's position.
                _order.Add(key);
            }
            // Written on both paths, which stores the merged total for an existing key and the
            // first amount for a new one.
            _effects[key] = value;
            // Registration happens after the total is stored, so any registered key is always
            // present in _effects when CompactValue indexes it.
            if (_compact && compactKey != null)
            {
                if (_compactKeys == null)
                {
                    _compactKeys = new Dictionary<string, (string, Format)>();
                }
                // Maps to the row key, not the amount, so later merges into the same row show
                // through CompactValue. If one compact key is reused, the last registration wins.
                _compactKeys[compactKey] = key;
            }
        }

        /// <summary>
        /// Returns "" when no compact key was ever registered, when this key is unknown, or when
        /// the total cancelled to near zero. Otherwise it formats the total like Rows does, so a
        /// movement_speed total of 0.1 gives "+10%".
        /// </summary>
        internal string CompactValue(string key)
        {
            // Short-circuit order matters: the null check must come before TryGetValue, and the
            // lookup must succeed before _effects is indexed with the found key.
            if (_compactKeys == null
                || !_compactKeys.TryGetValue(key, out (string Label, Format Unit) effect)
                || Math.Abs(_effects[effect]) < 0.00001f) return "";
            return Value(_effects[effect], effect.Unit);
        }

        /// <summary>
        /// The order of calls here sets the row order for every effect first seen in these totals.
        /// Fields that hold reductions are negated before storing, so a lower cost or shorter time
        /// renders with a minus sign.
        /// </summary>
        internal void Add(InscriptionTotals t)
        {
            // The label text depends on _compact, so compact and full instances build different
            // keys. Within one instance the choice never changes, so merging still works.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_movement_speed", "Move speed") : EquipmentLang.T("equipment.effect.movement_speed", "Movement speed"),
                t.MoveSpeedPercent, Format.Percent, compactKey: "movement_speed");
            // Negated reduction: a RunStaminaDrainPercent of 0.1 is stored as -0.1 and renders
            // "-10%".
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_run_stamina_drain", "Run stamina") : EquipmentLang.T("equipment.effect.run_stamina_drain", "Run stamina drain"),
                -t.RunStaminaDrainPercent, Format.Percent, compactKey: "run_stamina_drain");
            Add(() => EquipmentLang.T("equipment.effect.fire_resistance", "Fire resistance"), t.FireResist, Format.Percent, compactKey: "fire_resistance");
            Add(() => EquipmentLang.T("equipment.effect.burn_duration", "Burn duration"), -t.BurnTimeReduction, Format.Percent, compactKey: "burn_duration");
            Add(() => EquipmentLang.T("equipment.effect.sneak_noise", "Sneak noise"),
                -t.SneakNoiseReduction, Format.Percent, compactKey: "sneak_noise");

            Add(() => EquipmentLang.T("equipment.effect.detection_range", "Detection range"),
                -t.DetectionRangeReduction, Format.Percent, compactKey: "detection_range");
            // Passes no compactKey, so CompactValue cannot return this effect; the same holds for
            // every call here without one.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_wet_and_cold_build_up", "Wet time and cold penalties") : EquipmentLang.T("equipment.effect.wet_and_cold_build_up", "Wet duration and cold penalties"),
                -t.WetColdBuildUpReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.frost_resistance", "Frost resistance"), t.FrostResist, Format.Percent, compactKey: "frost_resistance");
            Add(() => EquipmentLang.T("equipment.effect.frost_damage_taken", "Frost damage taken"),
                -t.FrostDamageReduction, Format.Percent, compactKey: "frost_damage_taken");

            Add(() => EquipmentLang.T("equipment.effect.poison_resistance", "Poison resistance"), t.PoisonResist, Format.Percent, compactKey: "poison_resistance");
            Add(() => EquipmentLang.T("equipment.effect.poison_tick_duration", "Poison tick duration"),
                -t.PoisonTicksReduction, Format.Percent, compactKey: "poison_tick_duration");
            Add(() => EquipmentLang.T("equipment.effect.lightning_resistance", "Lightning resistance"), t.LightningResist, Format.Percent, compactKey: "lightning_resistance");
            // A false flag adds 0, which the zero check drops, so only active flags become rows.
            Add(() => EquipmentLang.T("equipment.effect.prevents_lightning_stagger", "Prevents lightning stagger"),
                t.NoLightningStagger ? 1f : 0f, Format.Flag);

            // Uses the default unit Add, so a flat amount such as 12 renders "+12". The gem
            // overload adds to this same row.
            Add(() => EquipmentLang.T("equipment.effect.armor", "Armor"), t.ArmorAdd);
            Add(() => EquipmentLang.T("equipment.effect.fall_damage_taken", "Fall damage taken"),
                -t.FallDamageReduction, Format.Percent, compactKey: "fall_damage_taken");
            Add(() => EquipmentLang.T("equipment.effect.jump_height", "Jump height"),
                t.JumpHeightPercent, Format.Percent, compactKey: "jump_height");
            Add(() => EquipmentLang.T("equipment.effect.dodge_stamina_cost", "Dodge stamina cost"), -t.DodgeStaminaReduction, Format.Percent);

            Add(() => EquipmentLang.T("equipment.effect.detection_range_at_night", "Detection range at night"),
                -t.NightDetectionReduction, Format.Percent, compactKey: "detection_range_at_night");
            Add(() => EquipmentLang.T("equipment.effect.sneak_noise_at_night", "Sneak noise at night"),
                -t.NightSneakNoiseReduction, Format.Percent, compactKey: "sneak_noise_at_night");
            Add(() => EquipmentLang.T("equipment.effect.damage_below_40_health", "Damage below 40% health"), t.LowHpDamagePercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.rested_duration", "Rested duration"),
                t.RestedDurationMinutes, Format.Minutes);

            Add(() => EquipmentLang.T("equipment.effect.swim_stamina_drain", "Swim stamina drain"),
                -t.SwimStaminaReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.food_duration", "Food duration"), t.FoodDurationPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.block_stamina_cost", "Block stamina cost"), -t.BlockStaminaReduction, Format.Percent);
            // Signed seconds: a GlideDuration of 1.5 renders "+1.5" inside the seconds template.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_glide_duration_hold_jump", "Glide duration") : EquipmentLang.T("equipment.effect.glide_duration_hold_jump", "Glide duration (hold jump, 10 stamina)"),
                t.GlideDuration, Format.Seconds, compactKey: "glide_duration_hold_jump");

            // The unit changes with the mode. Compact instances show kilograms, and full ones show
            // a plain signed number.
            Add(() => EquipmentLang.T("equipment.effect.carry_weight", "Carry weight"), t.MaxCarryWeight, _compact ? Format.Kilograms : Format.Add);
            Add(() => EquipmentLang.T("equipment.effect.pack_contents_weight", "Pack contents weight"), -t.PackWeightReduction, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_overweight_slowdown_threshold", "Overweight threshold") : EquipmentLang.T("equipment.effect.overweight_slowdown_threshold", "Overweight slowdown threshold"),
                t.OverweightThresholdPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_equip_and_unequip_speed", "Gear swap speed") : EquipmentLang.T("equipment.effect.equip_and_unequip_speed", "Equip and unequip speed"),
                t.SwapSpeedPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.extra_forage_chance", "Extra forage chance"),
                t.ForageYieldPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_ore_and_scrap_weight_in_pack", "Ore and scrap weight") : EquipmentLang.T("equipment.effect.ore_and_scrap_weight_in_pack", "Ore and scrap weight in pack"),
                -t.OreWeightReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.swim_speed", "Swim speed"),
                t.SwimSpeedPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.potion_healing", "Potion healing over time"),
                t.PotionHealPercent, Format.Percent);

            Add(() => EquipmentLang.T("equipment.effect.map_reveal_radius", "Map reveal radius"),
                t.MapRevealRadiusPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.stagger_duration", "Stagger duration"),
                -t.StaggerDurationReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.sailing_speed", "Sailing speed"), t.SailSpeedPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_tamed_creature_damage_within_20_m", "Tame damage within 20 m") : EquipmentLang.T("equipment.effect.tamed_creature_damage_within_20_m", "Tamed creature damage within 20 m"),
                t.TamedCreatureDamagePercent, Format.Percent);

            // Default unit again, so the restored health is shown as a flat signed amount, not a
            // percentage.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_health_restored_on_eating_10_s_cooldown", "Eating heals") : EquipmentLang.T("equipment.effect.health_restored_on_eating_10_s_cooldown", "Health restored on eating (10 s cooldown)"),
                t.EatRestoreHp, compactKey: "health_restored_on_eating_10_s_cooldown");
            Add(() => EquipmentLang.T("equipment.effect.cart_pulling_slowdown", "Cart pulling slowdown"),
                -t.CartSlowdownReduction, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_max_health_restored_on_kill", "Heal on kill (max health)") : EquipmentLang.T("equipment.effect.max_health_restored_on_kill", "Max health restored on kill"),
                t.KillHealMaxHpPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.attack_stamina_cost", "Attack stamina cost"),
                -t.AttackStaminaReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.elite_drop_chance", "Elite drop chance"), t.EliteDropChancePercent, Format.Percent);
            // Format.Add is the same as the default, and the gem overload's Max health call lands
            // in this row.
            Add(() => EquipmentLang.T("equipment.effect.max_health", "Max health"),
                t.MaxHealth, Format.Add);
            Add(() => EquipmentLang.T("equipment.effect.max_stamina", "Max stamina"),
                t.MaxStamina, Format.Add);
            Add(() => EquipmentLang.T("equipment.effect.ranged_damage", "Ranged damage"),
                t.RangedDamagePercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.unarmed_damage", "Unarmed damage"),
                t.UnarmedDamagePercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_health_regeneration", "Health regen") : EquipmentLang.T("equipment.effect.health_regeneration", "Health regeneration"),
                t.HealthRegen, Format.PerSecond);
            // The stored amount is whatever InscriptionRules.StaminaRecoveryPerSecond returns for
            // the percent, not the percent itself. The gem overload adds its StaminaRegen to this
            // same per-second row without any conversion.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_stamina_regeneration", "Stamina regen") : EquipmentLang.T("equipment.effect.stamina_regeneration", "Stamina regeneration"),
                InscriptionRules.StaminaRecoveryPerSecond(t.StaminaRegenPercent), Format.PerSecond);
            Add(() => EquipmentLang.T("equipment.effect.stagger_power", "Stagger power"),
                t.StaggerPowerPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.damage_after_parry_3_s", "Damage after parry (3 s)"),
                t.ParryDamageBuffPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_movement_speed_after_a_heavy_hit_4_s", "Move speed after heavy hit") : EquipmentLang.T("equipment.effect.movement_speed_after_a_heavy_hit_4_s", "Movement speed after a hit of 20+ damage (4 s)"),
                t.PanicMoveSpeedPercent, Format.Percent, compactKey: "movement_speed_after_a_heavy_hit_4_s");
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_severe_storm_warning_lead_time", "Storm warning lead time") : EquipmentLang.T("equipment.effect.severe_storm_warning_lead_time", "Severe storm warning lead time"),
                t.StormWarningLeadSeconds, Format.Seconds);
            Add(() => EquipmentLang.T("equipment.effect.night_vision", "Night vision"), t.NightVisionPercent, Format.Percent);
            // Flat signed amount under the default unit.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_damage_absorbed_first_hit_per_30_s", "First hit absorbed per 30 s") : EquipmentLang.T("equipment.effect.damage_absorbed_first_hit_per_30_s", "Damage absorbed (first hit per 30 s)"),
                t.AbsorbShield);
            Add(() => EquipmentLang.T("equipment.effect.skill_gain", "Skill gain"), t.SkillGainPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_party_damage_within_15_m", "Party damage in 15 m") : EquipmentLang.T("equipment.effect.party_damage_within_15_m", "Party damage within 15 m"),
                t.AuraDamagePercent, Format.Percent);
            // Negated discount, so a PieceCostDiscountPercent of 0.2 shows as "-20%".
            Add(() => EquipmentLang.T("equipment.effect.build_material_cost", "Nonrefundable build costs"), -t.PieceCostDiscountPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.build_range", "Build range"),
                t.BuildRangeAdd, Format.Meters, compactKey: "build_range");
            Add(() => EquipmentLang.T("equipment.effect.snap_range", "Snap range"),
                t.SnapRangePercent, Format.Percent, compactKey: "snap_range");
            Add(() => EquipmentLang.T("equipment.effect.build_time", "Build time"),
                -t.BuildTimeReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.structural_support", "Structural support"), t.StructuralSupportPercent, Format.Percent);
            // Unsigned degrees: 15 renders "15°".
            Add(() => EquipmentLang.T("equipment.effect.build_rotation_step", "Build rotation step"), t.RotationStepDegrees, Format.Degrees);

            // ExactMeters drops the plus sign, so a range of 8 renders "8" in the meters template.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_structural_stress_display_range", "Stress display range") : EquipmentLang.T("equipment.effect.structural_stress_display_range", "Structural stress display range"),
                t.StressSightRange, Format.ExactMeters);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_weather_damage_to_your_structures", "Weather damage to your builds") : EquipmentLang.T("equipment.effect.weather_damage_to_your_structures", "Weather damage to your structures"),
                -t.WeatherDamageReduction, Format.Percent);
            // ExactPercent, so a RepairSplashPercent of 0.5 renders "50%" with no sign.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_repair_applied_to_pieces_within_2_m", "Repairs pieces within 2 m") : EquipmentLang.T("equipment.effect.repair_applied_to_pieces_within_2_m", "Repair applied to pieces within 2 m"),
                t.RepairSplashPercent, Format.ExactPercent);

            Add(() => EquipmentLang.T("equipment.effect.dismantle_time", "Dismantle time"),
                -t.RemovalTimeReduction, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_fuel_use_in_placed_or_repaired_fireplaces", "Fuel use in your fireplaces") : EquipmentLang.T("equipment.effect.fuel_use_in_placed_or_repaired_fireplaces", "Fuel use in placed or repaired fireplaces"),
                -t.FuelBurnRateReduction, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_comfort_from_furniture_you_place", "Comfort of furniture you place") : EquipmentLang.T("equipment.effect.comfort_from_furniture_you_place", "Comfort from furniture you place"),
                t.ComfortAdd, Format.Percent);
            // Exact renders the bare number, so 4 pieces show as "4".
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_pieces_per_hold_one_per_0_3_s", "Pieces per hold (every 0.3 s)") : EquipmentLang.T("equipment.effect.pieces_per_hold_one_per_0_3_s", "Pieces per hold (one per 0.3 s)"),
                t.LineLayerMax, Format.Exact);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_places_a_mirrored_piece_at_full_material_cost", "Mirror pieces at full cost") : EquipmentLang.T("equipment.effect.places_a_mirrored_piece_at_full_material_cost", "Places a mirrored piece at full material cost"),
                t.MirrorPlan ? 1f : 0f, Format.Flag);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_1_m_grid_within_6_m_of_build_preview", "1 m grid around build preview") : EquipmentLang.T("equipment.effect.1_m_grid_within_6_m_of_build_preview", "1 m grid within 6 m of build preview"),
                t.GhostGrid ? 1f : 0f, Format.Flag);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_lights_6_m_around_build_preview_at_night", "Lights 6 m around night previews") : EquipmentLang.T("equipment.effect.lights_6_m_around_build_preview_at_night", "Lights 6 m around build preview at night"),
                t.LanternGhost ? 1f : 0f, Format.Flag);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_adjust_build_preview_height_2_m_in_0_25_m_steps", "Preview height ±2 m, 0.25 m steps") : EquipmentLang.T("equipment.effect.adjust_build_preview_height_2_m_in_0_25_m_steps", "Adjust build preview height ±2 m in 0.25 m steps"),
                t.HeightDial ? 1f : 0f, Format.Flag);
            Add(() => EquipmentLang.T("equipment.effect.build_and_repair_noise", "Build and repair noise"),
                -t.BuildNoiseReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.crop_growth_speed", "Crop growth speed"), t.CropGrowthSpeedPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_chance_to_keep_planted_seed", "Seed saved chance") : EquipmentLang.T("equipment.effect.chance_to_keep_planted_seed", "Chance to keep planted seed"),
                t.SeedPreserveChance, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_chance_for_one_extra_harvest_item", "Extra harvest chance") : EquipmentLang.T("equipment.effect.chance_for_one_extra_harvest_item", "Chance for one extra harvest item"),
                t.ExtraHarvestChance, Format.Percent);

            Add(() => EquipmentLang.T("equipment.effect.crop_growth_speed_in_rain", "Crop growth speed in rain"), t.RainGrowthSpeedPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_prevents_crop_wilt_from_hail_and_frost", "Crops resist hail and frost") : EquipmentLang.T("equipment.effect.prevents_crop_wilt_from_hail_and_frost", "Prevents crop wilt from hail and frost"),
                t.HardySeedbed ? 1f : 0f, Format.Flag);
            Add(() => EquipmentLang.T("equipment.effect.plant_spacing", "Plant spacing"), t.PlantSpacing, Format.ExactMeters);
            Add(() => EquipmentLang.T("equipment.effect.planting_time", "Planting time"),
                -t.PlantingTimeReduction, Format.Percent);

            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_crops_from_one_sweep_ripen_within_2_of_each_other", "One sweep ripens within 2%") : EquipmentLang.T("equipment.effect.crops_from_one_sweep_ripen_within_2_of_each_other", "Crops from one sweep ripen within 2% of each other"),
                t.EvenStand ? 1f : 0f, Format.Flag);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_wild_plant_respawn_speed_within_20_m", "Wild regrowth within 20 m") : EquipmentLang.T("equipment.effect.wild_plant_respawn_speed_within_20_m", "Wild plant respawn speed within 20 m"),
                t.WildRespawnSpeedPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.creature_damage_to_crops", "Creature damage to crops"),
                -t.CropDamageReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.highlights_ripe_crops_within_20_m", "Highlights ripe crops within 20 m"), t.RipeMarker ? 1f : 0f, Format.Flag);

            // Stored as is and rendered with Multiplier, so 1.5 shows as "×1.5". Only an amount
            // near 0 is dropped.
            Add(() => EquipmentLang.T("equipment.effect.tilth_duration", "Tilth duration"), t.TilthDurationMult, Format.Multiplier);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_shows_whether_seeds_grow_in_this_biome", "Shows seeds suited to the biome") : EquipmentLang.T("equipment.effect.shows_whether_seeds_grow_in_this_biome", "Shows whether seeds grow in this biome"),
                t.SeedSense ? 1f : 0f, Format.Flag);
            Add(() => EquipmentLang.T("equipment.effect.harvests_ripe_crops_in_a_3_3_area", "Harvests ripe crops in a 3×3 area"), t.ReaperSweep ? 1f : 0f, Format.Flag);
            Add(() => EquipmentLang.T("equipment.effect.crop_growth_speed_at_night", "Crop growth speed at night"), t.MoonGrowthSpeedPercent, Format.Percent);

            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_beehive_production_within_12_m_of_crops", "Hives within 12 m of crops") : EquipmentLang.T("equipment.effect.beehive_production_within_12_m_of_crops", "Beehive production within 12 m of crops"),
                t.BeehiveSpeedPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.cultivating_stamina_cost", "Cultivating stamina cost"),
                -t.CultivateStaminaReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.fish_bite_wait", "Fish bite wait"),
                -t.FishBiteWaitReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.rare_catch_chance", "Rare catch chance"), t.RareCatchChancePercent, Format.Percent, compactKey: "rare_catch_chance");

            Add(() => EquipmentLang.T("equipment.effect.fish_escape_chance", "Fish escape chance"), -t.LineEscapeReduction, Format.Percent, compactKey: "fish_escape_chance");
            Add(() => EquipmentLang.T("equipment.effect.line_break_chance", "Line break chance"),
                -t.LineBreakReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.reel_speed", "Reel speed"), t.ReelSpeedPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.cast_distance", "Cast distance"), t.CastDistancePercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.chance_to_keep_bait", "Chance to keep bait"), t.BaitPreserveChance, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.fish_weight", "Fish weight"), t.FishWeightPercent, Format.Percent);

            Add(() => EquipmentLang.T("equipment.effect.fishing_stamina_cost", "Fishing stamina cost"),
                -t.FishingStaminaReduction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.fish_bite_rate_at_night", "Fish bite rate at night"), t.NightBiteRatePercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.catch_chance_in_a_storm", "Catch chance in a storm"), t.StormCatchChancePercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.fishing_splash_noise", "Fishing splash noise"),
                -t.SplashNoiseReduction, Format.Percent);
            // Signed seconds: a HookWindowAdd of 0.5 renders "+0.5".
            Add(() => EquipmentLang.T("equipment.effect.time_to_hook_a_fish", "Time to hook a fish"),
                t.HookWindowAdd, Format.Seconds);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_fishing_float_lights_up_at_night", "Float glows at night") : EquipmentLang.T("equipment.effect.fishing_float_lights_up_at_night", "Fishing float lights up at night"),
                t.BrightFloat ? 1f : 0f, Format.Flag);

            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_reduces_fishing_disruption_from_waves", "Less wave disruption when fishing") : EquipmentLang.T("equipment.effect.reduces_fishing_disruption_from_waves", "Reduces fishing disruption from waves"),
                t.SteadyDeck ? 1f : 0f, Format.Flag);
            Add(() => EquipmentLang.T("equipment.effect.fishing_bite_radius", "Fishing bite radius"), t.BiteRadiusPercent, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.detection_range_at_sea", "Detection range at sea"),
                -t.SeaDetectionReduction, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_fishing_cold_protection", "Prevents cold when fishing by fire") : EquipmentLang.T("equipment.effect.fishing_cold_protection", "Removes cold and freezing while fishing near a fire"),
                t.HearthAngler ? 1f : 0f, Format.Flag);
            Add(() => EquipmentLang.T("equipment.effect.rarity_find_chance", "Rarity find chance"), t.RarityFindChance, Format.Percent);
        }

        /// <summary>
        /// Gem totals hold several effects as multiplicative factors. Those factors have 1
        /// subtracted so that a factor of 1 becomes 0 and is dropped. Rows whose text and unit
        /// match ones added from inscription totals merge with them.
        /// </summary>
        internal void Add(GemStatTotals t)
        {
            // A DamageMult of 1.2 becomes 0.2 and renders "+20%"; a factor of 0.9 renders "-10%".
            Add(() => EquipmentLang.T("equipment.effect.weapon_damage", "Weapon damage"),
                t.DamageMult - 1f, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.attack_speed", "Attack speed"),
                t.AttackSpeedMult - 1f, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.sneak_attack_damage", "Sneak attack damage"),
                t.SneakMult - 1f, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.damage_to_elites", "Damage to elites"),
                t.EliteMult - 1f, Format.Percent);

            // Flat elemental damage, signed under the default unit.
            Add(() => EquipmentLang.T("equipment.effect.fire_damage", "Fire damage"), t.Fire);
            Add(() => EquipmentLang.T("equipment.effect.frost_damage", "Frost damage"), t.Frost);
            Add(() => EquipmentLang.T("equipment.effect.lightning_damage", "Lightning damage"), t.Lightning);
            // A separate row from the three single elements; nothing here spreads it into them.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_damage_of_each_element", "Each element damage") : EquipmentLang.T("equipment.effect.damage_of_each_element", "Damage of each element"),
                t.AllElements);

            Add(() => EquipmentLang.T("equipment.effect.poison_damage_on_hit", "Poison damage on hit"),
                t.PoisonPerSec, Format.PerSecond);
            // Duration keeps the longest contribution instead of summing: 3 and 5 leave 5, shown
            // unsigned in the seconds template.
            Add(() => EquipmentLang.T("equipment.effect.poison_duration_on_hit", "Poison duration on hit"),
                t.PoisonSeconds, Format.ExactSeconds, largest: true);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_max_health_restored_on_hit", "Heal on hit (max health)") : EquipmentLang.T("equipment.effect.max_health_restored_on_hit", "Max health restored on hit"),
                t.HealOnHitPercent, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_stamina_restored_on_hit", "Stamina on hit") : EquipmentLang.T("equipment.effect.stamina_restored_on_hit", "Stamina restored on hit"), t.StaminaOnHit);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_damage_returned_as_health", "Damage healed") : EquipmentLang.T("equipment.effect.damage_returned_as_health", "Damage returned as health"),
                t.LifestealPercent, Format.Percent);

            // Same text and unit as the inscription Armor row, so the two totals add together.
            Add(() => EquipmentLang.T("equipment.effect.armor", "Armor"), t.ArmorAdd);
            Add(() => EquipmentLang.T("equipment.effect.max_health", "Max health"), t.MaxHealth);
            Add(() => EquipmentLang.T("equipment.effect.max_stamina", "Max stamina"), t.MaxStamina);
            Add(() => EquipmentLang.T("equipment.effect.max_eitr", "Max eitr"), t.MaxEitr);
            // Merges with the inscription row of the same text and unit. Because the label has no
            // compact variant, this holds in both modes.
            Add(() => EquipmentLang.T("equipment.effect.fire_resistance", "Fire resistance"), t.FireResist, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.frost_resistance", "Frost resistance"), t.FrostResist, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.lightning_resistance", "Lightning resistance"), t.LightningResist, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.poison_resistance", "Poison resistance"), t.PoisonResist, Format.Percent);
            // A row of its own; it is not added into the four single resistance rows above.
            Add(() => EquipmentLang.T("equipment.effect.all_resistances", "All resistances"), t.AllResist, Format.Percent);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_health_regeneration", "Health regen") : EquipmentLang.T("equipment.effect.health_regeneration", "Health regeneration"),
                t.HealthRegen, Format.PerSecond);
            // Same label variants and unit as the inscription stamina regeneration row, so both
            // sources sum in one per-second row.
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_stamina_regeneration", "Stamina regen") : EquipmentLang.T("equipment.effect.stamina_regeneration", "Stamina regeneration"),
                t.StaminaRegen, Format.PerSecond);
            Add(() => EquipmentLang.T("equipment.effect.food_healing", "Food healing"), t.FoodHealPercent, Format.Percent);

            Add(() => EquipmentLang.T("equipment.effect.block_force", "Block force"),
                t.BlockForceMult - 1f, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.shield_armor", "Shield armor"),
                t.ShieldArmorMult - 1f, Format.Percent);
            // Factor below 1 means cheaper blocking: 0.8 becomes -0.2, "-20%". It sums with the
            // inscription row of the same text, which stores its reduction already negated.
            Add(() => EquipmentLang.T("equipment.effect.block_stamina_cost", "Block stamina cost"),
                t.BlockStaminaMult - 1f, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.parry_window", "Parry window"),
                t.ParryWindowMult - 1f, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.armor_while_blocking", "Armor while blocking"),
                t.ArmorWhileBlockingMult - 1f, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.burn_damage_to_attackers", "Burn damage to attackers"),
                t.BurnPerSec, Format.PerSecond);
            Add(() => EquipmentLang.T("equipment.effect.burn_duration_on_attackers", "Burn duration on attackers"),
                t.BurnSeconds, Format.ExactSeconds, largest: true);
            // The slow fraction is negated, so 0.3 renders "-30%" on attacker movement speed.
            Add(() => EquipmentLang.T("equipment.effect.attacker_movement_speed", "Attacker movement speed"),
                -t.SlowFraction, Format.Percent);
            Add(() => EquipmentLang.T("equipment.effect.slow_duration_on_attackers", "Slow duration on attackers"),
                t.SlowSeconds, Format.ExactSeconds, largest: true);
            // Any positive ParryCleanse becomes 1, and largest keeps the total at 1 however many
            // sources add it.
            Add(() => EquipmentLang.T("equipment.effect.parry_removes_poison", "Parry removes poison"),
                t.ParryCleanse > 0f ? 1f : 0f, Format.Flag, largest: true);
            Add(() => _compact ? EquipmentLang.T("equipment.tip_effect_health_restored_on_parry", "Heal on parry") : EquipmentLang.T("equipment.effect.health_restored_on_parry", "Health restored on parry"),
                t.ParryHeal);
            Add(() => EquipmentLang.T("equipment.effect.ally_block_in_shield_aura", "Ally block in shield aura"),
                t.AuraBlockPercent, Format.Percent);
            // The widest radius wins instead of radii adding up.
            Add(() => EquipmentLang.T("equipment.effect.shield_aura_range", "Shield aura range"),
                t.AuraRadius, Format.ExactMeters, largest: true);

            Add(() => EquipmentLang.T("equipment.effect.parry_spark_damage", "Parry spark damage"), t.ParrySparkDamage);
            Add(() => EquipmentLang.T("equipment.effect.parry_spark_range", "Parry spark range"),
                t.ParrySparkRadius, Format.ExactMeters, largest: true);
            Add(() => EquipmentLang.T("equipment.effect.ally_healing_in_shield_aura", "Ally healing in shield aura"),
                t.AllyHealPerSec, Format.PerSecond);
            Add(() => EquipmentLang.T("equipment.effect.ally_healing_range", "Ally healing range"),
                t.AllyHealRadius, Format.ExactMeters, largest: true);
        }

        // A chance is a ceiling — ring under ring is still one roll, so it
        // takes the best copy rather than stacking.
        internal void AddAffliction(InscriptionDef def)
        {
            // Only the three ids listed produce a row; any other id adds nothing. Each row is kept
            // at the highest chance seen and shown unsigned, so a chance of 0.15 renders "15%".
            switch (def.Id)
            {
                case "I103":
                    Add(() => EquipmentLang.T("equipment.effect.hush_chance_on_hit", "Hush chance on hit"),
                        def.AfflictionChance, Format.ExactPercent, largest: true);
                    break;
                case "I104":
                    Add(() => EquipmentLang.T("equipment.effect.silence_chance_on_hit", "Silence chance on hit"),
                        def.AfflictionChance, Format.ExactPercent, largest: true);
                    break;
                case "I105":
                    Add(() => EquipmentLang.T("equipment.effect.blind_chance_on_hit", "Blind chance on hit"),
                        def.AfflictionChance, Format.ExactPercent, largest: true);
                    break;
            }
        }

        /// <summary>
        /// Walks _order so rows come out in the order they were first added. Totals that were
        /// merged back to near zero are skipped here even though their keys remain stored.
        /// </summary>
        internal KeyValuePair<string, string>[] Rows()
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            foreach ((string Label, Format Unit) in _order)
            {
                float amount = _effects[(Label, Unit)];
                // Catches cancellation, for example +0.1 from one source and -0.1 from another on
                // the same key.
                if (Math.Abs(amount) < 0.00001f) continue;
                rows.Add(new KeyValuePair<string, string>(Label, Value(amount, Unit)));
            }
            return rows.ToArray();
        }

        /// <summary>
        /// Reflects only what was added before this call.
        /// </summary>
        internal string Summary() => Summary(Rows());

        /// <summary>
        /// Static so that callers can join rows built elsewhere; it uses nothing from an instance.
        /// </summary>
        internal static string Summary(IEnumerable<KeyValuePair<string, string>> rows)
        {
            List<string> fragments = new List<string>();
            foreach (KeyValuePair<string, string> row in rows)
            {
                // An empty value, as Flag rows have, yields the bare label with no trailing space.
                fragments.Add(row.Value.Length == 0 ? row.Key : $"{row.Key} {row.Value}");
            }
            // An empty input gives an empty string.
            return string.Join(" · ", fragments);
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point whatever the system locale is. Both
        /// number texts are built up front, and each branch uses at most one of them.
        /// </summary>
        private static string Value(float amount, Format unit)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Three sections: positive gets a forced plus, negative a minus, and zero plain "0".
            // Up to two decimals are kept, so 1.234 gives "+1.23". A value that rounds to zero
            // uses the third section.
            string signed = amount.ToString("+0.##;-0.##;0", culture);
            // A single section, so negatives still get a minus, but positives carry no plus: 2.5
            // gives "2.5".
            string unsigned = amount.ToString("0.##", culture);
            switch (unit)
            {
                case Format.Percent:
                    // Scales before formatting so the sign rules apply to the percentage: -0.125
                    // gives "-12.5%".
                    return (amount * 100f).ToString("+0.##;-0.##;0", culture) + "%";
                case Format.ExactPercent:
                    // 0.25 gives "25%", and 0.3333 gives "33.33%".
                    return (amount * 100f).ToString("0.##", culture) + "%";
                // The signed text is passed as the argument, with "{0} min" as the fallback
                // template.
                case Format.Minutes: return EquipmentLang.T("equipment.effect_minutes", "{0} min", signed);
                case Format.Seconds: return EquipmentLang.T("equipment.effect_seconds", "{0} s", signed);
                // Shares the seconds template with Seconds but passes the unsigned text.
                case Format.ExactSeconds: return EquipmentLang.T("equipment.effect_seconds", "{0} s", unsigned);
                case Format.Meters: return EquipmentLang.T("equipment.effect_meters", "{0} m", signed);
                case Format.ExactMeters: return EquipmentLang.T("equipment.effect_meters", "{0} m", unsigned);
                case Format.PerSecond: return EquipmentLang.T("equipment.effect_per_second", "{0}/s", signed);
                // Returns just the number, with no template and no unit.
                case Format.Exact: return unsigned;
                case Format.Kilograms: return EquipmentLang.T("equipment.tip_effect_kg", "{0} kg", signed);
                case Format.Degrees: return unsigned + "°";
                // Empty so that Summary prints only the label for active flags.
                case Format.Flag: return "";
                // Uses the unsigned text, so a factor of 2 shows as "×2".
                case Format.Multiplier: return "×" + unsigned;
                // Reached for Format.Add and any other unit without a case, giving the signed
                // number alone.
                default: return signed;
            }
        }
    }
}
