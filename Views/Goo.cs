using System;
using System.Windows;
using System.Windows.Media;

namespace DynamicIsland.Views
{
    /// <summary>"Drops that fuse" - metaballs. Two circles joined by a neck that is only as thick as it needs to be.</summary>
    public static class Goo
    {
        /// <summary>The neck of liquid between two circles. null when they're too far apart to be joined at all -
        ///        that's what lets the drop break away and become free liquid.</summary>
        public static Geometry? Neck(Point c1, double r1, Point c2, double r2)
        {
            Point At(Point from, double length, double angle) => new(from.X + length * Math.Cos(angle), from.Y + length * Math.Sin(angle));
            double d = (c2 - c1).Length;
            // past this distance the drop has let go
            double reach = (r1 + r2) * 1.85;
            // Null also when one circle lies wholly inside the other (d at most |r1-r2|, including
            // concentric centres), since no outer tangent exists then.
            if (d > reach || d <= Math.Abs(r1 - r2)) return null;

            // While the circles overlap, this is the angle from the centre line to where the two
            // circles cross, by the law of cosines; once they stop overlapping it is 0.
            double cross1 = d < r1 + r2 ? Math.Acos(Math.Clamp((r1 * r1 + d * d - r2 * r2) / (2 * r1 * d), -1, 1)) : 0;
            double cross2 = d < r1 + r2 ? Math.Acos(Math.Clamp((r2 * r2 + d * d - r1 * r1) / (2 * r2 * d), -1, 1)) : 0;
            double axis = Math.Atan2(c2.Y - c1.Y, c2.X - c1.X);
            // Angle of the outer common tangent from the centre line; for equal radii (r1-r2)/d is
            // 0, so it is pi/2.
            double tangent = Math.Acos(Math.Clamp((r1 - r2) / d, -1, 1));

            // the four points the neck is drawn between - top and bottom on each circle
            double a1 = axis + cross1 + (tangent - cross1) * 0.5, a2 = axis - cross1 - (tangent - cross1) * 0.5;
            double b1 = axis + Math.PI - cross2 - (Math.PI - cross2 - tangent) * 0.5, b2 = axis - Math.PI + cross2 + (Math.PI - cross2 - tangent) * 0.5;
            Point p1 = At(c1, r1, a1), p2 = At(c1, r1, a2), q1 = At(c2, r2, b1), q2 = At(c2, r2, b2);

            // Handle length grows with how far apart the anchors are, capped at 1.2, and shrinks
            // when the centres nearly coincide, so the curves don't loop back on themselves.
            double spread = Math.Min(1.2, (p1 - q1).Length / (r1 + r2)) * Math.Min(1, d * 2 / (r1 + r2));
            double bl = r1 * spread, bq = r2 * spread;

            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(p1, true, true);
                // Control points run along the tangent at each anchor, one quarter turn from the
                // radius, so the neck meets both circles smoothly.
                ctx.BezierTo(At(p1, bl, a1 - Math.PI / 2), At(q1, bq, b1 + Math.PI / 2), q1, true, true);
                ctx.LineTo(q2, true, true);
                ctx.BezierTo(At(q2, bq, b2 - Math.PI / 2), At(p2, bl, a2 + Math.PI / 2), p2, true, true);
            }
            // Frozen so the geometry can be shared and rendered without change tracking.
            g.Freeze();
            return g;
        }
    }
}
