using System.Collections.Generic;
using UnityEngine;

namespace NorlaLia
{
    /// <summary>
    /// Collects boxes and cylinders into one mesh with a triangle list per sub-mesh. Faces are wound
    /// so that their normals point outward, which is the side Unity renders and raycasts hit.
    /// </summary>
    public sealed class RailMesh
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<int>[] triangles;

        public RailMesh(int subMeshes) { triangles = new List<int>[subMeshes]; for (int i = 0; i < subMeshes; i++) triangles[i] = new List<int>(); }

        /// <summary>
        /// Four corners in order around the face. The winding is flipped when it disagrees with the
        /// face normal, so callers need not care about corner order.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd, Vector3 face, int subMesh)
        {
            int first = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            normals.Add(na); normals.Add(nb); normals.Add(nc); normals.Add(nd);
            bool outward = Vector3.Dot(Vector3.Cross(b - a, c - a), face) >= 0;
            triangles[subMesh].AddRange(outward ? new[] { first, first + 1, first + 2, first, first + 2, first + 3 } : new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
        }

        public void Box(Vector3 center, Vector3 size, Quaternion rotation, int subMesh)
        {
            Vector3 h = size * 0.5f;
            // Each face: its normal axis n and the two axes u, v spanning it.
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int axis = 0; axis < 3; axis++)
                foreach (float sign in new[] { -1f, 1f })
                {
                    Vector3 n = axes[axis] * sign, u = axes[(axis + 1) % 3], v = axes[(axis + 2) % 3];
                    Vector3 c = Vector3.Scale(n, h), du = Vector3.Scale(u, h), dv = Vector3.Scale(v, h), normal = rotation * n;
                    Quad(center + rotation * (c - du - dv), center + rotation * (c + du - dv), center + rotation * (c + du + dv), center + rotation * (c - du + dv), normal, normal, normal, normal, normal, subMesh);
                }
        }

        /// <summary>
        /// The axis runs along local Y; Quaternion.Euler(0, 0, 90) lays it along X. Sides are smooth
        /// shaded and both ends are capped.
        /// </summary>
        public void Cylinder(Vector3 center, float radius, float length, Quaternion rotation, int subMesh, int segments)
        {
            Vector3 up = rotation * Vector3.up * (length * 0.5f), axis = rotation * Vector3.up;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * 2f * Mathf.PI / segments, a1 = (i + 1) * 2f * Mathf.PI / segments;
                Vector3 r0 = rotation * new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)), r1 = rotation * new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1));
                Vector3 p0 = center + r0 * radius, p1 = center + r1 * radius;
                Quad(p0 - up, p1 - up, p1 + up, p0 + up, r0, r1, r1, r0, (r0 + r1).normalized, subMesh);
                // Caps are fans of thin quads whose fourth corner repeats the centre.
                Quad(center + up, p0 + up, p1 + up, center + up, axis, axis, axis, axis, axis, subMesh);
                Quad(center - up, p0 - up, p1 - up, center - up, -axis, -axis, -axis, -axis, -axis, subMesh);
            }
        }

        /// <summary>
        /// The cart's open tub: walls standing on the 0.9 × 0.15 × 1.5 floor box (top at y 0.425),
        /// flared a little outward and kept inside the 1.2 × 1.25 × 1.85 cart collider. Walls are
        /// iron (sub-mesh 0) and the top rim and corner bands copper (sub-mesh 1).
        /// </summary>
        public void Bin()
        {
            const float bottom = 0.425f, top = 1.05f, height = top - bottom, wall = 0.05f;
            foreach (float s in new[] { -1f, 1f })
            {
                // Side walls lean out by 6 degrees, end walls by 8.
                Box(new Vector3(s * 0.49f, bottom + height * 0.5f, 0), new Vector3(wall, height, 1.5f), Quaternion.Euler(0, 0, -s * 6f), 0);
                Box(new Vector3(0, bottom + height * 0.5f, s * 0.77f), new Vector3(0.98f, height, wall), Quaternion.Euler(s * 8f, 0, 0), 0);
                Box(new Vector3(s * 0.52f, top, 0), new Vector3(0.08f, 0.05f, 1.62f), Quaternion.identity, 1);
                Box(new Vector3(0, top, s * 0.81f), new Vector3(1.12f, 0.05f, 0.08f), Quaternion.identity, 1);
                foreach (float z in new[] { -0.74f, 0.74f }) Box(new Vector3(s * 0.5f, bottom + height * 0.5f, z), new Vector3(0.07f, height, 0.07f), Quaternion.identity, 1);
            }
        }

        public Mesh Finish(string name)
        {
            var mesh = new Mesh { name = "SYRIVIO " + name };
            mesh.SetVertices(vertices); mesh.SetNormals(normals);
            mesh.subMeshCount = triangles.Length;
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
