/*
 * Casts a ground crack along the player's flat heading and damages what lies on it during a short
 * window. OnStart picks the attack data, charges the cooldown, snaps both ends of a fixed-range
 * segment to the ground and builds the line visuals. OnUpdate then runs Tick at fixed intervals
 * and fades the visuals until FractureLineRules reports the cast finished. Each Tick samples
 * points along the segment and gathers accepted targets through Consider into static buffers. It
 * then passes each target to Strike with a shared multi-target penalty, and the crack's durability
 * cost is charged at most once per cast, on the first strike.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Equipment
{
    // Committed intent: once per cast, resolve the ground along the committed heading, make that intent
    // visible, then on each tick apply position-derived damage to every plural target exactly once
    public sealed class FractureLineMove : MoveBase
    {
        /// <summary>
        /// One accepted hit gathered during a tick: the damage receiver, the creature when it is
        /// one, the collider hit, the point used for the hit and the flat direction from the cast
        /// origin.
        /// </summary>
        private struct Target { public IDestructible Destructible; public Character Creature; public Collider Collider; public Vector3 Point; public Vector3 Direction; }
        /// <summary>
        /// Scratch buffers are static and shared by every instance; Tick clears them before and
        /// after use, so two ticks must not run at once. OverlapSphereNonAlloc fills at most 128
        /// colliders per sample and leaves out the rest.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[128];
        private static readonly HashSet<GameObject> SeenObjects = new HashSet<GameObject>();
        private static readonly HashSet<Collider> SeenColliders = new HashSet<Collider>();
        private static readonly List<Target> Targets = new List<Target>();
        /// <summary>
        /// Both layer masks are built on first use and cached, with zero meaning not yet built.
        /// </summary>
        private static int AttackMask { get { return _attackMask != 0 ? _attackMask : (_attackMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle")); } }
        private static int GroundMask { get { return _groundMask != 0 ? _groundMask : (_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain")); } }
        private static int _attackMask;
        private static int _groundMask;
        public override string Name { get { return SecondaryRules.AttackName(WeaponFamily.Pickaxe); } }
        /// <summary>
        /// Number of damage ticks run so far in this cast.
        /// </summary>
        public int Ticks { get { return _ticks; } }

        private Attack _attack;
        private Vector3 _origin;
        private Vector3 _forward;
        private Vector3 _start;
        private Vector3 _end;
        private float _length;
        /// <summary>
        /// Elapsed time at which the next tick becomes due; it starts at one interval and moves
        /// forward by one interval per tick.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Set by the first strike so that the crack's durability cost is charged once per cast.
        /// </summary>
        private bool _drained;
        /// <summary>
        /// Set when OnStart bails out; OnUpdate then ends the move on its first call.
        /// </summary>
        private bool _skipped;
        private int _ticks;
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        /// <summary>
        /// Base colors kept by index alongside _lines, so Fade can scale the original alpha each
        /// time.
        /// </summary>
        private readonly List<Color> _starts = new List<Color>();
        private readonly List<Color> _ends = new List<Color>();

        protected override void OnStart()
        {
            Player owner = Owner;
            // The current attack is used only when it belongs to this weapon; otherwise the weapon's secondary
            Attack native = owner.m_currentAttack;
            _attack = native != null && native.m_weapon == Weapon ? native : Weapon.m_shared.m_secondaryAttack;
            // The consumed input drained through the native path — rebate it exactly; the crack then
            // owes only its own two uses, never an ordinary extra use
            float extra = FractureLineRules.NativeDurabilityExtra(Moves.PendingDurability, Weapon.m_durability);
            // extra is how far durability already sits below the pending value, or zero if it is
            // not lower; it is taken off only for weapons that use durability and is clamped at
            // zero.
            if (extra > 0f && Weapon.m_shared.m_useDurability) Weapon.m_durability = Mathf.Max(0f, Weapon.m_durability - extra);
            // With no attack data, or while the pickaxe secondary is cooling, the move is marked
            // skipped and no cooldown is charged.
            if (_attack == null || !FractureLineRules.CrackAllowed(SecondaryAttacks.IsCooling(owner, WeaponFamily.Pickaxe)))
            { _skipped = true; return; }
            SecondaryAttacks.TriggerCooldown(owner, WeaponFamily.Pickaxe);

            // The heading is flattened onto the ground plane; when the player faces almost
            // straight up or down the flat vector is near zero, so the raw forward is kept.
            Vector3 heading = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up);
            _forward = heading.sqrMagnitude > 0.001f ? heading.normalized : owner.transform.forward;
            // The origin is the player's position raised by the attack height (never below zero)
            // and shifted sideways by the attack offset.
            _origin = owner.transform.position + Vector3.up * Mathf.Max(0f, _attack.m_attackHeight) + owner.transform.right * _attack.m_attackOffset;
            _start = Snap(_origin);
            // Each end is snapped to the ground separately, so on slopes the segment follows the
            // terrain; _length is its horizontal span, at least 0.1 (see DamageLength).
            _end = Snap(_origin + _forward * FractureLineRules.Range);
            Vector3 direction = Vector3.ProjectOnPlane(_end - _start, Vector3.up);
            _length = FractureLineRules.DamageLength(direction.x, direction.z);
            _nextTick = FractureLineRules.TickInterval;
            BuildVisual();
        }

        protected override bool OnUpdate(float dt)
        {
            if (_skipped) return false;
            // At most one tick fires per update; if a frame skips past two due times, the second
            // fires on the next update.
            if (FractureLineRules.TickDue(Elapsed, _nextTick)) { Tick(); _nextTick += FractureLineRules.TickInterval; }
            Fade(FractureLineRules.Alpha(Elapsed));
            // Returns true while the move should keep running.
            return !FractureLineRules.Finished(Elapsed, _nextTick);
        }

        private void Tick()
        {
            _ticks++;
            SeenObjects.Clear();
            SeenColliders.Clear();
            Targets.Clear();
            try
            {
                // One skill roll is shared by every target in this tick.
                float skillFactor = Owner.GetRandomSkillFactor(Weapon.m_shared.m_skillType);
                // Samples are evenly spaced at most HitSpacing apart, with the first and last on
                // the endpoints; a 5 m span gives ceil(5/0.75)+1 = 8. Each sample is snapped again
                // so that the probe follows the ground between the ends.
                int samples = FractureLineRules.SampleCount(_length);
                for (int sampleIndex = 0; sampleIndex < samples; sampleIndex++)
                {
                    Vector3 sample = Snap(Vector3.Lerp(_start, _end, FractureLineRules.SampleFraction(sampleIndex, samples)));
                    // Spheres of radius HitSpacing around neighbouring samples overlap, so the
                    // same object is often found more than once; Consider removes the repeats.
                    int found = Physics.OverlapSphereNonAlloc(sample, FractureLineRules.HitSpacing, Overlaps, AttackMask, QueryTriggerInteraction.UseGlobal);
                    for (int foundIndex = 0; foundIndex < found; foundIndex++) Consider(sample, Overlaps[foundIndex]);
                }
                // The penalty uses the final target count across all samples, e.g. 2 targets give
                // 1/(2×0.75) ≈ 0.67 each. Strike gets the product with skillFactor, so push and
                // damage both shrink.
                float penalty = FractureLineRules.MultiTargetPenalty(Targets.Count);
                foreach (Target target in Targets) Strike(target, skillFactor * penalty);
            }
            finally { SeenObjects.Clear(); SeenColliders.Clear(); Targets.Clear(); Array.Clear(Overlaps, 0, Overlaps.Length); }
        }

        private void Consider(Vector3 sample, Collider collider)
        {
            // The owner is rejected both by its collider and by the resolved hit object, and so is
            // anything without an IDestructible.
            if (collider == null || collider.gameObject == Owner.gameObject) return;
            GameObject hit = Projectile.FindHitObject(collider);
            if (hit == null || hit == Owner.gameObject) return;
            IDestructible destructible = hit.GetComponent<IDestructible>();
            if (destructible == null) return;
            // Build pieces never count; resources are the interaction; creatures are battlefield threat
            if (!FractureLineRules.StructureCounts(destructible is WearNTear || hit.GetComponentInParent<Piece>() != null)) return;
            Character creature = destructible as Character;
            // Creatures must pass the hostility, tamed and dodge checks. Other destructibles are
            // refused on tamed-only weapons and pass only for the Default and Tree kinds.
            if (creature != null ? !CreatureCounts(creature) : (Weapon.m_shared.m_tamedOnly || !FractureLineRules.DestructibleCounts((int)destructible.GetDestructibleType()))) return;
            // Creatures are placed at their transform; other objects at the collider's nearest
            // point to the sample lifted by ProbeLift.
            Vector3 point = creature != null ? creature.transform.position : ClosestPoint(collider, sample + Vector3.up * FractureLineRules.ProbeLift);
            // The point must lie in an upright cylinder of radius HitSpacing around the sample,
            // from SurfaceBelow under it to SurfaceAbove over it.
            if (!FractureLineRules.InsideSample(point.x - sample.x, point.z - sample.z, sample.y, point.y)) return;
            // Creatures are matched by game object, so one with several colliders is struck once
            // per tick; other destructibles are matched per collider.
            if (creature != null ? !SeenObjects.Add(hit) : !SeenColliders.Add(collider)) return;
            Vector3 direction = Vector3.ProjectOnPlane(point - _origin, Vector3.up);
            // A target right at the origin takes the cast heading as its hit direction.
            if (direction.sqrMagnitude < 0.001f) direction = _forward;
            Targets.Add(new Target { Destructible = destructible, Creature = creature, Collider = collider, Point = point, Direction = direction.normalized });
        }

        private bool CreatureCounts(Character creature)
        {
            // PvE rule: hostile or aggravatable
            if (!FractureLineRules.CreatureCounts(BaseAI.IsEnemy(Owner, creature) || (creature.GetBaseAI() != null && creature.GetBaseAI().IsAggravatable()))) return false;
            // Tamed-only weapons skip creatures that are not tamed.
            if (Weapon.m_shared.m_tamedOnly && !creature.IsTamed()) return false;
            // On dodgeable weapons a creature that is currently dodge-invincible is skipped.
            return !Weapon.m_shared.m_dodgeable || !creature.IsDodgeInvincible();
        }

        private static Vector3 ClosestPoint(Collider collider, Vector3 from)
        {
            MeshCollider mesh = collider as MeshCollider;
            // Unity's ClosestPoint handles mesh colliders only when they are convex, so concave
            // meshes use the nearest point on their bounding box, which can lie off the real
            // surface.
            return mesh != null && !mesh.convex ? collider.ClosestPointOnBounds(from) : collider.ClosestPoint(from);
        }

        // Only the accepted destructible enters Damage
        private void Strike(Target target, float skillFactor)
        {
            ItemDrop.ItemData.SharedData shared = Weapon.m_shared;
            HitData hitData = new HitData();
            hitData.m_toolTier = (short)shared.m_toolTier;
            hitData.m_statusEffectHash = StatusEffectHash();
            hitData.m_skillLevel = Owner.GetSkillLevel(shared.m_skillType);
            hitData.m_itemLevel = (short)Weapon.m_quality;
            hitData.m_itemWorldLevel = (byte)Weapon.m_worldLevel;
            // skillFactor here already includes the multi-target penalty.
            hitData.m_pushForce = FractureLineRules.Push(shared.m_attackForce, skillFactor, _attack.m_forceMultiplier);
            hitData.m_backstabBonus = shared.m_backstabBonus;
            hitData.m_staggerMultiplier = _attack.m_staggerMultiplier;
            hitData.m_dodgeable = shared.m_dodgeable;
            hitData.m_blockable = shared.m_blockable;
            hitData.m_skill = shared.m_skillType;
            // The already-consumed input owns its skill raise; the secondary never raises a second time
            hitData.m_skillRaiseAmount = 0f;
            hitData.m_point = target.Point;
            hitData.m_dir = target.Direction;
            hitData.m_hitCollider = target.Collider;
            hitData.m_hitType = HitData.HitType.PlayerHit;
            hitData.m_healthReturn = _attack.m_attackHealthReturnHit;
            hitData.m_damage.Add(Weapon.GetDamage());
            hitData.SetAttacker(Owner);
            // Example: 100 max health, 60 current and 0.01 per missing point give a factor of 1.4.
            float missing = FractureLineRules.MissingHealthFactor(_attack.m_damageMultiplierPerMissingHP, _attack.m_damageMultiplierByTotalHealthMissing, Owner.GetMaxHealth(), Owner.GetHealth(), Owner.GetHealthPercentage());
            hitData.m_damage.Modify(FractureLineRules.Damage(_attack.m_damageMultiplier, skillFactor, Owner.GetLevel(), missing));
            // Status effects adjust the hit after the base damage has been scaled.
            Owner.GetSEMan().ModifyAttack(shared.m_skillType, ref hitData);

            target.Destructible.Damage(hitData);
            // The owner heals only after striking a creature, once for each creature struck.
            if (target.Creature != null && _attack.m_attackHealthReturnHit > 0f) Owner.Heal(_attack.m_attackHealthReturnHit, true);
            DrainOnce();
        }

        private int StatusEffectHash()
        {
            StatusEffect effect = Weapon.m_shared.m_attackStatusEffect;
            if (effect == null) return 0;
            // A chance of 1 or more always applies; otherwise each strike rolls separately, and a
            // failed roll sends hash 0.
            return Weapon.m_shared.m_attackStatusEffectChance >= 1f || UnityEngine.Random.Range(0f, 1f) < Weapon.m_shared.m_attackStatusEffectChance ? effect.NameHash() : 0;
        }

        private void DrainOnce()
        {
            if (_drained) return;
            // The flag is set before the durability check, so a weapon that does not use
            // durability also ends up marked. A drain of 1 at rate 1 costs 1×2×1 = 2.
            _drained = true;
            if (!Weapon.m_shared.m_useDurability) return;
            Weapon.m_durability = Mathf.Max(0f, Weapon.m_durability - FractureLineRules.CrackDurability(Weapon.m_shared.m_useDurabilityDrain, Game.m_durabilityRate));
        }

        private static Vector3 Snap(Vector3 point)
        {
            RaycastHit hit;
            // The ray starts GroundRayUp above the point and runs GroundRayDown, so it covers 2 m
            // above to 6 m below and ignores triggers; on a miss the point is kept.
            Vector3 ground = Physics.Raycast(point + Vector3.up * FractureLineRules.GroundRayUp, Vector3.down, out hit, FractureLineRules.GroundRayDown, GroundMask, QueryTriggerInteraction.Ignore) ? hit.point : point;
            // The small lift keeps the result just above the hit surface.
            return ground + Vector3.up * FractureLineRules.GroundLift;
        }

        private void BuildVisual()
        {
            // Shaders are tried in order; if none is found the material stays null and AddLine
            // leaves the renderer's material unset.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Standard");
            Material material = shader == null ? null : Track(new Material(shader) { color = Color.white });
            AddLine(_start, _end, FractureLineRules.MainWidth, FractureLineRules.MainAmplitude, material);
            // Branch starts sit at 1/8 through 7/8 of the unsnapped heading line from _origin, not
            // on the snapped main segment, and both ends of each branch are snapped separately.
            for (int branchIndex = 0; branchIndex < FractureLineRules.BranchCount; branchIndex++)
            {
                float fraction = FractureLineRules.BranchFraction(branchIndex);
                Vector3 from = _origin + _forward * (FractureLineRules.Range * fraction);
                float rotatedX;
                float rotatedZ;
                // Branch angles alternate sides and grow through 25°, 40° and 55° (see
                // BranchAngle).
                FractureLineRules.Rotate(_forward.x, _forward.z, FractureLineRules.BranchAngle(branchIndex), out rotatedX, out rotatedZ);
                Vector3 direction = new Vector3(rotatedX, 0f, rotatedZ).normalized;
                float length = FractureLineRules.BranchLength(FractureLineRules.Range, fraction);
                AddLine(Snap(from), Snap(from + direction * length), FractureLineRules.BranchWidth, FractureLineRules.BranchAmplitude, material);
            }
        }

        private void AddLine(Vector3 from, Vector3 to, float width, float amplitude, Material material)
        {
            GameObject line = Track(new GameObject("CyriBex_FaultStrike"));
            LineRenderer renderer = line.AddComponent<LineRenderer>();
            if (material != null) renderer.material = material;
            renderer.useWorldSpace = true;
            List<Vector3> points = Points(from, to, amplitude);
            renderer.positionCount = points.Count;
            for (int index = 0; index < points.Count; index++) renderer.SetPosition(index, points[index]);
            renderer.widthMultiplier = width;
            // Each table row is a (time, width) pair made into a keyframe, so the width tapers to
            // zero at both ends.
            float[,] curve = FractureLineRules.WidthCurve;
            Keyframe[] keyframes = new Keyframe[curve.GetLength(0)];
            for (int index = 0; index < keyframes.Length; index++) keyframes[index] = new Keyframe(curve[index, 0], curve[index, 1]);
            renderer.widthCurve = new AnimationCurve(keyframes);
            renderer.numCapVertices = 0;
            renderer.numCornerVertices = 0;
            Color start = new Color(FractureLineRules.StartColor[0], FractureLineRules.StartColor[1], FractureLineRules.StartColor[2], FractureLineRules.StartColor[3]);
            Color end = new Color(FractureLineRules.EndColor[0], FractureLineRules.EndColor[1], FractureLineRules.EndColor[2], FractureLineRules.EndColor[3]);
            renderer.startColor = start;
            renderer.endColor = end;
            _lines.Add(renderer);
            _starts.Add(start);
            _ends.Add(end);
        }

        private List<Vector3> Points(Vector3 from, Vector3 to, float amplitude)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Segments of 0.01 or shorter get just their two endpoints with no jitter.
            if (length <= 0.01f) return new List<Vector3> { from, to };
            Vector3 along = Vector3.ProjectOnPlane(delta / length, Vector3.up);
            // A nearly vertical segment has no usable flat direction, so the cast heading is used
            // instead.
            if (along.sqrMagnitude < 0.001f) along = _forward;
            // side is the horizontal perpendicular to the segment; inner points are pushed along
            // it while the endpoints stay fixed.
            Vector3 side = Vector3.Cross(Vector3.up, along.normalized).normalized;
            int count = FractureLineRules.LinePointCount(length);
            List<Vector3> points = new List<Vector3>(count);
            for (int index = 0; index < count; index++)
            {
                Vector3 point = Vector3.Lerp(from, to, index / (float)(count - 1));
                if (index > 0 && index < count - 1) point += side * FractureLineRules.LineOffset(index, count, length, amplitude);
                // Every point is snapped to the ground so the line follows the terrain.
                points.Add(Snap(point));
            }
            return points;
        }

        private void Fade(float alpha)
        {
            for (int index = 0; index < _lines.Count; index++)
            {
                // Renderers that have been destroyed compare equal to null in Unity and are
                // skipped.
                if (_lines[index] == null) continue;
                Color start = _starts[index];
                Color end = _ends[index];
                // Alpha scales the stored base colors, so repeated calls do not compound.
                start.a *= alpha;
                end.a *= alpha;
                _lines[index].startColor = start;
                _lines[index].endColor = end;
            }
        }
    }
}
