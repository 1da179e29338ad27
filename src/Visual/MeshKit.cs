/*
 * Builds meshes in code from vertex, normal and triangle lists: a torus or torus arc, a two-sided
 * disc, and a tube along a polyline with pointed caps. Each builder lays its vertices out in rings
 * of a fixed count and stitches neighbouring rings into quads, then hands the lists to Make. Part
 * attaches such a mesh to a new child object with a shared material and no shadows, and SetLayer
 * moves an object and all its children onto one layer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeerSpectacles.Visual
{
    /// <summary>Procedural meshes: torus rings, flat discs, tube rods.</summary>
    internal static class MeshKit
    {
        /// <summary>Torus in the plane Z = 0, tube around +Z. yScale squashes the curtain in height.</summary>
        public static Mesh Torus(string name, float r, float t, int seg = 28, int side = 8,
            float from = 0f, float to = 360f, float yScale = 1f)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var tri = new List<int>();
            // A full ring reuses its first row to close, while an arc needs one extra row at its
            // end; with seg = 28, a full ring has 28 rows and an arc from 0 to 180 has 29, the
            // last exactly at "to".
            bool full = Mathf.Approximately(to - from, 360f);
            int rows = full ? seg : seg + 1;
            for (int i = 0; i < rows; i++)
            {
                // Row i sits at fraction i / seg of the way from "from" to "to".
                float u = Mathf.Deg2Rad * Mathf.Lerp(from, to, i / (float)seg);
                // yScale only shrinks the height of the ring's centre line, not the tube's
                // thickness along Z.
                var center = new Vector3(Mathf.Cos(u) * r, Mathf.Sin(u) * r * yScale, 0f);
                // Normalised after scaling so the tube's cross-section keeps radius t on a
                // squashed ring.
                var outward = new Vector3(Mathf.Cos(u), Mathf.Sin(u) * yScale, 0f).normalized;
                for (int j = 0; j < side; j++)
                {
                    float a = j * Mathf.PI * 2f / side;
                    // Each tube vertex lies in the plane of the outward direction and +Z, and the
                    // same direction serves as its normal.
                    var dir = outward * Mathf.Cos(a) + Vector3.forward * Mathf.Sin(a);
                    v.Add(center + dir * t);
                    n.Add(dir);
                }
            }
            for (int i = 0; i < seg; i++)
            {
                // For a full ring the last row links back to row 0.
                int i2 = full ? (i + 1) % seg : i + 1;
                for (int j = 0; j < side; j++)
                {
                    int j2 = (j + 1) % side;
                    // Vertex j of row i sits at i * side + j; each quad between two rows becomes
                    // two triangles.
                    int a = i * side + j, b = i * side + j2;
                    int c = i2 * side + j, d = i2 * side + j2;
                    tri.Add(a); tri.Add(c); tri.Add(b);
                    tri.Add(b); tri.Add(c); tri.Add(d);
                }
            }
            return Make(name, v, n, tri);
        }

        /// <summary>Flat two-sided disc in the plane Z = 0.</summary>
        public static Mesh Disc(string name, float r, int seg = 28, float yScale = 1f)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var tri = new List<int>();
            // The front (+Z) and back (-Z) faces get their own centre and rim vertices so each
            // face keeps its own normal, giving 2 * (seg + 1) vertices.
            for (int side = 0; side < 2; side++)
            {
                int baseIndex = v.Count;
                Vector3 normal = side == 0 ? Vector3.forward : Vector3.back;
                v.Add(Vector3.zero); n.Add(normal); uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i < seg; i++)
                {
                    float a = i * Mathf.PI * 2f / seg;
                    v.Add(new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r * yScale, 0f));
                    n.Add(normal);
                    // The rim maps onto the inscribed circle of the texture, with the centre at
                    // (0.5, 0.5).
                    uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
                }
                for (int i = 0; i < seg; i++)
                {
                    int i2 = baseIndex + 1 + i;
                    int j2 = baseIndex + 1 + (i + 1) % seg;
                    // The back face is wound the opposite way so it faces -Z.
                    if (side == 0)
                    {
                        tri.Add(baseIndex); tri.Add(i2); tri.Add(j2);
                    }
                    else
                    {
                        tri.Add(baseIndex); tri.Add(j2); tri.Add(i2);
                    }
                }
            }
            var mesh = Make(name, v, n, tri);
            mesh.SetUVs(0, uv);
            return mesh;
        }

        /// <summary>Tube of radius t following a polyline, with a cap at each end.</summary>
        public static Mesh Rod(string name, IList<Vector3> path, float t, int side = 6)
        {
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var tri = new List<int>();
            for (int i = 0; i < path.Count; i++)
            {
                // Inner points use the direction between their neighbours, end points the one
                // neighbour they have; the caps below read path[1], so the path needs at least two
                // points.
                Vector3 tangent = (path[Mathf.Min(path.Count - 1, i + 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                // When the path runs straight up, the cross product with up vanishes, so right is
                // used instead.
                Vector3 side1 = Vector3.Cross(tangent, Vector3.up);
                if (side1.sqrMagnitude < 1e-4f)
                    side1 = Vector3.Cross(tangent, Vector3.right);
                side1.Normalize();
                // side1 and side2 together span the plane across the tube at this point.
                Vector3 side2 = Vector3.Cross(side1, tangent);
                for (int j = 0; j < side; j++)
                {
                    float a = j * Mathf.PI * 2f / side;
                    var dir = side1 * Mathf.Cos(a) + side2 * Mathf.Sin(a);
                    v.Add(path[i] + dir * t);
                    n.Add(dir);
                }
            }
            for (int i = 0; i < path.Count - 1; i++)
                for (int j = 0; j < side; j++)
                {
                    int j2 = (j + 1) % side;
                    // Same row layout as the torus, but the last row does not wrap back to the
                    // first.
                    int a = i * side + j, b = i * side + j2;
                    int c = (i + 1) * side + j, d = (i + 1) * side + j2;
                    tri.Add(a); tri.Add(c); tri.Add(b);
                    tri.Add(b); tri.Add(c); tri.Add(d);
                }
            // A short pointed cap at both ends.
            foreach (int end in new[] { 0, path.Count - 1 })
            {
                int centre = v.Count;
                // The cap's tip sits 0.6 * t beyond the end, along the path's direction there.
                Vector3 outward = end == 0 ? (path[0] - path[1]).normalized : (path[end] - path[end - 1]).normalized;
                v.Add(path[end] + outward * t * 0.6f);
                n.Add(outward);
                for (int j = 0; j < side; j++)
                {
                    int j2 = (j + 1) % side;
                    // The cap fans from its tip to the ring of the end point, rows 0 or path.Count
                    // - 1.
                    int a = end * side + j, b = end * side + j2;
                    // The two caps are wound opposite ways so both face away from the tube.
                    if (end == 0) { tri.Add(centre); tri.Add(a); tri.Add(b); }
                    else { tri.Add(centre); tri.Add(b); tri.Add(a); }
                }
            }
            return Make(name, v, n, tri);
        }

        /// <summary>
        /// Every mesh gets one submesh; bounds are recomputed from the new vertices.
        /// </summary>
        private static Mesh Make(string name, List<Vector3> v, List<Vector3> n, List<int> tri)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Child object with a plain mesh and a shared material.</summary>
        public static GameObject Part(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            // With worldPositionStays false the child keeps a zero local transform under its
            // parent.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            // The material is assigned as shared, so all parts using it change together.
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Recurses through every descendant, not only direct children.
        /// </summary>
        public static void SetLayer(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayer(child.gameObject, layer);
        }
    }
}
