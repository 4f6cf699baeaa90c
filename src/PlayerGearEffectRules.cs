using System;

namespace CyriBex.Equipment;

static class PlayerGearEffectRules
{
	internal static float DetectionFactor(float dayReduction, float nightReduction, bool night)
	{
		var total = dayReduction + (night ? nightReduction : 0f);
		// The reduction is capped at 0.85: 0.5 by day plus 0.5 at night gives 0.15, never zero.
		return !(total > 0f) || float.IsInfinity(total) ? 1f : 1f - Math.Min(0.85f, total);
	}
	internal static float ColdPenalty(float native, float neutral, float reduction)
		=> !(native < neutral) ? native : native + (neutral - native) * reduction;
	internal static float WetExtraTime(float dt, float reduction)
		=> dt * reduction / Math.Max(0.05f, 1f - reduction);
	internal static float WeatherDamage(float damage, float reduction)
		=> damage * (1f - Math.Min(0.6f, Math.Max(0f, reduction)));

	// A non-positive or infinite radius has no in-range consumer and is rejected outright; an
	// out-of-range, non-positive, or infinite value yields zero rather than adding noise.
	internal static float NearbyValue(float distanceSquared, float radius, float value)
	{
		if (!(radius > 0f) || float.IsInfinity(radius) ||
			!(distanceSquared <= radius * radius) || !(value > 0f) || float.IsInfinity(value)) return 0f;
		return value;
	}
}
