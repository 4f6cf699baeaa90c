/*
 * Holds the tuning constants and pure functions that decide how dropped loot is highlighted by
 * tier: which tiers get a halo, light, pillar or label, their sizes and strengths, and how label
 * opacity fades with distance. Consider and ConsiderLight keep a fixed-capacity array of the best
 * candidates sorted in place, so a caller can feed every candidate in one pass and then use the
 * first count entries.
 */
using System;
using UnityEngine;

namespace CyriBex.Equipment;

public static class LootGlowRules
{
    public const int GlowCap = 64, LightCap = 4, LabelCap = 8;
    public const float LightMaxDistance = 20, DefaultPillarHeightRare = 0.7f, DefaultPillarHeightLegendary = 0.9f;
    public const float LabelHeight = 1.1f, DefaultPillarBrightnessRare = 0.6f, DefaultPillarBrightnessLegendary = 1f;
    public const float DefaultPillarWidthRare = 0.12f, DefaultPillarWidthLegendary = 0.28f, LabelMaxDistance = 60f, LabelFadeStart = 35f;
    public const float DefaultBobSpeed = 2, DefaultBobAmplitude = 0.06f, DefaultHaloAlpha = 0.45f, DefaultHaloDiameterCommon = 1.2f;
    public const float DefaultHaloDiameterAscendant = 1.8f, DefaultLightRangeRare = 1.6f, DefaultLightRangeAscendant = 2.4f;
    public const float DefaultLightIntensityRare = 0.45f, DefaultLightIntensityAscendant = 0.85f;
    public struct Candidate { public int Index; public float DistanceSq; public Tier Tier; }
    public static bool ShouldAttach(bool hasTier, bool headless) => hasTier && !headless;
    /// <summary>
    /// Only tiers that get a light and lie within 20 m (squared distance 400) compete, ranked by
    /// tier before distance.
    /// </summary>
    public static void ConsiderLight(Candidate[] selected, ref int count, Candidate candidate)
    {
        if (HasLight(candidate.Tier) && candidate.DistanceSq <= LightMaxDistance * LightMaxDistance) Consider(selected, ref count, candidate, true);
    }
    /// <summary>
    /// Insertion into a sorted array: the candidate walks left past entries it beats, the tail
    /// shifts right and drops its last entry when full, and a candidate that beats nothing in a
    /// full array is discarded. With capacity 4 holding distances 1, 4, 9, 16, a candidate at 5
    /// lands at index 2 and 16 falls out. Ties keep the earlier entry ahead.
    /// </summary>
    public static void Consider(Candidate[] selected, ref int count, Candidate candidate, bool tierFirst = false)
    {
        // Empty arrays, NaN and negative squared distances are ignored.
        if (selected.Length == 0 || float.IsNaN(candidate.DistanceSq) || candidate.DistanceSq < 0) return;
        int at = count;
        while (at > 0)
        {
            var other = selected[at - 1];
            bool better = tierFirst && candidate.Tier != other.Tier ? candidate.Tier > other.Tier : candidate.DistanceSq < other.DistanceSq;
            if (!better) break;
            at--;
        }
        if (at >= selected.Length) return;
        for (int i = Math.Min(count, selected.Length - 1); i > at; i--) selected[i] = selected[i - 1];
        selected[at] = candidate;
        if (count < selected.Length) count++;
    }
    public static bool HasHalo(Tier tier) => true;
    /// <summary>
    /// Linear in the tier's integer value: 1.2 at value 0, rising by 0.12 per step to 1.8 at value
    /// 5.
    /// </summary>
    public static float HaloDiameter(Tier tier) => DefaultHaloDiameterCommon + (int)tier / 5f * (DefaultHaloDiameterAscendant - DefaultHaloDiameterCommon);
    public static float HaloAlpha(Tier tier) => DefaultHaloAlpha;
    public static bool HasLight(Tier tier) => tier >= Tier.Rare;
    /// <summary>
    /// Rare starts at range 1.6 and each tier above it adds a third of the gap to 2.4; intensity
    /// follows the same pattern from 0.45 to 0.85.
    /// </summary>
    public static float LightRange(Tier tier) => HasLight(tier) ? DefaultLightRangeRare + ((int)tier - (int)Tier.Rare) / 3f * (DefaultLightRangeAscendant - DefaultLightRangeRare) : 0;
    public static float LightIntensity(Tier tier) => HasLight(tier) ? DefaultLightIntensityRare + ((int)tier - (int)Tier.Rare) / 3f * (DefaultLightIntensityAscendant - DefaultLightIntensityRare) : 0;
    public static bool HasBob(Tier tier) => true;
    public static bool HasPillar(Tier tier) => tier >= Tier.Rare;
    public static bool HasLabel(Tier tier) => tier >= Tier.Legendary;
    public static float PillarHeight(Tier tier) => HasPillar(tier) ? (HasLabel(tier) ? DefaultPillarHeightLegendary : DefaultPillarHeightRare) : 0;
    public static float PillarBrightness(Tier tier) => HasPillar(tier) ? (HasLabel(tier) ? DefaultPillarBrightnessLegendary : DefaultPillarBrightnessRare) : 0;
    public static float PillarWidth(Tier tier) => HasPillar(tier) ? (HasLabel(tier) ? DefaultPillarWidthLegendary : DefaultPillarWidthRare) : 0;
    public static bool IsLabelVisible(float distance) => distance >= 0 && distance <= LabelMaxDistance;
    public static float LabelAlpha(float distance)
    {
        // Labels are fully opaque up to 35 m and fade linearly to zero at 60 m; at 47.5 m alpha is
        // (60 − 47.5) / 25 = 0.5.
        if (distance <= 0) return 1; if (distance >= LabelMaxDistance) return 0;
        if (distance <= LabelFadeStart) return 1; return (LabelMaxDistance - distance) / (LabelMaxDistance - LabelFadeStart);
    }
    public static float BobOffset(float time, float speed = DefaultBobSpeed, float amplitude = DefaultBobAmplitude) => (float)Math.Sin(time * speed) * amplitude;
}
