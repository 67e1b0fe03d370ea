// Stand-in for the Unity engine's physics module: colliders, ray casts and box overlap queries.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;
        public Bounds bounds
        {
            get
            {
                Matrix4x4 m; Bounds local;
                if (!Shape(out m, out local)) return new Bounds(transform.position, Vector3.zero);
                Vector3 c = local.center, e = local.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + Vector3.Scale(e, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        // The local-to-world matrix and the local box the collider covers.
        internal virtual bool Shape(out Matrix4x4 m, out Bounds local) { m = transform.localToWorldMatrix; local = default; return false; }
        /// <summary>
        /// A collider type that does not override this is never hit by a ray in this stub, while
        /// Unity ray casts hit every collider shape.
        /// </summary>
        internal virtual bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n) { t = 0; n = default; return false; }
        // Ray against the box |p| <= h: the entry distance (negative when it starts inside) and the entry axis.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 h, out float near, out int axis)
        {
            float[] po = { o.x, o.y, o.z }, pd = { d.x, d.y, d.z }, ph = { h.x, h.y, h.z };
            float far = float.PositiveInfinity;
            near = float.NegativeInfinity; axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(pd[i]) < 1e-12f) { if (Math.Abs(po[i]) > ph[i]) return false; continue; }
                float a = (-ph[i] - po[i]) / pd[i], b = (ph[i] - po[i]) / pd[i];
                if (a > b) { float s = a; a = b; b = s; }
                if (a > near) { near = a; axis = i; }
                far = Math.Min(far, b);
            }
            return axis >= 0 && near <= far && far >= 0;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Shape(out Matrix4x4 m, out Bounds local) { m = transform.localToWorldMatrix; local = new Bounds(center, size); return true; }
        // Slab test in the box's unit space; a ray starting inside gives no hit.
        internal override bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            n = default;
            Matrix4x4 inv = (transform.localToWorldMatrix * Matrix4x4.TRS(center, Quaternion.identity, size)).inverse;
            Vector3 ld = inv.MultiplyVector(d);
            if (!Slab(inv.MultiplyPoint3x4(o), ld, Vector3.one * 0.5f, out t, out int axis) || t < 0) return false;
            float[] pd = { ld.x, ld.y, ld.z };
            float[] ln = new float[3];
            ln[axis] = pd[axis] > 0 ? -1 : 1;
            // Normals go through the inverse transpose.
            n = new Vector3(inv.m00 * ln[0] + inv.m10 * ln[1] + inv.m20 * ln[2], inv.m01 * ln[0] + inv.m11 * ln[1] + inv.m21 * ln[2], inv.m02 * ln[0] + inv.m12 * ln[1] + inv.m22 * ln[2]).normalized;
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override bool Shape(out Matrix4x4 m, out Bounds local)
        {
            m = transform.localToWorldMatrix; local = sharedMesh == null ? default : sharedMesh.bounds;
            return sharedMesh != null;
        }
        // Nearest front-facing triangle (Moller-Trumbore).
        internal override bool Ray(Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity; n = default;
            Bounds b = bounds;
            if (sharedMesh == null || !Slab(o - b.center, d, b.extents + Vector3.one * 1e-4f, out _, out _)) return false;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.vertices.Select(m.MultiplyPoint3x4).ToArray();
            int[] tri = sharedMesh.triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a, c = Vector3.Cross(e1, e2);
                if (Vector3.Dot(c, d) >= 0) continue;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) continue;
                Vector3 s = o - a, q = Vector3.Cross(s, e1);
                float u = Vector3.Dot(s, p) / det, w = Vector3.Dot(d, q) / det, k = Vector3.Dot(e2, q) / det;
                if (u < 0 || w < 0 || u + w > 1 || k < 0 || k >= t) continue;
                t = k; n = c.normalized;
            }
            return !float.IsPositiveInfinity(t);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4, AllLayers = -1;

        /// <summary>
        /// UseGlobal counts triggers as hits here, with no global setting to read; Unity instead
        /// follows Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            Object.live.OfType<Collider>().Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy
                && (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)).OrderBy(c => c.id);

        /// <summary>
        /// Hits are listed in collider id order, not by distance. Unity also promises no order, so
        /// code that needs the nearest hit must sort by distance in both.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0) return hits.ToArray();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (c.Ray(origin, d, out float t, out Vector3 n) && t <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c });
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (Quaternion.Dot(orientation, orientation) == 0) orientation = Quaternion.identity;
            Vector3[] qa = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            float[] qh = { halfExtents.x, halfExtents.y, halfExtents.z };
            var found = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                Vector3 bc; Vector3[] ba; float[] bh;
                if (c is BoxCollider box)
                {
                    Matrix4x4 m = box.transform.localToWorldMatrix;
                    bc = m.MultiplyPoint3x4(box.center);
                    Vector3[] cols = { m.MultiplyVector(new Vector3(box.size.x, 0, 0)), m.MultiplyVector(new Vector3(0, box.size.y, 0)), m.MultiplyVector(new Vector3(0, 0, box.size.z)) };
                    ba = cols.Select(v => v.normalized).ToArray();
                    bh = cols.Select(v => v.magnitude / 2).ToArray();
                }
                else
                {
                    // A collider that is not a box is tested by its world-aligned bounds in this
                    // stub. A mesh can therefore be reported where only its bounding box reaches
                    // the query box, while Unity tests the collider's actual shape.
                    Bounds b = c.bounds;
                    bc = b.center; ba = new[] { Vector3.right, Vector3.up, Vector3.forward }; bh = new[] { b.extents.x, b.extents.y, b.extents.z };
                }
                if (Overlap(center, qa, qh, bc, ba, bh)) found.Add(c);
            }
            return found.ToArray();
        }

        // Separating-axis test of two oriented boxes: 3 + 3 face axes and 9 edge cross products.
        static bool Overlap(Vector3 ca, Vector3[] a, float[] ha, Vector3 cb, Vector3[] b, float[] hb)
        {
            var axes = new List<Vector3>(a.Concat(b));
            foreach (var x in a) foreach (var y in b) { Vector3 c = Vector3.Cross(x, y); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
            Vector3 d = cb - ca;
            foreach (var l in axes)
            {
                if (l.sqrMagnitude == 0) continue;
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += Math.Abs(Vector3.Dot(a[i], l)) * ha[i]; rb += Math.Abs(Vector3.Dot(b[i], l)) * hb[i]; }
                if (Math.Abs(Vector3.Dot(d, l)) > ra + rb) return false;
            }
            return true;
        }
    }
}
