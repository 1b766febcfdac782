// Stand-in for UnityEngine's physics: colliders, Rigidbody, Bounds, Ray, LayerMask and Physics queries against collider bounds and the ground (Unity is not available here): written from this project's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 _c, _e;
        public Bounds(Vector3 center, Vector3 size) { _c = center; _e = size * 0.5f; }
        public Vector3 center { get => _c; set => _c = value; }
        public Vector3 extents { get => _e; set => _e = value; }
        public Vector3 size { get => _e * 2f; set => _e = value * 0.5f; }
        public Vector3 min { get => _c - _e; set => SetMinMax(value, max); }
        public Vector3 max { get => _c + _e; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { _e = (max - min) * 0.5f; _c = min + _e; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public bool IntersectRay(Ray ray, out float distance)
        {
            distance = 0f;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = MathF.Max(tmin, t1); tmax = MathF.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmax < 0) return false;
            distance = MathF.Max(0f, tmin);
            return true;
        }
        public static bool operator ==(Bounds a, Bounds b) => a._c == b._c && a._e == b._e;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds o) => _c.Equals(o._c) && _e.Equals(o._e);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(_c, _e);
        public override string ToString() => "Center: " + _c + ", Extents: " + _e;
    }

    public struct Ray
    {
        Vector3 _o, _d;
        public Ray(Vector3 origin, Vector3 direction) { _o = origin; _d = direction.normalized; }
        public Vector3 origin { get => _o; set => _o = value; }
        public Vector3 direction { get => _d; set => _d = value.normalized; }
        public Vector3 GetPoint(float distance) => _o + _d * distance;
        public override string ToString() => "Origin: " + _o + ", Dir: " + _d;
    }

    /// <summary>
    /// Only point and distance are filled in here, unlike Unity's RaycastHit, which also reports
    /// the normal, the collider and other details of the hit.
    /// </summary>
    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public struct LayerMask
    {
        static readonly string[] _names = new string[32];
        static LayerMask()
        {
            string[] table = {
                "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
                "effect", "piece", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv",
                "vehicle", "piece_nonsolid", "viewblock", "Default_small", "static_solid", "item", "pathblocker", "blocker",
                "smoke", "WaterVolume", "weapon", "spawnarea", "skybox", "camera", null, null };
            Array.Copy(table, _names, 32);
        }
        /// <summary>
        /// Layer names come from this fixed table rather than from the project's layer settings as
        /// in Unity. An unknown name still gives -1, as in Unity.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezeRotation = 112, FreezeAll = 126
    }

    public class Collider : Component
    {
        bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger;
        public Bounds bounds => WorldBounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal static Bounds BoxToWorld(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero, size = Vector3.one;
        internal override Bounds WorldBounds() => BoxToWorld(transform, center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;
        internal override Bounds WorldBounds()
        {
            var s = transform.lossyScale;
            float r = radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
        }
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds WorldBounds()
        {
            var size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
            size[direction] = MathF.Max(height, radius * 2f);
            return BoxToWorld(transform, center, size);
        }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        internal override Bounds WorldBounds()
        {
            if (sharedMesh != null && sharedMesh.bounds.size != Vector3.zero) return BoxToWorld(transform, sharedMesh.bounds.center, sharedMesh.bounds.size);
            return BoxToWorld(transform, Vector3.zero, Vector3.one);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic, useGravity = true;
        public RigidbodyConstraints constraints;
        /// <summary>
        /// Setting position here moves the transform at once, unlike Unity, where a Rigidbody's
        /// position set this way reaches the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public static Func<float, float, float> GroundHeight;
        public static Collider GroundCollider;
        public static bool queriesHitTriggers = true;
        public const int DefaultRaycastLayers = ~4;
        public const int AllLayers = ~0;
        static readonly List<Collider> _scratch = new List<Collider>();

        static bool Usable(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (c._destroyed || !c.enabled || !c.gameObject.activeInHierarchy) return false;
            if (ReferenceEquals(c, GroundCollider)) return false;
            if ((mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }
        static List<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            _scratch.Clear();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)) if (Usable(c, mask, q)) _scratch.Add(c);
            return _scratch;
        }
        static bool GroundUsable(int mask)
        {
            if (GroundHeight == null) return false;
            int layer = GroundCollider ? GroundCollider.gameObject.layer : LayerMask.NameToLayer("terrain");
            return (mask & (1 << layer)) != 0;
        }
        static bool RayVsGround(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 o = ray.origin, d = ray.direction;
            Func<float, float> f = t => { var p = o + d * t; return p.y - GroundHeight(p.x, p.z); };
            // The ground march stops at 5000 units even when maxDistance is larger, a limit
            // Unity's raycasts do not have.
            float len = MathF.Min(maxDistance, 5000f);
            float prev = f(0f);
            if (prev < 0f) return false;
            float step = 0.5f, t0 = 0f;
            for (float t = step; ; t += step)
            {
                bool last = t >= len;
                if (last) t = len;
                float v = f(t);
                if (v <= 0f)
                {
                    float a = t0, b = t;
                    for (int i = 0; i < 30; i++) { float m = (a + b) * 0.5f; if (f(m) > 0f) a = m; else b = m; }
                    var p = o + d * b;
                    hit = new RaycastHit { distance = b, point = new Vector3(p.x, GroundHeight(p.x, p.z), p.z) };
                    return true;
                }
                t0 = t;
                if (last) return false;
            }
        }
        /// <summary>
        /// Rays are tested only against each collider's world axis-aligned bounds, unlike Unity,
        /// which tests the real box, sphere, capsule or mesh shape. Rotated or round colliders can
        /// therefore report hits, and distances, that Unity would not give.
        /// </summary>
        static bool RayVsCollider(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!c.bounds.IntersectRay(ray, out float dist) || dist > maxDistance) return false;
            hit = new RaycastHit { distance = dist, point = ray.GetPoint(dist) };
            return true;
        }
        static List<RaycastHit> Cast(Ray ray, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(mask, q).ToArray())
                if (RayVsCollider(c, ray, maxDistance, out var h)) hits.Add(h);
            if (GroundUsable(mask) && RayVsGround(ray, maxDistance, out var g)) hits.Add(g);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        static List<Collider> Overlap(Func<Bounds, bool> test, Func<bool> ground, int mask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (var c in Colliders(mask, q).ToArray()) if (test(c.bounds)) l.Add(c);
            if (GroundCollider && GroundUsable(mask) && ground()) l.Add(GroundCollider);
            return l;
        }
        /// <summary>
        /// Overlaps also compare the sphere with axis-aligned bounds by closest-point distance
        /// rather than with the real collider shape. The ground counts once the sphere's lowest
        /// point is at or below the ground height.
        /// </summary>
        static List<Collider> Sphere(Vector3 p, float r, int mask, QueryTriggerInteraction q)
            => Overlap(b => b.SqrDistance(p) <= r * r, () => p.y - r <= GroundHeight(p.x, p.z), mask, q);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Sphere(position, radius, layerMask, queryTriggerInteraction).ToArray();
    }
}
