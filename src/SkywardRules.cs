/*
 * Holds fixed timings and pure checks for the Skyward Thrust launch: which targets are too heavy
 * to lift, the upward launch speed, and the airborne and follow-up windows.
 */
namespace CyriBex.Equipment
{
    public static class SkywardRules
    {
        public const float Cooldown = 5f;
        public const float FollowupMultiplier = 1.5f;
        public const long MaxFlightMs = 1600L;
        public const long LandingGraceMs = 450L;

        public static bool Heavy(bool player, bool boss, float mass, float height)
        {
            return player || boss || mass >= 50f || height >= 3f;
        }

        public static float LaunchSpeed(float gravityY) => -0.5f * gravityY;

        /// <summary>
        /// The first 100 ms always count as airborne, which lets the launch leave the ground; at
        /// 1600 ms flight ends regardless.
        /// </summary>
        public static bool Airborne(long elapsedMs, bool grounded, bool descending) =>
            elapsedMs >= 0 && elapsedMs < MaxFlightMs && (elapsedMs < 100 || !grounded || !descending);

        public static bool CanFollowUp(long elapsedMs, long landingMs, bool marked,
            bool fromLauncher, bool openingThrust)
        {
            return marked && fromLauncher && !openingThrust
                && elapsedMs >= 0 && elapsedMs < landingMs + LandingGraceMs;
        }
    }
}
