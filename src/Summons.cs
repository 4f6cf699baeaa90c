/*
 * Rewrites summoning abilities on blood-magic staffs and tracks the creatures they spawn. A
 * registry of staff carriers and spawnable creature names is built from ObjectDB and rebuilt
 * whenever the database instance or its item count changes. Before SpawnAbility.Setup runs, the
 * ability's levels and caps are rewritten and the cast is recorded; a transpiled spawn coroutine
 * then routes Tameable.Command through CommandBirth, which writes a damage factor and an optional
 * shield into the creature's ZDO. Later patches read those ZDO values to scale attack damage,
 * absorb hits and stretch lifetimes, while SummonShieldMarker polls four times a second to draw
 * spheres over shielded summons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment;

internal static class Summons
{
    /// <summary>
    /// ZDO keys are hashed from fixed strings, so every peer reads the same per-creature values:
    /// the encoded damage factor, a flag marking the creature as handled, the shield pool, and the
    /// shield expiry in milliseconds.
    /// </summary>
    private static readonly int DamageKey = "cyribex.summon.damage".GetStableHashCode();
    private static readonly int BornKey = "cyribex.summon.born".GetStableHashCode();
    private static readonly int ShieldKey = "cyribex.summon.shield".GetStableHashCode();
    private static readonly int ShieldEndKey = "cyribex.summon.shieldEnd".GetStableHashCode();
    internal static Setting<string> Preset;
    private static Setting<float> _quality;
    private static Setting<float> _lifetime;
    private static Setting<float> _limit;
    private static Setting<float> _empower;
    private static Setting<float> _shield;
    /// <summary>
    /// Caches each character's ZNetView for ShieldVisible, which the marker calls for every
    /// character on each poll. The weak table drops an entry with its character, and the whole
    /// table is replaced at shutdown and at teardown.
    /// </summary>
    private static ConditionalWeakTable<Character, ViewCache> Views = new();
    private static readonly SummonCastTable Casts = new();
    /// <summary>
    /// Carriers holds one entry per command-on-spawn ability found under a staff's attacks.
    /// Creatures and CreatureHashes hold the names and stable hashes of the prefabs those abilities
    /// spawn; the hashes are compared with ZDO.GetPrefab.
    /// </summary>
    private static readonly List<Carrier> Carriers = new();
    private static readonly HashSet<string> Creatures = new(StringComparer.Ordinal);
    private static readonly HashSet<int> CreatureHashes = new();
    /// <summary>
    /// Snapshot of the ObjectDB instance and its item count at the last Rebuild. A live count is
    /// never negative, so the starting -1 makes the first EnsureRegistry rebuild.
    /// </summary>
    private static ObjectDB _db;
    private static int _items = -1;
    private static bool _shieldWarning;

    private static ViewCache CacheView(Character character)
    {
        return new ViewCache { View = character.GetComponent<ZNetView>() };
    }

    /// <summary>
    /// Network time is used when a ZNet exists, so shield expiries written by one peer compare
    /// against the same clock on others; otherwise Unity's local Time.time is used.
    /// </summary>
    internal static double Now => ZNet.instance != null
        ? ZNet.instance.GetTime().Ticks / (double)TimeSpan.TicksPerSecond
        : Time.time;

    /// <summary>
    /// Recomputed on every read from the current settings. When the settings are null after
    /// teardown, it falls back to quality 0 and 100% lifetime and limit.
    /// </summary>
    private static SummonEffective Effective => SummonRules.Effective(Preset?.Value, (int)(_quality?.Value ?? 0),
        _lifetime?.Value ?? 100, _limit?.Value ?? 100);

    private static int Ceiling => SummonRules.Get(Preset?.Value).Ceiling;

    private sealed class ViewCache
    {
        internal ZNetView View;
    }

    private sealed class Carrier
    {
        internal GameObject Staff;
        internal string Path;
        internal SpawnAbility Ability;
    }

    internal static void Init(SettingsPage page)
    {
        Preset = page.Choice("summon_preset", "Summon preset", "Vanilla", AttackPresetRules.Names);
        _quality = page.Slider("summon_quality", "Summon quality", 0, 0, 3, 1);
        _lifetime = page.Slider("summon_lifetime", "Summon lifetime %", 100, 25, 400, 25);
        _limit = page.Slider("summon_limit", "Summon limit %", 100, 50, 300, 25);
        _empower = page.Slider("summon_empower", "Summon damage bonus % at skill 100", 0, 0, 100, 5);
        _shield = page.Slider("summon_shield", "Summon shield % of health", 0, 0, 100, 5);
        var harmony = new Harmony("miteren.cyribex.equipment.summons");
        var tx = TranspileGuard.Begin("equipment summons", harmony);
        // SpawnPatch is applied only if the main patches went through, so the spawn transpiler
        // never runs without its companion hooks.
        if (tx.PatchAll(harmony, typeof(Patches)))
        {
            tx.PatchAll(harmony, typeof(SpawnPatch));
        }
        // The teardown callback is added before the Failed check, so static state is reset even
        // when patching failed.
        Ledger.Add("equipment summons registry", () =>
        {
            Carriers.Clear();
            Creatures.Clear();
            CreatureHashes.Clear();
            Casts.Clear();
            _shieldWarning = false;
            _db = null; _items = -1;
            Views = new ConditionalWeakTable<Character, ViewCache>();
            Preset = null;
            _quality = _lifetime = _limit = _empower = _shield = null;
        });
        // After a failed patch transaction, no registry is built and no marker host is created.
        if (tx.Failed) return;
        Rebuild();
        GameObject host = LedgerTrack.Object(new GameObject("MW summon shield markers"), "equipment summon shield markers");
        Ledger.Add("equipment summon shield marker state", SummonShieldMarker.Clear);
        host.AddComponent<SummonShieldMarker>();
        UnityEngine.Object.DontDestroyOnLoad(host);
    }

    /// <summary>
    /// When Setup is given no item and the owner is a player, the staff is recovered by matching
    /// this ability's prefab name against each registered ability's object name. The result is null
    /// when nothing matches.
    /// </summary>
    private static ItemDrop.ItemData CastItem(SpawnAbility ability, Character owner, ItemDrop.ItemData item)
    {
        if (item != null) return item;
        if (owner is not Player) return null;
        EnsureRegistry();
        string name = Utils.GetPrefabName(ability.gameObject);
        return Carriers.FirstOrDefault(c => c.Ability.gameObject.name == name)?.Staff
            .GetComponent<ItemDrop>()?.m_itemData;
    }

    /// <summary>
    /// Uses the same filter as Setup. It captures the caster's id, the spawn prefab names, the
    /// preset, the empower and shield percentages, and the Blood Magic level at cast time, which is
    /// what Casts.TryBirth later matches a spawned creature against.
    /// </summary>
    private static void Record(SpawnAbility ability, Character owner, ItemDrop.ItemData item)
    {
        if (owner is not Player player || !Staff(item) || !ability.m_commandOnSpawn || ability.m_spawnOnAwake)
        {
            return;
        }
        IEnumerable<GameObject> prefabs = (ability.m_spawnPrefab ?? Array.Empty<GameObject>())
            .Where(prefab => prefab != null);
        Casts.Record(ability, player.GetPlayerID(), prefabs.Select(prefab => prefab.name), Preset?.Value,
            _empower?.Value ?? 0, _shield?.Value ?? 0, player.GetSkills().GetSkillLevel(Skills.SkillType.BloodMagic));
    }

    /// <summary>
    /// Runs right after Tameable.Command inside the spawn coroutine. Casts.TryBirth is given
    /// ownership, the prior born flag, the saved follow state and the message flag, and decides
    /// whether this creature receives the recorded bonuses.
    /// </summary>
    private static void Birth(SpawnAbility ability, Tameable tame, Humanoid user, bool savedFollow, bool message)
    {
        if (user is not Player player || !Registered(tame)) return;
        ZNetView view = tame.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null || !Casts.TryBirth(ability, player.GetPlayerID(), Utils.GetPrefabName(tame.gameObject),
            view.IsOwner(), zdo.GetBool(BornKey, false), savedFollow, message, out SummonBirth birth))
        {
            return;
        }
        // A factor of exactly 1 with no shield writes nothing. BornKey then stays false, and the
        // Damage patch leaves the creature's damage untouched.
        if (birth.Damage == 1 && birth.Shield <= 0) return;
        zdo.Set(DamageKey, SummonRules.EncodeDamage(birth.Damage), false);
        zdo.Set(BornKey, true);
        Character body = tame.GetComponent<Character>();
        if (birth.Shield <= 0 || body == null)
        {
            return;
        }
        // The pool is a percentage of max health. For example, 200 health at 25% opens a 50-point
        // pool; Open returns null when the pool would be empty.
        SummonShieldState state = SummonShieldRules.Open(body.GetMaxHealth(), birth.Shield, birth.Seconds, Now);
        if (state != null)
        {
            zdo.Set(ShieldKey, state.Pool);
            zdo.Set(ShieldEndKey, state.ExpiryMs);
        }
    }

    /// <summary>
    /// Only the ZDO owner changes the pool, so peers do not race on it. The cheap pool check runs
    /// before the registry check, so most hits leave early.
    /// </summary>
    private static void AbsorbShield(Character character, HitData hit)
    {
        ZNetView view = character != null ? character.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo == null || !view.IsOwner()) return;
        float pool = zdo.GetFloat(ShieldKey);
        if (pool <= 0) return;
        EnsureRegistry();
        if (!CreatureHashes.Contains(zdo.GetPrefab())) return;
        SummonShieldHit result = SummonShieldRules.Absorb(pool, zdo.GetLong(ShieldEndKey), Now,
            character.GetMaxHealth(), hit.GetTotalDamage());
        // An absorbed hit is zeroed completely, even when it is larger than the remaining pool.
        // For example, pool 50 and hit 80 give a zeroed hit and a pool of 0.
        if (result.Absorbed)
        {
            hit.ApplyModifier(0);
        }
        // An expired shield comes back with a pool of 0 and no absorption. Writing that 0 makes
        // later hits exit at the pool check.
        if (result.Pool != pool)
        {
            zdo.Set(ShieldKey, result.Pool);
        }
    }

    internal static bool ShieldVisible(Character character)
    {
        ZNetView view = character != null
            ? Views.GetValue(character, CacheView).View
            : null;
        ZDO zdo = view != null ? view.GetZDO() : null;
        return zdo != null && CreatureHashes.Contains(zdo.GetPrefab()) &&
               SummonShieldRules.Visible(zdo.GetFloat(ShieldKey), zdo.GetLong(ShieldEndKey), Now, character.GetMaxHealth());
    }

    /// <summary>
    /// Passes the staff-family test and the Blood Magic skill test to SummonRules.Carrier; an item
    /// without shared data is never a staff.
    /// </summary>
    private static bool Staff(ItemDrop.ItemData item)
    {
        return item?.m_shared != null && SummonRules.Carrier(
            SecondaryAttacks.GetFamily(item) == WeaponFamily.Staff, item.m_shared.m_skillType == Skills.SkillType.BloodMagic, true);
    }

    /// <summary>
    /// Includes inactive children. Every command-on-spawn ability becomes a carrier, and duplicate
    /// creature names collapse in the sets.
    /// </summary>
    private static void Add(GameObject staff, string path, GameObject go)
    {
        if (go == null) return;
        foreach (SpawnAbility ability in go.GetComponentsInChildren<SpawnAbility>(true))
        {
            if (!ability.m_commandOnSpawn) continue;
            Carriers.Add(new Carrier { Staff = staff, Path = path, Ability = ability });
            foreach (GameObject prefab in ability.m_spawnPrefab ?? Array.Empty<GameObject>())
            {
                if (prefab != null)
                {
                    Creatures.Add(prefab.name);
                    CreatureHashes.Add(prefab.name.GetStableHashCode());
                }
            }
        }
    }

    /// <summary>
    /// Walks the places an attack can spawn from: its projectile, its trigger spawn, and the
    /// projectile's on-hit and random on-hit spawns. Each carrier is labelled with the slot and a
    /// suffix, such as "primary.hit".
    /// </summary>
    private static void Attack(GameObject staff, string slot, Attack attack)
    {
        if (attack == null) return;
        Add(staff, slot + ".projectile", attack.m_attackProjectile);
        Add(staff, slot + ".trigger", attack.m_spawnOnTrigger);
        Projectile projectile = attack.m_attackProjectile != null ? attack.m_attackProjectile.GetComponent<Projectile>() : null;
        if (projectile == null)
        {
            return;
        }
        Add(staff, slot + ".hit", projectile.m_spawnOnHit);
        foreach (GameObject prefab in projectile.m_randomSpawnOnHit)
        {
            Add(staff, slot + ".randomHit", prefab);
        }
    }

    /// <summary>
    /// Does nothing when TranspileGuard reports Summons off. The snapshot is taken before the null
    /// check, so a missing item list still records a count of 0 and does not trigger endless
    /// rebuilds.
    /// </summary>
    internal static void Rebuild()
    {
        if (TranspileGuard.Off(typeof(Summons))) return;
        Carriers.Clear();
        Creatures.Clear();
        CreatureHashes.Clear();
        _db = ObjectDB.instance;
        _items = _db?.m_items?.Count ?? 0;
        if (_db?.m_items == null) return;
        foreach (GameObject prefab in _db.m_items)
        {
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (!Staff(item)) continue;
            Attack(prefab, "primary", item.m_shared.m_attack);
            Attack(prefab, "secondary", item.m_shared.m_secondaryAttack);
        }
    }

    /// <summary>
    /// Rebuilds lazily when another ObjectDB is active or items were added or removed since the
    /// last build. This runs on every Damage, Registered and shield call, so it must stay cheap.
    /// </summary>
    private static void EnsureRegistry()
    {
        if (_db != ObjectDB.instance || _items != (ObjectDB.instance?.m_items?.Count ?? 0)) Rebuild();
    }

    /// <summary>
    /// True when the player knows the material name of any staff that carries a summoning ability.
    /// </summary>
    internal static bool Learned(Player player)
    {
        if (player == null || TranspileGuard.Off(typeof(Summons))) return false;
        EnsureRegistry();
        return Carriers.Any(c => c.Staff != null && c.Staff.GetComponent<ItemDrop>()?.m_itemData?.m_shared is
            { } shared && player.IsKnownMaterial(shared.m_name));
    }

    internal static bool Registered(Component instance)
    {
        EnsureRegistry();
        return Creatures.Contains(Utils.GetPrefabName(instance.gameObject));
    }

    /// <summary>
    /// Converts the ability's level-up rows to SummonLevel values, then asks SummonRules.Plan for
    /// new rows, the weapon-level flag and the world cap. The plan uses the effective settings, the
    /// owner's skill lookup, the item's skill type and the item's quality.
    /// </summary>
    private static void Setup(SpawnAbility ability, Character owner, ItemDrop.ItemData item)
    {
        if (owner is not Player || !ability.m_commandOnSpawn || ability.m_spawnOnAwake || !Staff(item))
        {
            return;
        }
        EnsureRegistry();
        SummonLevel[] levels = (ability.m_levelUpSettings ?? new List<SpawnAbility.LevelUpSettings>())
            .Select(e => new SummonLevel { Skill = (int)e.m_skill, Threshold = e.m_skillLevel,
                Level = e.m_setLevel, Limit = e.m_maxSpawns }).ToArray();
        SummonTransform plan = SummonRules.Plan(Effective, levels,
            skill => owner.GetSkills().GetSkillLevel((Skills.SkillType)skill),
            (int)item.m_shared.m_skillType, ability.m_maxSpawned,
            ability.m_setMaxInstancesFromWeaponLevel, item.m_quality);
        // A null plan leaves the ability as it is. Otherwise the rewritten values are in place
        // before the original Setup reads them, because this runs in a prefix.
        if (plan == null) return;
        ability.m_levelUpSettings = plan.Levels.Select(e => new SpawnAbility.LevelUpSettings
        {
            m_skill = (Skills.SkillType)e.Skill, m_skillLevel = e.Threshold,
            m_setLevel = e.Level, m_maxSpawns = e.Limit
        }).ToList();
        ability.m_setMaxInstancesFromWeaponLevel = plan.WeaponLevelLimit;
        ability.m_maxSpawned = plan.World;
    }

    /// <summary>
    /// Runs at Tameable Awake for registered creatures. A lifetime multiplier of 1 with no ceiling
    /// changes nothing.
    /// </summary>
    private static void Lifetime(Tameable tame)
    {
        if (!Registered(tame))
        {
            return;
        }
        SummonEffective effective = Effective;
        int ceiling = Ceiling;
        if (effective.Lifetime == 1 && ceiling == 0) return;
        // Only positive values are scaled, so a disabled 0 stays disabled. For example, a
        // multiplier of 2 turns a distance of 50 into 100.
        if (tame.m_unsummonDistance > 0) tame.m_unsummonDistance *= effective.Lifetime;
        if (tame.m_unsummonOnOwnerLogoutSeconds > 0)
        {
            tame.m_unsummonOnOwnerLogoutSeconds = SummonRules.Lifetime(
                tame.m_unsummonOnOwnerLogoutSeconds, effective.Lifetime, 0);
        }
        // With a ceiling, a timed destruction is added or triggered. A timer that already triggers
        // on awake is left alone, because TimerAwake caps its timeouts instead.
        if (ceiling > 0)
        {
            CharacterTimedDestruction timer = tame.GetComponent<CharacterTimedDestruction>();
            if (timer == null)
            {
                tame.gameObject.AddComponent<CharacterTimedDestruction>().Trigger(ceiling);
            }
            else if (!timer.m_triggerOnAwake)
            {
                timer.Trigger(ceiling);
            }
        }
    }

    private static void CommandBirth(Tameable tame, Humanoid user, bool message, SpawnAbility ability)
    {
        // The follow state is read before Command runs, so Birth sees the creature as it was
        // before this command.
        bool savedFollow = !string.IsNullOrEmpty(tame.GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_follow));
        tame.Command(user, message);
        SafeRegister.Run("Summons.birth", () => Birth(ability, tame, user, savedFollow, message));
    }

    /// <summary>
    /// Targets the MoveNext of the SpawnAbility.Spawn enumerator.
    /// </summary>
    [HarmonyPatch]
    private static class SpawnPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), "Spawn"));
        }

        /// <summary>
        /// Asks SpawnPatchRules.Rewrite to replace Tameable.Command calls with CommandBirth,
        /// passing the enumerator's field that holds the SpawnAbility. Rewrite failures surface as
        /// InvalidOperationException, and the result then passes through
        /// RarityDrops.MarkSpawnedCreatures.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            MethodBase original)
        {
            return TranspileGuard.Required(typeof(Summons), instructions,
                code => RarityDrops.MarkSpawnedCreatures(SpawnPatchRules.Rewrite(code,
                    AccessTools.Method(typeof(Tameable), "Command"),
                    AccessTools.Field(original.DeclaringType, "<>4__this"),
                    AccessTools.Method(typeof(Summons), "CommandBirth"),
                    message => { throw new InvalidOperationException(message); }), 1));
        }
    }

    [HarmonyPatch]
    private static class Patches
    {
        /// <summary>
        /// Clears cast records, markers and the view cache at network shutdown, so entries from one
        /// session never match creatures in the next.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Shutdown()
        {
            Casts.Clear();
            SummonShieldMarker.Clear();
            Views = new ConditionalWeakTable<Character, ViewCache>();
        }

        /// <summary>
        /// Both ObjectDB hooks rebuild at once rather than waiting for EnsureRegistry to notice a
        /// change.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void AwakeDb()
        {
            SafeRegister.Run("Summons.registry", Rebuild);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static void CopyDb()
        {
            SafeRegister.Run("Summons.registry", Rebuild);
        }

        /// <summary>
        /// The order matters: the item is resolved first, then limits are rewritten, then the cast
        /// is recorded, so both later steps see the recovered staff.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
        private static void BeforeSetup(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
        {
            SafeRegister.Run("Summons.cast", () =>
            {
                item = CastItem(__instance, owner, item);
                Setup(__instance, owner, item);
                Record(__instance, owner, item);
            });
        }

        /// <summary>
        /// Scales the level damage factor only for registered creatures that carry BornKey. The
        /// value 1000 is the default passed to DecodeDamage when no damage key is stored.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
        private static void Damage(Humanoid ___m_character, ref float __result)
        {
            EnsureRegistry();
            ZDO zdo = ___m_character != null ? ___m_character.GetComponent<ZNetView>()?.GetZDO() : null;
            if (zdo != null && CreatureHashes.Contains(zdo.GetPrefab()) && zdo.GetBool(BornKey, false))
            {
                __result *= SummonRules.DecodeDamage(zdo.GetInt(DamageKey, 1000));
            }
        }

        /// <summary>
        /// Shield failures never propagate into damage handling, and only the first one is reported
        /// until teardown resets the flag.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.OnDamaged))]
        private static void Shield(Character ___m_character, HitData hit)
        {
            try
            {
                AbsorbShield(___m_character, hit);
            }
            catch (Exception exception)
            {
                if (_shieldWarning) return;
                _shieldWarning = true;
                SafeRegister.Warning?.Invoke("CyriBex summon shield: " + exception.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static void TameAwake(Tameable __instance)
        {
            SafeRegister.Run("Summons.lifetime", () => Lifetime(__instance));
        }

        /// <summary>
        /// Runs as a prefix so both timeouts are scaled and capped by the ceiling before the
        /// timer's own Awake reads them.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterTimedDestruction), nameof(CharacterTimedDestruction.Awake))]
        private static void TimerAwake(CharacterTimedDestruction __instance)
        {
            if (!Registered(__instance)) return;
            SummonEffective effective = Effective;
            int ceiling = Ceiling;
            if (effective.Lifetime == 1 && ceiling == 0) return;
            __instance.m_timeoutMin = SummonRules.Lifetime(__instance.m_timeoutMin, effective.Lifetime, ceiling);
            __instance.m_timeoutMax = SummonRules.Lifetime(__instance.m_timeoutMax, effective.Lifetime, ceiling);
        }
    }
}

/// <summary>
/// Client-side marker sphere above live spawned summons whose shield is still running.
/// </summary>
public sealed class SummonShieldMarker : MonoBehaviour
{
    /// <summary>
    /// One material is created lazily and shared by every marker. Markers maps each marked
    /// character to its sphere.
    /// </summary>
    private static Material _material;
    private static readonly Dictionary<Character, GameObject> Markers =
        new Dictionary<Character, GameObject>();
    private static readonly List<Character> Removed = new List<Character>();
    private static readonly SummonMarkerRules State = new SummonMarkerRules();
    private float _next;

    private void Update()
    {
        // Throttled on unscaled time, so polling continues at four times per second even when game
        // time is paused or scaled.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        // No world clears everything. A dedicated server or an earlier shader failure skips the
        // poll.
        SummonMarkerAction action = State.Next(ZNet.instance != null,
            ZNet.instance != null && ZNet.instance.IsDedicated());
        if (action == SummonMarkerAction.Clear)
        {
            Clear();
            return;
        }
        if (action == SummonMarkerAction.Skip) return;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || !Summons.ShieldVisible(character) ||
                Markers.ContainsKey(character)) continue;
            // If the shader is unavailable, the failure flag stops further polling until Clear
            // resets it, which happens when the world is left.
            if (_material == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null || !shader.isSupported)
                {
                    State.ShaderFailed();
                    SafeRegister.Warning?.Invoke("CyriBex summon shield marker unavailable: Sprites/Default shader missing or unsupported");
                    return;
                }
                _material = new Material(shader) { color = new Color(.3f, .85f, 1, 1) };
            }
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.name = "MW summon shield";
            // The collider is disabled first because Destroy only takes effect at the end of the
            // frame.
            Collider collider = marker.GetComponent<Collider>();
            collider.enabled = false;
            Destroy(collider);
            marker.transform.SetParent(character.transform, false);
            // The sphere sits a quarter unit above the character's height, at 0.2 scale.
            marker.transform.localPosition = Vector3.up * (character.GetHeight() + .25f);
            marker.transform.localScale = Vector3.one * .2f;
            Renderer renderer = marker.GetComponent<Renderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            Markers.Add(character, marker);
        }
        // Dead characters, destroyed spheres and expired shields are collected first and removed
        // afterwards, because the dictionary cannot change while it is being enumerated.
        Removed.Clear();
        foreach (KeyValuePair<Character, GameObject> row in Markers)
        {
            if (row.Key == null || row.Value == null || !Summons.ShieldVisible(row.Key))
            {
                if (row.Value != null) Destroy(row.Value);
                Removed.Add(row.Key);
            }
        }
        foreach (Character character in Removed) Markers.Remove(character);
        Removed.Clear();
    }

    /// <summary>
    /// Destroys every sphere and the shared material and resets the shader flag, so the next world
    /// starts fresh.
    /// </summary>
    internal static void Clear()
    {
        foreach (GameObject marker in Markers.Values)
        {
            if (marker != null) Destroy(marker);
        }
        Markers.Clear();
        Removed.Clear();
        if (_material != null) Destroy(_material);
        _material = null;
        State.Reset();
    }

    private void OnDestroy()
    {
        Clear();
    }
}

public enum SummonMarkerAction { Poll, Skip, Clear }

public sealed class SummonMarkerRules
{
    private bool shaderUnavailable;

    /// <summary>
    /// No world gives Clear. A world with a dedicated server or a failed shader gives Skip. Any
    /// other world gives Poll.
    /// </summary>
    public SummonMarkerAction Next(bool world, bool dedicated)
    {
        return world
            ? !dedicated && !shaderUnavailable ? SummonMarkerAction.Poll : SummonMarkerAction.Skip
            : SummonMarkerAction.Clear;
    }

    public void ShaderFailed()
    {
        shaderUnavailable = true;
    }

    public void Reset()
    {
        shaderUnavailable = false;
    }
}

public sealed class SummonShieldState
{
    public float Pool;
    public long ExpiryMs;
}

public struct SummonShieldHit
{
    public bool Absorbed;
    public float Pool;
}

/// <summary>Pure fixed-point timer rules for script-owned summon shields.</summary>
public static class SummonShieldRules
{
    /// <summary>
    /// The cap is the largest ShieldSeconds among the preset rows, and never less than 15.
    /// </summary>
    public static readonly int MaxSeconds = MaxRowSeconds();

    private static int MaxRowSeconds()
    {
        int value = 15;
        foreach (SummonPreset row in SummonRules.Rows) value = Math.Max(value, row.ShieldSeconds);
        return value;
    }

    /// <summary>
    /// Rounds to the nearest millisecond, so 1.2345 s becomes 1235 ms.
    /// </summary>
    public static long ToMs(double seconds)
    {
        return (long)Math.Round(seconds * 1000d);
    }

    /// <summary>
    /// Returns null for a non-finite health value, a NaN percent, non-positive seconds or an empty
    /// pool. The percent is clamped to 0–100 and the duration to MaxSeconds. For example, 300
    /// health at 40% with now = 10 s and 20 s requested (cap 15) gives pool 120 and expiry 25000
    /// ms.
    /// </summary>
    public static SummonShieldState Open(float maxHealth, float percent, int seconds, double now)
    {
        if (float.IsNaN(maxHealth) || float.IsInfinity(maxHealth) || float.IsNaN(percent) || seconds <= 0) return null;
        float pool = Math.Max(0, maxHealth) * Math.Max(0, Math.Min(100, percent)) / 100f;
        return pool <= 0 ? null : new SummonShieldState { Pool = pool,
            ExpiryMs = ToMs(now + Math.Min(seconds, MaxSeconds)) };
    }

    public static bool Visible(float pool, long expiryMs, double now, float maxHealth)
    {
        if (float.IsNaN(pool) || float.IsInfinity(pool) || float.IsNaN(maxHealth) || float.IsInfinity(maxHealth) ||
            double.IsNaN(now) || double.IsInfinity(now)) return false;
        if (pool <= 0 || maxHealth <= 0) return false;
        long remaining = expiryMs - ToMs(now);
        // The shield is visible only while expiry lies between now and the cap plus one second. An
        // expiry further ahead is treated as not visible.
        return remaining > 0 && remaining <= MaxSeconds * 1000L + 1000L;
    }

    public static SummonShieldHit Absorb(float pool, long expiryMs, double now, float maxHealth, float hitTotal)
    {
        SummonShieldHit none = new SummonShieldHit { Pool = pool };
        if (float.IsNaN(pool) || float.IsInfinity(pool) || float.IsNaN(maxHealth) || float.IsInfinity(maxHealth) ||
            float.IsNaN(hitTotal) || float.IsInfinity(hitTotal)) return none;
        if (pool <= 0 || maxHealth <= 0) return none;
        long current = ToMs(now);
        // An expired or out-of-range expiry zeroes the pool without absorbing the hit.
        if (expiryMs <= current || expiryMs - current > MaxSeconds * 1000L + 1000L)
            return new SummonShieldHit { Pool = 0 };
        if (hitTotal <= 0) return none;
        // The pool is clamped to max health before subtraction. For example, pool 120, max health
        // 100 and a hit of 30 leave 70.
        float previous = Math.Min(pool, maxHealth);
        return new SummonShieldHit { Absorbed = true, Pool = Math.Max(0, previous - hitTotal) };
    }
}
