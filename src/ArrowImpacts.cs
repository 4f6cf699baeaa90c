/*
 * Adds secondary effects to the local player's special arrows by hooking projectile setup, impact
 * and character damage through Harmony. Init hands Teardown to Ledger, applies the patches, then
 * registers the ember ground patch and two status effects, a root and a slow. Those effects are
 * added again whenever an ObjectDB wakes or copies another. On impact the OnHit postfix picks an
 * effect by the ammo's prefab name, while ember arrows subscribe to the projectile's own hit event
 * at setup. Chains and spreads share the static Skip set with Nearest, and the whistling stagger
 * passes from the OnHit prefix to the Damage prefix through _stagger.
 */
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Equipment
{
    /// Ammo-secondaries: lightning chains through nearby enemies, bramble roots the
    /// struck one, whistling lures, ember spreads fire. Rates come from ArrowRules.
    public static class ArrowImpacts
    {
        public static void Init()
        {
            Ledger.Add("arrow impacts", Teardown);
            EnsureEffects();
            // Registration happens only when PatchAll reports success; otherwise the effects exist
            // but neither EmberGround nor the database lists receive anything.
            if (!TranspileGuard.PatchAll(new Harmony("miteren.cyribex.equipment.arrowimpacts"),
                    typeof(Patches), "arrow impacts")) return;
            EmberGround.Register();
            Register();
        }

        /// Console text for the status effects: whether each reached a database.
        public static string Describe()
        {
            // Reads the current ObjectDB only; each flag is false when there is no database, no
            // effect list, or the effect was never created.
            var db = ObjectDB.instance;
            bool root = db != null && _root != null && db.m_StatusEffects != null && db.m_StatusEffects.Contains(_root);
            bool slow = db != null && _slow != null && db.m_StatusEffects != null && db.m_StatusEffects.Contains(_slow);
            return "root=" + root + " slow=" + slow;
        }

        /// Databases the effects were added to, so teardown can remove them again.
        private static readonly HashSet<ObjectDB> Databases = new HashSet<ObjectDB>();

        /// <summary>
        /// Created lazily by EnsureEffects and destroyed and nulled by Teardown, which is why each
        /// user calls EnsureEffects first.
        /// </summary>
        private static BrambleRoot _root;
        private static SE_Stats _slow;
        // Set in the OnHit prefix, consumed in the Damage prefix.
        private static float _stagger;

        /// <summary>
        /// The Contains checks keep a repeated Awake or CopyOtherDB from adding duplicates, and the
        /// set records each database once for Teardown; nothing is recorded when the guard is off
        /// or no effect list exists yet.
        /// </summary>
        private static void Register()
        {
            if (TranspileGuard.Off(typeof(ArrowImpacts))) return;
            var db = ObjectDB.instance;
            if (db == null || db.m_StatusEffects == null) return;
            EnsureEffects();
            if (!db.m_StatusEffects.Contains(_root)) SafeRegister.Add<StatusEffect>(db.m_StatusEffects, _root);
            if (!db.m_StatusEffects.Contains(_slow)) SafeRegister.Add<StatusEffect>(db.m_StatusEffects, _slow);
            Databases.Add(db);
        }

        /// <summary>
        /// Root lasts RootSeconds (2 s) and holds speed at zero; slow lasts SlowSeconds (3 s) with
        /// m_speedModifier = SlowMultiplier - 1, i.e. 0.6 - 1 = -0.4.
        /// </summary>
        private static void EnsureEffects()
        {
            if (_root == null)
            {
                _root = ScriptableObject.CreateInstance<BrambleRoot>();
                _root.name = "SE_MW_BrambleRoot";
                _root.m_name = Lang.T("equipment.rooted", "Rooted");
                _root.m_ttl = ArrowRules.RootSeconds;
                _root.m_tooltip = Lang.T("equipment.rooted_text", "Cannot move.");
            }
            if (_slow == null)
            {
                _slow = ScriptableObject.CreateInstance<SE_Stats>();
                _slow.name = "SE_MW_BrambleSlow";
                _slow.m_name = Lang.T("equipment.slowed", "Slowed");
                _slow.m_ttl = ArrowRules.SlowSeconds;
                _slow.m_speedModifier = ArrowRules.SlowMultiplier - 1f;
                _slow.m_tooltip = "";
            }
        }

        /// <summary>
        /// Undoes Register for every recorded database, then destroys both ScriptableObjects and
        /// nulls them so a later EnsureEffects builds fresh ones; resetting _stagger drops any
        /// pending stagger.
        /// </summary>
        private static void Teardown()
        {
            EmberGround.Clear();
            foreach (var db in Databases)
            {
                if (db == null || db.m_StatusEffects == null) continue;
                db.m_StatusEffects.Remove(_root);
                db.m_StatusEffects.Remove(_slow);
            }
            Databases.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            if (_slow != null) UnityEngine.Object.Destroy(_slow);
            _root = null; _slow = null;
            _stagger = 0f;
        }

        /// <summary>
        /// Every effect below is gated on this, so impacts are handled only by the client whose
        /// local player fired the projectile.
        /// </summary>
        private static bool LocalOwner(Projectile projectile) =>
            projectile != null && projectile.m_owner != null && projectile.m_owner == Player.m_localPlayer;

        /// The dropped ammo's prefab name, which is how a projectile is identified
        /// from a definition without any back-reference at the projectile.
        private static string AmmoPrefab(Projectile projectile)
        {
            // An empty string, returned when there is no ammo item or drop prefab, matches none of
            // the ammo names. A runtime copy named "MW_ArrowThunder(Clone)" is trimmed to
            // "MW_ArrowThunder".
            var item = projectile.m_ammo;
            if (item == null || item.m_dropPrefab == null) return "";
            string name = item.m_dropPrefab.name;
            return name.EndsWith("(Clone)", System.StringComparison.Ordinal) ? name.Substring(0, name.Length - "(Clone)".Length) : name;
        }

        /// <summary>
        /// Searches up the hierarchy, so a hit on a child collider resolves to its character; null
        /// when no Character is above the collider.
        /// </summary>
        private static Character Struck(Collider collider) =>
            collider == null ? null : collider.GetComponentInParent<Character>();

        /// <summary>
        /// Ignites the ground even when nothing was struck. From the struck character it then steps
        /// up to EmberSpreads (1) times to the nearest hostile within EmberSpreadRange (3 m),
        /// dealing the projectile's full fire damage (skipped when zero) and adding burning. Skip
        /// holds everyone already touched, and each step searches from the last victim.
        /// </summary>
        private static void Ember(Projectile projectile, Collider collider, Vector3 point)
        {
            EmberGround.Ignite(projectile, point);
            var struck = Struck(collider);
            if (struck == null) return;
            var owner = projectile.m_owner;
            float fire = projectile.m_damage.m_fire;
            Skip.Clear();
            Skip.Add(struck);
            var from = struck;
            for (int i = 0; i < ArrowRules.EmberSpreads; i++)
            {
                var next = Nearest(owner, from.GetCenterPoint(), ArrowRules.EmberSpreadRange);
                if (next == null) break;
                if (fire > 0f) Hurt(owner, next, fire, false);
                var sem = next.GetSEMan();
                sem?.AddStatusEffect(SEMan.s_statusEffectBurning, true, 0, 0f);
                Skip.Add(next);
                from = next;
            }
            Skip.Clear();
        }

        /// <summary>
        /// The first hit is the projectile's own; this adds up to ThunderJumps further hits, each
        /// searched within ChainRange of the previous victim. With 10 lightning the jumps deal 10 ×
        /// 0.6 = 6, then 10 × 0.36 = 3.6; a jump with no target ends the chain.
        /// </summary>
        private static void Thunder(Character owner, Projectile projectile, Character hit)
        {
            if (hit == null) return;
            float damage = projectile.m_damage.m_lightning;
            if (damage <= 0f) return;
            Skip.Clear();
            Skip.Add(hit);
            Vector3 from = hit.GetCenterPoint();
            for (int jump = 1; jump <= ArrowRules.ThunderJumps; jump++)
            {
                var next = Nearest(owner, from, ArrowRules.ChainRange);
                if (next == null) break;
                float damageAtJump = ArrowRules.JumpDamage(damage, jump);
                Hurt(owner, next, damageAtJump, true);
                Arc(from, next.GetCenterPoint());
                Skip.Add(next);
                from = next.GetCenterPoint();
            }
            Skip.Clear();
        }

        /// <summary>
        /// Roots only the struck character, if alive; every other hostile within SlowRange (3 m) of
        /// it, or of the impact point when nothing was struck, is slowed.
        /// </summary>
        private static void Bramble(Character owner, Character hit, Vector3 point)
        {
            EnsureEffects();
            if (hit != null && !hit.IsDead())
            {
                var sem = hit.GetSEMan();
                sem?.AddStatusEffect(_root.NameHash(), true, 0, 0f);
            }
            var centre = hit != null ? hit.GetCenterPoint() : point;
            foreach (var enemy in Character.GetAllCharacters())
            {
                if (enemy == hit || !Hostile(owner, enemy)) continue;
                if (Vector3.Distance(centre, enemy.GetCenterPoint()) > ArrowRules.SlowRange) continue;
                var sem = enemy.GetSEMan();
                sem?.AddStatusEffect(_slow.NameHash(), true, 0, 0f);
            }
        }

        /// <summary>
        /// Alerts each living, untamed, non-player AI within AlertRange (15 m) and points its
        /// wander target, and a MonsterAI's last known target, at the impact. With an owner,
        /// creatures neither its enemies nor aggravatable are left alone.
        /// </summary>
        private static void Whistle(Character owner, Vector3 point)
        {
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsPlayer() || character == owner) continue;
                var ai = character.GetBaseAI();
                if (ai == null) continue;
                if (Vector3.Distance(character.transform.position, point) > ArrowRules.AlertRange) continue;
                if (character.IsTamed()) continue;
                if (owner != null && !BaseAI.IsEnemy(owner, character) && !ai.IsAggravatable()) continue;
                ai.Alert();
                ai.m_randomMoveTarget = point;
                ai.m_reachedRandomMoveTarget = false;
                var monster = ai as MonsterAI;
                if (monster != null) monster.m_lastKnownTargetPos = point;
            }
        }

        /// <summary>
        /// bestDist starts at range, so null means nobody in range; a later character at exactly
        /// the same distance replaces the earlier one.
        /// </summary>
        private static Character Nearest(Character owner, Vector3 from, float range)
        {
            Character best = null;
            float bestDist = range;
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var character = all[i];
                if (!Hostile(owner, character) || Skip.Contains(character)) continue;
                float d = Vector3.Distance(from, character.GetCenterPoint());
                if (d > bestDist) continue;
                bestDist = d;
                best = character;
            }
            return best;
        }

        /// Skip list for one chain or spread, shared with Nearest.
        private static readonly HashSet<Character> Skip = new HashSet<Character>();

        /// <summary>
        /// With a null owner any living character counts as hostile; otherwise BaseAI.IsEnemy
        /// decides.
        /// </summary>
        private static bool Hostile(Character owner, Character target)
        {
            if (target == null || target == owner || target.IsDead()) return false;
            return owner == null || BaseAI.IsEnemy(owner, target);
        }

        /// <summary>
        /// Builds a ranged bow hit carrying only lightning or only fire. The direction falls back
        /// to forward when there is no attacker or the centres nearly coincide, since a near-zero
        /// vector has no usable direction.
        /// </summary>
        internal static void Hurt(Character attacker, Character target, float amount, bool lightning)
        {
            if (target == null || amount <= 0f || target.IsDead()) return;
            var hit = new HitData();
            if (lightning) hit.m_damage.m_lightning = amount; else hit.m_damage.m_fire = amount;
            hit.m_point = target.GetCenterPoint();
            var direction = attacker != null ? target.GetCenterPoint() - attacker.GetCenterPoint() : Vector3.forward;
            if (direction.sqrMagnitude < 0.001f) direction = Vector3.forward;
            hit.m_dir = direction.normalized;
            hit.m_ranged = true;
            hit.SetAttacker(attacker);
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_skill = Skills.SkillType.Bows;
            target.Damage(hit);
        }

        private static void Arc(Vector3 from, Vector3 to)
        {
            var direction = to - from;
            var rotation = direction.sqrMagnitude > 0.001f ? Quaternion.LookRotation(direction) : Quaternion.identity;
            Effect(from, rotation, "fx_chainlightning_spread", "fx_lightningstaffprojectile_hit");
            Effect(to, rotation, "fx_chainlightning_hit", "fx_lightningweapon_hit");
            Effect(to, rotation, "sfx_StaffLightning_fire");
        }

        /// <summary>
        /// Names are fallbacks in order: only the first prefab the scene knows is spawned, then
        /// destroyed after 6 seconds.
        /// </summary>
        private static void Effect(Vector3 point, Quaternion rot, params string[] names)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var name in names)
            {
                var prefab = scene.GetPrefab(name);
                if (prefab == null) continue;
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab, point, rot), 6f);
                return;
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            private static void Awake() => SafeRegister.Run("ArrowImpacts.Awake", Register);

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            private static void CopyOtherDB() => SafeRegister.Run("ArrowImpacts.CopyOtherDB", Register);

            [HarmonyPatch(typeof(ZNet), "Awake")]
            [HarmonyPostfix]
            private static void NetworkReady()
            {
                EmberGround.Register();
            }

            /// <summary>
            /// Subscribes only for local ember arrows; the handler re-checks the switch, ownership
            /// and guard at impact time, skips water hits, and logs exceptions once instead of
            /// letting them escape the hit.
            /// </summary>
            [HarmonyPatch(typeof(Projectile), "Setup")]
            [HarmonyPostfix]
            private static void SetupEmber(Projectile __instance)
            {
                if (!EmberArrow.Enabled || !LocalOwner(__instance) || AmmoPrefab(__instance) != "MW_ArrowEmber") return;
                __instance.m_onHit += (collider, point, water) =>
                {
                    if (water || !EmberArrow.Enabled || !LocalOwner(__instance) || TranspileGuard.Off(typeof(ArrowImpacts))) return;
                    try { Ember(__instance, collider, point); }
                    catch (System.Exception ex) { MwLog.WarnOnce("ember impact", "Ember arrow impact: " + ex.Message); }
                };
            }

            /// <summary>
            /// Clears leftovers, then arms stagger 8 for a whistling arrow so the Damage prefix
            /// stamps it on the hit this OnHit produces.
            /// </summary>
            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPrefix]
            private static void Prepare(Projectile __instance)
            {
                _stagger = 0f;
                if (!EmberArrow.Enabled || !LocalOwner(__instance)) return;
                // Stagger multiplier, stamped onto the hit in the Damage prefix.
                if (AmmoPrefab(__instance) == "MW_ArrowWhistling") _stagger = 8f;
            }

            /// <summary>
            /// Clearing _stagger here keeps an armed value from outliving this OnHit when no Damage
            /// call consumed it. Ember arrows are handled by the SetupEmber subscription, not here.
            /// </summary>
            [HarmonyPatch(typeof(Projectile), "OnHit")]
            [HarmonyPostfix]
            internal static void After(Projectile __instance, Collider collider, Vector3 hitPoint)
            {
                _stagger = 0f;
                if (!EmberArrow.Enabled || !LocalOwner(__instance)) return;
                string ammo = AmmoPrefab(__instance);
                var struck = Struck(collider);
                var owner = __instance.m_owner;
                if (ammo == "MW_ArrowThunder") Thunder(owner, __instance, struck);
                else if (ammo == "MW_ArrowBramble") Bramble(owner, struck, hitPoint);
                else if (ammo == "MW_ArrowWhistling") Whistle(owner, hitPoint);
            }

            /// <summary>
            /// Consumes the armed value on the first Damage call, so only that one hit gets the
            /// whistling stagger.
            /// </summary>
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static void Stamp(HitData hit)
            {
                if (_stagger <= 0f || hit == null) return;
                hit.m_staggerMultiplier = _stagger;
                _stagger = 0f;
            }
        }
    }
}
