using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Real 3D bodies, as meshes, since cogs stopped being flat discs.
/// <para>
/// The body and the teeth are prisms: a closed outline pushed up and down,
/// with the sides filling the gap between. It is what was wanted, a flat
/// cog with some thickness.
/// </para>
/// <para>
/// Nothing here knows Unity. A mesh is plain numbers, so it can be tested on
/// the host without a running game.
/// </para>
/// </summary>
public static class Solids
{
    /// <summary>
    /// A tube, or an arc of one: the ring between <paramref name="inner"/> and
    /// <paramref name="outer"/>, with a wall of <paramref name="thickness"/> along z.
    /// </summary>
    /// <param name="start">Where the arc begins, in turns.</param>
    /// <param name="fraction">Which part of the circle, as a fraction. 1 is the whole ring.</param>
    public static Mesh TubeArc(float outer, float inner, float thickness, float start, float fraction, int segmentsPerCircle)
    {
        // At least one segment, so a sliver of arc still gets a face. With 32 per circle, a
        // quarter arc gets 8.
        int fullSegments = System.Math.Max(1, (int)System.Math.Round(segmentsPerCircle * fraction));
        var m = new Mesh();
        float half = thickness / 2f;
        for (int s = 0; s < fullSegments; s++)
        {
            // Angles run in turns from start. x is the sine and y the cosine, so turn 0 points
            // along +y and a quarter turn along +x.
            double a0 = 2 * System.Math.PI * (start + fraction * s / fullSegments);
            double a1 = 2 * System.Math.PI * (start + fraction * (s + 1) / fullSegments);
            float s0 = (float)System.Math.Sin(a0), c0 = (float)System.Math.Cos(a0);
            float s1 = (float)System.Math.Sin(a1), c1 = (float)System.Math.Cos(a1);
            // The side faces take the normal at the segment's middle angle, so both triangles of a
            // face share one flat normal.
            double am = (a0 + a1) / 2;
            float sm = (float)System.Math.Sin(am), cm = (float)System.Math.Cos(am);

            // Bottom and top, pointing down and up.
            m.Quad(In(s0, c0, -half), Out(s0, c0, -half), Out(s1, c1, -half), In(s1, c1, -half), (0f, 0f, -1f));
            // Tri fixes the winding from the normal, so the corner order here only has to go round
            // the quad.
            m.Quad(In(s0, c0, +half), Out(s0, c0, +half), Out(s1, c1, +half), In(s1, c1, +half), (0f, 0f, 1f));

            // Outer and inner faces, pointing out and in.
            m.Quad(Out(s0, c0, -half), Out(s1, c1, -half), Out(s1, c1, +half), Out(s0, c0, +half), (sm, cm, 0f));
            m.Quad(In(s0, c0, -half), In(s1, c1, -half), In(s1, c1, +half), In(s0, c0, +half), (-sm, -cm, 0f));
        }
        // The ends of an arc, a flat seal across each radius at the cut.
        float end = start + fraction;
        // A whole ring meets itself and needs no seal. Anything short of 0.999 of a turn gets a
        // seal at each end.
        if (fraction < 0.999f)
            foreach (var (a, sign) in new[] { (start, -1f), (end, 1f) })
            {
                double ang = 2 * System.Math.PI * a;
                float s = (float)System.Math.Sin(ang), c = (float)System.Math.Cos(ang);
                // The seal's normal is the circle's tangent: backwards along the sweep at the
                // start, forwards at the end.
                var n = (c * sign, -s * sign, 0f);
                m.Quad((s * inner, c * inner, -half), (s * outer, c * outer, -half),
                       (s * outer, c * outer, +half), (s * inner, c * inner, +half), n);
            }
        return m;

        (float x, float y, float z) Out(float s, float c, float z) => (s * outer, c * outer, z);
        (float x, float y, float z) In(float s, float c, float z) => (s * inner, c * inner, z);
    }

    /// <summary>
    /// A whole ring, so it never gets end seals.
    /// </summary>
    public static Mesh Tube(float outer, float inner, float thickness, int segments)
        => TubeArc(outer, inner, thickness, 0f, 1f, segments);

    /// <summary>A cylinder: a circle pushed along z.</summary>
    public static Mesh Disc(float r, float thickness, int sides)
    {
        var poly = new List<(float, float)>();
        for (int i = 0; i < sides; i++)
        {
            // The first corner sits on +y, like the arcs. Fewer than 3 sides gives no top or
            // bottom.
            double a = 2 * System.Math.PI * i / sides;
            poly.Add(((float)System.Math.Sin(a) * r, (float)System.Math.Cos(a) * r));
        }
        return Prism(poly, thickness);
    }

    /// <summary>
    /// Vertices, texture coordinates and triangle indices for a filled swirl:
    /// a wedge of arc, or a full annulus when fraction is 1.
    /// Texture coordinates pack (along the sweep, across it), the first
    /// shifted by <paramref name="uOffset"/> and by <paramref name="twist"/>
    /// from the outer edge in; two triangles per quad of each ring band.
    /// </summary>
    public static (float[] verts, float[] uvs, int[] tris) Swirl(
        float inner, float outer, float fraction, float start,
        int segmentsPerCircle, int rings = 4, float uOffset = 0f, float twist = 0.7f)
    {
        fraction = System.Math.Clamp(fraction, 0f, 1f);
        // After the clamp, an arc too short to round to one segment returns three empty arrays. At
        // 64 per circle, 0.005 gives 0.32, which rounds to 0.
        int seg = (int)System.Math.Round(fraction * segmentsPerCircle);
        if (seg <= 0)
            return (System.Array.Empty<float>(), System.Array.Empty<float>(), System.Array.Empty<int>());
        var v = new List<float>();
        var uv = new List<float>();
        var tris = new List<int>();
        // Each ring has seg + 1 vertices. On a full circle the last repeats the first angle, so u
        // runs on past it instead of wrapping back.
        int cols = seg + 1;
        for (int r = 0; r <= rings; r++)
        {
            float f = r / (float)rings;
            // Ring 0 is the outer edge and ring rings the inner one, with f going from 0 to 1.
            float rad = outer + (inner - outer) * f;
            for (int s = 0; s <= seg; s++)
            {
                float frac = start + fraction * s / seg;
                double a = 2 * System.Math.PI * frac;
                v.Add((float)System.Math.Sin(a) * rad);
                v.Add((float)System.Math.Cos(a) * rad);
                // With twist 0.7, the inner edge's u runs 0.7 ahead of the outer edge's at the
                // same angle, which slants the texture into a swirl.
                uv.Add(frac + uOffset + twist * f);
                uv.Add(f);
            }
        }
        for (int r = 0; r < rings; r++)
            for (int s = 0; s < seg; s++)
            {
                // A vertex's index is its ring times cols plus its column. i3 and i4 are the same
                // two columns one ring further in.
                int i = r * cols + s;
                int i2 = i + 1;
                int i3 = i + cols;
                int i4 = i3 + 1;
                tris.AddRange(new[] { i, i2, i4, i, i4, i3 });
            }
        return (v.ToArray(), uv.ToArray(), tris.ToArray());
    }

    /// <summary>
    /// A flat bar, its outline in x and y, running from <paramref name="from"/>
    /// to <paramref name="to"/> along y, <paramref name="width"/> wide, with
    /// flat ends.
    /// </summary>
    /// <param name="pointed">Taper it to a point at the far end.</param>
    public static Mesh Bar(float width, float from, float to, float thickness, bool pointed = false)
    {
        float w = width / 2;
        var poly = new List<(float, float)> { (-w, from), (w, from) };
        // The taper starts one width short of the end, so the point is as long as the bar is wide.
        // Width 0.2 running to 1 puts the shoulders at 0.8.
        if (pointed) { poly.Add((w, to - width)); poly.Add((0f, to)); poly.Add((-w, to - width)); }
        else { poly.Add((w, to)); poly.Add((-w, to)); }
        return Prism(poly, thickness);
    }

    public static Mesh Prism(IReadOnlyList<(float x, float y)> poly, float thickness)
    {
        var m = new Mesh();
        float half = thickness / 2;
        int n = poly.Count;

        // Centre in x and y, so normals can be told apart from the inside
        // without trusting the winding of the outline.
        float cx = 0, cy = 0;
        // A plain average of the corners.
        foreach (var (x, y) in poly) { cx += x / n; cy += y / n; }

        // Top and bottom, fanned out from the first vertex.
        for (int i = 1; i + 1 < n; i++)
        {
            // The fan covers the outline only when every corner can be seen from the first one, as
            // with the convex outlines Disc and Bar give.
            m.Tri((poly[0].x, poly[0].y, -half), (poly[i].x, poly[i].y, -half),
                  (poly[i + 1].x, poly[i + 1].y, -half), (0, 0, -1));
            m.Tri((poly[0].x, poly[0].y, +half), (poly[i].x, poly[i].y, +half),
                  (poly[i + 1].x, poly[i + 1].y, +half), (0, 0, +1));
        }

        // Sides: a band per edge, the normal the edge's outward one.
        for (int i = 0; i < n; i++)
        {
            var (ax, ay) = poly[i];
            var (bx, by) = poly[(i + 1) % n];
            float dx = bx - ax, dy = by - ay, len = (float)System.Math.Sqrt(dx * dx + dy * dy);
            // A repeated corner makes a zero-length edge, which is skipped rather than divided by.
            if (len < 1e-6f) continue;
            // This is the edge direction turned a quarter; which of its two sides it faces is
            // settled next.
            float nx = dy / len, ny = -dx / len;
            // Point it away from the middle, whatever the winding.
            if (nx * ((ax + bx) / 2 - cx) + ny * ((ay + by) / 2 - cy) < 0) { nx = -nx; ny = -ny; }
            m.Quad((ax, ay, -half), (bx, by, -half), (bx, by, +half), (ax, ay, +half), (nx, ny, 0));
        }
        return m;
    }

    public sealed class Mesh
    {
        public readonly List<float> Pos = new();
        public readonly List<float> Nor = new();
        public readonly List<int> Tris = new();

        /// <summary>
        /// Three floats per vertex, in Pos and Nor alike.
        /// </summary>
        public int VertexCount => Pos.Count / 3;

        /// <summary>
        /// A triangle, wound so that it points where its normal does: when
        /// the cross product of its edges points away from the normal, two
        /// corners are swapped.
        /// </summary>
        public void Tri((float x, float y, float z) a, (float x, float y, float z) b,
            (float x, float y, float z) c, (float x, float y, float z) n)
        {
            float ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z;
            float vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
            float fx = uy * vz - uz * vy, fy = uz * vx - ux * vz, fz = ux * vy - uy * vx;
            // If the edges' cross product faces away from n, the corners go the wrong way round;
            // swapping b and c reverses them.
            if (fx * n.x + fy * n.y + fz * n.z < 0)
            {
                var t = c; c = b; b = t;
            }
            // Every triangle adds its own three vertices, none shared, so each face keeps its own
            // flat normal. A quad costs six.
            int i = VertexCount;
            foreach (var v in new[] { a, b, c })
            {
                Pos.Add(v.x); Pos.Add(v.y); Pos.Add(v.z);
                Nor.Add(n.x); Nor.Add(n.y); Nor.Add(n.z);
            }
            Tris.Add(i); Tris.Add(i + 1); Tris.Add(i + 2);
        }

        public void Quad((float x, float y, float z) a, (float x, float y, float z) b,
            (float x, float y, float z) c, (float x, float y, float z) d, (float x, float y, float z) n)
        {
            Tri(a, b, c, n);
            // The quad is split along the diagonal a to c, so the four corners must come in order
            // round it.
            Tri(a, c, d, n);
        }
    }
}
