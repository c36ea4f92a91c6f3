/*
 * Converts a raster image into closed Rhino curves, one set per brightness threshold. The image is
 * read as grayscale and copied into a row-major array. That array and the options go to
 * ImageTraceEngine.Trace, and each traced contour is mapped onto the chosen plane at a uniform
 * scale. Escape is checked once before tracing and then every 100 ms by a timer. Pressing it
 * cancels a token that the engine receives through the options, and the solve then ends with only
 * a warning. Outputs are trees keyed {iteration; level; shape within level}, with planar Breps
 * built only when Regions is wired.
 */
using System.Diagnostics;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Drawing;
using ToolCore.ImageCnc;
using BelbeVan.Helps;
using BelbeVan.Utils;

namespace BelbeVan.GH
{
    /// <summary>
    /// Chuyển ảnh thành các curve được vẽ lại theo ngưỡng độ sáng. Một ngưỡng cho một hình
    /// (logo đen trên nền), nhiều ngưỡng cho ảnh scan hoặc ảnh chụp — mỗi mức sáng là một tầng.
    /// </summary>
    public class ImageToCurves : LicensedGHComponent
    {
        public ImageToCurves()
            : base("Image To Curves", "Img2Crv",
                   "Vẽ lại ảnh thành curve theo ngưỡng sáng — như người vẽ tay:\n" +
                   "• ít control point nhất trong dung sai (B-spline bậc 3, bỏ/dời knot tối ưu),\n" +
                   "• trơn: C2 trong mỗi đoạn, không gãy khúc; cạnh thẳng ra đoạn thẳng thật, nối tiếp tuyến với cung,\n" +
                   "• góc nhọn thật được giữ và dựng lại đúng đỉnh,\n" +
                   "• biên chính xác dưới pixel (đường đồng mức nội suy + bù co ngót do làm mờ).\n" +
                   "Một ngưỡng = hình (logo, chữ, bản vẽ scan, chấm halftone); nhiều mức = đường đồng sáng của ảnh chụp.",
                   "ObnoRix", "Image")
        { }

        /// <summary>
        /// Phím Esc hiện tại, hỏi từ GH_Document; đọc lại mỗi lần kiểm tra.
        /// </summary>
        internal static System.Func<bool> EscapePressed = GH_Document.IsEscapeKeyDown;

        /// <summary>
        /// The order of registration fixes the indices 0 to 10 that SolveLicensedInstance reads, so
        /// moving an input shifts every later GetData call.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Image", "Img", "Bitmap/Image hoặc đường dẫn PNG/JPG/BMP.",
                GH_ParamAccess.item);
            // A positive width becomes a scale of width divided by pixel width. For example, 200
            // units over 400 px gives 0.5 units per pixel.
            p.AddNumberParameter("Width", "W",
                "Chiều rộng ảnh trong mô hình (đơn vị tài liệu). 0 = 1 đơn vị mỗi pixel.",
                GH_ParamAccess.item, 0.0);
            p.AddPlaneParameter("Plane", "P",
                "Mặt phẳng đặt ảnh: gốc = góc DƯỚI-TRÁI ảnh, X theo chiều rộng, Y theo chiều cao.",
                GH_ParamAccess.item, Plane.WorldXY);
            // The list goes into the options unchanged, but any value above 1 makes the solve stop
            // with an error.
            p.AddNumberParameter("Threshold", "T",
                "Ngưỡng độ sáng 0..1 (0 = đen, 1 = trắng). Nhiều giá trị = nhiều lớp curve.\n" +
                "Bỏ trống = tự chọn: mép thật của ảnh (trung điểm hai mức sáng, Otsu + isodata).",
                GH_ParamAccess.list);
            // Values below 1 are raised to 1 before they reach the options.
            p.AddIntegerParameter("Levels", "L",
                "Khi bỏ trống Threshold: 1 = một ngưỡng tự chọn; N ≥ 2 = N đường đồng sáng, mỗi mức ôm số pixel bằng nhau.",
                GH_ParamAccess.item, 1);
            p.AddBooleanParameter("Invert", "Inv",
                "False = vẽ vùng TỐI hơn ngưỡng (mực trên giấy). True = vùng SÁNG.",
                GH_ParamAccess.item, false);
            p.AddNumberParameter("Smooth", "S",
                "Làm mờ Gaussian σ (pixel) trước khi lấy biên: khử răng cưa/nhiễu JPEG. 1 = logo, chữ, bản vẽ;\n" +
                "0.5 = hình rất nhỏ (vài pixel); 2–3 = ảnh chụp. Co ngót do làm mờ được bù theo độ cong.",
                GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Tolerance", "Tol",
                "Sai lệch lớn nhất cho phép giữa curve và biên ảnh (pixel). Nhỏ hơn = sát hơn nhưng nhiều điểm hơn.\n" +
                "0.4 ≈ mắt thường không phân biệt; 0.1 = chính xác cao; biên của ảnh tự nó chỉ chính xác ~0.05 px.",
                GH_ParamAccess.item, 0.4);
            p.AddNumberParameter("Corner angle", "A",
                "Góc gãy tối thiểu (độ) để giữ một đỉnh nhọn; nhỏ hơn thì đi qua trơn.\n" +
                "-1 = tự động (20° khi một ngưỡng; tắt khi nhiều mức sáng). 180 = không bao giờ gãy.",
                GH_ParamAccess.item, -1.0);
            p.AddNumberParameter("Min area", "Min",
                "Bỏ đốm/lỗ nhỏ hơn diện tích này (pixel²) — bụi, nhiễu, chấm JPEG.",
                GH_ParamAccess.item, 6.0);
            p.AddBooleanParameter("Optimize", "Opt",
                "True = tìm ít control point nhất (thử bỏ, phân bố lại, dời từng knot). False = nhanh hơn, hơi nhiều điểm hơn.",
                GH_ParamAccess.item, true);
            // Inputs 1 to 10 are optional, so only the image at index 0 is required.
            for (int i = 1; i <= 10; i++)
                p.Param(i).Optional = true;
        }

        /// <summary>
        /// Outputs 0 to 5 are addressed by index in the solve, and index 1 is also checked for
        /// recipients.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Curves", "C",
                "Curve kín, mỗi hình một nhánh {mức; hình}: biên ngoài trước (ngược chiều kim đồng hồ), các lỗ sau (cùng chiều).\n" +
                "Một đoạn trơn = NurbsCurve; có góc = PolyCurve (đoạn thẳng giữ là đoạn thẳng); đa giác = Polyline.",
                GH_ParamAccess.tree);
            p.AddBrepParameter("Regions", "R",
                "Mặt phẳng có lỗ của từng hình {mức; hình}. Chỉ tính khi output này được nối dây.",
                GH_ParamAccess.tree);
            p.AddPointParameter("Corners", "K",
                "Các đỉnh nhọn đã giữ {mức; hình}.",
                GH_ParamAccess.tree);
            p.AddNumberParameter("Deviation", "D",
                "Sai lệch lớn nhất curve ↔ biên ảnh của từng curve (đơn vị tài liệu), cùng cấu trúc với Curves.",
                GH_ParamAccess.tree);
            p.AddNumberParameter("Levels", "L",
                "Ngưỡng sáng thực dùng cho từng mức.",
                GH_ParamAccess.list);
            p.AddTextParameter("Report", "Rep",
                "Số curve, control point, góc, sai số, thời gian.",
                GH_ParamAccess.item);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/ImageToCurves");

        public override Guid ComponentGuid => new Guid("6C2E7A51-94D3-4B8F-A1E6-3F5D0B9C27E4");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // Stops with the reader's error text when reading fails or yields a null image.
            if (!ImageToCnc.TryReadGrayImage(da, 0, out GrayImage? source, out string error) || source is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }
            // These locals equal the registered defaults, and GetData leaves them untouched when
            // an input has no data.
            double width = 0.0;
            double smooth = 1.0;
            double tolerance = 0.4;
            double cornerAngle = -1.0;
            double minAreaPx = 6.0;
            int levels = 1;
            bool invert = false;
            bool optimize = true;
            Plane plane = Plane.WorldXY;
            var thresholds = new List<double>();
            da.GetData(1, ref width);
            da.GetData(2, ref plane);
            da.GetDataList(3, thresholds);
            da.GetData(4, ref levels);
            da.GetData(5, ref invert);
            da.GetData(6, ref smooth);
            da.GetData(7, ref tolerance);
            da.GetData(8, ref cornerAngle);
            da.GetData(9, ref minAreaPx);
            da.GetData(10, ref optimize);

            // Values greater than 1 are taken as a 0..255 scale by mistake and rejected before any
            // work is done.
            if (thresholds.Any(t => t > 1))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                                  "Threshold là độ sáng 0..1 (không phải 0..255).");
                return;
            }
            // Smooth, corner angle and min area pass through without checks, but tolerance must be
            // above zero.
            if (tolerance <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance phải dương.");
                return;
            }
            int w = source.Width;
            int h = source.Height;
            // checked makes an oversized image throw OverflowException instead of wrapping. For
            // example, 50000×50000 is 2.5e9, which is above int.MaxValue.
            var flat = new double[checked(w * h)];
            // Row-major layout: pixel (i, j) sits at j*w + i, so with w = 4, pixel (1, 2) is at
            // index 9.
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    flat[j * w + i] = source[i, j];

            var opt = new ImageTraceOptions
            {
                Thresholds = thresholds,
                Levels = Math.Max(1, levels),
                Invert = invert,
                SmoothPx = smooth,
                TolerancePx = tolerance,
                CornerAngleDeg = cornerAngle,
                MinAreaPx = minAreaPx,
                Optimize = optimize
            };

            using CancellationTokenSource cancel = new CancellationTokenSource();
            // The engine sees cancellation only through this token in the options.
            opt.Cancel = cancel.Token;
            // Checked once here so that a key already held down cancels before the timer's first
            // tick at 100 ms.
            if (EscapePressed())
                cancel.Cancel();
            using System.Threading.Timer poll = new System.Threading.Timer(_ =>
            {
                // The timer runs on a pool thread. Disposal happens in reverse order, timer first
                // and then the token source, and a tick already running can still reach the
                // disposed source. The ObjectDisposedException it then raises is swallowed.
                try { if (EscapePressed()) cancel.Cancel(); }
                catch (ObjectDisposedException) { }
            }, null, 100, 100);

            ImageTraceResult result;
            try
            {
                // Trace may throw either an OperationCanceledException or an AggregateException
                // wrapping it, and IsCancellation routes both to the warning branch.
                result = ImageTraceEngine.Trace(flat, w, h, opt);
            }
            catch (Exception ex) when (IsCancellation(ex))
            {
                // After cancellation no output is set, so every output stays empty for this
                // iteration.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Đã huỷ bằng phím Esc — chưa có kết quả. Giảm Levels, tăng Tolerance hoặc thu nhỏ ảnh để chạy nhanh hơn.");
                return;
            }
            catch (Exception ex)
            {
                // Any other exception becomes an error showing its message, and no outputs are
                // set.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không vẽ lại được ảnh: {ex.Message}");
                return;
            }

            // A width of 0 or less keeps 1 document unit per pixel.
            double scale = width > 0 ? width / w : 1.0;
            // Falls back to 0.001 when there is no active document. The value is used only to
            // build planar Breps.
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Regions are built only when the Regions output has at least one recipient, which
            // skips the Brep work when it is unused.
            bool wantRegions = Params.Output[1].Recipients.Count > 0;

            var curves = new DataTree<Curve>();
            var regions = new DataTree<Brep>();
            var corners = new DataTree<Point3d>();
            var errors = new DataTree<double>();
            // Keeps one counter per level so shapes are numbered within their level. For example,
            // shapes at levels 0, 0, 1 get {it;0;0}, {it;0;1} and {it;1;0}.
            var indexInLevel = new int[result.Levels.Count];
            // The iteration prefix keeps branches from separate solve iterations of the same
            // component apart.
            int iteration = da.Iteration;

            foreach (var shape in result.Shapes)
            {
                GH_Path path = new GH_Path(iteration, shape.LevelIndex,
                                           indexInLevel[shape.LevelIndex]++);
                var planar = new List<Curve>();
                foreach (TracedContour contour in shape.AllContours())
                {
                    // A contour that cannot become a curve is skipped entirely, so Curves and
                    // Deviation keep equal counts in each branch.
                    Curve? crv = ImageTraceRhino.ToCurve(contour, plane, scale);
                    if (crv is null)
                        continue;
                    planar.Add(crv);
                    curves.Add(crv, path);
                    // The error is converted from pixels to document units with the same scale as
                    // the geometry.
                    errors.Add(contour.MaxErrorPx * scale, path);
                    foreach (TraceVec k in contour.Corners)
                        corners.Add(ImageTraceRhino.Map(k, plane, scale), path);
                }
                // Creates an empty branch for shapes without corners, so Corners has the same
                // paths as Curves.
                corners.EnsurePath(path);
                // The outer boundary and holes of one shape go to CreatePlanarBreps together, so
                // holes are cut into the face.
                if (wantRegions && planar.Count > 0)
                {
                    // Lỗi hiếm (nhiều biên biên giới chuyển tiếp) không ảnh hưởng Curves.
                    Brep[]? faces = Brep.CreatePlanarBreps(planar, tol);
                    // When Brep creation returns null, that shape simply has no Regions branch.
                    if (faces is not null)
                        regions.AddRange(faces, path);
                }
            }

            da.SetDataTree(0, curves);
            da.SetDataTree(1, regions);
            da.SetDataTree(2, corners);
            da.SetDataTree(3, errors);
            da.SetDataList(4, result.Levels);
            da.SetData(5, Report(result, w, h, scale, opt));
            // Warnings from the engine are passed on as component warnings.
            foreach (string warning in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            if (result.ContourCount == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Không có vùng nào {(invert ? "sáng" : "tối")} hơn ngưỡng. Thử đổi Invert hoặc Threshold.");
            // The speed hint appears only when Optimize is on and the trace took more than 5
            // seconds.
            if (result.Elapsed.TotalSeconds > 5 && optimize)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                    $"Mất {result.Elapsed.TotalSeconds:0.#} s. Optimize = False nhanh hơn; Smooth/Min area lớn hơn bớt chi tiết vụn.");

            Message = $"{result.ContourCount} curve · {result.ControlPointCount} điểm";
        }

        // AggregateException chỉ tính là huỷ khi mọi lỗi bên trong đều là OperationCanceledException;
        // trả false sẽ đổ Esc thành một lỗi Rhino đỏ thay vì thông điệp tự nhiên.
        private static bool IsCancellation(Exception ex)
            => ex is OperationCanceledException
               || ex is AggregateException agg && agg.Flatten().InnerExceptions
                                                 .All(inner => inner is OperationCanceledException);

        /// <summary>
        /// Builds a multi-line summary: image size and scale, levels used, counts, worst error in
        /// px and units, then removed specks and elapsed time.
        /// </summary>
        private static string Report(ImageTraceResult r, int w, int h, double scale, ImageTraceOptions o)
        {
            string levels = string.Join(", ", r.Levels.Select(l => l.ToString("0.###")));
            string line = $"Ảnh {w}×{h} px, 1 px = {scale:0.####} đơn vị\n" +
                          $"Ngưỡng sáng: {levels}{(o.Invert ? " (vùng sáng)" : " (vùng tối)")}\n" +
                          $"{r.Shapes.Count} hình, {r.ContourCount} curve, {r.CornerCount} đỉnh nhọn, {r.ControlPointCount} control point\n" +
                          $"Sai lệch lớn nhất {r.MaxErrorPx:0.###} px = {r.MaxErrorPx * scale:0.####} đơn vị (dung sai {o.TolerancePx:0.###} px)";
            // The clause about curves exceeding tolerance is added only when at least one curve is
            // out of tolerance.
            string bad = r.OutOfTolerance > 0 ? $", {r.OutOfTolerance} curve vượt dung sai" : "";
            return line + bad + "\n" +
                $"Bỏ {r.RemovedSpecks} đốm < {o.MinAreaPx:0.#} px² · {r.Elapsed.TotalMilliseconds:0} ms";
        }
    }
}
