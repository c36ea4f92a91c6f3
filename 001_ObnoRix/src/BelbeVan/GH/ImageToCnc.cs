/*
 * Turns a grayscale reading of an image into a 2D CNC cut pattern inside a Grasshopper component.
 * One solve does these steps in order: it reads the image and forty-four further inputs, copies
 * them onto ImageCncOptions, and parses the text choices into enums. It then runs
 * ImageCncEngine.Generate followed by ImageCncManufacturingValidator.Analyze; the audit must come
 * second because the curve lists are emitted in its cut order. Geometry, a text report, a raster
 * preview, the audit summary and, when allowed, a DXF string go to eleven outputs. A failure
 * before the outputs are written stops the solve with an error message and writes no outputs.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Threading;
using ToolCore.ImageCnc;
using ToolCore.RhinoImageCnc;
using ToolCore.WindowsImageCnc;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// Parameter indices are fixed by registration order, so SolveLicensedInstance reads and writes
    /// every input and output by those numbers.
    /// </summary>
    public class ImageToCnc : LicensedGHComponent
    {
        /// <summary>
        /// The last two arguments place the component in the ObnoRix tab under the Image panel.
        /// </summary>
        public ImageToCnc()
          : base("Image To CNC", "ImgCNC",
                 "Chuyển ảnh thành đường cắt CNC 2D với nhiều kiểu lỗ, layout và hàng rào gia công.",
                 "ObnoRix", "Image") { }

        /// <summary>
        /// Declares inputs 0 to 44. Each position is the index later passed to da.GetData, so
        /// inserting, removing or reordering a parameter shifts every read after it and must be
        /// matched in SolveLicensedInstance.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Generic access lets a Bitmap, another System.Drawing image or a file path string all
            // arrive here; TryReadGrayImage sorts them out.
            p.AddGenericParameter("Image", "Img", "Bitmap/Image hoặc đường dẫn PNG/JPG/BMP.", GH_ParamAccess.item);
            // The ranges in these descriptions are only text: the component passes the numbers on
            // without clamping them, except Preview Width.
            p.AddNumberParameter("Width", "W", "Chiều rộng tấm (mm).", GH_ParamAccess.item, 200.0);
            p.AddNumberParameter("Height", "H", "Chiều cao tấm (mm).", GH_ParamAccess.item, 200.0);
            p.AddNumberParameter("Pitch X", "PX", "Bước lưới X (mm).", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Pitch Y", "PY", "Bước lưới Y (mm).", GH_ParamAccess.item, 5.0);
            // Layout, Shape, Fit, Pattern and Process are free text parsed by TryParseEnum, which
            // ignores case, spaces and hyphens, so "random jitter" matches RandomJitter.
            p.AddTextParameter("Layout", "Grid", "Rectangular, Staggered, Hexagonal, RandomJitter, Radial hoặc Spiral.", GH_ParamAccess.item, "Rectangular");
            p.AddTextParameter("Shape", "Shape", "Circle, Square, RoundedSquare, Diamond, Triangle, Hexagon, Slot hoặc Ellipse.", GH_ParamAccess.item, "Circle");
            p.AddTextParameter("Fit", "Fit", "Stretch, Fit hoặc Fill.", GH_ParamAccess.item, "Fill");
            p.AddNumberParameter("Min Size", "Min", "Kích thước nhỏ nhất; nhỏ hơn sẽ bỏ qua (mm).", GH_ParamAccess.item, 0.8);
            p.AddNumberParameter("Max Size", "Max", "Kích thước bao lớn nhất (mm).", GH_ParamAccess.item, 4.0);
            p.AddNumberParameter("Min Web", "Web", "Bề rộng vật liệu tối thiểu giữa các ô (mm).", GH_ParamAccess.item, 0.8);
            p.AddNumberParameter("Edge Margin", "Edge", "Khoảng cách an toàn tới mép tấm (mm).", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Open Ratio", "Open", "Mức diện tích mở tối đa 0..0.95.", GH_ParamAccess.item, 0.72);
            p.AddNumberParameter("Gamma", "G", "Gamma điều chỉnh sắc độ; 1 = giữ nguyên.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Contrast", "C", "Độ tương phản -1..4.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Invert", "Inv", "Đảo ánh xạ sáng/tối.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Angle", "A", "Góc xoay hình lỗ (độ).", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Aspect", "AR", "Tỷ lệ dài/rộng cho Slot và Ellipse.", GH_ParamAccess.item, 2.5);
            // Run sits at index 18, between Aspect and Pattern, and is the first input read in the
            // solve.
            p.AddBooleanParameter("Run", "Run", "True để sinh hình học.", GH_ParamAccess.item, true);
            p.AddTextParameter("Pattern", "Pattern", "Cells, VerticalStripes, HorizontalStripes, WaveVertical hoặc WaveHorizontal.", GH_ParamAccess.item, "Cells");
            p.AddNumberParameter("Brightness", "Bright", "Độ sáng -1..1.", GH_ParamAccess.item, 0.0);
            p.AddIntegerParameter("Blur", "Blur", "Bán kính blur theo pixel 0..25.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Binary Threshold", "Threshold", "-1 để tắt; 0..1 để chuyển ảnh đen trắng.", GH_ParamAccess.item, -1.0);
            p.AddIntegerParameter("Posterize", "Levels", "0 để tắt; 2..32 mức sắc độ.", GH_ParamAccess.item, 0);
            p.AddBooleanParameter("Flip Horizontal", "FlipX", "Lật ảnh theo chiều ngang.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Flip Vertical", "FlipY", "Lật ảnh theo chiều dọc.", GH_ParamAccess.item, false);
            p.AddIntegerParameter("Image Rotation", "Rot90", "Số lần xoay ảnh 90 độ theo chiều kim đồng hồ.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Jitter", "Jitter", "Độ lệch ngẫu nhiên 0..1 cho RandomJitter.", GH_ParamAccess.item, 0.35);
            p.AddIntegerParameter("Random Seed", "Seed", "Seed cố định để kết quả jitter tái lập.", GH_ParamAccess.item, 12345);
            p.AddNumberParameter("Stripe Step", "Step", "Bước lấy mẫu dọc stripe/wave (mm).", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Wave Amplitude", "WaveA", "Biên độ sóng (mm).", GH_ParamAccess.item, 2.0);
            p.AddNumberParameter("Wave Length", "WaveL", "Bước sóng (mm).", GH_ParamAccess.item, 30.0);
            p.AddIntegerParameter("Preview Width", "PreviewPx", "Chiều rộng bitmap preview; chiều cao theo tỷ lệ panel.", GH_ParamAccess.item, 800);
            p.AddTextParameter("Process", "Process", "Laser hoặc Punch.", GH_ParamAccess.item, "Laser");
            p.AddNumberParameter("Material Thickness", "Thick", "Chiều dày vật liệu (mm) cho manufacturing audit.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Kerf Width", "Kerf", "Bề rộng đường cắt laser (mm).", GH_ParamAccess.item, 0.15);
            p.AddNumberParameter("Minimum Segment", "MinSeg", "Độ dài đoạn contour tối thiểu (mm).", GH_ParamAccess.item, 0.05);
            p.AddBooleanParameter("Standard Punch Only", "StdPunch", "Từ chối contour cần khuôn riêng hoặc nibbling.", GH_ParamAccess.item, false);
            // Resolution Columns, Detail Boost, Detail Radius, Preview Width and DXF Decimals
            // start from literals in the solve rather than from ImageCncOptions; those literals
            // match the defaults registered here.
            p.AddIntegerParameter("Resolution Columns", "Res", "0 dùng Pitch X/Y; 10..1000 đặt số ô ngang và tự dùng ô vuông.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Detail Boost", "Detail", "Tăng chi tiết biên 0..4; dùng vừa phải để hình rõ hơn.", GH_ParamAccess.item, 0.0);
            p.AddIntegerParameter("Detail Radius", "DetailR", "Bán kính lấy chi tiết theo pixel 1..25.", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Hole Threshold", "HoleMin", "Bỏ lỗ có tone thấp hơn giá trị 0..1.", GH_ParamAccess.item, 0.02);
            p.AddIntegerParameter("Maximum Holes", "MaxHoles", "Giới hạn số lỗ; engine chọn theo chi tiết trên toàn panel.", GH_ParamAccess.item, 250000);
            // DXF Decimals is not an engine option; it becomes CoordinateDecimals of the
            // manufacturing options and is handed to both the audit and ToDxf.
            p.AddIntegerParameter("DXF Decimals", "DxfDec", "Số chữ số thập phân khi xuất DXF qua Rhino/CAM; 3..9, mặc định 6.", GH_ParamAccess.item, 6);
            // Emit DXF only gates output 10; the manufacturing audit runs either way.
            p.AddBooleanParameter("Emit DXF", "EmitDXF", "Bật để trả chuỗi DXF R12 đã audit; tắt để giảm tải khi chỉ cần curve.", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// Outputs 0 to 10; the SetData calls in the solve use these positions.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Panel", "Panel", "Biên tấm.");
            p.AddCurveParameter("Cut Curves", "Cuts", "Đường kín để cắt CNC.", GH_ParamAccess.list);
            p.AddPointParameter("Centers", "Pts", "Tâm của từng lỗ.", GH_ParamAccess.list);
            p.AddNumberParameter("Sizes", "Sizes", "Kích thước bao của từng lỗ (mm).", GH_ParamAccess.list);
            p.AddNumberParameter("Tones", "Tones", "Giá trị tone 0..1 của từng lỗ.", GH_ParamAccess.list);
            p.AddTextParameter("Report", "Info", "Số lượng, diện tích mở và hash hình học.");
            p.AddTextParameter("Warnings", "Warn", "Cảnh báo giới hạn hoặc hình học.", GH_ParamAccess.list);
            // Generic because it carries whatever ImageCncRasterRenderer.Render returns.
            p.AddGenericParameter("Preview", "Preview", "Bitmap đen trắng của pattern để xem hoặc lưu PNG/JPG/BMP/TIFF.");
            p.AddTextParameter("Manufacturing", "Mfg", "Kết quả audit, chiều dài cắt, pierce, rapid và yêu cầu khuôn.");
            // Set from the audit's CanExport flag, which also gates the DXF output.
            p.AddBooleanParameter("CAM Ready", "Ready", "True khi không có lỗi manufacturing; Review vẫn có thể xuất nhưng cần người vận hành duyệt.");
            p.AddTextParameter("DXF R12", "DXF", "Chuỗi DXF ASCII R12; chỉ có dữ liệu khi Emit DXF=True và audit không có lỗi.");
        }

        /// <summary>
        /// Computes one solution in this order: check Run, read the image, read the other inputs,
        /// fill and parse options, generate, audit, write outputs, then raise audit issues as
        /// runtime messages.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // Run is read before anything else, so a paused component skips image loading and
            // generation, only shows "Paused" and writes no outputs.
            bool run = true; da.GetData(18, ref run);
            if (!run) { Message = "Paused"; return; }
            GrayImage image;
            string imageError;
            // A reader that returns true with a null image also ends here; the message shown is
            // then the default one set at the start of TryReadGrayImage.
            if (!TryReadGrayImage(da, 0, out image, out imageError) || image == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, imageError);
                return;
            }
            // A fresh options object each solve supplies the starting values for the locals below,
            // which the GetData calls then overwrite with the input values.
            ImageCncOptions options = new ImageCncOptions();
            // Enum-backed choices start as member names via nameof, so these defaults parse back
            // exactly through TryParseEnum.
            string layout = nameof(CncLayoutKind.Rectangular), shape = nameof(CncShapeKind.Circle), fit = nameof(ImageFitMode.Fill), pattern = nameof(CncPatternKind.Cells), process = nameof(CncManufacturingProcess.Laser);
            double w = options.PanelWidthMm, h = options.PanelHeightMm, px = options.PitchXmm, py = options.PitchYmm,
                lo = options.MinFeatureSizeMm, hi = options.MaxFeatureSizeMm, web = options.MinimumWebMm, edge = options.EdgeMarginMm,
                open = options.MaximumOpenRatio, gamma = options.Gamma, contrast = options.Contrast, angle = options.RotationDegrees,
                aspect = options.ShapeAspect, brightness = options.Brightness, threshold = options.BinaryThreshold, jitter = options.Jitter, step = options.StripeSampleStepMm,
                amplitude = options.WaveAmplitudeMm, wavelength = options.WaveLengthMm, boost = 0.0, toneMin = options.ToneThreshold;
            bool invert = options.Invert, flipHorizontal = options.FlipHorizontal, flipVertical = options.FlipVertical;
            int blur = options.BlurRadiusPixels, levels = options.PosterizeLevels, rotation = options.ImageRotationQuarterTurns, seed = options.RandomSeed, resolution = 0,
                detailRadius = 2, maxHoles = options.MaxEntityCount, previewWidth = 800;
            int dxfDecimals = 6;
            bool emitDxf = false;
            double materialThickness = 1.0, kerf = 0.15, minimumSegment = 0.05;
            bool standardPunchOnly = false;
            // Index 18 is not read again here because Run was handled first.
            da.GetData(1, ref w); da.GetData(2, ref h); da.GetData(3, ref px); da.GetData(4, ref py);
            da.GetData(5, ref layout); da.GetData(6, ref shape); da.GetData(7, ref fit);
            da.GetData(8, ref lo); da.GetData(9, ref hi); da.GetData(10, ref web); da.GetData(11, ref edge);
            da.GetData(12, ref open); da.GetData(13, ref gamma); da.GetData(14, ref contrast); da.GetData(15, ref invert);
            da.GetData(16, ref angle); da.GetData(17, ref aspect); da.GetData(19, ref pattern);
            da.GetData(20, ref brightness); da.GetData(21, ref blur); da.GetData(22, ref threshold);
            da.GetData(23, ref levels); da.GetData(24, ref flipHorizontal); da.GetData(25, ref flipVertical);
            da.GetData(26, ref rotation); da.GetData(27, ref jitter); da.GetData(28, ref seed);
            da.GetData(29, ref step); da.GetData(30, ref amplitude); da.GetData(31, ref wavelength);
            da.GetData(32, ref previewWidth); da.GetData(33, ref process);
            da.GetData(34, ref materialThickness); da.GetData(35, ref kerf);
            da.GetData(36, ref minimumSegment); da.GetData(37, ref standardPunchOnly);
            da.GetData(38, ref resolution); da.GetData(39, ref boost); da.GetData(40, ref detailRadius);
            da.GetData(41, ref toneMin); da.GetData(42, ref maxHoles); da.GetData(43, ref dxfDecimals);
            da.GetData(44, ref emitDxf);
            // Values are copied onto options without any range check in this component.
            options.PanelWidthMm = w; options.PanelHeightMm = h; options.PitchXmm = px; options.PitchYmm = py;
            options.MinFeatureSizeMm = lo; options.MaxFeatureSizeMm = hi; options.MinimumWebMm = web; options.EdgeMarginMm = edge;
            options.MaximumOpenRatio = open; options.Gamma = gamma; options.Contrast = contrast; options.Invert = invert;
            options.RotationDegrees = angle; options.ShapeAspect = aspect; options.Brightness = brightness;
            options.BlurRadiusPixels = blur; options.BinaryThreshold = threshold; options.PosterizeLevels = levels;
            options.FlipHorizontal = flipHorizontal; options.FlipVertical = flipVertical; options.ImageRotationQuarterTurns = rotation;
            options.Jitter = jitter; options.RandomSeed = seed; options.StripeSampleStepMm = step;
            options.WaveAmplitudeMm = amplitude; options.WaveLengthMm = wavelength; options.ResolutionColumns = resolution;
            options.DetailBoost = boost; options.DetailRadiusPixels = detailRadius; options.ToneThreshold = toneMin; options.MaxEntityCount = maxHoles;
            CncLayoutKind layoutKind; CncShapeKind shapeKind; ImageFitMode fitMode; CncPatternKind patternKind;
            CncManufacturingProcess processKind;
            // Text choices are parsed one by one; the first invalid one stops the solve with its
            // own error before any generation work.
            if (!TryParseEnum(layout, out layoutKind)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Layout không hợp lệ. Xem tooltip input Layout."); return; }
            if (!TryParseEnum(shape, out shapeKind)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Shape không hợp lệ. Xem tooltip input Shape."); return; }
            if (!TryParseEnum(fit, out fitMode)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fit không hợp lệ. Dùng Stretch, Fit hoặc Fill."); return; }
            if (!TryParseEnum(pattern, out patternKind)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Pattern không hợp lệ. Xem tooltip input Pattern."); return; }
            options.Layout = layoutKind; options.Shape = shapeKind; options.FitMode = fitMode; options.Pattern = patternKind;
            // Process is parsed separately because it feeds the manufacturing options, not
            // ImageCncOptions.
            if (!TryParseEnum(process, out processKind))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Process không hợp lệ. Dùng Laser hoặc Punch.");
                return;
            }
            // Cut-order optimisation and inclusion of the panel boundary are always on here; the
            // text report prints PanelLast=True as a fixed label.
            ImageCncManufacturingOptions manufacturingOptions = new ImageCncManufacturingOptions
            {
                Process = processKind,
                MaterialThicknessMm = materialThickness,
                KerfWidthMm = kerf,
                MinimumSegmentLengthMm = minimumSegment,
                CoordinateDecimals = dxfDecimals,
                RequireStandardPunchTool = standardPunchOnly,
                OptimizeCutOrder = true,
                IncludePanelBoundary = true
            };
            ImageCncResult result;
            // default(CancellationToken) can never be cancelled, so generation always runs to
            // completion or throws.
            try { result = ImageCncEngine.Generate(image, options, default(CancellationToken)); }
            catch (Exception exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thể tạo pattern: " + exception.Message);
                return;
            }
            ImageCncManufacturingReport manufacturingReport;
            // The audit needs the finished result, so it runs only after Generate succeeds; an
            // exception here also stops the solve before any output is written.
            try { manufacturingReport = ImageCncManufacturingValidator.Analyze(result, manufacturingOptions); }
            catch (Exception exception)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Manufacturing audit thất bại: " + exception.Message);
                return;
            }
            // Capacity uses the primitive count, but the lists are filled by walking CutOrder.
            var curves = new List<Curve>(result.Primitives.Count);
            var points = new List<Point3d>(result.Primitives.Count);
            var sizes = new List<double>(result.Primitives.Count);
            var tones = new List<double>(result.Primitives.Count);
            // Walking CutOrder instead of Primitives puts curves in machining order and keeps the
            // four lists aligned: entry k of Cuts, Pts, Sizes and Tones is the same primitive. A
            // primitive whose index is not in CutOrder appears in none of them.
            for (int outputIndex = 0; outputIndex < manufacturingReport.CutOrder.Count; outputIndex++)
            {
                int primitiveIndex = manufacturingReport.CutOrder[outputIndex];
                var primitive = result.Primitives[primitiveIndex];
                curves.Add(RhinoImageCncAdapter.ToCurve(primitive));
                // Centres are placed on the world XY plane at z = 0.
                points.Add(new Point3d(primitive.Center.X, primitive.Center.Y, 0));
                sizes.Add(primitive.FeatureSizeMm);
                tones.Add(primitive.Tone);
            }
            // "P2" formats the open ratio as a percentage with two decimals, so 0.4567 prints as
            // roughly 45.67%, with the exact symbol spacing set by the current culture.
            string report = "Entities=" + result.Statistics.EntityCount +
                "; Open=" + result.Statistics.OpenAreaRatio.ToString("P2") +
                "; SkippedMin=" + result.Statistics.SkippedBelowMinimum +
                "; SkippedEdge=" + result.Statistics.SkippedOutsideMargin +
                "; Pruned=" + result.Statistics.SkippedEntityLimit +
                "; Hash=" + result.GeometryHash;
            // The panel outline is built from the result, not directly from the Width and Height
            // inputs.
            da.SetData(0, RhinoImageCncAdapter.CreatePanelBoundary(result));
            da.SetDataList(1, curves);
            da.SetDataList(2, points);
            da.SetDataList(3, sizes);
            da.SetDataList(4, tones);
            da.SetData(5, report);
            da.SetDataList(6, result.Warnings);
            // Example: Preview Width 800 on a 200 x 100 mm panel gives 800 x 400 pixels. An input
            // of 5000 is clamped to 4000. A 200 x 2000 mm panel at width 800 would need a height
            // of 8000, which is clamped to 4000, so very tall panels lose their aspect in the
            // preview.
            int previewWidthPixels = Math.Max(16, Math.Min(4000, previewWidth));
            // Height follows the panel ratio from the result, so preview pixels stay square unless
            // a clamp applies.
            int previewHeightPixels = Math.Max(16, Math.Min(4000, (int)Math.Round(previewWidthPixels * result.PanelHeightMm / result.PanelWidthMm)));
            da.SetData(7, ImageCncRasterRenderer.Render(result, previewWidthPixels, previewHeightPixels, false));
            // The "0.#" format rounds lengths to one decimal and drops a trailing zero, so 1234.56
            // prints as 1234.6 and 80.0 prints as 80.
            string manufacturingText = manufacturingReport.Process + "/" + manufacturingReport.Readiness +
                "; Errors=" + manufacturingReport.ErrorCount +
                "; Warnings=" + manufacturingReport.WarningCount +
                "; Cut=" + manufacturingReport.TotalCutLengthMm.ToString("0.#") + "mm" +
                "; Pierces=" + manufacturingReport.PierceCount +
                "; RapidSaved=" + manufacturingReport.RapidTravelSavingMm.ToString("0.#") + "mm" +
                "; StandardPunch=" + manufacturingReport.StandardPunchEntityCount +
                "; CustomTool=" + manufacturingReport.CustomToolEntityCount +
                "; PanelLast=True";
            da.SetData(8, manufacturingText);
            // CanExport is written even when Emit DXF is off, so downstream logic can gate its own
            // export on it.
            da.SetData(9, manufacturingReport.CanExport);
            // The DXF is built only when requested and allowed by the audit; in every other case
            // output 10 still receives an empty string, so it always holds a string after a
            // completed solve.
            if (emitDxf && manufacturingReport.CanExport)
            {
                try
                {
                    ImageCncManufacturingReport exportReport;
                    // ToDxf gets the same manufacturing options as the audit, so process, kerf and
                    // coordinate decimals match what was checked.
                    string dxf = ImageCncExport.ToDxf(result, manufacturingOptions, out exportReport);
                    da.SetData(10, dxf);
                }
                catch (Exception exception)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thể tạo DXF R12: " + exception.Message);
                    // A DXF failure is reported and clears only this output; the geometry and
                    // reports already written stay.
                    da.SetData(10, string.Empty);
                }
            }
            else
            {
                da.SetData(10, string.Empty);
            }
            // Audit issues become runtime messages only after all outputs are written, so an error
            // flags the component without removing geometry. Any severity other than Error is
            // shown as a warning.
            for (int issueIndex = 0; issueIndex < manufacturingReport.Issues.Count; issueIndex++)
            {
                CncManufacturingIssue issue = manufacturingReport.Issues[issueIndex];
                AddRuntimeMessage(issue.Severity == CncManufacturingIssueSeverity.Error ? GH_RuntimeMessageLevel.Error : GH_RuntimeMessageLevel.Warning, issue.Message);
            }
            // The component badge shows the entity count from the engine statistics.
            Message = result.Statistics.EntityCount.ToString();
        }

        /// <summary>
        /// Converts the input at the given index to a GrayImage. It accepts a GH_ObjectWrapper, a
        /// GH_String, a plain string path, a Bitmap or another System.Drawing.Image. For anything
        /// else it returns false with a user-facing message. It uses only its arguments, no
        /// component state.
        /// </summary>
        internal static bool TryReadGrayImage(IGH_DataAccess da, int index, out GrayImage image, out string error)
        {
            // Both out parameters are set up front, so every return path leaves them assigned; the
            // default message covers empty input.
            image = null;
            error = "Image rỗng hoặc không được hỗ trợ.";
            object raw = null;
            // Missing data or a null value returns false with the default message.
            if (!da.GetData(index, ref raw) || raw == null) return false;
            var wrapper = raw as GH_ObjectWrapper;
            // One wrapper layer is unwrapped; a wrapper holding null stays as the wrapper and
            // falls through the type checks below.
            if (wrapper != null && wrapper.Value != null) raw = wrapper.Value;
            var path = raw as GH_String;
            // Grasshopper text is reduced to its string so the path branch below sees it.
            if (path != null) raw = path.Value;
            try
            {
                // Any string is treated as a file path; exceptions from reading it land in the
                // catch below.
                if (raw is string text)
                {
                    image = BitmapGrayImageReader.ReadFile(text);
                    return true;
                }
                // Bitmap is tested before Image because Bitmap derives from Image; reversing the
                // checks would send every bitmap through the copying path.
                if (raw is System.Drawing.Bitmap bitmap)
                {
                    image = BitmapGrayImageReader.Read(bitmap);
                    return true;
                }
                if (raw is System.Drawing.Image drawingImage)
                {
                    // Other Image types, such as a Metafile, are drawn into a temporary Bitmap
                    // that is disposed once the gray image has been read.
                    using (System.Drawing.Bitmap copy = new System.Drawing.Bitmap(drawingImage))
                    {
                        image = BitmapGrayImageReader.Read(copy);
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                // Replaces the default message with the reader's exception text.
                error = "Không đọc được ảnh: " + exception.Message;
                return false;
            }
            // Reached only for a non-null value of an unsupported type.
            error = "Image phải là Bitmap, Image hoặc đường dẫn file.";
            return false;
        }

        /// <summary>
        /// Shared parser for all five text choices.
        /// </summary>
        static bool TryParseEnum<T>(string text, out T value) where T : struct
        {
            // Null becomes empty, which fails to parse. Spaces and hyphens are stripped, then the
            // name is matched case-insensitively, so "Rounded-Square" becomes "RoundedSquare" and
            // "staggered" matches Staggered.
            string normalized = (text ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
            return Enum.TryParse(normalized, true, out value);
        }

        protected override System.Drawing.Bitmap Icon => BelbeVan.Helps.Helpers.BitmapFromResource("Icons/ImageToCnc");
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// constant for existing files to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AA58796E-8E51-4FCA-BE3B-7BF826A33974");
    }
}
