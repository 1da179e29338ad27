using System.Collections.Generic;
using SeerSpectacles.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Zone = SeerSpectacles.Core.Zone;

namespace SeerSpectacles.Visual;

/// Builds ribbon strips from point strings.
///
/// The outline points come from elsewhere; this is the part that turns them into a mesh in
/// the world, on the ground and faded by distance.
internal static class RibbonMesh
{
    public const float LineAlpha = 0.9f;
    public const float GlowAlpha = 0.26f;
    public const float CurtainAlpha = 0.3f;
    public const float ColourScale = 0.72f;
    public const float CurtainNear = 2f;
    public const float CurtainFar = 8f;
    public const float FadeShare = 0.18f;

    /// <summary>
    /// These buffers are shared by every call and cleared on each one, so only one fill can run at
    /// a time.
    /// </summary>
    private static readonly List<Vector3> V = new();
    private static readonly List<Color> C = new();
    private static readonly List<int> T = new();

    /// Fills a mesh from the outline, faded out by distance.
    ///
    /// Each point adds a line, a glow band that fades toward the zone's middle, and a
    /// curtain that rises from the line and fades out close to the viewer.
    public static int Fill(Mesh mesh, List<Polyline> lines, IList<Zone> zones, RibbonStyle st, IGround ground, Vector3 viewer, float sight)
    {
        V.Clear(); C.Clear(); T.Clear();
        foreach (Polyline pl in lines)
        {
            // A string of fewer than two points cannot form a segment.
            if (pl.Points.Count < 2) continue;
            Strip(pl, zones[pl.Zone], st, ground, viewer, sight);
        }
        mesh.Clear();
        // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit.
        mesh.indexFormat = V.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.SetVertices(V);
        mesh.SetColors(C);
        mesh.SetTriangles(T, 0);
        mesh.RecalculateBounds();
        return V.Count;
    }

    private static void Strip(Polyline pl, Zone z, RibbonStyle st, IGround ground, Vector3 viewer, float sight)
    {
        int n = pl.Points.Count;
        // A closed string repeats its first point so the last segment joins the loop.
        int count = pl.Closed ? n + 1 : n;
        int at = V.Count;
        // The glow is capped at half the zone radius: radius 0.3 allows at most 0.15.
        float glow = Mathf.Min(st.Glow, z.Radius * 0.5f);
        // The point the glow leans toward: the zone's middle, moved into a sector's arc.
        Vector3 centre = new Vector3(z.Center.X, 0f, z.Center.Z);
        // The sector's middle moves half a radius along its facing, with the angle measured from
        // +Z.
        if (z.IsSector) centre += new Vector3(Mathf.Sin(z.Facing), 0f, Mathf.Cos(z.Facing)) * (z.Radius * 0.5f);

        for (int k = 0; k < count; k++)
        {
            int i = k % n;
            Vector3 p = P(pl, i);
            // Open ends clamp to their own point, so the end tangent uses a single neighbour.
            Vector3 prev = P(pl, pl.Closed ? (i - 1 + n) % n : Mathf.Max(0, i - 1));
            Vector3 next = P(pl, pl.Closed ? (i + 1) % n : Mathf.Min(n - 1, i + 1));
            Vector3 tangent = next - prev; tangent.y = 0f;
            if (tangent.sqrMagnitude < 1e-8f) tangent = Vector3.forward;
            tangent.Normalize();

            Vector3 outward = new Vector3(centre.x - p.x, 0f, centre.z - p.z);
            if (outward.sqrMagnitude < 1e-8f) outward = Vector3.right;
            outward.Normalize();

            Vector3 side = new Vector3(-tangent.z, 0f, tangent.x);
            // The side is flipped to point toward the centre, so the glow band always lies inside
            // the zone.
            if (Vector3.Dot(side, outward) < 0f) side = -side;

            float d = Utils.DistanceXZ(p, viewer);
            // Fully visible out to the fade band, then linear to zero at sight. The band is 18% of
            // sight and at least 1 m: sight 40 gives a 7.2 m band, and a point at 36.4 m fades to
            // half.
            float fade = Mathf.Clamp01((sight - d) / Mathf.Max(1f, sight * FadeShare)) * st.Alpha;
            Color dim = new Color(st.Colour.r * ColourScale, st.Colour.g * ColourScale, st.Colour.b * ColourScale);
            // The curtain is invisible within 2 m, full beyond 8 m, and half at 5 m.
            float near = Mathf.Clamp01((d - CurtainNear) / (CurtainFar - CurtainNear));

            Vector3 up = Vector3.up * st.Lift;

            // Five vertices: both line edges, the glow's faded tip, and the curtain's foot and top.
            V.Add(p - side * (st.Width * 0.5f) + up); C.Add(A(dim, LineAlpha * fade));
            V.Add(p + side * (st.Width * 0.5f) + up); C.Add(A(dim, LineAlpha * fade));
            Vector3 tip = p + side * (st.Width * 0.5f + glow);
            // The glow tip sits on the ground, so the band follows the terrain. The zone's height
            // is passed as the hint.
            tip.y = glow > 0f ? ground.HeightAt(tip.x, tip.z, z.Center.Y) : p.y;
            V.Add(tip + up); C.Add(A(dim, 0f));
            V.Add(p + up); C.Add(A(dim, CurtainAlpha * fade * near));
            V.Add(p + up + Vector3.up * st.Curtain); C.Add(A(dim, 0f));
        }

        for (int k = 0; k < count - 1; k++)
        {
            // Each point adds five vertices, so the next point's matching vertex is five further
            // on.
            int a = at + k * 5;
            int b = a + 5;
            Quad(a, a + 1, b, b + 1);
            if (glow > 0f) Quad(a + 1, a + 2, b + 1, b + 2);
            if (st.Curtain > 0f) Quad(a + 3, a + 4, b + 3, b + 4);
        }
    }

    private static Vector3 P(Polyline pl, int i) => new Vector3(pl.Points[i].X, pl.Points[i].Y, pl.Points[i].Z);
    private static Color A(Color c, float a) => new Color(c.r, c.g, c.b, a);
    private static void Quad(int a0, int a1, int b0, int b1)
    {
        // Both triangles share one winding, so every quad faces the same way.
        T.Add(a0); T.Add(b0); T.Add(a1);
        T.Add(a1); T.Add(b0); T.Add(b1);
    }
}
