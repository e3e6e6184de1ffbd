/*
 * Turns the traced outlines, minus those in the removed set, into HPGL pen commands. Each point is
 * measured from the crop bounds, optionally mirrored, and scaled so the bounds fill the requested
 * output size. It is then shifted by the profile offset and rounded to whole device units.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;

namespace BriveNix {
    internal static class Hpgl {
public static string Create(TraceResult result, HashSet<Outline> removed, double width, double height, DeviceProfile device) {
        if (result.Bounds.Width < 1 || result.Bounds.Height < 1) throw new InvalidDataException("没有可导出的轮廓。");
        var output = new StringBuilder("IN;SP1;PA;\r\n");
        int paths = 0;
        // Device units per source pixel: a width of 100 with Units 40 over a 500-pixel-wide crop
        // gives 8.
        double scaleX = width * device.Units / result.Bounds.Width;
        double scaleY = height * device.Units / result.Bounds.Height;
        double originX = device.OffsetX * device.Units;
        double originY = device.OffsetY * device.Units;
        // Ordering by absolute area sends smaller outlines to the plotter before larger ones.
        foreach (var path in result.Outlines.OrderBy(path => Math.Abs(path.TwiceArea))) {
            if (removed.Contains(path)) continue;
            var points = new List<Point>();
            foreach (var point in path.Points) {
                int x = device.MirrorX ? result.Bounds.Right - point.X : point.X - result.Bounds.Left;
                // Without MirrorY, Y is measured up from the crop's bottom edge, which flips the
                // image's downward rows.
                int y = device.MirrorY ? point.Y - result.Bounds.Top : result.Bounds.Bottom - point.Y;
                var scaled = new Point((int)Math.Round(originX + x * scaleX), (int)Math.Round(originY + y * scaleY));
                // Rounding can merge neighbouring points onto one device coordinate, so
                // consecutive repeats are dropped.
                if (points.Count == 0 || points[points.Count - 1] != scaled) points.Add(scaled);
            }
            if (points.Count > 1 && points[points.Count - 1] == points[0]) points.RemoveAt(points.Count - 1);
            // An outline that rounds down to a line or a point cannot be cut, so the whole export
            // stops instead of emitting it.
            if (points.Count < 3 || Tracer.TwiceArea(points) == 0)
                throw new InvalidDataException("当前尺寸下有轮廓小于设备坐标精度。请放大输出，或在预览中删除过小的轮廓。");
            output.Append("PU"); AppendPoint(output, points[0]); output.Append(";\r\n");
            // Repeating the first point closes the shape. Pen-down commands then carry up to 12
            // points each, so 25 points after the start split into batches of 12, 12 and 1.
            points.Add(points[0]);
            for (int index = 1; index < points.Count;) {
                output.Append("PD");
                int limit = Math.Min(index + 12, points.Count);
                AppendPoint(output, points[index++]);
                for (; index < limit; index++) { output.Append(','); AppendPoint(output, points[index]); }
                output.Append(";\r\n");
            }
            output.Append("PU;\r\n");
            paths++;
        }
        if (paths == 0) throw new InvalidDataException("没有可导出的轮廓。");
        return output.Append("SP0;\r\n").ToString();
    }

    private static void AppendPoint(StringBuilder output, Point point) {
        output.Append(point.X.ToString(CultureInfo.InvariantCulture)).Append(',').Append(point.Y.ToString(CultureInfo.InvariantCulture));
    }
}
}
