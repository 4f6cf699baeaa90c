/*
 * Tuning values and pure checks for the fist flurry.
 */
using System;

namespace CyriBex.Equipment
{
    public static class FlurryRules
    {
        public const int StrikeCount = 3;
        public const float Interval = 0.4f;
        public const float Range = 2f;
        public const float DamageShare = 0.6f;
        public const float Cooldown = 4f;

        /// <summary>
        /// A negative cost counts as zero: strikes 2, stamina 5, cost 6 gives false.
        /// </summary>
        public static bool CanContinue(int strikes, float stamina, float cost)
        {
            return strikes < StrikeCount && stamina >= Math.Max(0f, cost);
        }

        public static bool Finisher(int strike)
        {
            return strike == StrikeCount;
        }

        /// <summary>
        /// forwardDot must be strictly positive, so a target exactly beside the owner is out of
        /// reach.
        /// </summary>
        public static bool InReach(float distance, float forwardDot)
        {
            return distance <= Range && forwardDot > 0f;
        }
    }
}
