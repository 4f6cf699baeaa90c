/*
 * Holds the trinket arithmetic as fixed multipliers, a test for a restarted rested timer, the
 * extended rested duration, a night damage factor and a chance-based extra forage yield.
 */
namespace CyriBex.Equipment;

// Pure calculations behind the trinket effects.
public static class TrinketRules
{
    public const float RestedDurationMultiplier = 1.1f;
    public const float SwimSpeedMultiplier = 1.15f;
    public const float SwimStaminaMultiplier = 0.9f;
    public const float MiningDamageMultiplier = 1.2f;
    public const float RunStaminaMultiplier = 0.9f;
    public const float BlockPowerMultiplier = 1.1f;
    public const float ForagerExtraChance = 0.25f;

    // Only refresh the extension when the native SE_Rested timer restarts.
    public static bool RestedRefreshed(float beforeTtl, float beforeTime, float ttl, float time) =>
        time == 0f && (ttl != beforeTtl || beforeTime != time);

    /// <summary>
    /// Cape minutes become seconds before the ring applies: 600 s native plus 5 minutes gives 900
    /// s, or 990 s with the ring.
    /// </summary>
    public static float RestedDuration(
        float nativeTtl,
        float capeMinutes,
        bool hearthRing
    ) =>
        (nativeTtl + capeMinutes * 60f)
        * (hearthRing ? RestedDurationMultiplier : 1f);

    /// <summary>
    /// Reuses BlockPowerMultiplier, giving 1.1 at night and 1 by day.
    /// </summary>
    public static float WolfsbaneDamageMultiplier(bool night) =>
        night ? BlockPowerMultiplier : 1f;

    /// <summary>
    /// A roll of 0.1 gives 1; a roll of 0.25 or a negative one gives 0.
    /// </summary>
    public static int ForagerExtraYield(float roll) =>
        roll >= 0f && roll < ForagerExtraChance ? 1 : 0;
}
