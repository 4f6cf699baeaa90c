/*
 * Provides the physics queries, hit construction and networked effect bookkeeping that the moves
 * rely on. Moves call Eligible, Visible, First, AimPoint and Travel to find and reach targets,
 * then Hit builds a HitData and tags it with its weapon family through m_skillRaiseAmount. On the
 * receiving side Receive decodes that tag into a static receipt, and AfterHit uses the receipt to
 * write sunder, bleed or push state into the target's ZDO and add it to the Stamped watch set.
 * Tick, run each frame, restores finished projectiles and advances or expires the stamped effects
 * on the peer that owns each target. Projectile piercing keeps a per-projectile record plus a
 * stack of contacts that BeforeProjectileHit pushes and AfterProjectileHit pops.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;
namespace CyriBex.Equipment
{
    // Combat support for the move kit: eligibility (natural PvP), line of sight,
    // terrain-safe travel, shared hit invocation, and owner-side effect tracking.
    public static class MoveCombat
    {
        /// <summary>
        /// Layer masks are resolved lazily on first use; zero means not yet computed.
        /// </summary>
        private static int _charMask;
        private static int _groundMask;
        private static int _aimMask;

        /// <summary>
        /// True only for a character whose network view is valid and owned by this peer.
        /// </summary>
        public static bool Owned(Character c)
        {
            var nv = c == null ? null : c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner();
        }

        public static bool Eligible(Player p, Character c)
        {
            // Attacker and target must be alive and different; a player target needs PvP on both
            // sides, any other target must be an enemy.
            return p != null && !p.IsDead() && c != null && c != p && !c.IsDead()
                && MoveRules.CanHit(BaseAI.IsEnemy(p, c), c.IsPlayer(), p.IsPVPEnabled(), c.IsPVPEnabled());
        }
        public static bool Visible(Vector3 from, Vector3 to)
        {
            // Only ground-mask geometry blocks the line; characters do not.
            return !Physics.Linecast(from, to, GroundMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Returns the distance actually moved, which callers compare with the request to detect a
        /// blocked slide.
        /// </summary>
        public static float Travel(Character c, Vector3 dir, float distance)
        {
            if (distance <= 0f || c.m_body == null) return 0f;
            float radius = c.GetRadius();
            // The capsule runs from just above the feet to near the head, using the character's
            // own radius.
            Vector3 bottom = c.transform.position + Vector3.up * (radius + 0.05f);
            Vector3 top = c.transform.position + Vector3.up * Mathf.Max(radius, c.GetHeight() - radius);
            // A body already overlapping geometry is not moved at all.
            if (Physics.CheckCapsule(bottom, top, radius, GroundMask, QueryTriggerInteraction.Ignore)) return 0f;
            RaycastHit hit;
            // The sweep reaches BodyClearance past the request and stops that far short of a hit;
            // a 1.5 m request blocked at 1.0 m moves 0.95 m.
            if (Physics.CapsuleCast(bottom, top, radius, dir, out hit, distance + MoveRules.BodyClearance,
                GroundMask, QueryTriggerInteraction.Ignore)) distance = Mathf.Max(0f, hit.distance - MoveRules.BodyClearance);
            // Moves the rigidbody position directly rather than applying a force.
            c.m_body.position += dir * distance;
            return distance;
        }

        public static Character First(Player p, Vector3 from, Vector3 direction, float distance, bool skyward = false)
        {
            float contact;
            return First(p, from, direction, distance, out contact, skyward);
        }

        // Nearest eligible, visible character along a sphere sweep.
        public static Character First(Player p, Vector3 from, Vector3 direction, float distance, out float contact,
            bool skyward = false)
        {
            // -1 reports that nothing was contacted.
            contact = -1f;
            var hits = Physics.SphereCastAll(from, MoveRules.ContactRadius, direction, distance, CharacterMask,
                QueryTriggerInteraction.Collide);
            // Hits are sorted by distance so the nearest acceptable character wins.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                var target = CharacterOf(h.collider);
                if (!Eligible(p, target)) continue;
                // Skyward sweeps skip player targets that do not report SkywardThrust support.
                if (skyward && target.IsPlayer() && !SkywardThrust.Supports(target)) continue;
                if (!Visible(from, target.GetCenterPoint())) continue;
                // The sweep distance to the contact is returned; ShadowLungeMove uses it to stop
                // short of the target.
                contact = h.distance;
                return target;
            }
            return null;
        }

        // Applies the family effect of the hit recorded by Receive.
        internal static void AfterHit(Character target, HitData hit, float damage)
        {
            // Acts only for the exact HitData that Receive recorded with a family tag, and only
            // where this peer owns the target's ZDO.
            if (_receipt.Hit != hit || _receipt.Family == WeaponFamily.None) return;
            var family = _receipt.Family;
            var zdo = OwnedZdo(target);
            if (zdo == null) return;
            if (family == WeaponFamily.Sword)
            {
                SkywardThrust.LandThrust(target, zdo, hit);
                return;
            }
            if (family == WeaponFamily.Mace)
            {
                target.Stagger(hit.m_dir);
                var flat = hit.m_dir;
                flat.y = 0f;
                // The flattened push direction and start time are stored on the ZDO so TickPush on
                // the owning peer can slide the target.
                zdo.Set(PushDirKey, flat.normalized);
                zdo.Set(PushStartKey, Ms(Now()));
                Stamped.Add(target);
                return;
            }
            if (family == WeaponFamily.Unarmed || family == WeaponFamily.Sledge ||
                family == WeaponFamily.Crossbow || family == WeaponFamily.Fist)
            {
                target.Stagger(hit.m_dir);
                return;
            }
            if (family == WeaponFamily.Greatsword)
            {
                // Sunder expiry is stored as absolute network time in milliseconds.
                zdo.Set(SunderUntilKey, Ms(Now() + MoveRules.SunderSeconds));
                Stamped.Add(target);
                return;
            }
            if (family == WeaponFamily.Battleaxe)
            {
                var attacker = hit.GetAttacker() as Player;
                // Bleed needs a player attacker because its player ID is stored to credit later
                // ticks.
                if (attacker == null) return;
                double now = Now();
                // Tick size is derived from the damage this hit dealt.
                float tick = MoveRules.BleedTick(damage);
                long start = zdo.GetLong(BleedStartKey);
                int done = zdo.GetInt(BleedDoneKey);
                // A running bleed merges its remaining ticks into the new one.
                if (start != 0 && !MoveRules.BleedFinished(now - start / 1000.0, done))
                    tick = MoveRules.MergeBleed(zdo.GetFloat(BleedTickKey), done, tick);
                // Worked example: a running tick of 2 with 3 of 5 done and a new tick of 4 gives
                // (2 × 2 + 4 × 5) / 5 = 4.8 per tick; done resets to zero so a full schedule
                // restarts from now.
                zdo.Set(BleedTickKey, tick);
                zdo.Set(BleedDoneKey, 0);
                zdo.Set(BleedByKey, attacker.GetPlayerID());
                zdo.Set(BleedStartKey, Ms(now));
                Stamped.Add(target);
            }
        }

        public static int CharacterMask
        {
            get {
                // Computed once; a zero result, when none of the named layers exist, makes it
                // recompute on each access.
                if (_charMask == 0)
                    _charMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox");
                return _charMask;
            }
        }
        public static int GroundMask
        {
            get {
                if (_groundMask == 0)
                    _groundMask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
                return _groundMask;
            }
        }
        public static int AimMask
        {
            get {
                if (_aimMask == 0) _aimMask = GroundMask | CharacterMask;
                return _aimMask;
            }
        }

        // One hit. `point`/`dir` is the carried geometry.
        public static bool Hit(Player p, ItemDrop.ItemData weapon, Character target, float factor,
            Vector3 point, Vector3 dir, bool push,
            WeaponFamily family = WeaponFamily.None, bool flurryFinisher = false)
        {
            // Returns false without dealing damage when the weapon is missing, the target is
            // ineligible, or ground blocks the line from attacker to target.
            if (weapon == null || !Eligible(p, target) ||
                !Visible(p.GetCenterPoint(), target.GetCenterPoint())) return false;
            // A player target must publish Flurry support.
            if (family == WeaponFamily.Fist && target.IsPlayer())
            {
                var nv = target.m_nview;
                if (nv is null || nv.GetZDO()?.GetBool(FlurrySupportKey) != true) return false;
            }
            // Sword hits on players likewise require published SkywardThrust support.
            if (family == WeaponFamily.Sword && target.IsPlayer() && !SkywardThrust.Supports(target)) return false;
            var shared = weapon.m_shared;
            var hit = new HitData();
            hit.m_damage = weapon.GetDamage();
            if (family == WeaponFamily.Mace)
            {
                // Mace hits keep only the blunt part of the weapon's damage.
                var blunt = hit.m_damage.m_blunt;
                hit.m_damage = new HitData.DamageTypes { m_blunt = blunt };
            }
            // Damage scales by the move's factor times a random skill factor; status-effect
            // modifiers are applied afterwards by ModifyAttack.
            hit.m_damage.Modify(factor * p.GetRandomSkillFactor(shared.m_skillType));
            hit.m_point = point;
            // Fall back to the attacker's facing for a zero direction.
            hit.m_dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : p.transform.forward;
            // Push force is the weapon's attack force when requested, doubled for unarmed kicks
            // (KickForce 2) and removed entirely for mace, fist and sword.
            hit.m_pushForce = push ? shared.m_attackForce : 0f;
            if (family == WeaponFamily.Unarmed) hit.m_pushForce *= MoveRules.KickForce;
            if (family is WeaponFamily.Mace or WeaponFamily.Fist or WeaponFamily.Sword) hit.m_pushForce = 0f;
            if (shared.m_attackStatusEffect != null &&
                (shared.m_attackStatusEffectChance >= 1f || UnityEngine.Random.value < shared.m_attackStatusEffectChance))
                hit.m_statusEffectHash = shared.m_attackStatusEffect.NameHash();
            hit.m_variant = shared.m_hitVariant;
            hit.m_skillLevel = p.GetSkillLevel(shared.m_skillType);
            hit.m_itemLevel = (short)weapon.m_quality;
            hit.m_itemWorldLevel = (byte)weapon.m_worldLevel;
            hit.m_backstabBonus = shared.m_backstabBonus;
            // Axe doubles the attack's stagger multiplier, or uses 2 without an attack; fist and
            // sword add no stagger.
            hit.m_staggerMultiplier = family switch {
                WeaponFamily.Axe => shared.m_attack?.m_staggerMultiplier * 2f ?? 2f,
                WeaponFamily.Fist or WeaponFamily.Sword => 0f,
                _ => 1f
            };
            hit.m_skill = shared.m_skillType;
            hit.m_toolTier = (short)shared.m_toolTier;
            hit.m_blockable = shared.m_blockable;
            hit.m_dodgeable = shared.m_dodgeable;
            var secondary = shared.m_secondaryAttack;
            if (secondary != null)
            {
                hit.m_healthReturn = secondary.m_attackHealthReturnHit;
                hit.m_eitrAdd = secondary.m_attackEitrAdd;
            }
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(p);
            p.GetSEMan().ModifyAttack(shared.m_skillType, ref hit);
            // The family tag rides in m_skillRaiseAmount, which Receive decodes and resets to 1;
            // axe hits are never tagged and fist hits only on the flurry finisher.
            if (family != WeaponFamily.None && family != WeaponFamily.Axe &&
                (family != WeaponFamily.Fist || flurryFinisher))
            {
                hit.m_skillRaiseAmount = MoveRules.HitTag(family);
            }
            target.Damage(hit);
            // Health return and eitr go to the attacker after the damage call, and only when the
            // secondary attack defines positive amounts.
            if (secondary != null && secondary.m_attackHealthReturnHit > 0f) p.Heal(secondary.m_attackHealthReturnHit, true);
            if (secondary != null && secondary.m_attackEitrAdd > 0f) p.AddEitr(secondary.m_attackEitrAdd);
            return true;
        }

        public static Character CharacterOf(Collider c) { return c == null ? null : c.GetComponentInParent<Character>(); }

        // Where the camera crosshair lands, excluding the player's own hitboxes.
        public static Vector3 AimPoint(Player p, float maxDistance)
        {
            var cam = GameCamera.instance;
            // Without a camera the aim point is maxDistance straight ahead of the player.
            if (cam == null) return p.transform.position + p.transform.forward * maxDistance;
            var start = cam.transform.position;
            var dir = cam.transform.forward;
            // Start the aim ray past the avatar.
            var origin = start + dir * Mathf.Max(0f,
                       Vector3.Dot(p.transform.position - start, dir) + 0.5f);
            // The ray runs 10 m past maxDistance and the first hit not on the player's own
            // character is the aim point, else the ray's end; with the camera 4 m behind the
            // player along the view, the ray starts 4.5 m out.
            foreach (var h in SortedRay(origin, dir, maxDistance + 10f))
                if (CharacterOf(h.collider) != p) return h.point;
            return origin + dir * (maxDistance + 10f);
        }

        private static IEnumerable<RaycastHit> SortedRay(Vector3 start, Vector3 dir, float distance)
        {
            var hits = Physics.RaycastAll(start, dir, distance, AimMask, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no guaranteed order, so they are sorted by distance.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Nearest ground under (x, z) near referenceY, falling back to the zone system's height.
        public static float GroundY(float x, float z, float referenceY)
        {
            RaycastHit hit;
            // Casts from 3 m above the reference height down 8 m, covering ground from 5 m below
            // to 3 m above; otherwise the zone system's height is used, or referenceY when there
            // is no zone system.
            if (Physics.Raycast(new Vector3(x, referenceY + 3f, z), Vector3.down, out hit, 8f, GroundMask,
                QueryTriggerInteraction.Ignore)) return hit.point.y;
            var zones = ZoneSystem.instance;
            return zones != null ? zones.GetGroundHeight(new Vector3(x, referenceY, z)) : referenceY;
        }

        /// <summary>
        /// Key names are hashed with GetStableHashCode so every peer resolves the same ZDO fields.
        /// </summary>
        static readonly int FlurrySupportKey = "mw_flurry_support".GetStableHashCode();
        // Publish Flurry support on the local player.
        internal static void PublishFlurrySupport(bool enabled)
        {
            var zdo = OwnedZdo(Player.m_localPlayer);
            if (zdo != null && zdo.GetBool(FlurrySupportKey) != enabled)
                zdo.Set(FlurrySupportKey, enabled);
        }
        static readonly int SunderUntilKey = "mw_sunder_until".GetStableHashCode();
        static readonly int BleedStartKey = "mw_bleed_start".GetStableHashCode();
        static readonly int BleedTickKey = "mw_bleed_tick".GetStableHashCode();
        static readonly int BleedDoneKey = "mw_bleed_done".GetStableHashCode();
        static readonly int BleedByKey = "mw_bleed_by".GetStableHashCode();
        static readonly int PushStartKey = "mw_push_start".GetStableHashCode();
        static readonly int PushDirKey = "mw_push_dir".GetStableHashCode();

        // Ordinary melee brackets the creature call with this.
        internal struct HitReceipt
        {
            public HitData Hit;
            public WeaponFamily Family;
            /// <summary>
            /// Set by Receive when SkywardThrust allows a followup boost for this hit.
            /// </summary>
            public bool SkywardBonus;
        }

        // Called before ApplyDamage; returns the previous receipt for RestoreReceipt.
        internal static HitReceipt Receive(Character target, HitData hit, long sender, out bool allowed)
        {
            // The previous receipt is returned so a nested hit can restore it through
            // RestoreReceipt once its own damage completes.
            var previous = _receipt;
            var family = MoveRules.TaggedFamily(hit.m_skillRaiseAmount);
            // Sword-tagged hits pass only when SkywardThrust accepts them, and this check applies
            // only while moves are enabled.
            allowed = family != WeaponFamily.Sword || !Moves.Enabled || SkywardThrust.AcceptThrust(target, hit, sender);
            var bonus = Moves.Enabled && SkywardThrust.CanBoost(target, hit, sender, family == WeaponFamily.Sword);
            _receipt = new HitReceipt { Hit = hit, Family = family, SkywardBonus = bonus };
            // Restore the stock skill raise amount once the tag is read.
            if (family != WeaponFamily.None) hit.m_skillRaiseAmount = 1f;
            return previous;
        }
        internal static void RestoreReceipt(HitReceipt receipt) { _receipt = receipt; }
        internal static void BoostFollowup(Character target, HitData hit)
        {
            // Boosts only the hit recorded by Receive with a bonus and still dealing more than 0.1
            // damage; TakeFollowup on the owned ZDO decides whether a followup is available.
            if (!_receipt.SkywardBonus || _receipt.Hit != hit || hit.GetTotalDamage() <= 0.1f) return;
            var zdo = OwnedZdo(target);
            if (zdo != null && SkywardThrust.TakeFollowup(zdo)) hit.m_damage.Modify(SkywardRules.FollowupMultiplier);
        }
        internal static void TagProjectileHit(Character target, HitData hit)
        {
            // A hit is tagged as crossbow while BeforeProjectileHit's contact for this target and
            // owner is on the stack, so AfterHit staggers the target.
            if (_contact != null && _contact.Family == WeaponFamily.Crossbow && _contact.Target == target &&
                hit.GetAttacker() == _contact.Owner)
                hit.m_skillRaiseAmount = MoveRules.HitTag(WeaponFamily.Crossbow);
        }
        // Piercing is projectile damage modification plus an owner-side re-collision chain.
        internal static void Enhance(Projectile projectile, RangedMove move)
        {
            // Only the projectile's owning peer records piercing.
            if (projectile.m_nview == null || !projectile.m_nview.IsOwner()) return;
            // Used and Flight keep the RangedMove alive until this projectile hits.
            move.Used = true; move.Flight = projectile;
            Projectiles[projectile] = new Piercing { Family = move.Family, Original = projectile.m_damage,
                Hits = new PierceHits(move.Family) };
        }
        /// <summary>
        /// Snapshot of the projectile's stop and attach flags taken before a pierced hit changes
        /// them, with Previous linking the contact active before it.
        /// </summary>
        internal sealed class ProjectileContact
        {
            public bool TerrainOnly;
            public ItemDrop.ItemData SpawnItem;
            public bool StayDynamic, StayStatic, AttachBone, AttachBody;
            public WeaponFamily Family;
            public Player Owner;
            public Character Target;
            public ProjectileContact Previous;
        }
        internal static bool BeforeProjectileHit(Projectile projectile, Collider collider, out ProjectileContact state)
        {
            state = null;
            Piercing pierce;
            // Returning true lets the stock collision proceed unchanged when moves are off, the
            // projectile is untracked or not owned here, or the collider is not a character.
            if (!Moves.Enabled || !Projectiles.TryGetValue(projectile, out pierce) ||
                projectile.m_nview == null || !projectile.m_nview.IsOwner()) return true;
            var target = CharacterOf(collider);
            if (target == null) return true;
            var owner = projectile.m_owner as Player;
            // Reject before mutation so a protected hit is not consumed.
            if (!Eligible(owner, target)) return true;
            if (projectile.m_dodgeable && target.IsDodgeInvincible()) return true;
            // A target already pierced, or a projectile at its limit, returns false to skip this
            // collision.
            if (!pierce.Hits.TryHit(target.GetInstanceID())) return false;
            // Scale from the original damage for each pierced hit.
            projectile.m_damage = pierce.Original;
            // Spear damage falls off per prior hit, giving 1, 0.8 and 0.64 for its three hits;
            // other families keep full damage.
            projectile.m_damage.Modify(MoveRules.PierceFactor(pierce.Family, pierce.Hits.Count - 1));
            state = new ProjectileContact { TerrainOnly = projectile.m_onlyStopOnTerrain,
                SpawnItem = projectile.m_spawnItem, StayDynamic = projectile.m_stayAfterHitDynamic,
                StayStatic = projectile.m_stayAfterHitStatic, AttachBone = projectile.m_attachToClosestBone,
                AttachBody = projectile.m_attachToRigidBody, Family = pierce.Family, Owner = owner,
                Target = target, Previous = _contact };
            // The new contact is pushed on top of the current one and popped by
            // AfterProjectileHit.
            _contact = state;
            projectile.m_onlyStopOnTerrain = false;
            // While hits remain below the limit the projectile passes through; a crossbow (limit
            // 2) flies on after its first hit and stops on its second.
            if (pierce.Hits.Count < MoveRules.PierceLimit(pierce.Family))
            {
                projectile.m_onlyStopOnTerrain = true;
                // A pierced hit spawns no item and sticks nothing.
                projectile.m_spawnItem = null;
                projectile.m_stayAfterHitDynamic = true; projectile.m_stayAfterHitStatic = true;
                projectile.m_attachToClosestBone = false; projectile.m_attachToRigidBody = false;
            }
            return true;
        }
        internal static void AfterProjectileHit(Projectile projectile, ProjectileContact state)
        {
            // Pops the contact even if the projectile was destroyed during the hit, then restores
            // the saved flags.
            if (state == null) return;
            _contact = state.Previous;
            if (projectile == null) return;
            projectile.m_onlyStopOnTerrain = state.TerrainOnly;
            projectile.m_spawnItem = state.SpawnItem; projectile.m_stayAfterHitDynamic = state.StayDynamic;
            projectile.m_stayAfterHitStatic = state.StayStatic;
            projectile.m_attachToClosestBone = state.AttachBone; projectile.m_attachToRigidBody = state.AttachBody;
        }
        private sealed class Piercing
        {
            public WeaponFamily Family;
            public HitData.DamageTypes Original;
            public PierceHits Hits;
        }
        /// <summary>
        /// Live pierce records keyed by projectile; Tick and EndAll restore the original damage
        /// before removing them.
        /// </summary>
        static readonly Dictionary<Projectile, Piercing> Projectiles = new Dictionary<Projectile, Piercing>();
        internal static bool Sundered(Character target)
        {
            var zdo = OwnedZdo(target);
            return zdo != null && MoveRules.Sundered(Now(),
                zdo.GetLong(SunderUntilKey) / 1000.0);
        }

        /// <summary>
        /// Network time in seconds, or 0 without a ZNet instance; Ms converts it to the
        /// milliseconds stored in ZDO longs.
        /// </summary>
        static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0; }
        static long Ms(double seconds) { return (long)(seconds * 1000.0); }
        static ZDO OwnedZdo(Character c)
        {
            // Returns the ZDO only when this peer owns it, so effect state is written on one peer.
            var nv = c == null ? null : c.m_nview;
            return nv != null && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
        }
        static Player FindPlayer(long id)
        {
            // Zero stands for no attacker; otherwise only players currently loaded can match.
            if (id == 0) return null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        // A character holding any of the three effects is stamped at write and
        // watched explicitly; each effect clears its own stamp once finished.
        static readonly List<Character> Scan = new List<Character>();
        /// <summary>
        /// Tick walks a copy of this set in Scan because it removes entries during the walk.
        /// </summary>
        static readonly HashSet<Character> Stamped = new HashSet<Character>();
        /// <summary>
        /// Collected first because the Projectiles dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        static readonly List<Projectile> Finished = new List<Projectile>();

        internal static void Tick(float dt)
        {
            // Restore the original damage of projectiles that are done.
            Finished.Clear();
            foreach (var pair in Projectiles)
            {
                var projectile = pair.Key;
                // A projectile is done when destroyed, after it hits, when ownership moves away,
                // or when its owner is gone or dead.
                if (projectile == null || projectile.m_didHit ||
                    projectile.m_nview == null || !projectile.m_nview.IsOwner() ||
                    projectile.m_owner == null || projectile.m_owner.IsDead())
                    Finished.Add(projectile);
            }
            foreach (var projectile in Finished)
            {
                if (projectile != null) projectile.m_damage = Projectiles[projectile].Original;
                Projectiles.Remove(projectile);
            }
            // Seed already marked characters once after a reset.
            if (!_seeded)
            {
                _seeded = true;
                var all = Character.GetAllCharacters();
                for (int i = 0; i < all.Count; i++)
                {
                    var zdo = OwnedZdo(all[i]);
                    if (zdo != null && StampedNow(zdo)) Stamped.Add(all[i]);
                }
            }
            Scan.Clear();
            foreach (var c in Stamped) Scan.Add(c);
            double now = Now();
            for (int i = 0; i < Scan.Count; i++)
            {
                var target = Scan[i];
                bool destroyed = target == null, dead = !destroyed && target.IsDead();
                bool owned = !destroyed && OwnedZdo(target) != null;
                // PerfHotRules.KeepWatch decides from destroyed, dead and owned whether to keep
                // watching; a dropped character gets no effect processing this tick.
                if (!PerfHotRules.KeepWatch(destroyed, dead, owned)) { Stamped.Remove(target); continue; }
                var zdo = OwnedZdo(target);
                long sunderUntil = zdo.GetLong(SunderUntilKey);
                // An expired sunder has its stamp zeroed so StampedNow can release the character.
                if (sunderUntil != 0 && !MoveRules.Sundered(now, sunderUntil / 1000.0))
                    zdo.Set(SunderUntilKey, 0L);
                TickBleed(target, zdo, now);
                TickPush(target, zdo, now, dt);
                // The character leaves the watch set once no effect stamp remains.
                if (!StampedNow(zdo)) Stamped.Remove(target);
            }
            Scan.Clear();
        }

        // Pick up a spawned character that already carries an effect stamp.
        internal static void WatchSpawned(Character character)
        {
            var zdo = OwnedZdo(character);
            if (zdo != null && StampedNow(zdo)) Stamped.Add(character);
        }

        // Watch the character of an owned ZDO that carries an effect stamp.
        internal static void WatchZdo(ZDO zdo)
        {
            if (zdo == null || !zdo.IsOwner() || !StampedNow(zdo)) return;
            var target = CharacterOf(zdo);
            if (target != null) Stamped.Add(target);
        }

        // Stop watching the character of a released ZDO.
        internal static void ForgetZdo(ZDO zdo)
        {
            var target = CharacterOf(zdo);
            if (target != null) Stamped.Remove(target);
        }

        static Character CharacterOf(ZDO zdo)
        {
            if (zdo == null) return null;
            var scene = ZNetScene.instance;
            if (scene == null) return null;
            var nv = scene.FindInstance(zdo);
            return nv == null ? null : nv.GetComponent<Character>();
        }

        // Peer restart. Persisted marks survive while the runtime set is empty.
        internal static void ResetWatch() { Stamped.Clear(); Scan.Clear(); _seeded = false; }
        static bool _seeded;

        static bool StampedNow(ZDO zdo)
        {
            return PerfHotRules.EffectStamp(zdo.GetLong(SunderUntilKey), zdo.GetLong(BleedStartKey),
                zdo.GetLong(PushStartKey));
        }

        // Deal the bleed ticks that are due on the owner side.
        static void TickBleed(Character target, ZDO zdo, double now)
        {
            // A zero start means no bleed is running.
            var start = zdo.GetLong(BleedStartKey);
            if (start == 0) return;
            double elapsed = now - start / 1000.0;
            int done = zdo.GetInt(BleedDoneKey);
            var attacker = FindPlayer(zdo.GetLong(BleedByKey));
            // Without a loaded, still eligible attacker no ticks are dealt and the bleed ledger is
            // cleared below.
            bool live = attacker != null && Eligible(attacker, target);
            // Example: a bleed started at 10 s and read at 12.5 s with none done owes floor(2.5) =
            // 2 ticks.
            int due = live ? MoveRules.BleedTicksDue(elapsed, done) : 0;
            if (due > 0)
            {
                // Done advances by the ticks dealt here so they are not dealt again on the next
                // Tick.
                done += due;
                zdo.Set(BleedDoneKey, done);
                float each = zdo.GetFloat(BleedTickKey);
                for (int i = 0; i < due; i++)
                {
                    var hit = new HitData();
                    // Each tick uses the generic damage field with the stored per-tick amount,
                    // credited to the attacker.
                    hit.m_damage.m_damage = each;
                    hit.m_point = target.GetCenterPoint();
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.SetAttacker(attacker);
                    target.Damage(hit);
                }
            }
            if (!live || MoveRules.BleedFinished(elapsed, done))
            {
                // All four fields are zeroed, which StampedNow reads when deciding whether to
                // release the character.
                zdo.Set(BleedStartKey, 0L); zdo.Set(BleedTickKey, 0f);
                zdo.Set(BleedDoneKey, 0); zdo.Set(BleedByKey, 0L);
            }
        }

        // Walk the push with the terrain-safe slide; it ends on time or when blocked.
        static void TickPush(Character target, ZDO zdo, double now, float dt)
        {
            var start = zdo.GetLong(PushStartKey);
            if (start == 0) return;
            float age = (float)(now - start / 1000.0);
            // A push covers 8 m over 0.4 s.
            const float distance = MoveRules.SlamDistance, duration = MoveRules.SlamSeconds;
            // With dt 0.1 the push moves 8 × 0.1 / 0.4 = 2 m per frame, and nothing once 0.4 s
            // have passed.
            float step = MoveRules.TravelStep(age, dt, distance, duration);
            float moved = step > 0 ? Travel(target, zdo.GetVec3(PushDirKey, Vector3.zero), step) : 0f;
            // The push ends at its duration or when Travel moves less than asked because the body
            // hit something.
            if (age >= duration || moved < step)
            {
                zdo.Set(PushStartKey, 0L);
                zdo.Set(PushDirKey, Vector3.zero);
            }
        }

        /// <summary>
        /// Clears projectile records, the contact stack and the receipt; the Stamped set and ZDO
        /// effect stamps are not touched here.
        /// </summary>
        internal static void EndAll()
        {
            // Restore stock projectile damage.
            foreach (var pair in Projectiles)
                if (pair.Key != null) pair.Key.m_damage = pair.Value.Original;
            Projectiles.Clear(); Scan.Clear();
            _contact = null;
            _receipt = default;
        }
        /// <summary>
        /// Top of the contact stack maintained by BeforeProjectileHit and AfterProjectileHit.
        /// </summary>
        static ProjectileContact _contact;
        /// <summary>
        /// Receipt for the hit currently being applied, set by Receive.
        /// </summary>
        static HitReceipt _receipt;
    }
}
