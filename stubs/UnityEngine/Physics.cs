// A plain stand-in for the Unity engine's physics: box colliders queried by rays, sphere casts and
// overlaps, with layer masks; rigidbodies keep their velocities and take explosion forces.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Impulse }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public virtual Vector3 ClosestPoint(Vector3 p) => p;
        internal virtual bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            return false;
        }
        internal virtual bool Overlaps(Vector3 p, float radius) => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => new Bounds(center, size).TransformedBy(transform.localToWorldMatrix);

        public override Vector3 ClosestPoint(Vector3 p)
        {
            var local = transform.worldToLocalMatrix.MultiplyPoint3x4(p) - center;
            var h = size * 0.5f;
            local = Vector3.Max(-h, Vector3.Min(h, local));
            return transform.localToWorldMatrix.MultiplyPoint3x4(local + center);
        }

        internal override bool Overlaps(Vector3 p, float radius) => (ClosestPoint(p) - p).sqrMagnitude <= radius * radius;

        // Slab test in the box's own space; a sphere cast grows the box by the radius.
        internal override bool Cast(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            var w2l = transform.worldToLocalMatrix;
            var s = transform.lossyScale;
            var h = size * 0.5f + new Vector3(radius / Mathf.Abs(s.x), radius / Mathf.Abs(s.y), radius / Mathf.Abs(s.z));
            var o = w2l.MultiplyPoint3x4(origin) - center;
            var d = w2l.MultiplyVector(dir);
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = Mathf.Min(exit, t2);
            }
            if (exit < enter || exit < 0f || enter > maxDistance) return false;
            hit.collider = this;
            if (enter < 0f)
            {
                // Starting inside: a ray sees nothing, a sphere cast reports an overlap at distance 0.
                if (radius <= 0f) return false;
                hit.normal = -dir;
                return true;
            }
            var n = Vector3.zero;
            n[axis] = d[axis] > 0 ? -1f : 1f;
            hit.normal = transform.localToWorldMatrix.MultiplyVector(n).normalized;
            hit.distance = enter;
            hit.point = origin + dir * enter - hit.normal * radius;
            return true;
        }
    }

    /// <summary>
    /// Queries never hit a mesh collider here, since it keeps the base Cast and Overlaps that
    /// return false, unlike Unity, which tests against its mesh.
    /// </summary>
    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Velocities are only stored; nothing applies them or gravity to the transform, unlike
        /// Unity's simulation.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        /// <summary>
        /// A kinematic body is pushed here too, unlike Unity, where forces do not move kinematic
        /// bodies.
        /// </summary>
        public void AddExplosionForce(float force, Vector3 at, float radius, float upwardsModifier, ForceMode mode)
        {
            var to = transform.position - (at - Vector3.up * upwardsModifier);
            var d = Vector3.Distance(transform.position, at);
            if (radius > 0f && d > radius) return;
            var f = to.normalized * force * (radius > 0f ? 1f - d / radius : 1f);
            // An impulse, the only mode src/ pushes with.
            linearVelocity += f / mass;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            GameObject.Live.Where(g => g && g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.GetComponents<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, q);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(origin, direction, maxDistance, layerMask, q).Length > 0;

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Colliders(layerMask, q))
                if (c.Cast(origin, dir, maxDistance, radius, out var h)) hits.Add(h);
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = ~0,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, q).Where(c => c.Overlaps(position, radius)).ToArray();
    }

    public struct LayerMask
    {
        // The game's layer names; a layer's number is its place here.
        private static readonly string[] Names =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character",
            "character_net", "character_ghost", "character_noenv", "hitbox", "item", "water", "UI",
        };

        public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);

        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names)
            {
                var l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
