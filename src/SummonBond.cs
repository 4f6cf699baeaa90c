/*
 * Sets summon strength and limits. SummonCastTable keeps one record per ability object, holding
 * the caster, allowed prefabs and bonuses computed when the cast is recorded. TryBirth hands those
 * bonuses to a matching spawn. SummonRules is stateless: Effective turns a preset name, item
 * quality and percentage settings into stars, lifetime and limit factor. Plan passes those to
 * Transform, which rewrites a skill-level table with shifted levels and per-owner and world caps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CyriBex.Equipment
{
    /// <summary>
    /// Values fixed at cast time: damage multiplier from 1 to 2, shield amount, and shield duration
    /// in seconds.
    /// </summary>
    public sealed class SummonBirth { public float Damage; public float Shield; public int Seconds; }

    public sealed class SummonCastTable
    {
        private sealed class Cast
        {
            internal long Caster; internal HashSet<string> Prefabs; internal SummonBirth Birth;
        }
        /// <summary>
        /// Weak keys let ability objects be collected without explicit removal; Clear swaps in a
        /// fresh table instead of removing entries.
        /// </summary>
        private ConditionalWeakTable<object, Cast> _casts = new ConditionalWeakTable<object, Cast>();
        public void Clear() { _casts = new ConditionalWeakTable<object, Cast>(); }
        /// <summary>
        /// The first record for an ability wins and later ones are ignored. Shield uses a health of
        /// 100, so it equals the clamped percentage; Balanced with bonus 10 gives 35.
        /// </summary>
        public void Record(object ability, long caster, IEnumerable<string> prefabs,
            string preset, float empower, float shield, float skill)
        {
            Cast exists;
            if (_casts.TryGetValue(ability, out exists)) return;
            _casts.Add(ability, new Cast { Caster = caster, Prefabs = new HashSet<string>(prefabs, StringComparer.Ordinal),
                Birth = new SummonBirth {
                    Damage = SummonRules.Damage(preset, empower, skill),
                    Shield = SummonRules.Shield(preset, shield, 100f),
                    Seconds = SummonRules.ShieldSeconds(preset, shield)
                } });
        }
        /// <summary>
        /// Succeeds only for an owned spawn that is not yet born, with savedFollow and message
        /// false. The caster must match the recording and the prefab must be in the recorded set,
        /// compared ordinally. Every match gets the same SummonBirth object.
        /// </summary>
        public bool TryBirth(object ability, long caster, string prefab, bool owned,
            bool born, bool savedFollow, bool message, out SummonBirth birth)
        {
            birth = null;
            Cast cast;
            if (ability == null || !owned || born || savedFollow || message
                || !_casts.TryGetValue(ability, out cast) || cast.Caster != caster
                || !cast.Prefabs.Contains(prefab)) return false;
            birth = cast.Birth;
            return true;
        }
    }

    public sealed class SummonLevel { public int Skill; public int Threshold; public int Level; public int Limit; }
    public sealed class SummonTransform
    {
        public List<SummonLevel> Levels;
        public int PerOwner; public int World;
        public bool WeaponLevelLimit;
    }
    public sealed class SummonPreset
    {
        public readonly string Name; public readonly int Stars; public readonly int Ceiling;
        public readonly int ShieldSeconds;
        public readonly float Lifetime; public readonly float Limit;
        public readonly float Damage; public readonly float Shield;
        public SummonPreset(string name, int stars, float lifetime, int ceiling, float limit,
            float damage, float shield, int seconds)
        { Name = name; Stars = stars; Lifetime = lifetime; Ceiling = ceiling; Limit = limit; Damage = damage; Shield = shield; ShieldSeconds = seconds; }
    }
    public sealed class SummonEffective { public int Stars; public float Lifetime; public float Limit; }
    /// <summary>
    /// Rows holds the presets by name; its first row, Vanilla, is the fallback in Get.
    /// </summary>
    public static class SummonRules
    {
        public static readonly IReadOnlyList<SummonPreset> Rows = Array.AsReadOnly(new[] {
            new SummonPreset("Vanilla", 0, 1f, 0, 1f, 0f, 0f, 0),
            new SummonPreset("Balanced", 1, 1.5f, 0, 1.5f, 25f, 25f, 20),
            new SummonPreset("Hardcore", -1, 0.5f, 300, 0.67f, 0f, 0f, 0)
        });
        public static bool Carrier(bool staff, bool bloodMagic, bool command)
        { return staff && bloodMagic && command; }
        /// <summary>
        /// Scans rows from last to first for one whose skill threshold is met; its positive Limit
        /// replaces world as the base. With the weapon limit on, a positive weaponQuality overrides
        /// that base. For example, a matching row with Limit 2 and factor 1.5 gives a per-owner
        /// limit of 3. If no row has threshold 0, a level-1 row for weaponSkill is put first.
        /// </summary>
        public static SummonTransform Transform(IReadOnlyList<SummonLevel> source,
            Func<int, float> skill, int weaponSkill, int world, int stars, float factor,
            bool weaponLevelLimit = false, int weaponQuality = 0)
        {
            int limit = world;
            for (int i = source.Count - 1; i >= 0; i--)
                if (skill(source[i].Skill) >= source[i].Threshold)
                {
                    if (source[i].Limit <= 0) break;
                    limit = source[i].Limit;
                    break;
                }
            if (weaponLevelLimit && weaponQuality > 0) limit = weaponQuality;
            int owner = limit > 0 ? Limit(limit, factor) : 0;
            var levels = new List<SummonLevel>();
            bool zero = false;
            foreach (var row in source)
            {
                zero |= row.Threshold == 0;
                levels.Add(new SummonLevel { Skill = row.Skill, Threshold = row.Threshold,
                    Level = Level(row.Level, stars), Limit = owner });
            }
            if (!zero)
                levels.Insert(0, new SummonLevel { Skill = weaponSkill, Threshold = 0,
                    Level = Level(1, stars), Limit = owner });
            return new SummonTransform { Levels = levels, PerOwner = owner,
                World = WorldLimit(world, factor, owner),
                WeaponLevelLimit = owner <= 0 && weaponLevelLimit };
        }
        /// <summary>
        /// Returns null when nothing would change: zero stars and a limit factor of exactly 1.
        /// </summary>
        public static SummonTransform Plan(SummonEffective effective,
            IReadOnlyList<SummonLevel> source, Func<int, float> skill, int weaponSkill,
            int world, bool weaponLevelLimit, int weaponQuality)
        {
            if (effective.Stars == 0 && effective.Limit == 1) return null;
            return Transform(source, skill, weaponSkill, world,
                effective.Stars, effective.Limit, weaponLevelLimit, weaponQuality);
        }
        /// <summary>
        /// NaN and infinity return the fallback rather than a bound.
        /// </summary>
        private static float Clamp(float value, float min, float max, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback
                : Math.Max(min, Math.Min(max, value));
        }
        /// <summary>
        /// Exact, case-sensitive match; unknown or null names get Vanilla.
        /// </summary>
        public static SummonPreset Get(string name)
        {
            foreach (var row in Rows) if (row.Name == name) return row;
            return Rows[0];
        }
        /// <summary>
        /// Quality adds 0 to 3 stars and the sum stays within -1 to 3. Settings are percentages
        /// clamped to 25–400 and 50–300, defaulting to 100. For example, Hardcore with quality 2
        /// and lifetime 200 gives stars 1 and lifetime 0.5 × 2 = 1.0.
        /// </summary>
        public static SummonEffective Effective(string name, int quality, float lifetime, float limit)
        {
            var row = Get(name);
            return new SummonEffective {
                Stars = Math.Max(-1, Math.Min(3, row.Stars + Math.Max(0, Math.Min(3, quality)))),
                Lifetime = Clamp(row.Lifetime * Clamp(lifetime, 25f, 400f, 100f) / 100f, .1f, 8f, 1f),
                Limit = row.Limit * Clamp(limit, 50f, 300f, 100f) / 100f
            };
        }
        /// <summary>
        /// The long addition avoids overflow; level 5 with 2 stars gives 6.
        /// </summary>
        public static int Level(int original, int stars)
        { return (int)Math.Max(1, Math.Min(6, (long)original + stars)); }
        /// <summary>
        /// Result lies from 1 to 12 with halves rounded up, so 3 × 1.5 = 4.5 becomes 5.
        /// </summary>
        public static int Limit(int original, float factor)
        {
            return (int)Math.Round(Clamp(original * factor, 1f, 12f, 1), MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// A world limit of 0 stays 0. Otherwise the scaled value never falls below the per-owner
        /// limit or 1; world 10, factor 0.67 and per-owner 2 give 7.
        /// </summary>
        public static int WorldLimit(int original, float factor, int perOwner)
        {
            return original > 0 ? Math.Max(Math.Max(1, perOwner), (int)Math.Round(
                Clamp(original * factor, 1f, 1073741824f, 1), MidpointRounding.AwayFromZero)) : 0;
        }
        /// <summary>
        /// A non-positive original with a positive ceiling becomes that ceiling, at least 5.
        /// Otherwise the scaled value is capped by a positive ceiling and floored at 5, so 60 × 0.5
        /// gives 30.
        /// </summary>
        public static float Lifetime(float original, float factor, float ceiling)
        {
            if (original <= 0) return ceiling > 0 ? Math.Max(5, ceiling) : original;
            float value = original * factor;
            if (ceiling > 0) value = Math.Min(value, ceiling);
            return Math.Max(5, value);
        }
        /// <summary>
        /// One plus (preset + bonus) percent scaled by skill percent, kept from 1 to 2. Balanced,
        /// bonus 15 and skill 50 give 1 + 0.4 × 0.5 = 1.2.
        /// </summary>
        public static float Damage(string preset, float bonus, float skill)
        {
            return Clamp(1 + (Get(preset).Damage + Clamp(bonus, 0f, 100f, 0f))
                / 100f * Clamp(skill, 0f, 100f, 0f) / 100f, 1, 2, 1);
        }
        /// <summary>
        /// The percentage fraction is capped at 1 and health is floored at 0.
        /// </summary>
        public static float Shield(string preset, float bonus, float health)
        {
            return Math.Max(0, health) * Clamp((Get(preset).Shield + Clamp(bonus, 0f, 100f, 0f))
                / 100f, 0, 1, 0);
        }
        /// <summary>
        /// Any positive shield percentage gives the preset's duration, or 15 seconds when it has
        /// none, so Vanilla with bonus 10 gives 15.
        /// </summary>
        public static int ShieldSeconds(string preset, float bonus)
        {
            return Get(preset).Shield + Clamp(bonus, 0f, 100f, 0f) > 0
                ? (Get(preset).ShieldSeconds > 0 ? Get(preset).ShieldSeconds : 15) : 0;
        }
        /// <summary>
        /// Stored in thousandths from 1000 to 2000, so 1.25 becomes 1250.
        /// </summary>
        public static int EncodeDamage(float factor)
        {
            return (int)Math.Round(Clamp(factor, 1f, 2f, 1f) * 1000f);
        }
        /// <summary>
        /// Clamps before dividing, so any int maps into 1.0 to 2.0.
        /// </summary>
        public static float DecodeDamage(int value)
        {
            return Math.Max(1000, Math.Min(2000, value)) / 1000f;
        }
        /// <summary>
        /// At least 1. When max exceeds min it gives max minus 1, otherwise min: (2, 5) gives 4 and
        /// (3, 3) gives 3.
        /// </summary>
        public static int Births(int min, int max) { return Math.Max(1, max > min ? max - 1 : min); }
        /// <summary>
        /// The cast must be no later than now and at most 10 earlier; a NaN difference fails.
        /// </summary>
        public static bool CanStamp(bool registered, bool owned, bool born,
            double cast, double now)
        { return registered && owned && !born && !double.IsNaN(now - cast)
            && now >= cast && now - cast <= 10; }
    }
}
