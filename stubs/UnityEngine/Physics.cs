// Stands in for the Unity engine's physics queries: Physics.Raycast/SphereCast against BoxCollider components and
// Physics2D.Raycast against BoxCollider2D components, plus Rigidbody (moved kinematically).
using System;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component { public bool enabled = true; public bool isTrigger; }
    public class BoxCollider : Collider { public Vector3 center; public Vector3 size = Vector3.one; }
    public class Collider2D : Component { public bool enabled = true; public bool isTrigger; }
    public class BoxCollider2D : Collider2D { public Vector2 offset; public Vector2 size = Vector2.one; }

    public class Rigidbody : Component
    {
        public void MovePosition(Vector3 position) { transform.position = position; }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public struct RaycastHit2D
    {
        public Vector2 point;
        public float distance;
        public Collider2D collider;
        public static implicit operator bool(RaycastHit2D hit) { return hit.collider != null; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity) { return SphereCast(ray, 0f, out hitInfo, maxDistance); }

        // A sphere moved along the ray; colliders it overlaps at the start are not hit, as in the engine.
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity)
        {
            hitInfo = new RaycastHit { distance = float.PositiveInfinity };
            foreach (var box in UnityHost.world.Where(g => g.activeInHierarchy).SelectMany(g => g.comps).OfType<BoxCollider>().Where(b => b.enabled))
            {
                Transform t = box.transform;
                Vector3 s = t.lossyScale, half = new Vector3(Math.Abs(box.size.x * s.x), Math.Abs(box.size.y * s.y), Math.Abs(box.size.z * s.z)) / 2;
                float d;
                Vector3 point;
                if (Cast(t.TransformPoint(box.center), t.rotation, half, ray.origin, ray.direction, radius, false, out d, out point) && d <= maxDistance && d < hitInfo.distance)
                    hitInfo = new RaycastHit { point = point, distance = d, collider = box };
            }
            return hitInfo.collider != null;
        }

        // Earliest distance along the ray at which a sphere of the radius touches the box (centre, rotation, half size);
        // point is the touching point on the box. The distance to the box is convex along the ray, so the search
        // brackets it with the box grown by the radius, finds its least value and bisects to the first touch.
        internal static bool Cast(Vector3 center, Quaternion rot, Vector3 half, Vector3 origin, Vector3 dir, float radius, bool hitInside, out float dist, out Vector3 point)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 o = inv * (origin - center), v = inv * dir;
            Func<double, double> gap = t =>
            {
                double sum = 0;
                for (int i = 0; i < 3; i++) { double p = o[i] + v[i] * t, e = Math.Max(Math.Abs(p) - half[i], 0); sum += e * e; }
                return Math.Sqrt(sum) - radius;
            };
            dist = 0; point = origin;
            double lo = 0, hi = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                double h = half[i] + radius;
                if (Math.Abs(v[i]) < 1e-9) { if (Math.Abs(o[i]) > h) return false; continue; }
                double t1 = (-h - o[i]) / v[i], t2 = (h - o[i]) / v[i];
                lo = Math.Max(lo, Math.Min(t1, t2)); hi = Math.Min(hi, Math.Max(t1, t2));
            }
            if (lo > hi || double.IsInfinity(hi)) return false;
            if (gap(0) <= 0 && !hitInside) return false;
            double a = lo, b = hi;
            for (int k = 0; k < 100; k++) { double m1 = a + (b - a) / 3, m2 = b - (b - a) / 3; if (gap(m1) < gap(m2)) b = m2; else a = m1; }
            double best = (a + b) / 2;
            if (gap(best) > 1e-6) return false;
            a = lo; b = best;
            if (gap(a) > 0) for (int k = 0; k < 100; k++) { double m = (a + b) / 2; if (gap(m) > 0) a = m; else b = m; }
            else b = a;
            dist = (float)b;
            Vector3 c = o + v * dist, q = c;
            for (int i = 0; i < 3; i++) q[i] = Mathf.Clamp(c[i], -half[i], half[i]);
            point = center + rot * q;
            return true;
        }
    }

    public static class Physics2D
    {
        // Boxes in the xy plane; a ray starting inside a box hits it at its origin, as the engine does by default.
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = Mathf.Infinity)
        {
            var hit = new RaycastHit2D { distance = float.PositiveInfinity };
            Vector2 dir = direction.normalized;
            foreach (var box in UnityHost.world.Where(g => g.activeInHierarchy).SelectMany(g => g.comps).OfType<BoxCollider2D>().Where(b => b.enabled))
            {
                Transform t = box.transform;
                Vector3 s = t.lossyScale, c = t.TransformPoint(box.offset);
                var half = new Vector3(Math.Abs(box.size.x * s.x) / 2, Math.Abs(box.size.y * s.y) / 2, 1e6f);
                float d;
                Vector3 p;
                if (Physics.Cast(new Vector3(c.x, c.y, 0), Quaternion.AngleAxis(t.eulerAngles.z, Vector3.forward), half, new Vector3(origin.x, origin.y, 0), dir, 0f, true, out d, out p)
                    && d <= distance && d < hit.distance)
                    hit = new RaycastHit2D { point = origin + dir * d, distance = d, collider = box };
            }
            return hit;
        }
    }
}
