/*
 * Collects the pure rules behind the moves: which families have which move, when a secondary may
 * start and what it costs, how hits are tagged with a family, how pierces, pulses and bleeds are
 * sized, and how travel is spread over frames. The functions keep no state; MoveBase, the move
 * classes and MoveCombat pass in the game values.
 */
using System;

namespace CyriBex.Equipment;

public static class MoveRules
{
    /// <summary>
    /// Times are in seconds and distances in meters; some constants also serve as plain factors,
    /// such as PierceFalloff in VolleyDrawStamina and ContactRadius as the atgeir pulse factor.
    /// </summary>
    public const float SurgeSeconds = 3f, FullDraw = 1f, PierceFalloff = 0.8f, ProjectileWait = 1.5f, ReleaseWait = 1.5f;
    public const float ContactRadius = 0.6f, BodyClearance = 0.05f, LungeRange = 6, LungeSeconds = 0.2f;
    public const float SlamDistance = 8, SlamSeconds = 0.4f, KickForce = 2, HeightBand = 2.5f;
    public const float SweepSeconds = 1.5f, SweepRadius = 3.5f, SunderSeconds = 5, SunderMultiplier = 1.2f;
    public const float BleedSeconds = 5, BleedInterval = 1, BleedTotalFactor = 0.4f;
    public static bool HasMove(WeaponFamily family) => family is WeaponFamily.Axe or WeaponFamily.Pickaxe or WeaponFamily.Fist || ReplacesMelee(family) || Ranged(family);
    public static bool Ranged(WeaponFamily family) => family == WeaponFamily.Spear || Charges(family);
    public static bool Charges(WeaponFamily family) => family is WeaponFamily.Bow or WeaponFamily.Crossbow or WeaponFamily.Staff;
    /// <summary>
    /// True only when the module owns the dispatch and the family is axe or fist.
    /// </summary>
    public static bool InterceptsMeleeDispatch(WeaponFamily family, bool moduleOwned) => moduleOwned && family is WeaponFamily.Axe or WeaponFamily.Fist;
    /// <summary>
    /// A pending launch fires in exactly one phase: the prefix call when the dispatch was
    /// intercepted, otherwise the non-prefix call.
    /// </summary>
    public static bool LaunchPending(bool pending, bool intercepted, bool prefix) => pending && intercepted == prefix;
    public static bool NeedsCharge(string primaryAnimation, string secondaryAnimation, bool secondaryIsPlaceholder = false)
        => !string.IsNullOrEmpty(primaryAnimation) && (string.IsNullOrEmpty(secondaryAnimation) || secondaryIsPlaceholder);
    public static bool BorrowsPrimary(WeaponFamily family) => family is WeaponFamily.Pickaxe or WeaponFamily.Sledge || Charges(family);
    /// <summary>
    /// Up to three arrows, never below zero.
    /// </summary>
    public static int VolleyCount(int arrows) => Math.Max(0, Math.Min(3, arrows));
    /// <summary>
    /// Angles are 5 degrees apart and centered: three arrows get −5, 0 and 5; two get −2.5 and 2.5.
    /// </summary>
    public static float VolleyAngle(int index, int count) => (index - (count - 1) * .5f) * 5;
    /// <summary>
    /// Full skill cuts draw stamina by 80%; drain 10 over 1 s at skill 0.5 costs 10 × 1 × 0.6 = 6.
    /// </summary>
    public static float VolleyDrawStamina(float modifiedDrain, float drawDuration, float skillFactor)
        => Math.Max(0, modifiedDrain) * Math.Max(0, drawDuration) * (1 - PierceFalloff * skillFactor);
    public static bool ReleasePending(bool ownerValid, bool sameWeapon, bool done, float elapsed)
        => ownerValid && sameWeapon && !done && elapsed >= 0 && elapsed < ReleaseWait;
    public static bool SurgeActive(float elapsed) => elapsed < SurgeSeconds;
    /// <summary>
    /// Charging families cannot arm mid-draw, a bow not while a release is pending, and a crossbow
    /// or any reload-requiring weapon only when loaded.
    /// </summary>
    public static bool CanArm(WeaponFamily family, bool loaded, bool drawing,
        bool releasePending = false, bool requiresReload = false)
        => !(Charges(family) && drawing) && !(family == WeaponFamily.Bow && releasePending)
           && (!(family == WeaponFamily.Crossbow || requiresReload) || loaded);
    public static bool ActionReady(bool inPlace, bool blocking, bool minorAction, bool staggered,
        bool knockedBack, bool attached, bool dodging, bool canMove, bool attacking, bool canChain, bool moveBlocks)
        => !inPlace && !blocking && !minorAction && !staggered && !knockedBack && !attached && !dodging && canMove && (!attacking || canChain) && !moveBlocks;
    /// <summary>Public start predicate, including weapon state and unmodified max-resource checks.</summary>
    public static bool SecondaryReady(WeaponFamily family, bool loaded, bool drawing, bool releasePending, bool requiresReload,
        bool hasAmmo, bool actionAllowed, bool resourcesReady, bool cooling)
        => CanArm(family, loaded, drawing, releasePending, requiresReload) && hasAmmo && actionAllowed && resourcesReady && !cooling;
    /// <summary>
    /// Skill trims up to 33% off the cost and health-return credit is subtracted: cost 20, skill
    /// 0.5, 10 health missing at 0.5 return gives 16.7 − 5 = 11.7; the result can go negative.
    /// </summary>
    public static float StartStamina(float modifiedCost, float skillFactor, float missingHealth, float returnPerMissingHealth)
        => modifiedCost * (1 - 0.33f * skillFactor) - missingHealth * Math.Max(0, returnPerMissingHealth);
    /// <summary>
    /// A surge or a zero primary cost makes arming free.
    /// </summary>
    public static float StaffArmEitr(float primaryCost, float skillFactor, bool surging)
        => surging || primaryCost <= 0 ? 0 : primaryCost * (1 - 0.33f * skillFactor);
    /// <summary>
    /// Each resource needs a 0.1 margin above its cost; a nonzero eitr cost also needs a positive
    /// eitr maximum.
    /// </summary>
    public static bool StartResourcesReady(float staminaCost, float stamina, float eitrCost, float eitr, float maxEitr)
        => (staminaCost <= 0 || stamina > staminaCost + .1f) && (eitrCost == 0 || maxEitr > 0 && eitr > eitrCost + .1f);
    /// <summary>
    /// Tags sit at −1024 minus the enum value, so a family value of 3 gives −1027.
    /// </summary>
    public static float HitTag(WeaponFamily family) => -1024 - (int)family;
    public static WeaponFamily TaggedFamily(float value)
    {
        // Check the finite value before truncating: float-to-int conversion is
        // undefined outside its range and otherwise re-tags any value above -1024.
        if (value > HitTag(WeaponFamily.Knife) || value < HitTag(WeaponFamily.Fist) || float.IsNaN(value)) return WeaponFamily.None;
        // Only an exact tag for a melee-replacing family, crossbow or fist decodes; fractional
        // values fail the equality check.
        var family = (WeaponFamily)(-1024 - value);
        return (ReplacesMelee(family) || family == WeaponFamily.Crossbow || family == WeaponFamily.Fist) && value == HitTag(family) ? family : WeaponFamily.None;
    }
    /// <summary>
    /// Total distinct targets a projectile may hit: crossbow 2, spear 3, all others 1.
    /// </summary>
    public static int PierceLimit(WeaponFamily family) => family == WeaponFamily.Crossbow ? 2 : family == WeaponFamily.Spear ? 3 : 1;
    public static float PierceFactor(WeaponFamily family, int previousHits) => family != WeaponFamily.Spear ? 1 : (float)Math.Pow(PierceFalloff, Math.Max(0, previousHits));
    public static bool ReplacesMelee(WeaponFamily family) => family is WeaponFamily.Knife or WeaponFamily.Sword
        or WeaponFamily.Mace or WeaponFamily.Unarmed or WeaponFamily.Greatsword or WeaponFamily.Battleaxe or WeaponFamily.Atgeir or WeaponFamily.Sledge;
    /// <summary>
    /// Atgeir and sledge fire three pulses, other families one. Sledge pulses fall at 0, 0.3 and
    /// 0.6 s with radii 3, 5, 7 and factors 0.7, 0.5, 0.3; atgeir pulses fall at 0.5, 1.0 and 1.5
    /// s, all 3.5 m at factor 0.6.
    /// </summary>
    public static int PulseCount(WeaponFamily family) => family is WeaponFamily.Atgeir or WeaponFamily.Sledge ? 3 : 1;
    public static float PulseTime(WeaponFamily family, int index) => family switch
    { WeaponFamily.Sledge => index * .3f, WeaponFamily.Atgeir => (index + 1) * SweepSeconds / 3, _ => 0 };
    public static float PulseRadius(WeaponFamily family, int index) => family switch
    { WeaponFamily.Sledge => 3 + 2 * index, WeaponFamily.Atgeir => SweepRadius, _ => Reach(family) };
    public static float PulseFactor(WeaponFamily family, int index) => family switch
    { WeaponFamily.Sledge => .7f - LungeSeconds * index, WeaponFamily.Atgeir => ContactRadius, _ => DamageFactor(family) };
    /// <summary>
    /// Outer radius is inclusive and inner exclusive; frontal areas accept only targets whose
    /// offset is not behind the facing.
    /// </summary>
    public static bool InArea(float distance, float height, float forwardDot, float outerRadius, float innerRadius, bool frontal)
        => distance <= outerRadius && distance > innerRadius && Math.Abs(height) <= HeightBand && (!frontal || forwardDot >= 0);
    /// <summary>
    /// Spreads 40% of the initial damage over the five ticks, so 50 damage gives 4 per tick.
    /// </summary>
    public static float BleedTick(float initialDamage) => Math.Max(0, initialDamage) * BleedTotalFactor / FractureRules.TotalTicks(BleedInterval, BleedSeconds);
    /// <summary>One ledger replaces concurrent bleeds at once; elapsed, not queried status, decides completion.</summary>
    public static bool BleedFinished(double elapsed, int done)
        => done >= FractureRules.TotalTicks(BleedInterval, BleedSeconds) || elapsed > BleedSeconds + 1;
    /// <summary>
    /// Ticks due are whole intervals elapsed, capped at five, minus those done: at 5.5 s with 3
    /// done, min(5, 5) − 3 = 2.
    /// </summary>
    public static int BleedTicksDue(double elapsed, int done)
    {
        if (elapsed < 0 || BleedFinished(elapsed, done)) return 0;
        int due = (int)Math.Floor(elapsed / BleedInterval);
        return Math.Max(0, Math.Min(FractureRules.TotalTicks(BleedInterval, BleedSeconds), due) - Math.Max(0, done));
    }
    /// <summary>
    /// Keeps the unpaid remainder of the old bleed and spreads it over a fresh full schedule
    /// together with the new tick.
    /// </summary>
    public static float MergeBleed(float tick, int done, float newTick)
    {
        int total = FractureRules.TotalTicks(BleedInterval, BleedSeconds);
        int remaining = Math.Max(0, total - Math.Max(0, done));
        return (Math.Max(0, tick) * remaining + Math.Max(0, newTick) * total) / total;
    }
    public static bool Sundered(double now, double until) => now < until;
    public static bool WeaponUsable(bool equipped, bool usesDurability, float durability) => equipped && (!usesDurability || durability > 0);
    public static float DamageFactor(WeaponFamily family) => family switch
    { WeaponFamily.Knife => 2, WeaponFamily.Mace or WeaponFamily.Greatsword => 1.5f, _ => 1 };
    public static float Reach(WeaponFamily family) => family == WeaponFamily.Greatsword ? 4 : family == WeaponFamily.Sword ? 3 : 2;
    /// <summary>
    /// Gives the share of distance for this frame's dt, clipped to what remains of the duration,
    /// with elapsed already including dt; distance 6, duration 0.2, elapsed 0.25 and dt 0.1 leave
    /// 0.05 s, so 1.5 m, and past the duration it is 0.
    /// </summary>
    public static float TravelStep(float elapsed, float dt, float distance, float duration)
        => dt <= 0 || duration <= 0 ? 0 : distance * Math.Max(0, Math.Min(dt, duration - Math.Max(0, elapsed - dt))) / duration;
    /// <summary>
    /// A negative contact means none, so the full step is taken; otherwise the step is capped at
    /// the contact distance.
    /// </summary>
    public static float LungeStop(float step, float contact) => contact < 0 ? step : Math.Max(0, Math.Min(step, contact));
    /// <summary>
    /// Player targets need PvP enabled on both sides; other targets only need to be enemies.
    /// </summary>
    public static bool CanHit(bool enemy, bool player, bool attackerPvp, bool targetPvp) => player ? attackerPvp && targetPvp : enemy;
    /// <summary>
    /// Accepts the two move aliases, then any enum name case-insensitively; empty or unknown text
    /// gives None.
    /// </summary>
    public static WeaponFamily Parse(string text)
    {
        if (string.IsNullOrEmpty(text)) return WeaponFamily.None;
        string token = text.Trim().ToLowerInvariant();
        if (token == "cleavingarc" || token == "cleaving arc") return WeaponFamily.Axe;
        if (token == "fracture" || token == "fractureline") return WeaponFamily.Pickaxe;
        return Enum.TryParse(text.Trim(), true, out WeaponFamily result) ? result : WeaponFamily.None;
    }
}

public sealed class PierceHits
{
    /// <summary>
    /// Distinct target ids, so one target is hit at most once per projectile.
    /// </summary>
    private readonly int _limit; private readonly System.Collections.Generic.HashSet<long> _targets = new();
    public int Count => _targets.Count;
    public PierceHits(WeaponFamily family) { _limit = MoveRules.PierceLimit(family); }
    /// <summary>
    /// False once the limit is reached or for a repeated target.
    /// </summary>
    public bool TryHit(long target) => Count < _limit && _targets.Add(target);
}
