/*
 * Turns a grayscale image into 2D CNC cut geometry inside a Grasshopper component. Inputs are read
 * into ImageCncOptions and ImageCncManufacturingOptions. ImageCncEngine.Generate builds the
 * primitives, and ImageCncManufacturingValidator.Analyze audits them and fixes a cut order, which
 * the outputs then follow after scaling from millimetres to the Rhino document units. Results are
 * cached as a chain: a changed image drops everything, a changed generation key drops the result
 * and all later stages, and a changed manufacturing key drops the audit and the DXF. The DXF
 * string is built lazily, only when it is requested and the audit allows export.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using Rhino;
using Rhino.Geometry;
using ToolCore.ImageCnc;
using ToolCore.RhinoImageCnc;
using ToolCore.WindowsImageCnc;

namespace ObnoRix.GH
{
    public class ImageToCnc : LicensedGHComponent
    {
        /// <summary>
        /// File-path reads go through this cache; TryReadGrayImage clears it whenever the input is
        /// not a path, so it only holds an image while the component is fed by a file.
        /// </summary>
        private readonly GrayImageFileCache _imageCache = new();
        /// <summary>
        /// Held weakly so the component does not keep a large image alive between solves; the hash
        /// and size fields below survive a collection, so an equal image can still be recognised
        /// afterwards.
        /// </summary>
        private WeakReference<GrayImage>? _cachedImage;
        /// <summary>
        /// Pixel hash of the last image seen, compared together with the width and height to decide
        /// whether a new GrayImage instance carries the same content.
        /// </summary>
        private ulong _cachedImageHash;
        private int _cachedImageWidth;
        private int _cachedImageHeight;
        /// <summary>
        /// Key of the options that produced _cachedResult; the result is reused only while the
        /// image is unchanged and this key matches exactly.
        /// </summary>
        private string? _cachedGenerationKey;
        private ImageCncResult? _cachedResult;
        /// <summary>
        /// Key of the manufacturing options behind _cachedManufacturing; the audit is reused only
        /// while this matches and the result it was built from is still cached.
        /// </summary>
        private string? _cachedManufacturingKey;
        private ImageCncManufacturingReport? _cachedManufacturing;
        /// <summary>
        /// DXF text built from the cached result and audit; it is cleared whenever either of them
        /// is cleared.
        /// </summary>
        private string? _cachedDxf;
        /// <summary>
        /// Upper bound on how many distinct (severity, code) issue groups get their own runtime
        /// message; the rest are summarised in one line.
        /// </summary>
        private const int MaximumIssueGroups = 10;

        public ImageToCnc() : base(
            "Image To CNC",
            "ImgCNC",
            "Chuyển ảnh thành đường cắt CNC 2D với nhiều kiểu lỗ, layout và hàng rào gia công.",
            "ObnoRix",
            "Image & IFC")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Registration order defines the input indices that SolveLicensedInstance reads by
            // number, so inserting or reordering a parameter shifts every later index and must be
            // mirrored there.
            p.AddGenericParameter("Image", "Img", "Bitmap/Image hoặc đường dẫn PNG/JPG/BMP.", GH_ParamAccess.item);
            // Every length input is taken in millimetres; only the Panel, Cuts and Pts outputs are
            // rescaled to document units.
            p.AddNumberParameter("Width", "W", "Chiều rộng tấm (mm). Mọi kích thước NHẬP luôn tính bằng mm, không theo " +
                "đơn vị tài liệu Rhino; Panel/Cuts/Pts xuất ra được đổi sang đơn vị tài liệu (tài liệu m: 200 mm → 0.2). " +
                "Sizes, Info, Mfg, DXF giữ mm.", GH_ParamAccess.item, 200);
            p.AddNumberParameter("Height", "H", "Chiều cao tấm (mm).", GH_ParamAccess.item, 200);
            p.AddNumberParameter("Pitch X", "PX", "Bước lưới X (mm).", GH_ParamAccess.item, 5);
            p.AddNumberParameter("Pitch Y", "PY", "Bước lưới Y (mm).", GH_ParamAccess.item, 5);
            p.AddTextParameter("Layout", "Grid",
                "Rectangular, Staggered, Hexagonal, RandomJitter, Radial hoặc Spiral.", GH_ParamAccess.item, "Rectangular");
            p.AddTextParameter("Shape", "Shape",
                "Circle, Square, RoundedSquare, Diamond, Triangle, Hexagon, Slot hoặc Ellipse.", GH_ParamAccess.item, "Circle");
            p.AddTextParameter("Fit", "Fit", "Stretch, Fit hoặc Fill.", GH_ParamAccess.item, "Fill");
            p.AddNumberParameter("Min Size", "Min", "Kích thước nhỏ nhất; nhỏ hơn sẽ bỏ qua (mm).", GH_ParamAccess.item, .8);
            p.AddNumberParameter("Max Size", "Max", "Kích thước bao lớn nhất (mm).", GH_ParamAccess.item, 4);
            p.AddNumberParameter("Min Web", "Web", "Bề rộng vật liệu tối thiểu giữa các ô (mm).", GH_ParamAccess.item, .8);
            p.AddNumberParameter("Edge Margin", "Edge", "Khoảng cách an toàn tới mép tấm (mm).", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Open Ratio", "Open", "Mức diện tích mở tối đa 0..0.95.", GH_ParamAccess.item, .72);
            p.AddNumberParameter("Gamma", "G", "Gamma điều chỉnh sắc độ; 1 = giữ nguyên.", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Contrast", "C", "Độ tương phản -1..4.", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Invert", "Inv", "Đảo ánh xạ sáng/tối.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Angle", "A", "Góc xoay hình lỗ (độ).", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Aspect", "AR", "Tỷ lệ dài/rộng cho Slot và Ellipse.", GH_ParamAccess.item, 2.5);
            // Run sits at index 18 between Aspect and Pattern and is read first in the solve.
            p.AddBooleanParameter("Run", "Run", "True để sinh hình học.", GH_ParamAccess.item, true);
            p.AddTextParameter("Pattern", "Pattern",
                "Cells, VerticalStripes, HorizontalStripes, WaveVertical hoặc WaveHorizontal.", GH_ParamAccess.item, "Cells");
            p.AddNumberParameter("Brightness", "Bright", "Độ sáng -1..1.", GH_ParamAccess.item, 0);
            p.AddIntegerParameter("Blur", "Blur", "Bán kính blur theo pixel 0..25.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Binary Threshold", "Threshold",
                "-1 để tắt; 0..1 để chuyển ảnh đen trắng.", GH_ParamAccess.item, -1);
            p.AddIntegerParameter("Posterize", "Levels", "0 để tắt; 2..32 mức sắc độ.", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Flip Horizontal", "FlipX", "Lật ảnh theo chiều ngang.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Flip Vertical", "FlipY", "Lật ảnh theo chiều dọc.", GH_ParamAccess.item, false);
            p.AddIntegerParameter("Image Rotation", "Rot90",
                "Số lần xoay ảnh 90 độ theo chiều kim đồng hồ.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Jitter", "Jitter", "Độ lệch ngẫu nhiên 0..1 cho RandomJitter.", GH_ParamAccess.item, .35);
            p.AddIntegerParameter("Random Seed", "Seed", "Seed cố định để kết quả jitter tái lập.", GH_ParamAccess.item, 12345);
            p.AddNumberParameter("Stripe Step", "Step", "Bước lấy mẫu dọc stripe/wave (mm).", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Wave Amplitude", "WaveA", "Biên độ sóng (mm).", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Wave Length", "WaveL", "Bước sóng (mm).", GH_ParamAccess.item, 30);
            p.AddIntegerParameter("Preview Width", "PreviewPx",
                "Chiều rộng bitmap preview; chiều cao theo tỷ lệ panel.", GH_ParamAccess.item, 800);
            p.AddTextParameter("Process", "Process", "Laser hoặc Punch.", GH_ParamAccess.item, "Laser");
            p.AddNumberParameter("Material Thickness", "Thick", "Chiều dày vật liệu (mm) cho manufacturing audit.", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Kerf Width", "Kerf", "Bề rộng đường cắt laser (mm).", GH_ParamAccess.item, .15);
            p.AddNumberParameter("Minimum Segment", "MinSeg", "Độ dài đoạn contour tối thiểu (mm).", GH_ParamAccess.item, .05);
            p.AddBooleanParameter("Standard Punch Only", "StdPunch", "Từ chối contour cần khuôn riêng hoặc nibbling.", GH_ParamAccess.item, false);
            p.AddIntegerParameter("Resolution Columns", "Res", "0 dùng Pitch X/Y; 10..1000 đặt số ô ngang và tự dùng ô vuông.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Detail Boost", "Detail", "Tăng chi tiết biên 0..4; dùng vừa phải để hình rõ hơn.", GH_ParamAccess.item, 0);
            p.AddIntegerParameter("Detail Radius", "DetailR", "Bán kính lấy chi tiết theo pixel 1..25.", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Hole Threshold", "HoleMin", "Bỏ lỗ có tone thấp hơn giá trị 0..1.", GH_ParamAccess.item, .02);
            p.AddIntegerParameter("Maximum Holes", "MaxHoles", "Giới hạn số lỗ; engine chọn theo chi tiết trên toàn panel.", GH_ParamAccess.item, 250000);
            p.AddIntegerParameter("DXF Decimals", "DxfDec",
                "Số chữ số thập phân khi xuất DXF qua Rhino/CAM; 3..9, mặc định 6.", GH_ParamAccess.item, 6);
            p.AddBooleanParameter("Emit DXF", "EmitDXF",
                "Bật để trả chuỗi DXF R12 đã audit; tắt để giảm tải khi chỉ cần curve.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Output indices used by SetData follow this registration order: 0 Panel through 10
            // DXF.
            p.AddCurveParameter("Panel", "Panel", "Biên tấm.", GH_ParamAccess.item);
            p.AddCurveParameter("Cut Curves", "Cuts", "Đường kín để cắt CNC.", GH_ParamAccess.list);
            p.AddPointParameter("Centers", "Pts", "Tâm của từng lỗ.", GH_ParamAccess.list);
            p.AddNumberParameter("Sizes", "Sizes", "Kích thước bao của từng lỗ (mm).", GH_ParamAccess.list);
            p.AddNumberParameter("Tones", "Tones", "Giá trị tone 0..1 của từng lỗ.", GH_ParamAccess.list);
            p.AddTextParameter("Report", "Info", "Số lượng, diện tích mở và hash hình học.", GH_ParamAccess.item);
            p.AddTextParameter("Warnings", "Warn", "Cảnh báo giới hạn hoặc hình học.", GH_ParamAccess.list);
            p.AddGenericParameter("Preview", "Preview", "Bitmap đen trắng của pattern để xem hoặc lưu PNG/JPG/BMP/TIFF.", GH_ParamAccess.item);
            p.AddTextParameter("Manufacturing", "Mfg", "Kết quả audit, chiều dài cắt, pierce, rapid và yêu cầu khuôn.", GH_ParamAccess.item);
            p.AddBooleanParameter(
                "CAM Ready", "Ready", "True khi không có lỗi manufacturing; Review vẫn có thể xuất nhưng cần người vận hành duyệt.", GH_ParamAccess.item);
            // Filled only when Emit DXF is true and the audit allows export; otherwise an empty
            // string is set so downstream components see a value.
            p.AddTextParameter("DXF R12", "DXF", "Chuỗi DXF ASCII R12; chỉ có dữ liệu khi Emit DXF=True và audit không có lỗi.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Steps run in a fixed order: the Run flag, then the image, then options and enum parsing,
        /// then the cached or newly generated result, the cached or new audit, the outputs, the
        /// optional DXF, and finally the issue messages.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            bool run = true;
            da.GetData(18, ref run);
            // Returning here sets no outputs at all, so downstream components receive no data
            // while paused.
            if (!run)
            {
                Message = "Paused";
                return;
            }

            // Passing _imageCache lets repeated solves on the same file path reuse the decoded
            // image.
            if (!TryReadGrayImage(da, 0, out GrayImage? image, out string error, _imageCache) || image is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                return;
            }

            // Locals start from a fresh options object's defaults so that an input whose GetData
            // fails keeps a defined value instead of zero.
            var options = new ImageCncOptions();
            string layoutText = "Rectangular", shapeText = "Circle", fitText = "Fill", backgroundText = "Cells";
            string processText = "Laser";
            double width = options.PanelWidthMm, height = options.PanelHeightMm, pitchX = options.PitchXmm, pitchY = options.PitchYmm;
            double minSize = options.MinFeatureSizeMm, maxSize = options.MaxFeatureSizeMm, minWeb = options.MinimumWebMm;
            double edge = options.EdgeMarginMm, openRatio = options.MaximumOpenRatio, gamma = options.Gamma, contrast = options.Contrast;
            double rotation = options.RotationDegrees, aspect = options.ShapeAspect, brightness = options.Brightness;
            double binaryThreshold = options.BinaryThreshold, jitter = options.Jitter;
            double stripeStep = options.StripeSampleStepMm, waveAmplitude = options.WaveAmplitudeMm, waveLength = options.WaveLengthMm;
            // These manufacturing defaults are written out here and duplicate the registered input
            // defaults; keep the two in step.
            double materialThickness = 1, kerfWidth = .15, minimumSegment = .05;
            double detailBoost = 0;
            double toneThreshold = options.ToneThreshold;
            int blurRadius = options.BlurRadiusPixels, posterizeLevels = options.PosterizeLevels, previewPixelWidth = 800;
            int imageRotation = options.ImageRotationQuarterTurns, seed = options.RandomSeed;
            int resolutionColumns = 0, detailRadius = 2, dxfDecimals = 6;
            int maximumEntities = options.MaxEntityCount;
            bool standardPunchOnly = false;
            bool flipX = options.FlipHorizontal, flipY = options.FlipVertical, invert = options.Invert;
            bool emitDxf = false;

            // Index 0 is the image and index 18 is Run, both already read, so the reads skip them.
            da.GetData(1, ref width);
            da.GetData(2, ref height);
            da.GetData(3, ref pitchX);
            da.GetData(4, ref pitchY);
            da.GetData(5, ref layoutText);
            da.GetData(6, ref shapeText);
            da.GetData(7, ref fitText);
            da.GetData(8, ref minSize);
            da.GetData(9, ref maxSize);
            da.GetData(10, ref minWeb);
            da.GetData(11, ref edge);
            da.GetData(12, ref openRatio);
            da.GetData(13, ref gamma);
            da.GetData(14, ref contrast);
            da.GetData(15, ref invert);
            da.GetData(16, ref rotation);
            da.GetData(17, ref aspect);
            da.GetData(19, ref backgroundText);
            da.GetData(20, ref brightness);
            da.GetData(21, ref blurRadius);
            da.GetData(22, ref binaryThreshold);
            da.GetData(23, ref posterizeLevels);
            da.GetData(24, ref flipX);
            da.GetData(25, ref flipY);
            da.GetData(26, ref imageRotation);
            da.GetData(27, ref jitter);
            da.GetData(28, ref seed);
            da.GetData(29, ref stripeStep);
            da.GetData(30, ref waveAmplitude);
            da.GetData(31, ref waveLength);
            da.GetData(32, ref previewPixelWidth);
            da.GetData(33, ref processText);
            da.GetData(34, ref materialThickness);
            da.GetData(35, ref kerfWidth);
            da.GetData(36, ref minimumSegment);
            da.GetData(37, ref standardPunchOnly);
            da.GetData(38, ref resolutionColumns);
            da.GetData(39, ref detailBoost);
            da.GetData(40, ref detailRadius);
            da.GetData(41, ref toneThreshold);
            da.GetData(42, ref maximumEntities);
            da.GetData(43, ref dxfDecimals);
            da.GetData(44, ref emitDxf);

            options.PanelWidthMm = width;
            options.PanelHeightMm = height;
            options.PitchXmm = pitchX;
            options.PitchYmm = pitchY;
            options.MinFeatureSizeMm = minSize;
            options.MaxFeatureSizeMm = maxSize;
            options.MinimumWebMm = minWeb;
            options.EdgeMarginMm = edge;
            options.MaximumOpenRatio = openRatio;
            options.Gamma = gamma;
            options.Contrast = contrast;
            options.Invert = invert;
            options.RotationDegrees = rotation;
            options.ShapeAspect = aspect;
            options.Brightness = brightness;
            options.BlurRadiusPixels = blurRadius;
            options.BinaryThreshold = binaryThreshold;
            options.PosterizeLevels = posterizeLevels;
            options.FlipHorizontal = flipX;
            options.FlipVertical = flipY;
            options.ImageRotationQuarterTurns = imageRotation;
            options.Jitter = jitter;
            options.RandomSeed = seed;
            options.StripeSampleStepMm = stripeStep;
            options.WaveAmplitudeMm = waveAmplitude;
            options.WaveLengthMm = waveLength;
            options.ResolutionColumns = resolutionColumns;
            options.DetailBoost = detailBoost;
            options.DetailRadiusPixels = detailRadius;
            options.ToneThreshold = toneThreshold;
            options.MaxEntityCount = maximumEntities;

            // Each enum text is validated before any generation work; an unknown name stops the
            // solve with an error and leaves outputs unset.
            if (!TryParseEnum(layoutText, out CncLayoutKind layout))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Layout không hợp lệ. Xem tooltip input Layout.");
                return;
            }

            if (!TryParseEnum(shapeText, out CncShapeKind shape))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Shape không hợp lệ. Xem tooltip input Shape.");
                return;
            }

            if (!TryParseEnum(fitText, out ImageFitMode fit))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fit không hợp lệ. Dùng Stretch, Fit hoặc Fill.");
                return;
            }

            if (!TryParseEnum(backgroundText, out CncPatternKind pattern))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Pattern không hợp lệ. Xem tooltip input Pattern.");
                return;
            }

            options.Layout = layout;
            options.Shape = shape;
            options.FitMode = fit;
            options.Pattern = pattern;
            // Process is parsed after the generation enums are assigned, so a bad process still
            // stops the solve before the engine runs.
            if (!TryParseEnum(processText, out CncManufacturingProcess process))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Process không hợp lệ. Dùng Laser hoặc Punch.");
                return;
            }
            // Cut-order optimisation and the panel boundary are always on; the report line below
            // states PanelLast=True as a fixed literal.
            var manufacturingOptions = new ImageCncManufacturingOptions
            {
                Process = process,
                MaterialThicknessMm = materialThickness,
                KerfWidthMm = kerfWidth,
                MinimumSegmentLengthMm = minimumSegment,
                CoordinateDecimals = dxfDecimals,
                RequireStandardPunchTool = standardPunchOnly,
                OptimizeCutOrder = true,
                IncludePanelBoundary = true
            };

            ImageCncResult result;
            // Computed after the enum fields are assigned, so Layout, Shape, FitMode and Pattern
            // take part in the key.
            string generationKey = OptionsKey(options);
            // SameImageAsCached also records the current image as the new cache reference, so it
            // must run on every solve, even when the result is reused.
            if (!SameImageAsCached(image))
            {
                InvalidateResultCache();
            }

            if (_cachedResult is not null && string.Equals(_cachedGenerationKey, generationKey, StringComparison.Ordinal))
            {
                result = _cachedResult;
            }
            else
            {
                // A new result makes any cached audit stale, because the manufacturing key covers
                // only manufacturing options and would otherwise match and return an audit of the
                // old geometry.
                InvalidateResultCache();
                using var cancel = new CancellationTokenSource();
                // Polls the Escape key every 100 ms from a timer thread while Generate runs on
                // this thread; the token is the only link between them.
                using var escapeTimer = new Timer(_ =>
                {
                    // The using declarations dispose the timer before the token source, but a
                    // callback already running can still touch the disposed source, hence the
                    // catch.
                    try
                    {
                        if (ImageToCurves.EscapePressed())
                        {
                            cancel.Cancel();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The solve finished while the timer callback was scheduled.
                    }
                }, null, 100, 100);

                try
                {
                    // Checked once before starting so a key already held cancels at once rather
                    // than after the first timer tick.
                    if (ImageToCurves.EscapePressed())
                    {
                        cancel.Cancel();
                    }
                    // The token lets the engine stop early; a cancelled or failed run returns
                    // before the cache fields are set, so the next solve generates again.
                    result = ImageCncEngine.Generate(image, options, cancel.Token);
                }
                catch (OperationCanceledException)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ bằng phím Esc — chưa có kết quả. Tăng Pitch hoặc giảm Maximum Holes để chạy nhanh hơn.");
                    return;
                }
                catch (Exception exception)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thể tạo pattern: " + exception.Message);
                    return;
                }

                // Stored only after a successful run, so the cache never holds a partial result.
                _cachedResult = result;
                _cachedGenerationKey = generationKey;
            }

            string manufacturingKey = OptionsKey(manufacturingOptions);
            ImageCncManufacturingReport manufacturing;
            if (_cachedManufacturing is not null && string.Equals(_cachedManufacturingKey, manufacturingKey, StringComparison.Ordinal))
            {
                manufacturing = _cachedManufacturing;
            }
            else
            {
                // The DXF depends on the audit, so it is dropped together with it; otherwise the
                // DXF cache below would reuse a DXF built from older manufacturing options.
                _cachedManufacturing = null;
                _cachedDxf = null;
                try
                {
                    // Analyze also yields CutOrder, the index sequence used for every
                    // per-primitive output below.
                    manufacturing = ImageCncManufacturingValidator.Analyze(result, manufacturingOptions);
                }
                catch (Exception exception)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Manufacturing audit thất bại: " + exception.Message);
                    return;
                }

                _cachedManufacturing = manufacturing;
                _cachedManufacturingKey = manufacturingKey;
            }

            // Scale factor from millimetres to the model unit system; for example a metre document
            // gives 0.001, so a 200 mm panel edge becomes 0.2.
            double unitScale = MillimetersToDocumentUnits();
            var transform = Transform.Scale(Point3d.Origin, unitScale);
            // Skips the transform for a millimetre document, where the factor is 1 within a tiny
            // tolerance.
            bool transformOutput = Math.Abs(unitScale - 1) > 1e-12;
            // Capacity is only a hint; the lists grow to however many indices CutOrder holds.
            var cutCurves = new List<Curve>(result.Primitives.Count);
            var centers = new List<Point3d>(result.Primitives.Count);
            var sizes = new List<double>(result.Primitives.Count);
            var tones = new List<double>(result.Primitives.Count);
            // Iterating CutOrder instead of Primitives puts Cuts, Pts, Sizes and Tones in
            // machining order, and item i of each list refers to the same primitive.
            for (int orderedIndex = 0; orderedIndex < manufacturing.CutOrder.Count; orderedIndex++)
            {
                int primitiveIndex = manufacturing.CutOrder[orderedIndex];
                CncPrimitive primitive = result.Primitives[primitiveIndex];
                Curve curve = RhinoImageCncAdapter.ToCurve(primitive);
                if (transformOutput)
                {
                    curve.Transform(transform);
                }

                cutCurves.Add(curve);
                // Centres are scaled by hand rather than by the transform; with a 0.001 factor a
                // centre at (100, 50) mm becomes (0.1, 0.05).
                centers.Add(new Point3d(primitive.Center.X * unitScale, primitive.Center.Y * unitScale, 0));
                // Sizes and tones are not rescaled: sizes stay in millimetres and tones stay in
                // 0..1.
                sizes.Add(primitive.FeatureSizeMm);
                tones.Add(primitive.Tone);
            }
            // The boundary is built from the result, not the audit, and is scaled the same way as
            // the cut curves.
            Curve panel = RhinoImageCncAdapter.CreatePanelBoundary(result);
            if (transformOutput)
            {
                panel.Transform(transform);
            }
            string report =
                $"Entities={result.Statistics.EntityCount}; " +
                $"Open={result.Statistics.OpenAreaRatio:P2}; " +
                $"SkippedMin={result.Statistics.SkippedBelowMinimum}; " +
                $"SkippedEdge={result.Statistics.SkippedOutsideMargin}; " +
                $"Pruned={result.Statistics.SkippedEntityLimit}; " +
                $"Hash={result.GeometryHash}";

            da.SetData(0, panel);
            da.SetDataList(1, cutCurves);
            da.SetDataList(2, centers);
            da.SetDataList(3, sizes);
            da.SetDataList(4, tones);
            da.SetData(5, report);
            da.SetDataList(6, result.Warnings);
            // The preview bitmap is rendered only when its output is connected, or when the
            // component is not in a document, because rendering costs time at large sizes.
            if (Params.Output[7].Recipients.Count > 0 || OnPingDocument() is null)
            {
                // Width is clamped to 16..4000 pixels.
                int pixelWidth = Math.Max(16, Math.Min(4000, previewPixelWidth));
                // Height keeps the panel aspect ratio and gets the same clamp; for example 800 px
                // on a 200 × 100 mm panel gives 400 px.
                int pixelHeight = Math.Max(16, Math.Min(4000, (int)Math.Round(pixelWidth * result.PanelHeightMm / result.PanelWidthMm)));
                da.SetData(7, ImageCncRasterRenderer.Render(result, pixelWidth, pixelHeight, false));
            }
            string manufacturingReport =
                $"{manufacturing.Process}/{manufacturing.Readiness}; " +
                $"Errors={manufacturing.ErrorCount}; Warnings={manufacturing.WarningCount}; " +
                $"Cut={manufacturing.TotalCutLengthMm:0.#}mm; Pierces={manufacturing.PierceCount}; " +
                $"RapidSaved={manufacturing.RapidTravelSavingMm:0.#}mm; " +
                $"StandardPunch={manufacturing.StandardPunchEntityCount}; CustomTool={manufacturing.CustomToolEntityCount}; " +
                "PanelLast=True";
            da.SetData(8, manufacturingReport);
            da.SetData(9, manufacturing.CanExport);
            // CanExport gates the DXF as well as the Ready output, so a panel whose audit reports
            // errors never yields DXF text.
            if (emitDxf && manufacturing.CanExport)
            {
                try
                {
                    // The ??= builds the DXF once per cached audit; if the export throws, nothing
                    // is stored and the next solve tries again.
                    string dxf = _cachedDxf ??= ImageCncExport.ToDxfAudited(result, manufacturingOptions, manufacturing);
                    da.SetData(10, dxf);
                }
                catch (Exception exception)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thể tạo DXF R12: " + exception.Message);
                    da.SetData(10, string.Empty);
                }
            }
            else
            {
                da.SetData(10, string.Empty);
            }
            // Issue messages are added after the outputs so they appear even though every output
            // was already set.
            AddIssueMessages(manufacturing.Issues);

            // The component caption shows the entity count reported by the engine.
            Message = result.Statistics.EntityCount.ToString();
        }

        /// <summary>
        /// Groups issues by severity and code, keeping the first issue's message for each group in
        /// first-seen order; with 3 issues of one code the message gains "(+2 …)", and only the
        /// first MaximumIssueGroups groups get a message of their own.
        /// </summary>
        private void AddIssueMessages(IReadOnlyList<CncManufacturingIssue> issues)
        {
            var grouped = new List<(CncManufacturingIssue Issue, int Count)>();
            var positions = new Dictionary<(CncManufacturingIssueSeverity Severity, string Code), int>();
            for (int index = 0; index < issues.Count; index++)
            {
                CncManufacturingIssue issue = issues[index];
                var key = (issue.Severity, issue.Code);
                if (positions.TryGetValue(key, out int existing))
                {
                    // Tuples in a list are values, so the whole entry is replaced to bump its
                    // count.
                    grouped[existing] = (grouped[existing].Issue, grouped[existing].Count + 1);
                    continue;
                }

                positions.Add(key, grouped.Count);
                grouped.Add((issue, 1));
            }

            int displayed = Math.Min(grouped.Count, MaximumIssueGroups);
            for (int index = 0; index < displayed; index++)
            {
                var (issue, count) = grouped[index];
                string suffix = count == 1 ? issue.Message : $"{issue.Message} (+{count - 1} mục {issue.Code} khác)";
                AddRuntimeMessage(LevelOf(issue.Severity), suffix);
            }

            // When there are no more groups than the display limit, every issue has already been
            // reported.
            if (grouped.Count <= displayed)
            {
                return;
            }

            // For 12 groups, the last two with counts 4 and 1, this sums to 5 issues across 2
            // kinds.
            int omittedCount = 0;
            bool hasError = false;
            for (int index = displayed; index < grouped.Count; index++)
            {
                omittedCount += grouped[index].Count;
                // The summary is raised to Error if any hidden group is an error, so an error
                // never ends up only inside a warning.
                hasError |= grouped[index].Issue.Severity == CncManufacturingIssueSeverity.Error;
            }

            AddRuntimeMessage(
                hasError ? GH_RuntimeMessageLevel.Error : GH_RuntimeMessageLevel.Warning,
                $"… và {omittedCount} mục audit khác ({grouped.Count - displayed} loại); xem output Mfg.");
        }

        /// <summary>
        /// Any severity other than Error maps to a warning.
        /// </summary>
        private static GH_RuntimeMessageLevel LevelOf(CncManufacturingIssueSeverity severity) =>
            severity == CncManufacturingIssueSeverity.Error
                ? GH_RuntimeMessageLevel.Error
                : GH_RuntimeMessageLevel.Warning;

        /// <summary>
        /// Releases the file cache and every cached stage so a removed component holds no image or
        /// geometry.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _imageCache.Clear();
            _cachedImage = null;
            InvalidateResultCache();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Clears the result and every stage built from it in one step, so no later stage can
        /// outlive the data it came from.
        /// </summary>
        private void InvalidateResultCache()
        {
            _cachedResult = null;
            _cachedGenerationKey = null;
            _cachedManufacturing = null;
            _cachedManufacturingKey = null;
            _cachedDxf = null;
        }

        /// <summary>
        /// Compares the image to the last one seen and always records it as the new last image; the
        /// first call returns false because nothing was cached yet.
        /// </summary>
        private bool SameImageAsCached(GrayImage image)
        {
            // Fast path: the very same instance, still alive, needs no hashing.
            if (_cachedImage is not null && _cachedImage.TryGetTarget(out GrayImage? cachedImage) && ReferenceEquals(cachedImage, image))
            {
                return true;
            }

            // Otherwise the whole image is hashed, which costs one pass over every pixel.
            ulong hash = HashImage(image);
            bool same = _cachedImage is not null &&
                _cachedImageHash == hash && _cachedImageWidth == image.Width && _cachedImageHeight == image.Height;
            _cachedImage = new WeakReference<GrayImage>(image);
            _cachedImageHash = hash;
            _cachedImageWidth = image.Width;
            _cachedImageHeight = image.Height;
            return same;
        }

        /// <summary>
        /// FNV-1a style 64-bit hash over the raw bit pattern of each pixel value, row by row;
        /// unchecked lets the multiply wrap modulo 2^64.
        /// </summary>
        private static ulong HashImage(GrayImage image)
        {
            unchecked
            {
                ulong hash = 14695981039346656037;
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        // Using the bits rather than the double value means any change in a stored
                        // value, even in its last digit, changes the hash.
                        hash ^= (ulong)BitConverter.DoubleToInt64Bits(image[x, y]);
                        hash *= 1099511628211;
                    }
                }

                return hash;
            }
        }

        /// <summary>
        /// Property lists per options type, filled on first use so that reflection runs once for
        /// each type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> KeyProperties = new();

        /// <summary>
        /// Builds a text key such as "Gamma=1;Invert=False;…" from every public readable
        /// non-indexed property, sorted by ordinal name, so the order is stable between calls.
        /// </summary>
        private static string OptionsKey(object options)
        {
            var properties = KeyProperties.GetOrAdd(options.GetType(), type =>
                type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                    .OrderBy(p => p.Name, StringComparer.Ordinal)
                    .ToArray());
            var builder = new StringBuilder(512);
            foreach (PropertyInfo property in properties)
            {
                object? value = property.GetValue(options);
                builder.Append(property.Name).Append('=');
                // Doubles use round-trip format and invariant culture, so 0.1 and 0.1000001 give
                // different keys and a decimal comma in the system culture cannot change the key.
                builder.Append(value is double number
                    ? number.ToString("R", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture));
                builder.Append(';');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the multiplier from millimetres to the active document's model units, or 1 when
        /// there is no document, the scale is not positive and finite, or the lookup throws.
        /// </summary>
        private static double MillimetersToDocumentUnits()
        {
            try
            {
                RhinoDoc? document = RhinoDoc.ActiveDoc;
                if (document is not null)
                {
                    double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, document.ModelUnitSystem);
                    if (scale > 0 && !double.IsNaN(scale) && !double.IsInfinity(scale))
                    {
                        return scale;
                    }
                }
            }
            catch
            {
                // Fall back to millimetres when no Rhino document is available.
            }

            return 1;
        }

        /// <summary>
        /// Shared entry point for reading an image input as a GrayImage; on false, error holds the
        /// message to show and image is null.
        /// </summary>
        internal static bool TryReadGrayImage(
            IGH_DataAccess da, int index, out GrayImage? image, out string error,
            GrayImageFileCache? cache = null)
        {
            image = null;
            error = "Image rỗng hoặc không được hỗ trợ.";
            object? raw = null;
            if (!da.GetData(index, ref raw) || raw is null)
            {
                return false;
            }

            // A wrapped value is unwrapped first, so a wrapper that holds a GH_String is also
            // reduced to its text just below.
            if (raw is GH_ObjectWrapper { Value: object wrapped })
            {
                raw = wrapped;
            }
            if (raw is GH_String ghString)
            {
                raw = ghString.Value;
            }

            try
            {
                if (raw is string path)
                {
                    // With a cache, repeated reads of one path are served from it; without one,
                    // the file is decoded on every call.
                    image = cache is null ? BitmapGrayImageReader.ReadFile(path) : cache.Read(path);
                    return true;
                }

                // Any input that is not a path empties the cache, so a file image is not kept once
                // the input switches to a bitmap.
                cache?.Clear();
                if (raw is System.Drawing.Bitmap bitmap)
                {
                    image = BitmapGrayImageReader.Read(bitmap);
                    return true;
                }

                if (raw is System.Drawing.Image gdiImage)
                {
                    // Other GDI images are copied into a temporary Bitmap, which is disposed once
                    // the gray data has been read.
                    using var converted = new System.Drawing.Bitmap(gdiImage);
                    image = BitmapGrayImageReader.Read(converted);
                    return true;
                }
            }
            catch (Exception exception)
            {
                // Read failures become a message instead of an exception, so the solve can report
                // them as an error.
                error = "Không đọc được ảnh: " + exception.Message;
                return false;
            }

            // Reached for any input type that is neither text nor a GDI image.
            error = "Image phải là Bitmap, Image hoặc đường dẫn file.";
            return false;
        }

        /// <summary>
        /// Case-insensitive parse that first strips spaces and hyphens, so "random jitter" and
        /// "Random-Jitter" both give RandomJitter; IsDefined then rejects numeric text that matches
        /// no member.
        /// </summary>
        private static bool TryParseEnum<T>(string text, out T value) where T : struct
        {
            return Enum.TryParse(
                (text ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty),
                true,
                out value) && Enum.IsDefined(typeof(T), value);
        }

        protected override System.Drawing.Bitmap? Icon => Helpers.BitmapFromResource("Icons/ImageToCnc");

        /// <summary>
        /// Grasshopper identifies saved instances of the component by this GUID, so changing it
        /// breaks existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new("AA58796E-8E51-4FCA-BE3B-7BF826A33974");
    }
}
