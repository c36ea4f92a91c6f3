/*
 * Traces a grayscale image into closed curves inside a Grasshopper component. Images are loaded
 * through a per-component cache keyed on full path, file length and last-write time, and the cache
 * is dropped when the component leaves the document. The solve step reads and checks the inputs,
 * packs them into trace options, and runs the trace engine while a timer polls the Escape key to
 * cancel it. Each traced shape's contours are mapped onto the chosen plane and scale. They go into
 * trees with paths {iteration; level; shape}, and planar regions are built only when the Regions
 * output is wired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.Geometry;
using ToolCore.ImageCnc;
using ToolCore.WindowsImageCnc;
using BrepGeometry = Rhino.Geometry.Brep;

namespace ObnoRix.GH
{
    /// <summary>
    /// Holds at most one decoded image, and reuses it while the file on disk still matches the
    /// path, size and write time it was read with.
    /// </summary>
    internal sealed class GrayImageFileCache
    {
        /// <summary>
        /// The full path of the cached image, compared case-insensitively, so two spellings of one
        /// Windows path share the entry.
        /// </summary>
        private string _path;
        /// <summary>
        /// File length and last-write time at read time; if either differs on the next call, the
        /// file is treated as changed and decoded again.
        /// </summary>
        private long _length;
        private DateTime _lastWriteUtc;
        /// <summary>
        /// A null value here means the cache is empty; the hit test checks it first, so stale
        /// length and time values left by Clear are never matched.
        /// </summary>
        private GrayImage _image;

        /// <summary>
        /// Returns the cached image only on an exact match of full path, length and write time;
        /// otherwise it decodes the file and, when the file exists, stores it as the new entry.
        /// </summary>
        internal GrayImage Read(string path)
        {
            string fullPath;
            System.IO.FileInfo info;
            try
            {
                fullPath = System.IO.Path.GetFullPath(path);
                info = new System.IO.FileInfo(fullPath);
            }
            catch (Exception)
            {
                // The path could not be resolved to a file, so the cache is emptied and the raw
                // path is handed to the reader without being cached.
                Clear();
                return BitmapGrayImageReader.ReadFile(path);
            }
            if (!info.Exists)
            {
                Clear();
                return BitmapGrayImageReader.ReadFile(path);
            }
            var length = info.Length;
            var lastWriteUtc = info.LastWriteTimeUtc;
            if (_image != null
                && string.Equals(_path, fullPath, StringComparison.OrdinalIgnoreCase)
                && _length == length
                && _lastWriteUtc == lastWriteUtc)
                return _image;
            // The old entry is dropped before decoding, so if ReadFile throws, no outdated image
            // stays behind for the next call.
            Clear();
            var image = BitmapGrayImageReader.ReadFile(fullPath);
            _path = fullPath;
            _length = length;
            _lastWriteUtc = lastWriteUtc;
            _image = image;
            return image;
        }

        internal void Clear()
        {
            _image = null;
            _path = null;
        }
    }

    public class ImageToCurves : LicensedGHComponent
    {
        private readonly GrayImageFileCache _imageCache = new GrayImageFileCache();

        public ImageToCurves() : base(
            "Image To Curves",
            "Img2Crv",
            "Vẽ lại ảnh thành curve theo ngưỡng sáng — như người vẽ tay:\n"
                + "• ít control point nhất trong dung sai (B-spline bậc 3, bỏ/dời knot tối ưu),\n"
                + "• trơn: C2 trong mỗi đoạn, không gãy khúc; cạnh thẳng ra đoạn thẳng thật, nối tiếp tuyến với cung,\n"
                + "• góc nhọn thật được giữ và dựng lại đúng đỉnh,\n"
                + "• biên chính xác dưới pixel (đường đồng mức nội suy + bù co ngót do làm mờ).\n"
                + "Một ngưỡng = hình (logo, chữ, bản vẽ scan, chấm halftone); nhiều mức = đường đồng sáng của ảnh chụp.",
            "ObnoRix",
            "Image & IFC")
        {
        }

        /// <summary>
        /// A replaceable static delegate rather than a direct call, so the Escape check used for
        /// cancelling can be swapped out; both the solve thread and the timer thread call it.
        /// </summary>
        internal static Func<bool> EscapePressed = GH_Document.IsEscapeKeyDown;


        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Image", "Img", "Bitmap/Image hoặc đường dẫn PNG/JPG/BMP.", GH_ParamAccess.item);
            p.AddNumberParameter("Width", "W",
                "Chiều rộng ảnh trong mô hình (đơn vị tài liệu). 0 = 1 đơn vị mỗi pixel.", GH_ParamAccess.item, 0);
            p.AddPlaneParameter("Plane", "P",
                "Mặt phẳng đặt ảnh: gốc = góc DƯỚI-TRÁI ảnh, X theo chiều rộng, Y theo chiều cao.",
                GH_ParamAccess.item, Plane.WorldXY);
            p.AddNumberParameter("Threshold", "T",
                "Ngưỡng độ sáng 0..1 (0 = đen, 1 = trắng). Nhiều giá trị = nhiều lớp curve.\n"
                    + "Bỏ trống = tự chọn: mép thật của ảnh (trung điểm hai mức sáng, Otsu + isodata).",
                GH_ParamAccess.list);
            p.AddIntegerParameter("Levels", "L",
                "Khi bỏ trống Threshold: 1 = một ngưỡng tự chọn; N ≥ 2 = N đường đồng sáng, mỗi mức ôm số pixel bằng nhau.",
                GH_ParamAccess.item, 1);
            p.AddBooleanParameter("Invert", "Inv",
                "False = vẽ vùng TỐI hơn ngưỡng (mực trên giấy). True = vùng SÁNG.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Smooth", "S",
                "Làm mờ Gaussian σ (pixel) trước khi lấy biên: khử răng cưa/nhiễu JPEG. 1 = logo, chữ, bản vẽ;\n"
                    + "0.5 = hình rất nhỏ (vài pixel); 2–3 = ảnh chụp. Co ngót do làm mờ được bù theo độ cong.",
                GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Tolerance", "Tol",
                "Sai lệch lớn nhất cho phép giữa curve và biên ảnh (pixel). Nhỏ hơn = sát hơn nhưng nhiều điểm hơn.\n"
                    + "0.4 ≈ mắt thường không phân biệt; 0.1 = chính xác cao; biên của ảnh tự nó chỉ chính xác ~0.05 px.",
                GH_ParamAccess.item, 0.4);
            p.AddNumberParameter("Corner angle", "A",
                "Góc gãy tối thiểu (độ) để giữ một đỉnh nhọn; nhỏ hơn thì đi qua trơn.\n"
                    + "-1 = tự động (20° khi một ngưỡng; tắt khi nhiều mức sáng). 180 = không bao giờ gãy.",
                GH_ParamAccess.item, -1.0);
            p.AddNumberParameter("Min area", "Min",
                "Bỏ đốm/lỗ nhỏ hơn diện tích này (pixel²) — bụi, nhiễu, chấm JPEG.", GH_ParamAccess.item, 6.0);
            p.AddBooleanParameter("Optimize", "Opt",
                "True = tìm ít control point nhất (thử bỏ, phân bố lại, dời từng knot). False = nhanh hơn, hơi nhiều điểm hơn.",
                GH_ParamAccess.item, true);

            // Indices 1 to 10 cover every input except Image, so only the image is required and
            // the rest fall back to their registered defaults.
            for (var i = 1; i <= 10; i++)
                p.Param(i).Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Curves", "C",
                "Curve kín, mỗi hình một nhánh {mức; hình}: biên ngoài trước (ngược chiều kim đồng hồ), các lỗ sau (cùng chiều).\n"
                    + "Một đoạn trơn = NurbsCurve; có góc = PolyCurve (đoạn thẳng giữ là đoạn thẳng); đa giác = Polyline.",
                GH_ParamAccess.tree);
            p.AddBrepParameter("Regions", "R",
                "Mặt phẳng có lỗ của từng hình {mức; hình}. Chỉ tính khi output này được nối dây.", GH_ParamAccess.tree);
            p.AddPointParameter("Corners", "K",
                "Các đỉnh nhọn đã giữ {mức; hình}.", GH_ParamAccess.tree);
            p.AddNumberParameter("Deviation", "D",
                "Sai lệch lớn nhất curve ↔ biên ảnh của từng curve (đơn vị tài liệu), cùng cấu trúc với Curves.",
                GH_ParamAccess.tree);
            p.AddNumberParameter("Levels", "L",
                "Ngưỡng sáng thực dùng cho từng mức.", GH_ParamAccess.list);
            p.AddTextParameter("Report", "Rep",
                "Số curve, control point, góc, sai số, thời gian.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            GrayImage img;
            string error;
            // Reads input 0 through the shared cache; a failed read or a null image stops the
            // solve with the reader's error text.
            if (!ImageToCnc.TryReadGrayImage(da, 0, out img, out error, _imageCache) || img == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            double width = 0;
            double toleranceUnits = 1.0;
            double tolerancePx = 0.4;
            double cornerDegrees = -1;
            double minArea = 6;
            int levels = 1;
            bool invert = false;
            bool optimize = true;
            var plane = Plane.WorldXY;
            var thresholds = new List<double>();
            // Index 6 is the Smooth input, so toleranceUnits holds the blur sigma and is passed on
            // as SmoothPx; index 7 is the pixel tolerance.
            da.GetData(1, ref width);
            da.GetData(2, ref plane);
            da.GetDataList(3, thresholds);
            da.GetData(4, ref levels);
            da.GetData(5, ref invert);
            da.GetData(6, ref toleranceUnits);
            da.GetData(7, ref tolerancePx);
            da.GetData(8, ref cornerDegrees);
            da.GetData(9, ref minArea);
            da.GetData(10, ref optimize);

            // Thresholds are brightness fractions, so a value such as 128 written on a 0..255
            // scale is rejected here rather than tracing nothing.
            if (thresholds.Any(t => t > 1.0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Threshold là độ sáng 0..1 (không phải 0..255).");
                return;
            }
            if (tolerancePx <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance phải dương.");
                return;
            }

            var width0 = img.Width;
            var height = img.Height;
            var pixels = img.CopyPixels();
            var options = new ImageTraceOptions
            {
                Thresholds = thresholds,
                Levels = Math.Max(1, levels),
                Invert = invert,
                SmoothPx = toleranceUnits,
                TolerancePx = tolerancePx,
                CornerAngleDeg = cornerDegrees,
                MinAreaPx = minArea,
                Optimize = optimize,
            };

            using (var cancel = new CancellationTokenSource())
            {
                options.Cancel = cancel.Token;
                // One check before the timer starts covers an Escape press already held down when
                // the solve begins.
                if (EscapePressed())
                    cancel.Cancel();
                // The timer first fires after 100 ms and then every 100 ms, cancelling the token
                // from a pool thread while Trace runs on this one.
                using (var watcher = new Timer(_ =>
                {
                    try
                    {
                        if (EscapePressed())
                            cancel.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                        // The solve instance finished and destroyed its token before this final poll.
                    }
                }, null, 100, 100))
                {
                    ImageTraceResult result;
                    try
                    {
                        result = ImageTraceEngine.Trace(pixels, width0, height, options);
                    }
                    catch (Exception ex) when (IsCancellation(ex))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "Đã huỷ bằng phím Esc — chưa có kết quả. Giảm Levels, tăng Tolerance hoặc thu nhỏ ảnh để chạy nhanh hơn.");
                        return;
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không vẽ lại được ảnh: " + ex.Message);
                        return;
                    }

            // For example, Width 500 on a 1000-pixel-wide image gives 0.5 model units per pixel;
            // Width 0 keeps 1 unit per pixel.
            var scale = width > 0 ? width / width0 : 1.0; // model units per pixel

            var curveTree = new DataTree<Curve>();
            var breps = new DataTree<BrepGeometry>();
            var corners = new DataTree<Point3d>();
            var errTree = new DataTree<double>();

            // The regions use the document's absolute tolerance, or 1e-3 when no document is
            // active.
            var absTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;
            // Regions are built only when the Regions output has recipients, which saves the
            // planar-Brep work when nothing uses it.
            var computeRegions = Params.Output[1].Recipients.Count > 0;

            // Counts shapes per level so that each shape gets its own index within its level; for
            // example, shapes on levels 0, 0, 1 get paths {i;0;0}, {i;0;1}, {i;1;0}.
            var perLevelCount = new int[result.Levels.Count];
            var iteration = da.Iteration;
            foreach (var shape in result.Shapes)
            {
                var path = new Grasshopper.Kernel.Data.GH_Path(iteration, shape.LevelIndex,
                    perLevelCount[shape.LevelIndex]++);
                var loops = new List<Curve>();
                foreach (var c in shape.AllContours())
                {
                    // Contours that do not convert to a curve are skipped, and their deviation and
                    // corners are left out too.
                    var curve = ImageTraceRhino.ToCurve(c, plane, scale);
                    if (curve == null)
                        continue;
                    loops.Add(curve);
                    curveTree.Add(curve, path);
                    // The deviation is reported in model units by multiplying the pixel error by
                    // the same scale used for the geometry.
                    errTree.Add(c.MaxErrorPx * scale, path);
                    foreach (var cp in c.Corners)
                        corners.Add(ImageTraceRhino.Map(cp, plane, scale), path);
                }
                // Gives every shape a branch in Corners even when it has no corners, so that
                // branch paths line up with the Curves tree.
                corners.EnsurePath(path);

                if (!computeRegions || loops.Count == 0)
                    continue;
                // All loops of a shape go in together, so the inner loops can become holes in the
                // outer region; a null result adds nothing for that shape.
                var regions = BrepGeometry.CreatePlanarBreps(loops, absTol);
                if (regions != null)
                    breps.AddRange(regions, path);
            }

                    da.SetDataTree(0, curveTree);
                    da.SetDataTree(1, breps);
                    da.SetDataTree(2, corners);
                    da.SetDataTree(3, errTree);
                    da.SetDataList(4, result.Levels);
                    da.SetData(5, Report(result, width0, height, scale, options));

                    foreach (var w in result.Warnings)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                    if (result.ContourCount == 0)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "Không có vùng nào " + (invert ? "sáng" : "tối") + " hơn ngưỡng. Thử đổi Invert hoặc Threshold.");
                    // This timing hint appears only when Optimize is on and the trace took longer
                    // than 5 seconds.
                    if (result.Elapsed.TotalSeconds > 5 && optimize)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                            $"Mất {result.Elapsed.TotalSeconds:0.#} s. Optimize = False nhanh hơn; Smooth/Min area lớn hơn bớt chi tiết vụn.");

                    Message = $"{result.ContourCount} curve · {result.ControlPointCount} điểm";
                }
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Releases the cached image when the component is deleted, so the bitmap is not held
            // by a component that is gone.
            _imageCache.Clear();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Treats an AggregateException as cancellation only when every flattened inner exception
        /// is an OperationCanceledException; a mix with other errors falls through to the error
        /// path.
        /// </summary>
        private static bool IsCancellation(Exception ex)
        {
            if (ex is OperationCanceledException)
                return true;
            if (ex is AggregateException aggregate)
                return aggregate.Flatten().InnerExceptions.All(inner => inner is OperationCanceledException);
            return false;
        }

        /// <summary>
        /// Builds the multi-line report; the out-of-tolerance count is appended to the deviation
        /// line, and only when at least one curve exceeded the tolerance.
        /// </summary>
        private static string Report(ImageTraceResult r, int w, int h, double scale, ImageTraceOptions o)
        {
            var levels = string.Join(", ", r.Levels.Select(l => l.ToString("0.###")));
            var summary = $"Ảnh {w}×{h} px, 1 px = {scale:0.####} đơn vị\n"
                + $"Ngưỡng sáng: {levels}{(o.Invert ? " (vùng sáng)" : " (vùng tối)")}\n"
                + $"{r.Shapes.Count} hình, {r.ContourCount} curve, {r.CornerCount} đỉnh nhọn, {r.ControlPointCount} control point\n"
                + $"Sai lệch lớn nhất {r.MaxErrorPx:0.###} px = {r.MaxErrorPx * scale:0.####} đơn vị (dung sai {o.TolerancePx:0.###} px)";
            var out_ = r.OutOfTolerance > 0 ? $", {r.OutOfTolerance} curve vượt dung sai" : "";
            var costs = "\n" + $"Bỏ {r.RemovedSpecks} đốm < {o.MinAreaPx:0.#} px² · {r.Elapsed.TotalMilliseconds:0} ms";
            return summary + out_ + costs;
        }

        protected override System.Drawing.Bitmap Icon =>
            Helps.Helpers.BitmapFromResource("Icons/ImageToCurves");

        public override Guid ComponentGuid =>
            new Guid("6C2E7A51-94D3-4B8F-A1E6-3F5D0B9C27E4");

        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
