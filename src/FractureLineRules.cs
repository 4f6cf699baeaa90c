/*
 * Pure numeric rules for the fault crack: constants plus stateless functions for cooldown,
 * durability, tick timing, sampling, hit filters, damage scaling and line geometry. They take
 * plain numbers and read no scene state, so each result can be worked out by hand.
 */
using System;

namespace CyriBex.Equipment
{
    // Pure decisions for the committed terrain fault.
    public static class FractureLineRules
    {
        public const float Range = 5f, HitSpacing = .75f, Duration = 1.5f, TickInterval = .3f, DamageFactor = .35f, PushFactor = .3f, ResourceMultiplier = 2f, DurabilityFactor = 2f, Cooldown = 6f, CooldownReduction = .5f;
        public const float SurfaceBelow = .35f, SurfaceAbove = 1.2f, ProbeLift = .25f, GroundLift = .04f, GroundRayUp = 2f, GroundRayDown = 8f, VisualFade = 1f;
        public const int BranchCount = 7; public const float MainWidth = .02f, MainAmplitude = .45f, BranchWidth = .011f, BranchAmplitude = .225f, BranchLengthFactor = .5f;
        public const float PointSpacing = .55f; public const int MinPoints = 7, MaxPoints = 15; public const float MultiTargetShare = .75f;
        public static readonly float[] StartColor = { .12f,.075f,.055f,1 }, EndColor = { .07f,.045f,.035f,.95f };
        public static readonly float[,] WidthCurve = { {0,0},{.08f,.85f},{.5f,1},{.92f,.65f},{1,0} };

        /// <summary>
        /// Skill clamped to 0–100 removes up to half the cooldown: skill 50 gives 6×(1−0.25) = 4.5
        /// s.
        /// </summary>
        public static float CooldownSeconds(float skill) { float factor = Math.Max(0f, Math.Min(1f, skill / 100f)); return Cooldown * (1f - factor * CooldownReduction); }
        public static float Resource(float attackValue) { return Math.Max(0f, attackValue) * ResourceMultiplier; }
        /// <summary>
        /// Returns how far durability dropped, or zero when it did not drop.
        /// </summary>
        public static float NativeDurabilityExtra(float before, float after) { return after >= before ? 0f : (before - after); }
        /// <summary>
        /// A drain of zero or below counts as 1, and a negative rate counts as zero.
        /// </summary>
        public static float CrackDurability(float useDrain, float rate) { return (useDrain > 0f ? useDrain : 1f) * DurabilityFactor * Math.Max(0f, rate); }
        public static bool CrackAllowed(bool cooling) { return !cooling; }
        /// <summary>
        /// Never fewer than 2 samples; a 5 m span gives ceil(6.67)+1 = 8.
        /// </summary>
        public static int SampleCount(float horizontalLength) { return Math.Max(2, (int)Math.Ceiling(Math.Max(0f, horizontalLength) / HitSpacing) + 1); }
        public static float SampleFraction(int index, int count) { return count > 1 ? index / (float)(count - 1) : 0f; }
        public static float DamageLength(float dx, float dz) { return Math.Max(.1f,(float)Math.Sqrt(dx*dx+dz*dz)); }
        /// <summary>
        /// Ticks fall at multiples of TickInterval up to Duration; once nextTick passes Duration,
        /// none fire.
        /// </summary>
        public static bool TickDue(float elapsed, float nextTick) { return nextTick <= Duration && elapsed >= nextTick; }
        /// <summary>
        /// Alpha stays 1 through Duration, then falls linearly to 0 over VisualFade, e.g. 0.5 at
        /// 2.0 s.
        /// </summary>
        public static float Alpha(float elapsed) { return elapsed <= Duration ? 1f : Math.Max(0f,Math.Min(1f,(Duration+VisualFade-elapsed)/VisualFade)); }
        /// <summary>
        /// Finished needs both the full fade to have elapsed and the tick schedule to be past
        /// Duration.
        /// </summary>
        public static bool Finished(float elapsed, float nextTick) { return elapsed >= Duration+VisualFade && nextTick > Duration; }
        public static bool InsideSample(float dx,float dz,float sampleY,float pointY) { return dx*dx+dz*dz<=HitSpacing*HitSpacing && pointY>=sampleY-SurfaceBelow && pointY<=sampleY+SurfaceAbove; }
        /// <summary>
        /// Each of n&gt;1 targets takes 1/(0.75n) of full strength, e.g. 3 targets ≈ 0.44.
        /// </summary>
        public static float MultiTargetPenalty(int targets) { return targets > 1 ? 1f/(targets*MultiTargetShare) : 1f; }
        public static bool DestructibleCounts(int kind) { return kind == (int)DestructibleType.Default || kind == (int)DestructibleType.Tree; }
        public static bool StructureCounts(bool buildPiece) { return !buildPiece; }
        public static bool CreatureCounts(bool enemyOrAggravatable) { return enemyOrAggravatable; }
        public static float Push(float attackForce,float skillFactor,float forceMultiplier) { return attackForce * skillFactor * forceMultiplier * PushFactor; }
        /// <summary>
        /// Each factor applies only when its rate is positive, and the two multiply.
        /// </summary>
        public static float MissingHealthFactor(float perMissingHealth,float byHealthShare,float maxHealth,float health,float healthShare)
        { float factor=1f; if (perMissingHealth>0f) factor*=1f+(maxHealth-health)*perMissingHealth; if (byHealthShare>0f) factor*=1f+(1f-healthShare)*byHealthShare; return factor; }
        /// <summary>
        /// Attacker level adds 50% per level above 1: level 3 gives ×2.
        /// </summary>
        public static float Damage(float attackMultiplier,float skillFactor,int attackerLevel,float missingHealthFactor) { return attackMultiplier * skillFactor * DamageFactor * (1f+Math.Max(0,attackerLevel-1)*.5f) * missingHealthFactor; }
        /// <summary>
        /// One point about every 0.55 m plus one, clamped to 7–15; 5 m gives 11.
        /// </summary>
        public static int LinePointCount(float length) { return Math.Max(MinPoints,Math.Min(MaxPoints,(int)Math.Ceiling(Math.Max(0f,length)/PointSpacing)+1)); }
        public static float LineOffset(int index,int count,float length,float amplitude)
        { if(index<=0 || index>=count-1) return 0f; float f=(float)index/(count-1); float envelope=(float)(Math.Sin(f*Math.PI)*Math.Pow(1-f,.85)); float light=.75f+ProbeLift*(float)Math.Sin(index*1.79f+length*.33f); return (index%2==0?-1f:1f)*amplitude*envelope*light; }
        public static float BranchFraction(int index) { return (index+1f)/(BranchCount+1f); }
        /// <summary>
        /// BranchCount/3 is the integer 2, so lift is 0, 0.5 or 1 by index%3, giving 25°, 40° or
        /// 55°; even indices are positive and odd ones negative.
        /// </summary>
        public static float BranchAngle(int index) { float lift=index%3/(float)(BranchCount/3); return (index%2==0?1f:-1f)*(25f+30f*lift); }
        /// <summary>
        /// Earlier branches are longer: fraction 1/8 at range 5 gives 5×0.5×(0.45+0.55×0.875) ≈
        /// 2.33 m.
        /// </summary>
        public static float BranchLength(float range,float fraction) { float amplitude=MainAmplitude+PointSpacing*(1f-fraction); return range*BranchLengthFactor*amplitude; }
        public static void Rotate(float x,float z,float degrees,out float rx,out float rz)
        { double r=degrees*Math.PI/180.0; float c=(float)Math.Cos(r),s=(float)Math.Sin(r); rx=x*c+z*s; rz=-x*s+z*c; }
    }
}
