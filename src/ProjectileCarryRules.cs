/*
 * Clamp returns 0 for a NaN, infinite or negative value, or a negative cap, and otherwise caps the
 * value.
 */
namespace CyriBex.Equipment;

public static class ProjectileCarryRules
{
    public static float Clamp(float value, float cap)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || cap < 0f) return 0f;
        return value > cap ? cap : value;
    }

    public static float PercentAtImpact(bool carried, bool launchMatches,
        float carriedPercent, bool liveMatches, float livePercent)
    {
        // An uncarried projectile uses the live percent, a carried one the launch percent; a false
        // match flag gives 0.
        if (!carried) return liveMatches ? livePercent : 0f;
        return launchMatches ? carriedPercent : 0f;
    }
}
