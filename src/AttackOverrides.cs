/*
 * Scales weapon attack stats, hit damage and bomb blast radius using per-family presets (bow,
 * crossbow, bomb) plus optional per-prefab rules from an attacks.json file. The host reads the
 * file when the world starts and publishes it through a hidden synced setting. A once-per-second
 * Runner compares a snapshot of settings, ObjectDB identity, item and recipe counts and effective
 * rule text, and calls Refresh when any of them differs. Refresh restores every replaced attack,
 * rebuilds rules and damage factors, rewrites prefab shared data, then revisits live item
 * instances that carry their own shared data. The Harmony patches feed live items in and apply the
 * radius and damage factors, all through static state.
 */
namespace CyriBex.Equipment
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using BepInEx;
    using HarmonyLib;
    using CyriBex.Core;
    using UnityEngine;

    /// <summary>
    /// All state here is static and process-wide; the ledger callback registered in Init resets it
    /// as one block.
    /// </summary>
    internal static class AttackOverrides
    {
        /// <summary>
        /// Keyed by the Projectile or Aoe object being set up; teardown replaces it with a fresh
        /// table.
        /// </summary>
        static AttackRadiusTable<object> Radii = new AttackRadiusTable<object>();
        static CyriBex.Core.Setting<bool> _on;
        static CyriBex.Core.Setting<string> _bow;
        static CyriBex.Core.Setting<string> _crossbow;
        static CyriBex.Core.Setting<string> _bomb;
        /// <summary>
        /// Preset part of the snapshot taken at the last rebuild; null never equals
        /// PresetSignature, so the next Tick rebuilds.
        /// </summary>
        static string _signaturePresets;
        static CyriBex.Core.Setting<string> _data;
        /// <summary>
        /// Holds the locally loaded file rules; Load("") empties it.
        /// </summary>
        static readonly AttackOverridePayload Payload = new AttackOverridePayload();
        static string _signatureText;
        static bool _signatureOn;
        /// <summary>
        /// -1 can never equal a real count, so the first Tick always rebuilds, even against an
        /// empty ObjectDB that counts 0.
        /// </summary>
        static int _signatureItems = -1;
        static int _signatureRecipes = -1;
        static ObjectDB _signatureDb;
        /// <summary>
        /// Prefab name to rule, case-insensitive; replaced wholesale because parsed file rules are
        /// assigned directly.
        /// </summary>
        static Dictionary<string, AttackRule> _active =
            new Dictionary<string, AttackRule>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per shared data and prefab damage multipliers, read by the GetDamage postfix.
        /// </summary>
        static readonly AttackDamageTable<ItemDrop.ItemData.SharedData, GameObject> DamageFactors =
            new AttackDamageTable<ItemDrop.ItemData.SharedData, GameObject>();
        /// <summary>
        /// Both tables are handed each replaced attack and are later given a getter and setter so
        /// RevertAll can write the recorded attacks back.
        /// </summary>
        static readonly AppliedAttackTable<ItemDrop.ItemData.SharedData, Attack> Primary =
            new AppliedAttackTable<ItemDrop.ItemData.SharedData, Attack>();
        static readonly AppliedAttackTable<ItemDrop.ItemData.SharedData, Attack> Secondary =
            new AppliedAttackTable<ItemDrop.ItemData.SharedData, Attack>();

        /// <summary>
        /// Prefabs and shared data that some recipe produces; Preset uses them to decide whether a
        /// bomb-type projectile counts as a direct bomb.
        /// </summary>
        static readonly HashSet<GameObject> CraftablePrefabs = new HashSet<GameObject>();
        static readonly HashSet<ItemDrop.ItemData.SharedData> CraftableShared =
            new HashSet<ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Preset per shared data; weak keys do not keep shared data alive, and every rebuild
        /// starts a new table so presets follow changed settings and recipes.
        /// </summary>
        static ConditionalWeakTable<ItemDrop.ItemData.SharedData, AttackPreset> Presets =
            new ConditionalWeakTable<ItemDrop.ItemData.SharedData, AttackPreset>();
        /// <summary>
        /// Reentry guard so a Changed event fired during Refresh does not start a nested refresh.
        /// </summary>
        static bool _refreshing;
        /// <summary>
        /// True only when the last refresh changed a primary or secondary attack; every live
        /// observation path returns early while it is false.
        /// </summary>
        static bool _liveWork;
        static int _unknown;
        /// <summary>
        /// Live list size that triggers a prune. Example: 64 entries with 40 still alive gives
        /// max(64, 80) = 80; with 10 alive it stays 64.
        /// </summary>
        static int _pruneAt = 64;
        /// <summary>
        /// Weak references to item instances that received live overrides, so later refreshes can
        /// revisit them without keeping them alive.
        /// </summary>
        static readonly List<WeakReference<ItemDrop.ItemData>> Live =
            new List<WeakReference<ItemDrop.ItemData>>();
        static LiveAttackChecks<ItemDrop.ItemData> Tracked = new LiveAttackChecks<ItemDrop.ItemData>();
        /// <summary>
        /// Cached delegates passed to AttackLiveRules.Plan, so no new delegate is created per call.
        /// </summary>
        static readonly Func<bool> NoPresetFields = () => false;
        static readonly Func<bool> HasPresetFields = () => true;

        /// <summary>
        /// Calls Tick through SafeRegister about once per second of real time.
        /// </summary>
        internal sealed class Runner : MonoBehaviour
        {
            float _timer;

            void Update()
            {
                // Unscaled time keeps the check running when the game time scale is changed or
                // zero.
                _timer += Time.unscaledDeltaTime;
                if (_timer < 1f)
                {
                    return;
                }

                // Resetting to zero rather than subtracting one second means a long frame triggers
                // one tick, not a catch-up burst.
                _timer = 0f;
                SafeRegister.Run("AttackOverrides.Tick", Tick);
            }
        }

        /// <summary>
        /// A missing setting (before Init or after teardown) reads as "Vanilla", e.g.
        /// "Vanilla/Vanilla/Vanilla".
        /// </summary>
        private static string PresetSignature =>
            (_bow?.Value ?? "Vanilla") + "/" +
            (_crossbow?.Value ?? "Vanilla") + "/" +
            (_bomb?.Value ?? "Vanilla");
        /// <summary>
        /// False when the guard has switched this class off, when settings are not created, or when
        /// the toggle is off.
        /// </summary>
        public static bool Enabled => !TranspileGuard.Off(typeof(AttackOverrides)) && _on != null && _on.Value;
        public static int DamageRuleCount => DamageFactors.Count;
        public static string Folder => Path.Combine(Paths.ConfigPath, "CyriBex", "equipment");
        /// <summary>
        /// False with no ZNet instance, so a session that is not networked is treated like a host.
        /// </summary>
        private static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>
        /// Must run once before Tick or Refresh do real work. It creates the settings before
        /// subscribing to them, applies the patches, and registers a teardown that undoes both.
        /// </summary>
        public static void Init(SettingsPage page)
        {
            _bow = page.Choice(
                "bow_preset",
                "Bow preset",
                "Vanilla",
                AttackPresetRules.Names,
                SettingPolicy.HostPresent,
                true);
            _crossbow = page.Choice(
                "crossbow_preset",
                "Crossbow preset",
                "Vanilla",
                AttackPresetRules.Names,
                SettingPolicy.HostPresent,
                true);
            _bomb = page.Choice(
                "bomb_preset",
                "Bomb preset",
                "Vanilla",
                AttackPresetRules.Names,
                SettingPolicy.HostPresent,
                true);
            // Any preset change triggers a full rebuild, not just the affected family.
            _bow.Changed += Rebuild;
            _crossbow.Changed += Rebuild;
            _bomb.Changed += Rebuild;
            _on = page.Toggle("attack_overrides", "Attack overrides", true,
                SettingPolicy.HostPresent, true);
            _data = page.Text("attack_overrides_data", "Attack overrides data (synced)", "", SettingPolicy.HostPresent,
                true);
            // Hidden because it only carries file rules between host and clients.
            page.Hide(_data);
            _on.Changed += Rebuild;
            // Data changes go through DataChanged, which decides whether to push the local text
            // before rebuilding.
            _data.Changed += DataChanged;
            TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.attackoverrides"),
                typeof(Patches), "equipment attack overrides");
            Ledger.Add("equipment attack overrides state", () =>
            {
                if (_on != null)
                {
                    _on.Changed -= Rebuild;
                }

                if (_data != null)
                {
                    _data.Changed -= DataChanged;
                }

                _bow.Changed -= Rebuild;
                _crossbow.Changed -= Rebuild;
                _bomb.Changed -= Rebuild;
                _bomb = null;
                _crossbow = null;
                _bow = null;
                Radii = new AttackRadiusTable<object>();
                _signaturePresets = null;
                // Original attacks are restored before the tables and sets below are dropped, so
                // no prefab keeps an overridden attack once the records are gone.
                RevertAll();
                _liveWork = false;
                Live.Clear();
                Tracked = new LiveAttackChecks<ItemDrop.ItemData>();
                SecondaryAttacks.RefreshAttacks();
                _on = null;
                _data = null;
                Payload.Load("");
                _signatureText = null;
                _signatureItems = -1;
                _signatureDb = null;
                _active = new Dictionary<string, AttackRule>(StringComparer.OrdinalIgnoreCase);
                DamageFactors.Clear();
                CraftablePrefabs.Clear();
                CraftableShared.Clear();
                Presets = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, AttackPreset>();
            });
        }

        /// <summary>
        /// Empties the payload first, so a failed read leaves no stale rules. On the first run it
        /// writes an example file. Packed receives the file length and a deferred reader along with
        /// refusal and notice outputs, each reported at most once per log key.
        /// </summary>
        static void ReloadLocal()
        {
            Payload.Load("");
            var path = Path.Combine(Folder, "attacks.json");
            try
            {
                Directory.CreateDirectory(Folder);
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, AttackOverrideRules.Example());
                }

                string refusal, notice;
                Payload.Load(AttackOverrideRules.Packed(
                    new FileInfo(path).Length, () => File.ReadAllText(path), out refusal, out notice));
                if (refusal != null)
                {
                    MwLog.WarnOnce("equipment attack overrides",
                        "attack overrides " + path + " are not usable (" + refusal +
                        "); using family presets without file rules");
                }
                else if (notice != null)
                {
                    MwLog.WarnOnce("equipment attack overrides",
                        "attack overrides " + path + ": " + notice);
                }
            }
            catch (Exception ex)
            {
                MwLog.WarnOnce("equipment attack overrides",
                    "attack overrides could not be read: " + ex.Message + "; using family presets without file rules");
            }

            // Runs after both success and failure, so the synced setting and rules follow whatever
            // the payload now holds.
            DataChanged();
        }

        /// <summary>
        /// The first argument is true on clients or before Init; Handle also gets the local text, a
        /// way to store new local text, and Rebuild as the follow-up.
        /// </summary>
        static void DataChanged() => Payload.Handle(
            IsClient || _data == null,
            _data?.LocalText,
            value => _data.TrySetLocal(value, out _),
            Rebuild);

        /// <summary>
        /// Asks the primary table for the donor's attack to use for the target, passing the donor's
        /// current attack.
        /// </summary>
        internal static Attack DonorPrimary(ItemDrop.ItemData.SharedData target, ItemDrop.ItemData.SharedData donor)
            => Primary.Donor(target, donor, donor.m_attack);

        /// <summary>
        /// The table receives the key together with its current attack.
        /// </summary>
        internal static Attack OriginalPrimary(ItemDrop.ItemData.SharedData shared)
            => Primary.Original(shared, shared.m_attack);
        /// <summary>
        /// Every family other than Crossbow and Bow, including None, maps to the bomb setting, the
        /// same choice Preset makes.
        /// </summary>
        internal static Setting<string> PresetSetting(PresetFamily family)
        {
            switch (family)
            {
                case PresetFamily.Crossbow:
                    return _crossbow;
                case PresetFamily.Bow:
                    return _bow;
                default:
                    return _bomb;
            }
        }
        internal static IEnumerable<KeyValuePair<string, AttackRule>> ActiveRules => _active;
        internal static PresetFamily Family(ItemDrop.ItemData item) => Preset(item).Family;
        internal static bool FileServerInEffect => _data != null && _data.ServerInEffect;
        internal static bool HasLiveSecondary(ItemDrop.ItemData item)
            => Secondary.Owns(item.m_shared, item.m_shared.m_secondaryAttack);

        /// <summary>
        /// On clients the server's value is passed only when the server has one; otherwise null.
        /// </summary>
        static string CurrentText() =>
            Payload.Effective(IsClient, _data != null && _data.ServerHasValue ? _data.Value : null);

        /// <summary>
        /// Cheap change detection run each second. Changed preset names, the toggle, ObjectDB
        /// identity, item or recipe count, or effective text triggers a rebuild; for example, a new
        /// prefab raising m_items from 400 to 401. The (object) cast compares references, bypassing
        /// Unity's overloaded == for destroyed objects.
        /// </summary>
        internal static void Tick()
        {
            var db = ObjectDB.instance;
            var itemCount = db != null && db.m_items != null ? db.m_items.Count : 0;
            if (PresetSignature == _signaturePresets &&
                Enabled == _signatureOn &&
                (object)db == _signatureDb &&
                itemCount == _signatureItems &&
                (db?.m_recipes?.Count ?? 0) == _signatureRecipes &&
                string.Equals(CurrentText(), _signatureText, StringComparison.Ordinal))
            {
                return;
            }

            Rebuild();
        }

        static void Rebuild() => Refresh();

        /// <summary>
        /// Order matters. Reverting first makes every apply start from originals instead of
        /// compounding on earlier overrides. Rules are built before both apply passes, and
        /// SecondaryAttacks refreshes between the primary and secondary passes. _liveWork is
        /// computed only after all passes, and finally clears the guard even when a step throws.
        /// </summary>
        internal static void Refresh()
        {
            if (TranspileGuard.Off(typeof(AttackOverrides)))
            {
                return;
            }

            if (_refreshing)
            {
                return;
            }

            try
            {
                _refreshing = true;
                RevertAll();
                RebuildRules();
                ApplyAttacks(false);
                SecondaryAttacks.RefreshAttacks();
                ApplyAttacks(true);
                _liveWork = Primary.Count > 0 || Secondary.Count > 0 || SecondaryAttacks.HasSecondaryChanges;
                RefreshLive();
                CompendiumHost.Invalidate();
            }
            finally
            {
                _refreshing = false;
            }
        }

        static void RevertAll()
        {
            // The getter and setter let the table read the current attack and write its recorded
            // one back.
            Primary.Revert(shared => shared.m_attack, (shared, attack) => shared.m_attack = attack);
            Secondary.Revert(shared => shared.m_secondaryAttack, (shared, attack) => shared.m_secondaryAttack = attack);
        }

        /// <summary>
        /// The snapshot is recorded before the early return, so a missing or empty ObjectDB is also
        /// remembered and Tick does not rebuild again until something changes.
        /// </summary>
        static void RebuildRules()
        {
            var db = ObjectDB.instance;
            var current = CurrentText();
            _signatureOn = Enabled;
            _signaturePresets = PresetSignature;
            _signatureRecipes = db?.m_recipes?.Count ?? 0;
            _signatureText = current;
            _signatureDb = db;
            _signatureItems = db != null && db.m_items != null ? db.m_items.Count : 0;
            // Cleared before the craftable sets change, because cached presets were computed from
            // the old sets.
            Presets = new ConditionalWeakTable<ItemDrop.ItemData.SharedData, AttackPreset>();
            CraftablePrefabs.Clear();
            CraftableShared.Clear();
            // Only recipes whose result has shared item data are counted as craftable.
            if (db?.m_recipes != null)
            {
                foreach (var recipe in db.m_recipes)
                {
                    if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData?.m_shared != null)
                    {
                        CraftablePrefabs.Add(recipe.m_item.gameObject);
                        CraftableShared.Add(recipe.m_item.m_itemData.m_shared);
                    }
                }
            }
            DamageFactors.Clear();
            _unknown = 0;
            _active = new Dictionary<string, AttackRule>(StringComparer.OrdinalIgnoreCase);
            // With no ObjectDB or no items, _active stays empty and no damage factors exist.
            if (db == null || _signatureItems == 0)
            {
                return;
            }

            // File rules apply only when overrides are enabled and the text is non-empty, fits the
            // size limit and parses; otherwise only family presets apply.
            if (_signatureOn && !string.IsNullOrEmpty(current) &&
                AttackOverrideRules.PackedFits(current.Length) &&
                AttackOverrideRules.TryParse(current, out var file))
            {
                _active = file.Rules;
            }
            // Names of prefabs that matched a rule; rule keys missing from it are counted as
            // unknown.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prefab in db.m_items)
            {
                var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                var shared = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
                if (shared == null)
                {
                    continue;
                }

                if (!_active.TryGetValue(prefab.name, out var rule))
                {
                    rule = null;
                }

                var preset = Preset(drop.m_itemData);
                if (rule != null)
                {
                    known.Add(prefab.name);
                }
                if (!AttackOverrideRules.Applies(
                    shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                    shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable, true, false, false))
                {
                    continue;
                }

                // Combines the rule's damage setting with the preset's damage; the factor is
                // stored only if it actually changes damage.
                var factor = AttackOverrideRules.DamageFactor(rule?.Damage, preset.Damage);
                if (AttackOverrideRules.ChangesDamage(factor))
                {
                    DamageFactors.Set(shared, prefab, factor);
                }
            }

            _unknown = AttackOverrideRules.UnknownCount(_active.Keys, known);
            if (_unknown > 0)
            {
                MwLog.WarnOnce("equipment attack overrides unknown",
                    "attack overrides: " + _unknown + " unknown prefab names ignored");
            }
        }

        /// <summary>
        /// Returns a None/Vanilla preset, uncached, when item data or ObjectDB is missing.
        /// Otherwise the family comes from the weapon family, ammo type, bomb projectile,
        /// craftability, skill name and prefab name, and the result is cached per shared data until
        /// the next rebuild.
        /// </summary>
        static AttackPreset Preset(ItemDrop.ItemData item)
        {
            var shared = item?.m_shared;
            var db = ObjectDB.instance;
            if (shared == null || db == null)
            {
                return AttackPresetRules.Get(PresetFamily.None, "Vanilla");
            }

            if (Presets.TryGetValue(shared, out var cached))
            {
                return cached;
            }

            var projectile = shared.m_attack?.m_attackProjectile;
            var projectileComponent = projectile != null ? projectile.GetComponent<Projectile>() : null;
            var trueFamily = SecondaryAttacks.GetFamily(item);
            var bomb = projectileComponent != null && AttackPresetRules.BombProjectile((int)projectileComponent.m_type);
            var prefab = item.m_dropPrefab;
            // Bows and crossbows always count as direct. A bomb-type projectile counts only if a
            // recipe makes the item, checked by prefab when one exists and by shared data
            // otherwise.
            var direct = trueFamily == WeaponFamily.Bow || trueFamily == WeaponFamily.Crossbow ||
                (bomb && (prefab != null ? CraftablePrefabs.Contains(prefab) : CraftableShared.Contains(shared)));
            var family = AttackPresetRules.Category(trueFamily, direct,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable,
                bomb, shared.m_skillType.ToString(), prefab != null ? prefab.name : null);
            // The Crossbow and Bow families read their own setting; every other family reads the
            // bomb setting.
            var preset = AttackPresetRules.Effective(
                Enabled,
                family,
                family == PresetFamily.Crossbow ? _crossbow?.Value : family == PresetFamily.Bow ? _bow?.Value : _bomb?.Value);
            Presets.Add(shared, preset);
            return preset;
        }

        /// <summary>
        /// Only the Bomb family scales the radius; every other family passes a factor of 1.
        /// </summary>
        static float BlastRadius(object instance, float radius, ItemDrop.ItemData item)
        {
            var preset = Preset(item);
            return Radii.Apply(instance, radius, preset.Family == PresetFamily.Bomb ? preset.Blast : 1f);
        }

        /// <summary>
        /// True when ApplySecondary declines, based on whether a secondary animation exists,
        /// whether SecondaryAttacks already applied one, the item's charge, and whether the family
        /// charges.
        /// </summary>
        static bool SkipSecondary(ItemDrop.ItemData item)
        {
            var secondaryAttack = item.m_shared.m_secondaryAttack;
            return !AttackOverrideRules.ApplySecondary(
                secondaryAttack != null && !string.IsNullOrEmpty(secondaryAttack.m_attackAnimation),
                SecondaryAttacks.HasApplied(item.m_shared), SecondaryAttacks.HasCharge(item),
                MoveRules.Charges(SecondaryAttacks.GetFamily(item)));
        }

        /// <summary>
        /// Rewrites prefab shared data for one pass. The secondary pass uses a neutral preset, so
        /// family presets only ever touch primary attacks. The table keeps the original, and
        /// ApplyBlock works on a clone.
        /// </summary>
        static void ApplyAttacks(bool secondary)
        {
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null)
            {
                return;
            }

            foreach (var prefab in db.m_items)
            {
                var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                var item = drop == null ? null : drop.m_itemData;
                var shared = item == null ? null : item.m_shared;
                if (shared == null)
                {
                    continue;
                }

                _active.TryGetValue(prefab.name, out var rule);
                var preset = secondary ? AttackPresetRules.Get(PresetFamily.None, "Vanilla") : Preset(item);
                if (!AttackOverrideRules.Applies(
                    shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                    shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable, true, false, false))
                {
                    continue;
                }

                var block = secondary ? rule?.Secondary : rule?.Primary;
                // Example: a bow with a field-less preset and no rule is skipped, while the same
                // bow with a non-empty Primary block is rewritten; a secondary is rewritten only
                // for a non-empty Secondary block.
                if ((block == null || block.IsEmpty) && (secondary || preset.Fields.IsEmpty))
                {
                    continue;
                }
                if (secondary && SkipSecondary(item))
                {
                    continue;
                }

                if (secondary)
                {
                    shared.m_secondaryAttack = Secondary.Apply(shared, shared.m_secondaryAttack,
                        attack => ApplyBlock(attack, block, AttackPresetRules.Get(PresetFamily.None, "Vanilla")));
                }
                else
                {
                    shared.m_attack = Primary.Apply(shared, shared.m_attack,
                        attack => ApplyBlock(attack, block, preset));
                }
            }
        }

        static void ObserveSafely(string context, ItemDrop.ItemData item)
            => SafeRegister.Run(context, () => Observe(item));

        /// <summary>
        /// Only instances with a drop prefab are considered. Tracked.Begin can reject an item,
        /// ApplyLive must report a change, and only then may the item join Live, which is pruned
        /// once it reaches the threshold.
        /// </summary>
        static void Observe(ItemDrop.ItemData item)
        {
            if (!_liveWork || item?.m_shared == null || item.m_dropPrefab == null)
            {
                return;
            }

            if (!Tracked.Begin(item) || !ApplyLive(item))
            {
                return;
            }

            if (Tracked.TrackApplied(item))
            {
                Live.Add(new WeakReference<ItemDrop.ItemData>(item));
                if (Live.Count >= _pruneAt)
                {
                    PruneLive();
                }
            }
        }

        static void PruneLive()
        {
            // Drops references whose items were collected, then sets the next threshold from the
            // survivors.
            Live.RemoveAll(reference => !reference.TryGetTarget(out _));
            _pruneAt = Math.Max(64, Live.Count * 2);
        }

        /// <summary>
        /// Pruning and Tracked.Refresh run even when no live work remains, so state from the
        /// previous rebuild is cleared. Then it revisits the local player's inventory, the current
        /// weapon, and every still-alive tracked item.
        /// </summary>
        static void RefreshLive()
        {
            PruneLive();
            Tracked.Refresh();
            if (!_liveWork)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player != null)
            {
                foreach (var item in player.GetInventory().GetAllItems())
                {
                    Observe(item);
                }

                Observe(player.GetCurrentWeapon());
            }

            foreach (var reference in Live)
            {
                if (reference.TryGetTarget(out var item))
                {
                    Observe(item);
                }
            }
        }

        /// <summary>
        /// Bundles the rule block and preset so Apply can take a static method plus state instead
        /// of a capturing lambda.
        /// </summary>
        private struct LiveBlock
        {
            public AttackBlock Block;
            public AttackPreset Preset;
        }

        static Attack ApplyLiveBlock(Attack attack, LiveBlock state)
            => ApplyBlock(attack, state.Block, state.Preset);

        /// <summary>
        /// Ignores the instance's own attack and clones the source, the prefab's secondary.
        /// </summary>
        static Attack CloneLiveSecondary(Attack original, Attack source) => source.Clone();

        /// <summary>
        /// Handles instances whose shared data is their own object rather than the prefab's, which
        /// the prefab pass cannot reach. Non-ammo items with an animated primary and prefab item
        /// data qualify. Plan decides which of primary, secondary copy or secondary override to
        /// apply, and the result is true when it chose anything.
        /// </summary>
        static bool ApplyLive(ItemDrop.ItemData item)
        {
            if (!_liveWork)
            {
                return false;
            }

            var shared = item.m_shared;
            if (shared.m_attack == null || string.IsNullOrEmpty(shared.m_attack.m_attackAnimation))
            {
                return false;
            }

            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.GetComponent<ItemDrop>()?.m_itemData : null;
            if (prefab?.m_shared == null)
            {
                return false;
            }

            // An instance sharing the prefab's data was already rewritten by ApplyAttacks; ammo is
            // never changed.
            if (shared == prefab.m_shared || shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
            {
                return false;
            }

            _active.TryGetValue(item.m_dropPrefab.name, out var rule);
            // The preset comes from the prefab's item data, so the instance gets the same family
            // and setting as its prefab.
            var preset = Preset(prefab);
            var plan = AttackLiveRules.Plan(_liveWork, shared == prefab.m_shared,
                shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                    shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable,
                true, rule?.Primary != null && !rule.Primary.IsEmpty,
                preset.Fields.IsEmpty ? NoPresetFields : HasPresetFields,
                SecondaryAttacks.HasScaledSecondary(prefab.m_shared) && prefab.m_shared.m_secondaryAttack != null,
                rule?.Secondary != null && !rule.Secondary.IsEmpty, SkipSecondary(prefab));
            if ((plan & LiveAttackPlan.Primary) != 0)
            {
                // The Apply call for the instance's primary also receives the prefab's recorded
                // original primary.
                shared.m_attack = Primary.Apply(shared, shared.m_attack, ApplyLiveBlock,
                    new LiveBlock()
                    {
                        Block = rule?.Primary,
                        Preset = preset
                    },
                    OriginalPrimary(prefab.m_shared));
            }

            if ((plan & LiveAttackPlan.CopySecondary) != 0)
            {
                // Falls back to the prefab's secondary when the instance has none, and also passes
                // the prefab's current secondary and the original that SecondaryAttacks recorded
                // for it.
                shared.m_secondaryAttack = Secondary.Apply<Attack>(shared,
                    shared.m_secondaryAttack ?? prefab.m_shared.m_secondaryAttack, CloneLiveSecondary,
                    prefab.m_shared.m_secondaryAttack, SecondaryAttacks.Original(prefab.m_shared));
            }
            else if ((plan & LiveAttackPlan.OverrideSecondary) != 0)
            {
                shared.m_secondaryAttack = Secondary.Apply(shared, shared.m_secondaryAttack,
                    ApplyLiveBlock,
                    new LiveBlock()
                    {
                        Block = rule.Secondary,
                        Preset = AttackPresetRules.Get(PresetFamily.None, "Vanilla")
                    },
                    Secondary.Original(prefab.m_shared, prefab.m_shared.m_secondaryAttack));
            }

            return plan != 0;
        }

        /// <summary>
        /// Works on a clone so the attack held by the tables as original stays unchanged. Each
        /// field with a factor maps to one or more members, each scaled through
        /// AttackFieldMap.Scale; members not listed in the switch are left as they are.
        /// </summary>
        static Attack ApplyBlock(Attack original, AttackBlock block, AttackPreset preset)
        {
            var copy = original.Clone();
            AttackPresetRules.Apply(preset, block, (field, factor) =>
            {
                foreach (var member in AttackFieldMap.Members(field))
                {
                    switch (member)
                    {
                        case AttackMember.AttackStamina: copy.m_attackStamina = AttackFieldMap.Scale(member, copy.m_attackStamina, factor);
                            break;
                        case AttackMember.AttackEitr: copy.m_attackEitr = AttackFieldMap.Scale(member, copy.m_attackEitr, factor);
                            break;
                        case AttackMember.AttackHealth: copy.m_attackHealth = AttackFieldMap.Scale(member, copy.m_attackHealth, factor);
                            break;
                        case AttackMember.ForceMultiplier: copy.m_forceMultiplier = AttackFieldMap.Scale(member, copy.m_forceMultiplier, factor);
                            break;
                        case AttackMember.StaggerMultiplier: copy.m_staggerMultiplier = AttackFieldMap.Scale(member, copy.m_staggerMultiplier, factor);
                            break;
                        case AttackMember.AttackRange: copy.m_attackRange = AttackFieldMap.Scale(member, copy.m_attackRange, factor);
                            break;
                        case AttackMember.ProjectileVel: copy.m_projectileVel = AttackFieldMap.Scale(member, copy.m_projectileVel, factor);
                            break;
                        case AttackMember.ProjectileVelMin: copy.m_projectileVelMin = AttackFieldMap.Scale(member, copy.m_projectileVelMin, factor);
                            break;
                        case AttackMember.ProjectileAccuracy: copy.m_projectileAccuracy = AttackFieldMap.Scale(member, copy.m_projectileAccuracy, factor);
                            break;
                        case AttackMember.ProjectileAccuracyMin: copy.m_projectileAccuracyMin = AttackFieldMap.Scale(member, copy.m_projectileAccuracyMin, factor);
                            break;
                        case AttackMember.DrawDurationMin: copy.m_drawDurationMin = AttackFieldMap.Scale(member, copy.m_drawDurationMin, factor);
                            break;
                        case AttackMember.DrawStaminaDrain: copy.m_drawStaminaDrain = AttackFieldMap.Scale(member, copy.m_drawStaminaDrain, factor);
                            break;
                        case AttackMember.ReloadTime: copy.m_reloadTime = AttackFieldMap.Scale(member, copy.m_reloadTime, factor);
                            break;
                    }
                }
            });
            return copy;
        }

        private static class Patches
        {
            /// <summary>
            /// Item drops created in the world are checked, once any live work exists.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop), "Awake")]
            [HarmonyPostfix]
            private static void ItemAwake(ItemDrop __instance)
            {
                if (_liveWork)
                {
                    ObserveSafely("AttackOverrides.ItemAwake", __instance.m_itemData);
                }
            }

            /// <summary>
            /// Rescans the whole inventory on every change; exceptions are logged once under this
            /// key instead of escaping into the game's inventory update.
            /// </summary>
            [HarmonyPatch(typeof(Inventory), "Changed")]
            [HarmonyPostfix]
            private static void InventoryChanged(Inventory __instance)
            {
                if (!_liveWork)
                {
                    return;
                }

                try
                {
                    foreach (var item in __instance.GetAllItems())
                    {
                        Observe(item);
                    }
                }
                catch (Exception ex)
                {
                    MwLog.WarnOnce("AttackOverrides.InventoryChanged", ex.ToString());
                }
            }

            /// <summary>
            /// A prefix, so the overrides are in place before the item is equipped.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid), "EquipItem")]
            [HarmonyPrefix]
            private static void Equip(ItemDrop.ItemData item)
            {
                if (_liveWork)
                {
                    ObserveSafely("AttackOverrides.Equip", item);
                }
            }

            /// <summary>
            /// Only the host reads attacks.json; clients receive the rules through the synced
            /// setting.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            private static void WorldStart(ZNet __instance)
            {
                if (__instance != null && __instance.IsServer())
                {
                    ReloadLocal();
                }
            }

            /// <summary>
            /// Scales the projectile's area radius at setup, using the preset of the item that
            /// fired it.
            /// </summary>
            [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
            [HarmonyPostfix]
            private static void ProjectileSetup(Projectile __instance, ItemDrop.ItemData item)
            {
                __instance.m_aoe = BlastRadius(__instance, __instance.m_aoe, item);
            }

            /// <summary>
            /// Same scaling for an area effect's radius.
            /// </summary>
            [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
            [HarmonyPostfix]
            private static void AoeSetup(Aoe __instance, ItemDrop.ItemData item)
            {
                __instance.m_radius = BlastRadius(__instance, __instance.m_radius, item);
            }

            /// <summary>
            /// Postfix on the (int, float) overload. It returns at once when no factors exist,
            /// never scales ammo, and otherwise multiplies the computed damage by the factor stored
            /// for this shared data and drop prefab.
            /// </summary>
            [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), new Type[] { typeof(int), typeof(float) })]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Normal)]
            private static void GetDamage(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                if (DamageFactors.Count == 0 || __instance == null || __instance.m_shared == null)
                {
                    return;
                }

                if (__instance.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                    __instance.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                {
                    return;
                }

                if (DamageFactors.TryGet(__instance.m_shared, __instance.m_dropPrefab, out var factor))
                {
                    __result.Modify(factor);
                }
            }
        }
    }
}
