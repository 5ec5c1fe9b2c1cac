// Stand-in for Unity's physics queries (no engine here): rays and box overlaps against enabled BoxColliders.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal virtual bool RaycastInternal(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }
        internal virtual bool OverlapsBox(Vector3 center, Vector3 half, Quaternion rot) => false;
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => RaycastInternal(ray, maxDistance, out hitInfo);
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

        internal override bool RaycastInternal(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            World(out var c, out var h, out var r);
            var inv = Quaternion.Inverse(r);
            Vector3 o = inv * (ray.origin - c), d = inv * ray.direction;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-9f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
            }
            if (axis < 0 || tmin > tmax || tmin < 0f || tmin > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = sign;
            hit.distance = tmin;
            hit.point = ray.origin + ray.direction * tmin;
            hit.normal = r * n;
            hit.collider = this;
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
        public static bool queriesHitTriggers { get; set; } = true;

        static bool Eligible(Collider c, int layerMask, QueryTriggerInteraction q) =>
            c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0
            && (!c.isTrigger || q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            var ray = new Ray(origin, direction);
            foreach (var c in Object.Live<Collider>())
                if (Eligible(c, layerMask, queryTriggerInteraction) && c.RaycastInternal(ray, maxDistance, out var h) && (!found || h.distance < hitInfo.distance))
                {
                    hitInfo = h;
                    found = true;
                }
            return found;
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
