using System;

namespace CyriBex.Equipment
{
    /// Tuning numbers for the special arrows, kept in one place.
    public static class ArrowRules
    {
        /// Stack size for every arrow and bolt.
        public const int StackSize = 100;

        public const int ThunderJumps = 2;
        public const float ChainFalloff = 0.6f;
        public const float ChainRange = 6f;
        public const float EmberSpreadRange = 3f;
        public const int EmberSpreads = 1;
        /// The ground patch: brief and small, so a fire arrow is a splash but never a
        /// trap or a griefing instrument.
        public const float EmberPatchRadius = 2f;
        /// <summary>
        /// Double because it is compared with the double times in EmberPatchDue.
        /// </summary>
        public const double EmberPatchSeconds = 4f;
        public const double EmberPatchInterval = 1f;
        public const float EmberPatchFireFraction = 0.25f;
        public const float RootSeconds = 2f;
        public const float SlowSeconds = 3f;
        public const float SlowRange = 3f;
        public const float SlowMultiplier = 0.6f;
        public const float AlertRange = 15f;

        /// <summary>
        /// Compared squared to avoid a root: radius 2 allows up to 4. Negative input fails, and so
        /// does NaN.
        /// </summary>
        public static bool InEmberPatch(float distanceSquared) =>
            distanceSquared >= 0f && distanceSquared <= EmberPatchRadius * EmberPatchRadius;
        /// <summary>
        /// Due from next inclusive to until exclusive: with a 1-second interval and 4 seconds,
        /// ticks come while time is before until.
        /// </summary>
        public static bool EmberPatchDue(double now, double next, double until) => now >= next && now < until;

        /// One fire arrow's share of the patch: the direct hit is separate damage.
        public static float EmberPatchFire(float impactFire)
        {
            // The negated test also rejects NaN. 40 impact fire gives 10 for the patch.
            if (!(impactFire > 0f) || float.IsInfinity(impactFire)) return 0f;
            return impactFire * EmberPatchFireFraction;
        }

        /// Enemies and aggravatable creatures are always hit; anyone else only under
        /// PvP or friendly fire, and never when friendly damage is off.
        internal static bool EmberPatchCanHit(bool enemy, bool aggravatable, bool pvp, bool hitFriendly, bool noDamageFriendly) =>
            enemy || aggravatable || (!noDamageFriendly && (pvp || hitFriendly));

        /// Chain damage by jump: the initial hit, then 60%, then 36%. Equipment
        /// scaling flows through because the caller passes the projectile's own value.
        public static float JumpDamage(float initialDamage, int jump)
        {
            // Jump 0 is the initial hit itself, at full damage.
            if (jump < 0 || jump > ThunderJumps) throw new ArgumentOutOfRangeException("jump");
            if (float.IsNaN(initialDamage) || float.IsInfinity(initialDamage) || initialDamage < 0f)
                throw new ArgumentOutOfRangeException("initialDamage");
            // 0.6 for jump 1, 0.6 squared (0.36) for jump 2.
            return initialDamage * (float)Math.Pow(ChainFalloff, jump);
        }
    }
}
