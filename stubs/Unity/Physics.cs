// Stand-in for UnityEngine physics: Rigidbody (state only, no simulation), Collider/SphereCollider/BoxCollider/
// CapsuleCollider/MeshCollider with their world shapes, LayerMask and the Physics queries, answered plainly over the
// enabled colliders on active objects (distance fields, marched along rays and sweeps).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    /// <summary>
    /// Keeps state only: nothing advances linearVelocity, position or gravity over time. Unlike
    /// Unity, where the physics step moves a non-kinematic body, a body here moves only when code
    /// sets position or rotation.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The velocity changes at once, inside the call. Unity instead gathers forces and applies
        /// them at the next physics step. With mass 2, fixedDeltaTime 0.02 and Force mode, a force
        /// of (10,0,0) adds (0.1,0,0) here straight away.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => gameObject?.GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        /// <summary>The closest point on or in the collider (the point itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p) => Distance(p) <= 0 ? p : p - Gradient(p) * Distance(p);

        /// <summary>Signed distance from the world point to the surface (negative inside).</summary>
        internal virtual float Distance(Vector3 p) => (p - transform.position).magnitude;

        internal Vector3 Gradient(Vector3 p)
        {
            const float h = 1e-3f;
            var g = new Vector3(Distance(p + new Vector3(h, 0, 0)) - Distance(p - new Vector3(h, 0, 0)),
                Distance(p + new Vector3(0, h, 0)) - Distance(p - new Vector3(0, h, 0)),
                Distance(p + new Vector3(0, 0, h)) - Distance(p - new Vector3(0, 0, h)));
            return g.normalized;
        }

        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius => radius * MaxAbs(transform.lossyScale);
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2 * WorldRadius));
        internal override float Distance(Vector3 p) => (p - transform.TransformPoint(center)).magnitude - WorldRadius;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal override float Distance(Vector3 p)
        {
            // In the box's rotated frame, with the world half extents.
            Vector3 half = Vector3.Scale(size * 0.5f, transform.lossyScale);
            half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
            var q = new Vector3(Math.Abs(local.x) - half.x, Math.Abs(local.y) - half.y, Math.Abs(local.z) - half.z);
            return Vector3.Max(q, Vector3.zero).magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Math.Abs(direction == 0 ? s.x : direction == 2 ? s.z : s.y);
            float across = direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), d = transform.rotation * axis;
            a = c - d * half;
            b = c + d * half;
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * 2 * r);
                box.Encapsulate(new Bounds(b, Vector3.one * 2 * r));
                return box;
            }
        }
        internal override float Distance(Vector3 p)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return (p - Physics.ClosestOnSegment(a, b, p)).magnitude - r;
        }
    }

    /// <summary>A mesh collider answers as the box of its mesh's bounds (a convex stand-in).</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Stored but never read. Distance and bounds always use the box of the mesh bounds. Unity
        /// tests a non-convex mesh's raycasts against its actual triangles.
        /// </summary>
        public bool convex { get; set; }
        private Bounds Local => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
        public override Bounds bounds
        {
            get
            {
                Bounds l = Local;
                var b = new Bounds(transform.TransformPoint(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal override float Distance(Vector3 p)
        {
            Bounds l = Local;
            Vector3 half = Vector3.Scale(l.extents, transform.lossyScale);
            half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z));
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(l.center));
            var q = new Vector3(Math.Abs(local.x) - half.x, Math.Abs(local.y) - half.y, Math.Abs(local.z) - half.z);
            return Vector3.Max(q, Vector3.zero).magnitude + Math.Min(Math.Max(q.x, Math.Max(q.y, q.z)), 0f);
        }
    }

    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] _names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        private static readonly Dictionary<int, string> _userNames = new Dictionary<int, string>();
        private int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };

        /// <summary>Names a user layer (8-31); the project's host or game stand-in may define its layers here.</summary>
        public static void SetLayerName(int layer, string name) { if (layer >= 8 && layer < 32) _userNames[layer] = name; }

        public static string LayerToName(int layer) =>
            layer >= 0 && layer < 8 ? _names[layer] : _userNames.TryGetValue(layer, out string n) ? n : "";

        public static int NameToLayer(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            for (int i = 0; i < 32; i++) if (LayerToName(i) == name) return i;
            return -1;
        }

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>The enabled colliders on active objects that pass the layer mask and trigger rule.</summary>
        internal static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.Find<Collider>(false).Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        /// <summary>Sweeps a sphere of radius r (0 for a ray) along dir; a collider the start already touches is not hit.</summary>
        internal static bool Cast(Collider c, Vector3 origin, Vector3 dir, float r, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            dir = dir.normalized;
            if (dir == Vector3.zero || c.Distance(origin) - r <= 0f) return false;
            float t = 0f;
            // Unlike Unity's exact ray tests, the march gives up after 256 steps. A long ray that
            // passes close beside a collider takes tiny steps, so it can run out before
            // maxDistance and report no hit.
            for (int i = 0; i < 256 && t <= maxDistance; i++)
            {
                Vector3 p = origin + dir * t;
                float d = c.Distance(p) - r;
                if (d < 1e-4f)
                {
                    Vector3 n = c.Gradient(p);
                    hit = new RaycastHit { point = p - n * r, normal = n, distance = t, collider = c };
                    return true;
                }
                t += Math.Max(d, 1e-4f);
            }
            return false;
        }

        private static RaycastHit[] CastAll(Vector3 origin, Vector3 dir, float r, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(mask, q))
                if (Cast(c, origin, dir, r, maxDistance, out RaycastHit h)) hits.Add(h);
            return hits.ToArray();
        }

        private static bool CastFirst(Vector3 origin, Vector3 dir, float r, float maxDistance, int mask, QueryTriggerInteraction q, out RaycastHit hit)
        {
            RaycastHit[] all = CastAll(origin, dir, r, maxDistance, mask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, 0f, maxDistance, layerMask, q, out hitInfo);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, 0f, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastFirst(start, end - start, 0f, (end - start).magnitude, layerMask, q, out _);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastFirst(origin, direction, radius, maxDistance, layerMask, q, out hitInfo);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CastAll(origin, direction, radius, maxDistance, layerMask, q);

        /// <summary>A capsule sweep, as sphere sweeps from points along the capsule's segment; the nearest hit wins.</summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, q);
            hitInfo = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (CapsuleDistance(c, point1, point2) - radius <= 0f) continue;
                RaycastHit best = default;
                bool any = false;
                for (int i = 0; i <= 8; i++)
                {
                    Vector3 o = Vector3.Lerp(point1, point2, i / 8f);
                    if (Cast(c, o, direction, radius, maxDistance, out RaycastHit h) && (!any || h.distance < best.distance)) { best = h; any = true; }
                }
                if (any) hits.Add(best);
            }
            return hits.ToArray();
        }

        private static float CapsuleDistance(Collider c, Vector3 a, Vector3 b)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i <= 16; i++) best = Math.Min(best, c.Distance(Vector3.Lerp(a, b, i / 16f)));
            return best;
        }

        /// <summary>
        /// The capsule's axis is sampled at 17 points only. A thin collider between two samples can
        /// be reported as clear, where Unity tests the whole capsule exactly.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Any(c => CapsuleDistance(c, start, end) <= radius);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, q).Where(c => c.Distance(position) <= radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, q), results);

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}
