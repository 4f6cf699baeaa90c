/*
 * Builds the area-of-effect prefabs for two support spells, each applying a personal status effect
 * cloned from one of the game's own effects. Init opens a prefab scope that defines both prefabs
 * with Build as the factory, and adds a cleanup that empties the clone table and disposes that
 * scope. Building a prefab first runs Refresh, which clones, renames and scales the donor effect
 * on first need and registers it in the ObjectDB list. BuildCopy then clones the donor's aoe
 * prefab and points it at the clone, with targeting flags taken from SupportAoeRules. MendingRules
 * supplies the tick arithmetic that Scale uses.
 */
using System;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Equipment;

public static class MendingRules
{
    /// <summary>
    /// Multiplier on the donor's heal interval: each Mending tick comes 0.875 times as far apart as
    /// the donor's.
    /// </summary>
    public const float Spacing = 0.875f;

    /// <summary>
    /// Counts the donor-interval ticks that fit into the effect's life, rounded to the nearest
    /// whole number and at least one, e.g. life 10 and interval 3 give 3.33, so 3. The negated
    /// comparisons also return 0 for NaN as well as for zero or negative input.
    /// </summary>
    public static int Ticks(float life, float interval)
    {
        if (!(life > 0f) || !(interval > 0f)) return 0;
        return Math.Max(1, (int)Math.Round(life / interval));
    }

    public static float Interval(float interval) { return interval * Spacing; }

    /// <summary>
    /// Keeps the tick count but at the shorter spacing, e.g. life 10 and interval 3 give 3 × 2.625
    /// = 7.875.
    /// </summary>
    public static float Duration(float life, float interval) { return Ticks(life, interval) * Interval(interval); }

    /// <summary>
    /// The donor's evenly spread tick (life / ticks) minus the shortened interval, e.g. 10 / 3 −
    /// 2.625 ≈ 0.708; 0 when Ticks finds no ticks.
    /// </summary>
    public static float LongestUpdate(float life, float interval)
    {
        var ticks = Ticks(life, interval);
        return ticks == 0 ? 0f : life / ticks - Interval(interval);
    }
}

public static class SupportAoeRules
{
    public const bool HitOwner = true;
    public const bool HitSame = true;
    public const bool HitFriendly = true;
    public const bool HitEnemy = false;
    public const bool HitCharacters = true;
    public const bool IgnorePvp = true;

    /// <summary>
    /// Mirrors the aoe flags that ConfigureAoe sets. The caster needs HitOwner and anyone else
    /// needs HitSame; enemies are always refused. A player who isn't the caster, with PvP off, is
    /// reached only when ignorePvp is true.
    /// </summary>
    public static bool Reaches(bool targetIsCaster, bool targetIsPlayer, bool targetIsEnemy, bool pvpEnabled, bool ignorePvp = IgnorePvp)
    {
        if (targetIsCaster ? !HitOwner : !HitSame) return false;
        if (targetIsEnemy) return false;
        if (targetIsPlayer && !pvpEnabled && !targetIsCaster) return ignorePvp;
        return true;
    }
}

// Personal status effects fed by support-spell auras. The donor effects keep their semantics, only their magnitudes
// are scaled to 60% and the Mending cadence is tightened. The clone is created from the running donor on demand.
internal static class SupportSpells
{
    /// <summary>
    /// One scaled clone per spell id, plus the ids whose donor had the wrong type.
    /// </summary>
    private static readonly SupportEffectTable<StatusEffect> table = new SupportEffectTable<StatusEffect>();
    /// <summary>
    /// Cleared by the cleanup only if it still holds the scope created in that same Init call.
    /// </summary>
    private static RuntimePrefabScope scope;

    internal static bool Off { get { return TranspileGuard.Off(typeof(SupportSpells)); } }

    internal static bool IsSupport(string id) { return SpellRules.IsSupport(id); }

    internal static string Prefab(string id) { return "MW_" + id + "_aoe"; }

    internal static string EffectName(string id) { return "MW_" + id; }

    internal static StatusEffect Effect(string id)
    {
        // Looks up the live ObjectDB rather than the table, so it finds the clone only after
        // Refresh has registered it.
        return Off ? null : ObjectDB.instance?.GetStatusEffect(EffectName(id).GetStableHashCode());
    }

    internal static bool Registered(string id)
    {
        StatusEffect ignored;
        return table.TryGet(id, out ignored);
    }

    internal static void Init()
    {
        // The local copy lets the cleanup dispose exactly this scope even if the field is later
        // replaced.
        var owned = scope = RuntimePrefabs.CreateScope("equipment support spells");
        Ledger.Add("support spell effects", () =>
        {
            table.Clear();
            if (scope == owned) scope = null;
            owned.Dispose();
        });
        foreach (var id in new[] { "WardingVeil", "MendingLight" })
        {
            var spellId = id;
            owned.Define(Prefab(spellId), parent => Build(spellId, parent));
        }
    }

    internal static void ResetHash(StatusEffect effect)
    {
        // Zeroes the private name hash that Instantiate copied from the donor, so the renamed
        // clone doesn't keep the donor's value.
        AccessTools.Field(typeof(StatusEffect), "m_nameHash").SetValue(effect, 0);
    }

    /// <summary>
    /// Cuts magnitudes to 60% (3/5), e.g. an absorb of 100 becomes 60. It returns false when the id
    /// and the effect type don't match, which Refresh treats as a permanent rejection.
    /// </summary>
    internal static bool Scale(string id, StatusEffect effect)
    {
        if (id == "WardingVeil" && effect is SE_Shield shield)
        {
            shield.m_absorbDamage = shield.m_absorbDamage * 3f / 5f;
            shield.m_absorbDamagePerSkillLevel = shield.m_absorbDamagePerSkillLevel * 3f / 5f;
            shield.m_absorbDamageWorldLevel = shield.m_absorbDamageWorldLevel * 3f / 5f;
            return true;
        }
        if (id == "MendingLight" && effect is SE_Stats stats)
        {
            stats.m_healthOverTime = stats.m_healthOverTime * 3f / 5f;
            // The heal duration is used when set; otherwise the effect's lifetime stands in.
            var life = stats.m_healthOverTimeDuration > 0f ? stats.m_healthOverTimeDuration : stats.m_ttl;
            var interval = stats.m_healthOverTimeInterval;
            // With no valid ticks the timing stays as it is, but the heal is still scaled and the
            // effect accepted.
            if (MendingRules.Ticks(life, interval) > 0)
            {
                // E.g. life 10 and interval 1 give 10 ticks over 8.75 at 0.875 apart.
                stats.m_healthOverTimeDuration = MendingRules.Duration(life, interval);
                stats.m_healthOverTimeInterval = MendingRules.Interval(interval);
            }
            return true;
        }
        return false;
    }

    internal static void Refresh()
    {
        if (Off) return;
        var db = ObjectDB.instance;
        if (db == null) return;
        foreach (var id in new[] { "WardingVeil", "MendingLight" })
        {
            // A cached clone is reused; only the first successful pass per id clones.
            if (!table.TryGet(id, out var effect))
            {
                // Rejected ids are skipped until the cleanup clears the table.
                if (table.Rejected(id)) continue;
                var donor = id == "WardingVeil" ? "Staff_shield" : "SE_Dvergr_heal";
                var original = db.GetStatusEffect(donor.GetStableHashCode());
                // A missing donor caches nothing, so a later Refresh tries again.
                if (original == null) continue;
                effect = LedgerTrack.Object(Object.Instantiate(original), "support spell effect");
                effect.name = EffectName(id);
                ResetHash(effect);
                effect.m_name = SpellRules.Find(id).Name;
                if (!Scale(id, effect))
                {
                    Object.Destroy(effect);
                    table.Reject(id);
                    MwLog.WarnOnce("Equipment.support." + id + ".donor", SpellRules.Find(id).Name + " unavailable: donor " + donor +
                        " is " + original.GetType().Name + ", an unexpected effect type");
                    continue;
                }
                table.Add(id, effect);
            }
            // Registration runs on every Refresh, also for cached clones.
            table.Register(db.m_StatusEffects, effect);
        }
    }

    internal static GameObject Build(string id, Transform parent)
    {
        return Off ? null : BuildCopy(id, parent);
    }

    private static GameObject BuildCopy(string id, Transform parent)
    {
        // Refresh must come first so that Effect can find the clone in ObjectDB; without it, no
        // prefab is built.
        Refresh();
        if (Effect(id) == null) return null;
        var ward = id == "WardingVeil";
        var original = ZNetScene.instance?.GetPrefab(ward ? "staff_shield_aoe" : "DvergerStaffHeal_aoe");
        // The donor aoe prefab must exist and carry an Aoe component, or no clone is made.
        if (original == null || original.GetComponent<Aoe>() == null) return null;
        var clone = RuntimePrefabs.Clone(original, parent);
        ConfigureAoe(clone.GetComponent<Aoe>(), id);
        return clone;
    }

    private static void ConfigureAoe(Aoe aoe, string id)
    {
        aoe.m_statusEffect = EffectName(id);
        // Empties the boss and player alternatives so that every target gets the same clone.
        aoe.m_statusEffectIfBoss = aoe.m_statusEffectIfPlayer = "";
        aoe.m_useAttackSettings = true;
        aoe.m_hitOwner = SupportAoeRules.HitOwner;
        aoe.m_hitSame = SupportAoeRules.HitSame;
        aoe.m_hitFriendly = SupportAoeRules.HitFriendly;
        aoe.m_hitEnemy = SupportAoeRules.HitEnemy;
        aoe.m_hitCharacters = SupportAoeRules.HitCharacters;
        aoe.m_ignorePVP = SupportAoeRules.IgnorePvp;
    }
}
