// Stand-in for the host engine's physics queries (Physics, RaycastHit, QueryTriggerInteraction). Queries answer from
// the colliders that exist (enabled, on active objects, on a layer in the mask): rays are tested against sphere, box,
// capsule and mesh colliders; a sphere cast tests its centre line against each shape grown by the cast's radius
// (a mesh is not grown). No simulation runs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public int triangleIndex { get; set; }
        public Vector3 barycentricCoordinate { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public const int IgnoreRaycastLayer = 4;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool autoSyncTransforms { get; set; }
        public static void SyncTransforms() { }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return GameObject.all.Where(g => g && g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.components.OfType<Collider>())
                .Where(c => c && c.enabled && (triggers || !c.isTrigger));
        }

        static RaycastHit[] Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            if (d == Vector3.zero) return hits.ToArray();
            foreach (var c in Candidates(mask, q).ToArray())
                if (Shapes.Hit(c, origin, d, maxDistance, radius, out var h)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }

        // Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, direction, 0f, maxDistance, layerMask, q);
            hitInfo = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, q), results);
        static int Fill(RaycastHit[] hits, RaycastHit[] results) { int n = Math.Min(hits.Length, results.Length); Array.Copy(hits, results, n); return n; }

        // Linecast: a ray from start to end.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);

        // SphereCast
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = Cast(origin, direction, radius, maxDistance, layerMask, q);
            hitInfo = all.FirstOrDefault();
            return all.Length > 0;
        }
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, q), results);

        // Overlaps: a collider is inside the sphere when its closest point to the centre is within the radius.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, q).Where(c => (ClosestPoint(position, c) - position).sqrMagnitude <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var all = OverlapSphere(position, radius, layerMask, q);
            int n = Math.Min(all.Length, results.Length); Array.Copy(all, results, n); return n;
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => CheckSphere(start, radius, layerMask, q) || Cast(start, end - start, radius, (end - start).magnitude, layerMask, q).Length > 0;

        public static Vector3 ClosestPoint(Vector3 p, Collider c)
        {
            var t = c.transform;
            switch (c)
            {
                case SphereCollider s:
                    var center = t.TransformPoint(s.center); float r = s.radius * Shapes.MaxScale(t);
                    var d = p - center; return d.magnitude <= r ? p : center + d.normalized * r;
                case BoxCollider b:
                    var l = t.InverseTransformPoint(p) - b.center; var e = b.size * 0.5f;
                    return t.TransformPoint(b.center + new Vector3(Math.Clamp(l.x, -e.x, e.x), Math.Clamp(l.y, -e.y, e.y), Math.Clamp(l.z, -e.z, e.z)));
                case CapsuleCollider cap:
                    Shapes.Segment(cap, out var a, out var bb, out var cr);
                    var q = Shapes.ClosestOnSegment(p, a, bb); var dq = p - q;
                    return dq.magnitude <= cr ? p : q + dq.normalized * cr;
                default: return c.bounds.ClosestPoint(p);
            }
        }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { }
    }

    static class Shapes
    {
        internal static float MaxScale(Transform t) { var s = t.lossyScale; return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }

        internal static void Segment(CapsuleCollider c, out Vector3 a, out Vector3 b, out float r)
        {
            var t = c.transform;
            var axis = c.direction == 0 ? Vector3.right : c.direction == 2 ? Vector3.forward : Vector3.up;
            var s = t.lossyScale;
            float along = Math.Abs(c.direction == 0 ? s.x : c.direction == 2 ? s.z : s.y);
            float across = c.direction == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : c.direction == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = c.radius * across;
            float half = Math.Max(0f, c.height * along * 0.5f - r);
            var center = t.TransformPoint(c.center); var dir = (t.rotation * axis).normalized;
            a = center - dir * half; b = center + dir * half;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var ab = b - a; float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
        }

        // First crossing of the ray (origin o, unit direction d, length max) with collider c grown by `grow`.
        internal static bool Hit(Collider c, Vector3 o, Vector3 d, float max, float grow, out RaycastHit hit)
        {
            hit = default;
            float t; Vector3 n; int tri = -1;
            switch (c)
            {
                case SphereCollider s:
                    if (!Sphere(o, d, c.transform.TransformPoint(s.center), s.radius * MaxScale(c.transform) + grow, out t, out n)) return false;
                    break;
                case CapsuleCollider cap:
                    Segment(cap, out var a, out var b, out var r);
                    if (!Capsule(o, d, a, b, r + grow, out t, out n)) return false;
                    break;
                case BoxCollider box:
                    if (!Box(c.transform, box.center, box.size * 0.5f, o, d, grow, out t, out n)) return false;
                    break;
                case MeshCollider mc when mc.sharedMesh != null:
                    if (!MeshHit(c.transform, mc.sharedMesh, o, d, out t, out n, out tri)) return false;
                    t = Math.Max(0f, t - grow);
                    break;
                default: return false;
            }
            if (t > max) return false;
            hit = new RaycastHit { point = o + d * t, normal = n, distance = t, collider = c, triangleIndex = tri };
            return true;
        }

        static bool Sphere(Vector3 o, Vector3 d, Vector3 center, float r, out float t, out Vector3 n)
        {
            var m = o - center; t = 0f; n = -d;
            float c = m.sqrMagnitude - r * r;
            if (c <= 0f) return true;
            float b = Vector3.Dot(m, d), disc = b * b - c;
            if (b > 0f || disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            n = (o + d * t - center).normalized;
            return true;
        }

        static bool Capsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = -d;
            if ((ClosestOnSegment(o, a, b) - o).sqrMagnitude <= r * r) { t = 0f; return true; }
            bool any = false;
            foreach (var end in new[] { a, b })
                if (Sphere(o, d, end, r, out var ts, out var ns) && ts < t) { t = ts; n = ns; any = true; }
            var axis = b - a; float len = axis.magnitude;
            if (len > 1e-6f)
            {
                var u = axis / len;
                Vector3 dp = d - u * Vector3.Dot(d, u), mp = (o - a) - u * Vector3.Dot(o - a, u);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, mp), qc = mp.sqrMagnitude - r * r, disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    var p = o + d * tc; float along = Vector3.Dot(p - a, u);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t) { t = tc; n = (p - (a + u * along)).normalized; any = true; }
                }
            }
            return any;
        }

        static bool Box(Transform tr, Vector3 center, Vector3 ext, Vector3 o, Vector3 d, float grow, out float t, out Vector3 n)
        {
            t = 0f; n = -d;
            var s = tr.lossyScale;
            var e = new Vector3(Math.Abs(ext.x * s.x) + grow, Math.Abs(ext.y * s.y) + grow, Math.Abs(ext.z * s.z) + grow);
            var inv = Quaternion.Inverse(tr.rotation);
            var lo = inv * (o - tr.TransformPoint(center)); var ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = lo[i], di = ld[i], ei = e[i];
                if (Math.Abs(di) < 1e-9f) { if (oi < -ei || oi > ei) return false; continue; }
                float t1 = (-ei - oi) / di, t2 = (ei - oi) / di;
                float sgn = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sgn = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = sgn; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (tmax < 0f) return false;
            if (tmin <= 0f) return true;
            t = tmin;
            var ln = Vector3.zero; ln[axis] = sign;
            n = tr.rotation * ln;
            return true;
        }

        static bool MeshHit(Transform tr, Mesh mesh, Vector3 o, Vector3 d, out float best, out Vector3 n, out int tri)
        {
            best = float.PositiveInfinity; n = -d; tri = -1;
            var v = mesh.vertices.Select(tr.TransformPoint).ToArray();
            var idx = mesh.triangles;
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                Vector3 a = v[idx[i]], b = v[idx[i + 1]], c = v[idx[i + 2]];
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-9f) continue;
                float f = 1f / det; var s = o - a;
                float u = f * Vector3.Dot(s, p); if (u < 0f || u > 1f) continue;
                var q = Vector3.Cross(s, e1);
                float w = f * Vector3.Dot(d, q); if (w < 0f || u + w > 1f) continue;
                float t = f * Vector3.Dot(e2, q);
                if (t >= 0f && t < best) { best = t; tri = i / 3; n = Vector3.Cross(e1, e2).normalized; if (Vector3.Dot(n, d) > 0f) n = -n; }
            }
            return tri >= 0;
        }
    }
}
