/*
 * Shared helpers for the Grasshopper components: an atomic UTF-8 text writer, number parsing that
 * accepts either '.' or ',' as the decimal mark, and bitmap loading from resources or component
 * inputs. They also hold a grayscale-to-diameter pipeline. In it a caller locks a bitmap, reads a
 * 0..1 luma with SampleGray and maps it linearly onto a min–max range. The value is then capped at
 * a fit limit and optionally snapped to the nearest size parsed by ParseSizes.
 */
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using Rectangle = System.Drawing.Rectangle;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using System.Drawing.Imaging;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Helps
{
    /// <summary>
    /// The target is either left untouched or fully replaced, because content goes to a temp file
    /// in the same directory that is then moved over it. Failures return false with a message
    /// instead of throwing.
    /// </summary>
    internal static class AtomicTextFile
    {
        internal static bool TryWriteUtf8(string path, string contents, out string fullPath, out string error)
        {
            fullPath = string.Empty;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "File path is required.";
                return false;
            }

            string? tempPath = null;
            try
            {
                fullPath = Path.GetFullPath(path.Trim());
                if (Directory.Exists(fullPath))
                {
                    error = "File path points to a directory.";
                    return false;
                }

                var directory = Path.GetDirectoryName(fullPath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    error = "File path must include a valid directory.";
                    return false;
                }

                Directory.CreateDirectory(directory);
                // Example: C:\out\a.txt is staged as C:\out\.a.txt.<guid>.tmp; the GUID keeps
                // concurrent writers apart.
                tempPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
                File.WriteAllText(tempPath, contents, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
                File.Move(tempPath, fullPath, overwrite: true);
                // Clearing tempPath after the move tells the finally block there is nothing to
                // delete.
                tempPath = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                // A leftover temp file is removed; a cleanup failure is reported only when no
                // earlier message exists, so the original cause is kept.
                if (tempPath is not null && File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); }
                    catch (Exception cleanupEx)
                    {
                        if (string.IsNullOrWhiteSpace(error))
                            error = "Could not remove temporary file: " + cleanupEx.Message;
                    }
                }
            }
        }
    }

    public class Helpers
    {
        /// <summary>
        /// Invariant culture is tried first, then vi-VN, where ',' is the decimal mark, so "2.5"
        /// and "2,5" both give 2.5. Thousands separators and exponents are rejected, and s must be
        /// non-null because it is trimmed.
        /// </summary>
        public static bool TryParseDouble(string s, out double v)
            => double.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v)
            || double.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.GetCultureInfo("vi-VN"), out v);

        /// <summary>
        /// Đọc file PNG dạng resource
        /// </summary>
        /// <param name="resourceName">Resource tìm thấy trong C# Project bên
        /// solution Explorer</param>
        /// <returns>System.Drawing.Bitmap cho các icon trong hệ thống GH_IO</returns>
        public static System.Drawing.Bitmap BitmapFromResource(string resourceName)
        {
            // The WPF pack URI is tried first; any exception there falls through to the embedded
            // manifest resource.
            var asm = Assembly.GetExecutingAssembly();
            var assemblyName = asm.GetName().Name ?? "App";
            try
            {
                var uri = new Uri(
                    $"pack://application:,,,/{assemblyName};component/Resources/{resourceName}.png",
                    UriKind.Absolute);
                var streamInfo = System.Windows.Application.GetResourceStream(uri);
                if (streamInfo?.Stream != null)
                    return new Bitmap(streamInfo.Stream);
            }
            catch { }

            // Fallback EmbeddedResource theo slug hiện tại
            var manifestResource = assemblyName + ".Resources." + resourceName.Replace('/', '.') + ".png";
            // Example: "Icons/Grid" looks up <assembly>.Resources.Icons.Grid.png; if that is
            // missing too, an exception is thrown rather than returning null.
            using var stream = asm.GetManifestResourceStream(manifestResource)
                ?? throw new FileNotFoundException("Không tìm thấy resource: " + manifestResource);
            return new Bitmap(stream);
        }

        /// <summary>
        /// Uses the BT.709 luma weights scaled to 0..1; for example, pure green (0,255,0) gives
        /// 0.7152.
        /// </summary>
        public static double Luma(byte r, byte g, byte b)
            => (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;

        /// <summary>
        /// Checks, in order, a Bitmap, any Image, a wrapper around either, and an existing file
        /// path as string or GH_String. A Bitmap input comes back as the same instance, while the
        /// other forms create a new Bitmap.
        /// </summary>
        public static bool TryGetBitmap(IGH_DataAccess da, int index, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Bitmap bmp)
        {
            bmp = null;
            object raw = null;
            if (!da.GetData(index, ref raw) || raw == null) return false;
            if (raw is Bitmap b1) { bmp = b1; return true; }
            if (raw is Image img1) { bmp = img1 as Bitmap ?? new Bitmap(img1); return true; }

            if (raw is GH_ObjectWrapper w && w.Value != null)
            {
                var o = w.Value;
                if (o is Bitmap b2) { bmp = b2; return true; }
                if (o is Image img2) { bmp = img2 as Bitmap ?? new Bitmap(img2); return true; }
                if (o is string s1 && System.IO.File.Exists(s1))
                { bmp = new Bitmap(s1); return true; }
                if (o is GH_String ghStr && System.IO.File.Exists(ghStr.Value))
                {
                    bmp = new Bitmap(ghStr.Value);
                    return true;
                }
            }

            if (raw is string p && System.IO.File.Exists(p))
            { bmp = new Bitmap(p); return true; }

            if (raw is GH_String ghP && System.IO.File.Exists(ghP.Value))
            {
                bmp = new Bitmap(ghP.Value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the nearest pixel from data the caller has already locked over the whole image,
        /// and bmp supplies only its size. Bytes are read as blue, green, red, so the format needs
        /// at least 3 bytes per pixel in that order.
        /// </summary>
        public static unsafe double SampleGray(Bitmap bmp, double u, double v, BitmapData locked)
        {
            // With width 101 and u 0.5 this gives px 50; u values outside 0..1 land on the edge
            // columns.
            int px = (int)Math.Round(Clamp(u, 0, 1) * (bmp.Width - 1));
            int py = (int)Math.Round(Clamp(v, 0, 1) * (bmp.Height - 1));

            byte* basePtr = (byte*)locked.Scan0.ToPointer();
            int stride = locked.Stride;
            int bpp = Image.GetPixelFormatSize(locked.PixelFormat) / 8;

            byte* p = basePtr + py * stride + px * bpp;
            byte b = *p, g = *(p + 1), r = *(p + 2);
            return Luma(r, g, b); // 0..1
        }

        /// <summary>
        /// Darker pixels get larger diameters unless invert is set. Example: gray 0.25, dMin 2 and
        /// dMax 10 give t 0.75 and d 8. A maxFit of 6 caps this to 6, and with refs [4, 5, 8] the 8
        /// is also capped to 6 and wins with difference 0.
        /// </summary>
        public static double MapGrayToDiameter(
    double gray, bool invert,
    double dMin, double dMax,
    bool quantize, List<double> refs, double maxFit)
        {
            double t = invert ? gray : (1.0 - gray);
            double d = dMin + t * (dMax - dMin);

            d = Math.Min(d, maxFit); // clamp theo kích thước Int

            // Snapping follows the cap, and each reference is capped too, so a non-negative maxFit
            // is never exceeded.
            if (quantize) d = SnapToRef(d, refs, maxFit);

            return Math.Max(0, d);
        }

        /// <summary>
        /// A NaN v fails both comparisons and is returned unchanged.
        /// </summary>
        public static double Clamp(double v, double a, double b) => v < a ? a : (v > b ? b : v);
        /// <summary>
        /// Parse chuỗi:
        /// - Nếu chứa '~' → min~max (mm), ví dụ "10~20"
        /// - Nếu không → danh sách giá trị cắt phân tách bởi dấu phẩy, chấm phẩy, khoảng trắng, tab hoặc |. Ví dụ "12,16,20,25"
        /// Trả: (IsRange, Min, Max, List, Error)
        /// </summary>
        public static (bool IsRange, double Min, double Max, List<double> List, string Error) ParseSizes(string sizesRaw)
        {
            // On success Error is null; IsRange tells whether Min/Max or List carries the result.
            string s = (sizesRaw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s)) return (false, 0, 0, new List<double>(), "Sizes is empty.");

            // Range mode: "min~max"
            if (s.Contains("~"))
            {
                var parts = s.Split('~');
                if (parts.Length != 2) return (false, 0, 0, new List<double>(), "Invalid range format. Use min~max, e.g. 10~20.");

                string a = parts[0].Trim();
                string b = parts[1].Trim();

                if (!TryParseDouble(a, out double dmin) || !TryParseDouble(b, out double dmax))
                    return (false, 0, 0, new List<double>(), "Range contains non-numeric values.");

                // "10~20" gives (true, 10, 20, empty, null), while "20~10", "0~0" and "1~2~3" are
                // rejected.
                if (dmin < 0 || dmax <= 0 || dmax < dmin)
                    return (false, 0, 0, new List<double>(), "Range must satisfy: 0 ≤ min ≤ max and max > 0.");

                // Không cần refs trong range-mode
                return (true, dmin, dmax, new List<double>(), null);
            }

            // List mode: "12,16,20" / "12 16 20" / "12;16;20" / "12|16|20"
            var tokens = s.Split(new[] { ',', ';', ' ', '\t', '|' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new List<double>();
            foreach (var t in tokens)
            {
                // Unparsable, zero or negative tokens are dropped silently, for example "20 12;12
                // -3 x" ends as [12, 20]. Only an empty result is an error.
                if (TryParseDouble(t, out double v) && v > 0)
                    values.Add(v);
            }

            //Loại trùng + sort tăng dần
            values = values.Distinct().OrderBy(v => v).ToList();
            if (values.Count == 0) return (false, 0, 0, new List<double>(), "No valid diameters in list.");
            // List mode returns IsRange false with the values in List, and Error stays null here.
            return (false, 0, 0, values, null);
        }

        /// <summary>
        /// This overload does not quantize: it applies the same linear mapping and clamps to
        /// 0..maxFit in one step.
        /// </summary>
        public static double MapGrayToDiameter(
    double gray,          // 0 (đen) .. 1 (trắng)
    bool invert,          // true: đen => max, trắng => min
    double min, double max, double maxFit)
        {
            double t = invert ? gray : (1.0 - gray);          // t∈[0..1]: t=0 => max, t=1 => min (khi invert=false)
            double d = min + t * (max - min);                 // nội suy tuyến tính
            d = Math.Max(0, Math.Min(d, maxFit));             // clamp an toàn
            return d;
        }

        /// <summary>
        /// Each reference is capped at maxFit before comparing, and on ties the earlier entry wins
        /// because only a strictly smaller difference replaces the best. With no refs, d comes back
        /// capped but not floored at 0.
        /// </summary>
        public static double SnapToRef(double d, List<double> refs, double maxFit)
        {
            d = Math.Min(d, maxFit);            // đảm bảo không vượt giới hạn trước khi snap
            if (refs == null || refs.Count == 0) return d;

            double best = refs[0];
            double bestDiff = double.MaxValue;
            foreach (var r0 in refs)
            {
                var r = Math.Min(r0, maxFit);   // mỗi ref cũng chặn trần
                double diff = Math.Abs(r - d);
                if (diff < bestDiff) { bestDiff = diff; best = r; }
            }
            return Math.Max(0, best);
        }
        /// <summary>
        /// Runs the same nearest search with target left uncapped; an empty list returns target
        /// capped at maxFit without the 0 floor.
        /// </summary>
        public static double ChooseNearest(List<double> refs, double target, double maxFit)
        {
            if (refs == null || refs.Count == 0) return Math.Min(target, maxFit);

            double best = refs[0];
            double bestDiff = double.MaxValue;
            foreach (var r0 in refs)
            {
                var r = Math.Min(r0, maxFit);
                double diff = Math.Abs(r - target);
                if (diff < bestDiff) { bestDiff = diff; best = r; }
            }
            return Math.Max(0, best);
        }

        /// <summary>
        /// Model-absolute tolerance of the active RhinoDoc, resolved at call time rather than cached
        /// at class-init; when there is no RhinoDoc (or no positive finite tolerance) the fallback is
        /// exactly 0.001.
        /// </summary>
        internal static double DocTolerance(IGH_DocumentObject owner = null)
        {
            _ = owner; // not used; the tolerance comes from the active RhinoDoc
            double t = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0d;
            // A NaN tolerance fails t > 0 and also falls back to 0.001.
            return (t > 0) && !double.IsInfinity(t) ? t : 0.001;
        }

        public Helpers() { }

        public static class Tol
        {
            public const double Abs = 1e-6;
            /// <summary>
            /// Angle is 0.1 degree in radians, about 0.001745.
            /// </summary>
            public const double Angle = Math.PI / 180.0 * 0.1;
        }
    }
}
