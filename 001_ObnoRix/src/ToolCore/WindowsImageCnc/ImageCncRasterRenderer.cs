using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using ToolCore.ImageCnc;

namespace ToolCore.WindowsImageCnc;

/// <summary>Draws an image-CNC result as a black-and-white bitmap: the panel and its cutouts.</summary>
public static class ImageCncRasterRenderer
{
    /// <summary>
    /// Renders the panel to a <paramref name="width"/> × <paramref name="height"/> bitmap, stretched to
    /// fill it, Y up. Cutouts are black on a white panel, or white on black when
    /// <paramref name="invert"/> is set.
    /// </summary>
    public static Bitmap Render(ImageCncResult result, int width, int height, bool invert)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1) throw new ArgumentOutOfRangeException(nameof(height));

        var bitmap = new Bitmap(width, height);
        double sx = width / result.PanelWidthMm;
        double sy = height / result.PanelHeightMm;
        using (Graphics g = Graphics.FromImage(bitmap))
        using (var cut = new SolidBrush(invert ? Color.White : Color.Black))
        {
            g.Clear(invert ? Color.Black : Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (CncPrimitive primitive in result.Primitives)
            {
                if (primitive is CncCircle circle)
                {
                    float x = (float)((circle.Center.X - circle.RadiusMm) * sx);
                    float y = (float)((result.PanelHeightMm - circle.Center.Y - circle.RadiusMm) * sy);
                    g.FillEllipse(cut, x, y, (float)(2 * circle.RadiusMm * sx), (float)(2 * circle.RadiusMm * sy));
                }
                else if (primitive is CncPolygon polygon && polygon.Points.Count >= 3)
                {
                    var points = new PointF[polygon.Points.Count];
                    for (int i = 0; i < points.Length; i++)
                        points[i] = new PointF((float)(polygon.Points[i].X * sx), (float)((result.PanelHeightMm - polygon.Points[i].Y) * sy));
                    g.FillPolygon(cut, points);
                }
            }
        }
        return bitmap;
    }
}
