// Stand-in for Unity's physics queries (no engine here): rays and box overlaps against enabled BoxColliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>
        /// Only BoxCollider overrides these methods. Any other collider type in this stub never
        /// hits a ray or overlaps a box, whereas in Unity every concrete collider answers physics
        /// queries.
        /// </summary>
        internal virtual bool Cast(Ray ray, float radius, float maxDistance, out RaycastHit hit) { hit = default; return false; }
        internal virtual bool OverlapsBox(Vector3 center, Vector3 half, Quaternion rot) => false;
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Cast(ray, 0f, maxDistance, out hitInfo);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        void World(out Vector3 c, out Vector3 half, out Quaternion rot)
        {
            var t = transform;
            c = t.TransformPoint(center);
            rot = t.rotation;
            var s = Vector3.Scale(t.lossyScale, size) * 0.5f;
            half = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
        }

        public override Bounds bounds
        {
            get
            {
                World(out var c, out var h, out var r);
                Vector3 ax = r * Vector3.right, ay = r * Vector3.up, az = r * Vector3.forward;
                var e = new Vector3(
                    Math.Abs(ax.x) * h.x + Math.Abs(ay.x) * h.y + Math.Abs(az.x) * h.z,
                    Math.Abs(ax.y) * h.x + Math.Abs(ay.y) * h.y + Math.Abs(az.y) * h.z,
                    Math.Abs(ax.z) * h.x + Math.Abs(ay.z) * h.y + Math.Abs(az.z) * h.z);
                return new Bounds(c, e * 2f);
            }
        }

        internal override bool Cast(Ray ray, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            World(out var c, out var h, out var r);
            var inv = Quaternion.Inverse(r);
            // A sphere cast is handled here as a ray against the box grown by the radius on each
            // axis. Near edges and corners it therefore reports hits earlier, and from farther
            // off, than Unity's true sphere sweep.
            Vector3 o = inv * (ray.origin - c), d = inv * ray.direction, e = h + Vector3.one * radius;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-9f)
                {
                    if (o[i] < -e[i] || o[i] > e[i]) return false;
                    continue;
                }
                float t1 = (-e[i] - o[i]) / d[i], t2 = (e[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
            }
            if (tmin > tmax || tmax < 0f || tmin > maxDistance) return false;
            hit.collider = this;
            if (tmin < 0f)
            {
                if (radius <= 0f) return false;
                hit.normal = -ray.direction;
                return true;
            }
            var p = o + d * tmin;
            var onBox = Vector3.Min(Vector3.Max(p, -h), h);
            var n = p - onBox;
            if (n.sqrMagnitude < 1E-12f)
            {
                int axis = 0;
                for (int i = 1; i < 3; i++) if (Math.Abs(p[i]) / e[i] > Math.Abs(p[axis]) / e[axis]) axis = i;
                n = Vector3.zero;
                n[axis] = Math.Sign(p[axis]);
            }
            hit.distance = tmin;
            hit.point = c + r * onBox;
            hit.normal = r * n.normalized;
            return true;
        }

        internal override bool OverlapsBox(Vector3 center2, Vector3 half2, Quaternion rot2)
        {
            World(out var c, out var h, out var r);
            Vector3[] a = { r * Vector3.right, r * Vector3.up, r * Vector3.forward };
            Vector3[] b = { rot2 * Vector3.right, rot2 * Vector3.up, rot2 * Vector3.forward };
            var d = center2 - c;
            bool Separated(Vector3 axis)
            {
                if (axis.sqrMagnitude < 1E-10f) return false;
                float ra = 0f, rb = 0f;
                for (int i = 0; i < 3; i++) { ra += h[i] * Math.Abs(Vector3.Dot(a[i], axis)); rb += half2[i] * Math.Abs(Vector3.Dot(b[i], axis)); }
                return Math.Abs(Vector3.Dot(d, axis)) > ra + rb;
            }
            for (int i = 0; i < 3; i++) if (Separated(a[i]) || Separated(b[i])) return false;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (Separated(Vector3.Cross(a[i], b[j]))) return false;
            return true;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;

        /// <summary>
        /// UseGlobal is treated the same as Collide, so triggers are hit without consulting
        /// Physics.queriesHitTriggers, which Unity does. With Unity's default of true for that
        /// setting, the result is the same.
        /// </summary>
        static bool Eligible(Collider c, int layerMask, QueryTriggerInteraction q) =>
            c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
            && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (var c in Object.Live<Collider>().ToArray())
                if (Eligible(c, layerMask, queryTriggerInteraction) && c.Cast(ray, radius, maxDistance, out var h)) hits.Add(h);
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (var c in Object.Live<Collider>())
                if (Eligible(c, layermask, queryTriggerInteraction) && c.OverlapsBox(center, halfExtents, orientation)) return true;
            return false;
        }
    }
}
