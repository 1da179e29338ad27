using System;
using System.Collections.Generic;

namespace SeerSpectacles.Core
{
    /// <summary>
    /// A point in the world, so the outline needs no engine type.
    /// </summary>
    public struct V3
    {
        public float X, Y, Z;

        public V3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Column is first, so it is the default.
    /// </summary>
    public enum ZoneShape : byte
    {
        Column,     // every height within Radius on XZ
        Ball        // within Radius in 3D
    }

    /// <summary>
    /// One circle, ball or wedge of an effect.
    /// </summary>
    public sealed class Zone
    {
        public V3 Center;
        public float Radius;
        public ZoneShape Shape;
        /// <summary>Height of the floor under the centre; a ball's outline is where it meets it.</summary>
        public float Floor;
        /// <summary>Half-angle in degrees; the zone is a wedge only when 0 &lt; Arc &lt; 180.</summary>
        public float Arc;
        /// <summary>Radians from +Z toward +X: facing +X is π/2.</summary>
        public float Facing;

        /// <summary>
        /// Until told otherwise the floor is the centre's own height, so a ball's outline is its
        /// full radius.
        /// </summary>
        public Zone(V3 center, float radius, ZoneShape shape)
        {
            Center = center;
            Radius = radius;
            Shape = shape;
            Floor = center.Y;
        }

        public bool IsSector
        {
            get { return Arc > 0f && Arc < 180f; }
        }

        /// <summary>
        /// Radius of the circle drawn on the floor: a column's own radius, a ball's
        /// √(R² − (Center.Y − Floor)²), and 0 when the floor lies outside the ball.
        /// </summary>
        public float EdgeRadius
        {
            get
            {
                if (Shape != ZoneShape.Ball)
                    return Radius;
                // Example: radius 20 with the centre 12 m above the floor meets it at 16 m.
                float h = Center.Y - Floor;
                float rr = Radius * Radius - h * h;
                return rr > 0f ? (float)Math.Sqrt(rr) : 0f;
            }
        }

        /// <summary>
        /// The edge itself counts as inside.
        /// </summary>
        public bool Contains(V3 p)
        {
            return Holds(p, 0f);
        }

        /// <summary>
        /// With a margin, p must lie that far inside every side of the zone, so a point on the
        /// edge, or within rounding of it, is outside.
        /// </summary>
        internal bool Holds(V3 p, float margin)
        {
            float dx = p.X - Center.X, dz = p.Z - Center.Z;
            float d2 = dx * dx + dz * dz;
            if (Shape == ZoneShape.Ball)
            {
                float dy = p.Y - Center.Y;
                d2 += dy * dy;
            }
            float r = Radius - margin;
            if (r < 0f || d2 > r * r)
                return false;
            if (!IsSector)
                return true;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // The centre is the wedge's corner: inside only when the edge counts.
            if (d <= margin)
                return margin <= 0f;
            float off = Math.Abs(Turn((float)Math.Atan2(dx, dz) - Facing));
            // The margin is a distance; at d metres out it is margin / d radians of angle.
            return off <= Arc * (float)(Math.PI / 180.0) - (margin > 0f ? margin / d : 0f);
        }

        /// <summary>An angle brought into -π..π.</summary>
        internal static float Turn(float a)
        {
            const float TwoPi = (float)(2.0 * Math.PI);
            a %= TwoPi;
            if (a > Math.PI) a -= TwoPi;
            if (a < -Math.PI) a += TwoPi;
            return a;
        }
    }

    public interface IGround
    {
        /// <summary>Height of the ground under x, z; refY says at what height to look.</summary>
        float HeightAt(float x, float z, float refY);
    }

    /// <summary>
    /// One stretch of an outline. A closed one joins its last point back to the first.
    /// </summary>
    public sealed class Polyline
    {
        public List<V3> Points = new List<V3>();
        public bool Closed;
        /// <summary>Index, in the list the outline was built from, of the zone this edge belongs to.</summary>
        public int Zone;
    }

    public sealed class OutlineSettings
    {
        public float Step = 0.5f;                           // metres between points
        public int MinSegments = 16;                        // least points round a whole circle
        public V3 Viewer;
        public float ViewRange = float.PositiveInfinity;    // on XZ, from Viewer
    }

    /// <summary>
    /// The outline of a set of zones: each zone's edge, less what lies inside another zone of the
    /// set or beyond the view range. Touching zones of one set so join into one shape without seams.
    /// </summary>
    public static class Outline
    {
        /// <summary>Points placed between two yields of Steps.</summary>
        public const int PointsPerStep = 48;
        /// <summary>
        /// How far inside another zone a point must lie to be cut, in metres; a point on its edge
        /// stays.
        /// </summary>
        const float Touch = 0.002f;
        /// <summary>Halvings that place the point where a stretch ends: Step / 256.</summary>
        const int Halvings = 8;

        public static List<Polyline> Build(IList<Zone> zones, IGround ground, OutlineSettings settings)
        {
            List<Polyline> into = new List<Polyline>();
            foreach (int done in Steps(zones, ground, settings, into))
            {
            }
            return into;
        }

        /// <summary>
        /// Adds the polylines to into zone by zone, and yields the number of points placed so
        /// far every PointsPerStep points, so a caller can spread the work over frames.
        /// </summary>
        public static IEnumerable<int> Steps(IList<Zone> zones, IGround ground, OutlineSettings settings, List<Polyline> into)
        {
            int done = 0, sinceYield = 0;
            List<Zone> cutters = new List<Zone>();
            for (int i = 0; i < zones.Count; i++)
            {
                Zone z = zones[i];
                if (z == null || TwinBefore(zones, i))
                    continue;
                Edge e = Edge.Of(z, settings);
                if (e == null)
                    continue;

                // Only zones that reach this edge on XZ are asked about its points. A later twin
                // of this zone is left out: the first of two identical zones keeps the edge.
                cutters.Clear();
                for (int j = 0; j < zones.Count; j++)
                {
                    Zone o = zones[j];
                    if (j == i || o == null || (j > i && Same(z, o)))
                        continue;
                    float dx = o.Center.X - z.Center.X, dz = o.Center.Z - z.Center.Z;
                    float reach = e.R + o.Radius;
                    if (dx * dx + dz * dz < reach * reach)
                        cutters.Add(o);
                }

                int n = e.Count;
                V3[] pts = new V3[n];
                bool[] kept = new bool[n];
                int keptCount = 0;
                for (int k = 0; k < n; k++)
                {
                    kept[k] = Place(e, k, 0f, ground, settings, cutters, out pts[k]);
                    if (kept[k])
                        keptCount++;
                    done++;
                    if (++sinceYield >= PointsPerStep)
                    {
                        sinceYield = 0;
                        yield return done;
                    }
                }

                if (keptCount == n)
                {
                    Polyline whole = new Polyline();
                    whole.Points.AddRange(pts);
                    whole.Closed = true;
                    whole.Zone = i;
                    into.Add(whole);
                }
                else if (keptCount > 0)
                {
                    Stretches(e, pts, kept, i, ground, settings, cutters, into);
                }
            }
            yield return done;
        }

        /// <summary>
        /// One open polyline per run of kept points. The walk starts just after a cut point, so
        /// the run across the start of a circle comes out in one piece.
        /// </summary>
        static void Stretches(Edge e, V3[] pts, bool[] kept, int zone, IGround ground,
            OutlineSettings settings, List<Zone> cutters, List<Polyline> into)
        {
            int n = pts.Length;
            int start = 0;
            while (kept[start])
                start++;
            // Nearer than this to its neighbour, an end point would only make a zero-length segment.
            float close = Math.Min(0.01f, settings.Step * 0.1f);
            Polyline run = null;
            for (int t = 1; t <= n; t++)
            {
                int k = (start + t) % n;
                int prev = (k - 1 + n) % n;
                int next = (k + 1) % n;
                if (!kept[k])
                    continue;
                if (!kept[prev])
                {
                    run = new Polyline();
                    run.Zone = zone;
                    // The stretch starts where the edge leaves the cut, between prev and k.
                    V3 a;
                    if (Crossing(e, prev, 1f, 0f, ground, settings, cutters, out a) && FarXZ(a, pts[k], close))
                        run.Points.Add(a);
                }
                run.Points.Add(pts[k]);
                if (!kept[next])
                {
                    V3 b;
                    if (Crossing(e, k, 0f, 1f, ground, settings, cutters, out b) && FarXZ(b, pts[k], close))
                        run.Points.Add(b);
                    // A lone point with nothing to join cannot make a segment.
                    if (run.Points.Count >= 2)
                        into.Add(run);
                    run = null;
                }
            }
        }

        /// <summary>
        /// Halves the segment from point k between tKept (a kept end) and tCut (a cut end), and
        /// gives the last kept place found.
        /// </summary>
        static bool Crossing(Edge e, int k, float tKept, float tCut, IGround ground, OutlineSettings settings,
            List<Zone> cutters, out V3 at)
        {
            V3 p;
            at = default(V3);
            bool found = false;
            for (int h = 0; h < Halvings; h++)
            {
                float mid = (tKept + tCut) * 0.5f;
                if (Place(e, k, mid, ground, settings, cutters, out p))
                {
                    tKept = mid;
                    at = p;
                    found = true;
                }
                else
                {
                    tCut = mid;
                }
            }
            return found;
        }

        static bool FarXZ(V3 a, V3 b, float d)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return dx * dx + dz * dz > d * d;
        }

        /// <summary>
        /// Places the point t of the way from edge point k to the next one, on the ground, and
        /// says whether it is kept: within the view range and inside no cutting zone. The ground
        /// is only asked about points within the view range.
        /// </summary>
        static bool Place(Edge e, int k, float t, IGround ground, OutlineSettings settings, List<Zone> cutters, out V3 p)
        {
            float x, z;
            e.At(k, t, out x, out z);
            p = new V3(x, e.Y, z);
            float vx = x - settings.Viewer.X, vz = z - settings.Viewer.Z;
            float range = settings.ViewRange;
            if (!(vx * vx + vz * vz <= range * range))
                return false;
            p.Y = ground.HeightAt(x, z, e.Y);
            for (int j = 0; j < cutters.Count; j++)
                if (cutters[j].Holds(p, Touch))
                    return false;
            return true;
        }

        static bool TwinBefore(IList<Zone> zones, int i)
        {
            for (int j = 0; j < i; j++)
                if (zones[j] != null && Same(zones[j], zones[i]))
                    return true;
            return false;
        }

        /// <summary>Same place, size, shape, floor and wedge, within a millimetre.</summary>
        static bool Same(Zone a, Zone b)
        {
            const float eps = 0.001f;
            if (a.Shape != b.Shape || a.IsSector != b.IsSector)
                return false;
            if (Math.Abs(a.Center.X - b.Center.X) > eps || Math.Abs(a.Center.Y - b.Center.Y) > eps
                || Math.Abs(a.Center.Z - b.Center.Z) > eps || Math.Abs(a.Radius - b.Radius) > eps)
                return false;
            if (a.Shape == ZoneShape.Ball && Math.Abs(a.Floor - b.Floor) > eps)
                return false;
            return !a.IsSector
                   || (Math.Abs(a.Arc - b.Arc) < 0.01f && Math.Abs(Zone.Turn(a.Facing - b.Facing)) < 0.0002f);
        }

        /// <summary>
        /// A zone's edge as a closed loop of points given by angle and distance from the centre.
        /// A circle is its ring of points; a wedge runs from the centre out along one side, round
        /// the arc and back along the other side.
        /// </summary>
        sealed class Edge
        {
            public float Cx, Cz, Y;     // centre on XZ, and the height the ground is looked for at
            public float R;             // radius of the drawn circle
            public float[] Ang, Dist;

            public int Count
            {
                get { return Ang.Length; }
            }

            public static Edge Of(Zone z, OutlineSettings s)
            {
                float r = z.EdgeRadius;
                if (!(r > 0.01f))
                    return null;
                float step = s.Step > 0f ? s.Step : 0.5f;
                int minSeg = Math.Max(3, s.MinSegments);
                Edge e = new Edge();
                e.Cx = z.Center.X;
                e.Cz = z.Center.Z;
                e.Y = z.Center.Y;
                e.R = r;
                if (!z.IsSector)
                {
                    // Example: radius 20 at 0.5 m gives 252 points; radius 1 gives the least, 16.
                    int n = Math.Max(minSeg, (int)Math.Ceiling(2.0 * Math.PI * r / step));
                    e.Ang = new float[n];
                    e.Dist = new float[n];
                    for (int k = 0; k < n; k++)
                    {
                        e.Ang[k] = (float)(2.0 * Math.PI * k / n);
                        e.Dist[k] = r;
                    }
                    return e;
                }
                float half = z.Arc * (float)(Math.PI / 180.0);
                // The arc gets its share of the least points of a circle, the sides a point per step.
                int m = Math.Max(1, Math.Max((int)Math.Ceiling(minSeg * half / Math.PI), (int)Math.Ceiling(2.0 * half * r / step)));
                int q = Math.Max(1, (int)Math.Ceiling(r / step));
                float from = z.Facing - half, to = z.Facing + half;
                List<float> ang = new List<float>(2 * q + m);
                List<float> dist = new List<float>(2 * q + m);
                for (int k = 0; k < q; k++)                 // the centre and the side out to the arc
                {
                    ang.Add(from);
                    dist.Add(r * k / q);
                }
                for (int k = 0; k <= m; k++)                // the arc, both ends included
                {
                    ang.Add(from + (to - from) * k / m);
                    dist.Add(r);
                }
                for (int k = q - 1; k >= 1; k--)            // the other side back, short of the centre
                {
                    ang.Add(to);
                    dist.Add(r * k / q);
                }
                e.Ang = ang.ToArray();
                e.Dist = dist.ToArray();
                return e;
            }

            /// <summary>
            /// The place t of the way from point k to the next, in angle and distance, so a
            /// place between two arc points lies on the arc. The centre takes the angle of the
            /// point it is joined to.
            /// </summary>
            public void At(int k, float t, out float x, out float z)
            {
                int n = Ang.Length;
                int k2 = (k + 1) % n;
                float a1 = Ang[k], a2 = Ang[k2], d1 = Dist[k], d2 = Dist[k2];
                if (d1 <= 0f) a1 = a2;
                if (d2 <= 0f) a2 = a1;
                // The last point of a circle joins the first the short way round, not backwards
                // through the whole circle.
                a2 = a1 + Zone.Turn(a2 - a1);
                float a = a1 + (a2 - a1) * t, d = d1 + (d2 - d1) * t;
                x = Cx + d * (float)Math.Sin(a);
                z = Cz + d * (float)Math.Cos(a);
            }
        }
    }
}
