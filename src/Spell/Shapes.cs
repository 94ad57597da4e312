/*
 * Builds mesh data for the clock and its gear. Arc, Ticks and Hand return flat x,y pairs with
 * triangle indices; Gear returns 3D positions, normals and indices; and GearUv derives texture
 * coordinates from Gear's positions. Angles use sin for the horizontal axis and cos for the
 * vertical one, so angle 0 sits at 12 o'clock and growing angles turn clockwise. Triangles added
 * through AddTri are reordered to one winding, while Arc and Gear set winding by index order.
 */
using System;
using System.Collections.Generic;

namespace SpellBrigadeHourglassMage.Spell;

/// <summary>
/// Vertex data for the clock and its gear.
/// </summary>
public static class Shapes
{
    /// <summary>
    /// A sector of an annulus, starting at 12 o'clock and sweeping
    /// clockwise so that <paramref name="fraction"/>=0.5 is half a circle.
    /// </summary>
    public static (float[] xy, int[] tris) Arc(float inner, float outer, float fraction, int segmentsPerCircle)
    {
        fraction = Math.Clamp(fraction, 0f, 1f);
        // With 64 segments, a fraction of 0.5 gives 32 segments. A tiny fraction or a segment
        // count of zero or below rounds to 0 and returns empty arrays, before the division below
        // is reached.
        int count = (int)Math.Round(fraction * segmentsPerCircle);
        if (count <= 0)
            return (Array.Empty<float>(), Array.Empty<int>());

        var xy = new List<float>();
        var tri = new List<int>();
        double a = Math.PI * 2 / segmentsPerCircle;

        if (inner <= 0)
        {
            // No inner radius: a fan around the centre.
            xy.Add(0); xy.Add(0);
            for (int i = 0; i <= count; i++)
            {
                xy.Add((float)(Math.Sin(i * a) * outer));
                xy.Add((float)(Math.Cos(i * a) * outer));
            }
            for (int i = 0; i < count; i++)
                tri.AddRange(new[] { 0, i + 1, i + 2 });
            return (xy.ToArray(), tri.ToArray());
        }

        // Each step adds the inner vertex and then the outer one, so step i owns vertices 2i and
        // 2i+1.
        for (int i = 0; i <= count; i++)
        {
            float s = (float)Math.Sin(i * a), c = (float)Math.Cos(i * a);
            xy.Add(s * inner); xy.Add(c * inner);
            xy.Add(s * outer); xy.Add(c * outer);
        }
        for (int i = 0; i < count; i++)
        {
            // Joins step i to step i+1 with two triangles across the quad inner, outer, next
            // outer, next inner.
            int i0 = i * 2, i1 = i0 + 1, i2 = i0 + 2, i3 = i0 + 3;
            tri.AddRange(new[] { i0, i1, i3 });
            tri.AddRange(new[] { i0, i3, i2 });
        }
        return (xy.ToArray(), tri.ToArray());
    }

    /// <summary>
    /// A spur gear. Two caps plus a ribbon joining them around the rim.
    ///
    /// Teeth are trapezoids.
    /// </summary>
    public static (float[] pos, float[] nor, int[] tris) Gear(
        int teeth, float root, float tip, float hole, float thickness)
    {
        // Fewer than three teeth are raised to three so the outline stays a closed polygon.
        teeth = Math.Max(3, teeth);

        var outline = new List<(float y, float z)>();
        double a = Math.PI * 2 / teeth;
        for (int t = 0; t < teeth; t++)
        {
            double o = t * a;
            (double angle, float r)[] profile =
            {
                (0, root), (0.18, tip), (0.47, tip), (0.65, root),
            };
            // Each tooth rises from the root radius to the tip by 0.18 of its pitch, stays flat
            // until 0.47 and drops back by 0.65. The rest of the pitch is a straight chord to the
            // next tooth. With four points per tooth, 12 teeth give 48 outline points.
            foreach ((double angle, float r) in profile)
                outline.Add(((float)(Math.Sin(o + angle * a) * r), (float)(Math.Cos(o + angle * a) * r)));
        }
        int n = outline.Count;

        var pos = new List<float>();
        var nor = new List<float>();
        var tris = new List<int>();

        // A cap is a ring: each outline point gets an outer vertex and a vertex on the hole circle
        // at the same angle, at index first+2i and first+2i+1. The front flag reverses the index
        // order so the two caps face opposite ways. The modulo closes the ring.
        void Face(float at, float nz, bool front)
        {
            // Positions hold three floats per vertex, so this is the index of the next vertex.
            int first = pos.Count / 3;
            for (int i = 0; i < n; i++)
            {
                var (y, z) = outline[i];
                double ang = Math.Atan2(y, z);
                pos.AddRange(new[] { y, z, at, (float)(Math.Sin(ang) * hole), (float)(Math.Cos(ang) * hole), at });
                nor.AddRange(new[] { 0f, 0f, nz, 0f, 0f, nz });
            }
            for (int i = 0; i < n; i++)
            {
                int o0 = first + i * 2, i0 = o0 + 1;
                int o1 = first + ((i + 1) % n) * 2, i1 = o1 + 1;
                if (front)
                    tris.AddRange(new[] { i0, o0, o1, i0, o1, i1 });
                else
                    tris.AddRange(new[] { i0, o1, o0, i0, i1, o1 });
            }
        }

        float zFront = -thickness / 2f, zBack = thickness / 2f;
        Face(zFront, -1f, true);
        Face(zBack, 1f, false);

        // Each outline edge gets its own four vertices, not shared with its neighbours, so every
        // side face keeps a flat normal and the rim shows hard edges.
        for (int i = 0; i < n; i++)
        {
            var (y0, z0) = outline[i];
            var (y1, z1) = outline[(i + 1) % n];
            float dy = y1 - y0, dz = z1 - z0, len = (float)Math.Sqrt(dy * dy + dz * dz);
            if (len < 1e-6f) continue;
            // Outward normal of the edge, flipped if it points inward.
            float ny = -dz / len, nz = dy / len;
            // (y0+y1, z0+z1) is twice the edge midpoint, so a negative dot product means the
            // normal points toward the axis.
            if (ny * (y0 + y1) + nz * (z0 + z1) < 0) { ny = -ny; nz = -nz; }

            int first = pos.Count / 3;
            pos.AddRange(new[] { y0, z0, zFront, y1, z1, zFront, y1, z1, zBack, y0, z0, zBack });
            for (int k = 0; k < 4; k++)
                nor.AddRange(new[] { ny, nz, 0f });
            tris.AddRange(new[] { first, first + 2, first + 1 });
            tris.AddRange(new[] { first, first + 3, first + 2 });
        }

        return (pos.ToArray(), nor.ToArray(), tris.ToArray());
    }

    /// <summary>
    /// Tick marks around the rim, each a quad, with every <paramref name="bigEvery"/>th
    /// one long and thick.
    /// </summary>
    public static (float[] xy, int[] tris) Ticks(
        int count, float outer, float smallLen, float smallWidth, float bigLen, float bigWidth, int bigEvery)
    {
        var xy = new List<float>();
        var tri = new List<int>();
        for (int i = 0; i < count; i++)
        {
            // Index 0 is always big when bigEvery is positive, so the 12 o'clock tick is long. For
            // example, 60 ticks with bigEvery 5 give 12 big ones.
            bool big = bigEvery > 0 && i % bigEvery == 0;
            float len = big ? bigLen : smallLen, width = big ? bigWidth : smallWidth;

            double angle = Math.PI * 2 * i / count;
            float ux = (float)Math.Sin(angle), uy = (float)Math.Cos(angle);
            float sx = uy, sy = -ux; // up rotated -90, i.e. to the viewer's right

            // Ticks run inward from the rim by their own length, so long and short ticks share the
            // outer edge.
            float r0 = outer - len, r1 = outer;
            var p0 = (ux * r0 - sx * width / 2, uy * r0 - sy * width / 2);
            var p1 = (ux * r1 - sx * width / 2, uy * r1 - sy * width / 2);
            var p2 = (ux * r1 + sx * width / 2, uy * r1 + sy * width / 2);
            var p3 = (ux * r0 + sx * width / 2, uy * r0 + sy * width / 2);

            AddQuad(xy, tri, p0, p1, p2, p3);
        }
        return (xy.ToArray(), tri.ToArray());
    }

    /// <summary>A clock hand: a stem with a pointed tip.</summary>
    public static (float[] xy, int[] tris) Hand(float width, float length, float tail)
    {
        var xy = new List<float>();
        var tri = new List<int>();

        // The tip triangle is 0.9 widths tall. With width 0.1 and length 1, the stem runs from
        // -tail to 0.91.
        float stemBase = length - width * 0.9f;
        AddQuad(xy, tri,
            (-width / 2, -tail), (-width / 2, stemBase), (width / 2, stemBase), (width / 2, -tail));
        AddTri(xy, tri, (-width / 2, stemBase), (0, length), (width / 2, stemBase));

        return (xy.ToArray(), tri.ToArray());
    }

    /// <summary>Positive when the triangle's corners run anticlockwise.</summary>
    public static float Area((float x, float y) a, (float x, float y) b, (float x, float y) c)
        => ((a.x * b.y - b.x * a.y) + (b.x * c.y - c.x * b.y) + (c.x * a.y - a.x * c.y)) / 2;

    static void AddTri(List<float> xy, List<int> tris, (float x, float y) a, (float x, float y) b, (float x, float y) c)
    {
        // Swaps corners so that every stored triangle has a non-positive area, meaning it runs
        // clockwise.
        if (Area(a, b, c) > 0)
            (b, c) = (c, b);
        // Every triangle appends its own three vertices, so no vertices are shared between
        // triangles.
        int o = xy.Count / 2;
        xy.AddRange(new[] { a.x, a.y, b.x, b.y, c.x, c.y });
        tris.AddRange(new[] { o, o + 1, o + 2 });
    }

    static void AddQuad(List<float> xy, List<int> tris, (float x, float y) a, (float x, float y) b, (float x, float y) c, (float x, float y) d)
    {
        // Splits along the a-c diagonal, which covers the quad when a, b, c, d trace a convex
        // outline in order.
        AddTri(xy, tris, a, b, c);
        AddTri(xy, tris, a, c, d);
    }

    /// <summary>
    /// Planar UVs for a gear's own atlas: U follows the angle around the rim,
    /// V the radius on the caps.
    /// </summary>
    public static float[] GearUv(float[] pos, float hole = 0.3f, float tip = 1f, float halfThickness = 0.15f)
    {
        int count = pos.Length / 3;
        var uv = new float[count * 2];
        for (int i = 0; i < count; i++)
        {
            // Gear writes positions as outline y, outline z, then the thickness coordinate, which
            // is read here as x.
            float y = pos[i * 3], z = pos[i * 3 + 1], x = pos[i * 3 + 2];
            float r = (float)Math.Sqrt(y * y + z * z);
            double turn = Math.Atan2(y, z) / (Math.PI * 2);
            if (turn < 0) turn += 1;
            // This is a triangle wave over one turn, so U runs 0.12 to 0.42 and back without a
            // jump where the angle wraps. A turn of 0.25 gives a tooth value of 0.5 and a U of
            // 0.27.
            float tooth = (float)(1 - Math.Abs(2 * turn - 1));
            // Vertices beyond 90% of halfThickness get their radius mapped from hole to tip. For
            // example, r 0.65 with hole 0.3 and tip 1 gives 0.5, so V lands between 0.853 and
            // 0.94.
            float radial = Math.Abs(x) > halfThickness * 0.9f
                ? Math.Clamp((r - hole) / (tip - hole), 0, 1) : 0.5f;
            uv[i * 2] = 0.12f + tooth * 0.3f;
            uv[i * 2 + 1] = 0.853f + radial * 0.087f;
        }
        return uv;
    }
}
