/*
 * Grasshopper component that flattens a geometry tree and numbers each object as
 * Prefix-(Start+index). It outputs labels and text dots, and when Export fires it writes each
 * object to one file per format, to combined files, or to both. Optional engraving runs through a
 * scheduler: it cuts in the background and triggers a new solve when done, but an export run
 * finishes the remaining cuts on the spot, and Esc cancels the run. Layout modes 1–3 arrange the
 * parts only for the combined files and their preview outputs. A reference-keyed cache of the last
 * input lets unchanged objects skip rebuilding.
 */
using ObnoRix.GH.MetalDesign;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ObnoRix.GH
{
    /// <summary>
    /// Xuất từng object thành file riêng, tên đánh số theo index: Prefix + "-" + (Start + index).
    /// <para>
    /// Khắc nhãn (Engrave): nhãn được khắc lên mặt ngoài ống thẳng ở gần hai đầu, font nét đơn,
    /// chiều cao, sâu, bề rộng nét và khoảng cách tới đầu ống nhập bằng mm rồi tự đổi theo đơn vị
    /// tài liệu. File xuất ra mang ống đã khắc.
    /// </para><para>
    /// Vì việc phân tích hình học khá nặng, phần khắc chạy nền sau đổi đầu vào; Export khắc nốt
    /// lượt còn dở rồi mới renvabex. Bấm Esc trong lúc cắt thì hủy cả lượt xuất. Object không khắc
    /// được thì giữ nguyên geometry gốc.
    /// </para>
    /// </summary>
    public sealed class XExportNumbered : LicensedGHComponent
    {
        /// <summary>Trần số object trong một lượt xuất.</summary>
        private const int MaxObjectCount = 20000;

        /// <summary>
        /// Created lazily on the first solve and fed the Export value every solve. When Export is
        /// true but Fire returns false, the info reports the run as already done, so a held Export
        /// writes only once.
        /// </summary>
        private ActionLatch _exportLatch;

        /// <summary>
        /// Lives as long as the component. It is cancelled when the component is removed or its
        /// document unloads or closes, and its completion callback re-solves the component.
        /// </summary>
        private readonly PipeEngraveScheduler _engraver;

        // Đầu vào lượt trước cùng danh sách items dựng từ nó; object giống nhau (cùng tham
        // chiếu) được dùng lại kết quả cũ.
        private Grasshopper.Kernel.Types.IGH_GeometricGoo[] _itemSource;
        /// <summary>
        /// Kept with _itemStart so the whole cache is returned unchanged only when the numbering
        /// inputs also match.
        /// </summary>
        private string _itemPrefix;
        private int _itemStart;

        /// <summary>
        /// Parallel by index to _itemSource: entry i is the item built from _itemSource[i].
        /// </summary>
        private List<NumberedExportItem> _itemCache;

        public XExportNumbered()
          : base("XExport Numbered", "XEN",
              "Đánh số object theo index (CAY1-1, CAY1-2…), hiện dot nhãn, và xuất mỗi object "
              + "thành một file cùng tên. Hỗ trợ 3dm, step, stp, igs, iges, dwg. "
              + "Bật Engrave để khắc nhãn lên mặt ngoài ống ở hai đầu trước khi xuất. Output = 1/2 renvabex thêm file gộp (Prefix-ALL); "
              + "Layout 2/3 nối đuôi chi tiết trên cây phôi theo chuẩn máy cắt ống CNC: trục cây "
              + "trùng trục X (Y = 0, Z = 0), mỗi cây một tiết diện, "
              + "nhiều cây thì mỗi cây một file Prefix-ALL-1, -2…; "
              + "Whole Tube: mỗi file là một ống phôi cả cây (chi tiết là các đoạn cách nhau khe cắt, cuối cây là phần dư).",
              "ObnoRix", "Fabrication")
        {
            // Khắc nền xong thì giải lại để hiện ống đã khắc.
            _engraver = new PipeEngraveScheduler(
                () => RhinoApp.InvokeOnUiThread((Action)(() =>
                {
                    // The callback may arrive off the UI thread, so it is marshalled back. The
                    // null check skips it when the component is no longer in a document; a 5 ms
                    // scheduled solution then expires this component so the finished cuts appear.
                    OnPingDocument()?.ScheduleSolution(5, d => ExpireSolution(false));
                })));
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Stops background engraving first, so it does not keep cutting or schedule solutions
            // for a component that has left the document.
            _engraver.Cancel();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Other context changes, such as Loaded, leave background engraving running.
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close)
                _engraver.Cancel();
            base.DocumentContextChanged(document, context);
        }

        protected override void RegisterInputParams(GH_InputParamManager parameters)
        {
            // Tree access, but the tree is flattened in the solve, so numbering runs across all
            // branches in AllData order.
            parameters.AddGeometryParameter("Geometry", "G", "Mỗi object là một file.", GH_ParamAccess.tree);
            parameters.AddTextParameter("Directory", "DIR", "Thư mục đích. Chưa có thì tự tạo.", GH_ParamAccess.item);
            parameters.AddTextParameter("Prefix", "P",
                "Phần đầu của tên. Số thứ tự nối sau dấu gạch và tăng theo index: Prefix \"CAY1\" cho ra CAY1-1, CAY1-2, CAY1-3…",
                GH_ParamAccess.item, "CAY1");
            parameters.AddTextParameter("Formats", "F",
                "Phần mở rộng cần xuất, mỗi định dạng một file: 3dm, step, stp, igs, iges, dwg.",
                GH_ParamAccess.list);
            // Formats can be left empty here; they are fully checked only when an export actually
            // runs.
            parameters[3].Optional = true;
            parameters.AddBooleanParameter("Export", "E",
                "Bật để renvabex file. Phải tắt rồi bật lại mới renvabex lượt kế tiếp.",
                GH_ParamAccess.item, false);
            parameters.AddBooleanParameter("Engrave", "EG",
                "Khắc nhãn lên mặt ngoài ống thẳng, gần hai đầu ống (font nét đơn). File xuất mang ống đã khắc.",
                GH_ParamAccess.item, false);
            parameters.AddNumberParameter("Label Height", "LH",
                "Chiều cao chữ hoa, đo trên đường tâm nét (mm, tự đổi sang đơn vị tài liệu).",
                GH_ParamAccess.item, 7d);
            parameters.AddNumberParameter("Depth", "LD",
                "Độ sâu rãnh khắc, đo theo bán kính ống (mm).",
                GH_ParamAccess.item, 0.5);
            parameters.AddNumberParameter("Stroke", "LW",
                "Bề rộng nét khắc trên mặt ống, nở đều hai bên đường tâm nét (mm).", GH_ParamAccess.item, 1d);
            parameters.AddNumberParameter("End Offset", "LO",
                "Khoảng từ đầu ống tới mép nét khắc gần nhất (mm).", GH_ParamAccess.item, 15d);
            // Indices 5–9 are Engrave, Label Height, Depth, Stroke and End Offset. Export (4) has
            // a default instead.
            for (var i = 5; i <= 9; i++)
                parameters[i].Optional = true;

            parameters.AddIntegerParameter("Output", "OUT",
                "0 = mỗi chi tiết một file (như cũ). 1 = từng file + một file gộp Prefix-ALL. 2 = chỉ file gộp.",
                GH_ParamAccess.item, 0);
            // The cast relies on registration order: index 10 is Output. The named values let the
            // user pick a mode by name.
            var outputLists = (Param_Integer)parameters[10];
            outputLists.AddNamedValue("Từng file", 0);
            outputLists.AddNamedValue("Từng file + file gộp", 1);
            outputLists.AddNamedValue("Chỉ file gộp", 2);

            parameters.AddIntegerParameter("Layout", "LY",
                "Cách bày chi tiết trong file gộp (xem trước ở output Layout):\n"
                + "0 = giữ nguyên vị trí mô hình (KHÔNG nằm trên trục cây phôi).\n"
                + "1 = dàn hàng: trục chi tiết nằm theo X, mỗi chi tiết một hàng, cách nhau Gap.\n"
                + "2 = cây phôi theo số thứ tự: nối đuôi dọc trục X từ X = 0, tâm tiết diện tại Y = 0, Z = 0, cách nhau Gap (khe cắt), đầy Stock Length thì sang cây mới. Chi tiết khác tiết diện nằm cây khác. Nhiều cây thì mỗi cây một file gộp (Prefix-ALL-1, -2…), cây nào cũng trên trục X.\n"
                + "3 = cây phôi tiết kiệm: như 2 nhưng dài trước ngắn sau, nhét vào cây còn chỗ — ít phôi nhất.",
                GH_ParamAccess.item, 0);
            // Index 11 is Layout; the named values map 0–3 to NumberedLayoutMode in the same
            // order.
            var layouts = (Param_Integer)parameters[11];
            layouts.AddNamedValue("Giữ nguyên vị trí", 0);
            layouts.AddNamedValue("Dàn hàng", 1);
            layouts.AddNamedValue("Cây phôi theo số thứ tự", 2);
            layouts.AddNamedValue("Cây phôi tiết kiệm", 3);
            parameters.AddNumberParameter("Gap", "GAP",
                "Khoảng cách giữa hai chi tiết (Layout 1) hoặc khe cắt giữa hai chi tiết nối đuôi (Layout 2, 3), tính bằng mm.",
                GH_ParamAccess.item, 10);
            // 0 means unlimited. DescribeBars treats any stock length at or below the model
            // tolerance as unlimited.
            parameters.AddNumberParameter("Stock Length", "SL",
                "Chiều dài cây phôi cho Layout 2, 3, tính bằng mm. 0 = không giới hạn (tất cả trên một cây).",
                GH_ParamAccess.item, 6000);

            // Tùy chọn: Layout 0 và các file đơn lẻ vẫn chạy được mà không phải nhập.
            for (var i = 10; i <= 13; i++)
                parameters[i].Optional = true;
            parameters.AddIntegerParameter("Start Number", "S",
                "Số của object ĐẦU TIÊN; các object sau tăng dần 1. Start 11 với Prefix \"CAY1\" cho ra CAY1-11, CAY1-12… "
                + "— nối tiếp một lô đã xuất trước mà không trùng tên file.",
                GH_ParamAccess.item, 1);
            // Index 14 is Start Number; 15 (Whole Tube) follows, so every index used by GetData in
            // the solve stays fixed.
            parameters[14].Optional = true;
            parameters.AddBooleanParameter("Whole Tube", "WT",
                "Layout 2, 3: mỗi file gộp là MỘT ống phôi dài đúng Stock Length, đồng trục X (Y = 0, Z = 0) "
                + "— các chi tiết là các đoạn của ống, cách nhau khe cắt Gap, cuối cây là phần dư "
                + "(kiểu nhập cả cây của phần mềm máy cắt ống 3D). Đặt Gap bằng bề rộng mạch cắt. "
                + "Tắt = mỗi chi tiết một object riêng.",
                GH_ParamAccess.item, true);
            parameters[15].Optional = true;
        }

        /// <summary>
        /// Saved definitions find the component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("83B76803-8B22-4BE3-8EB5-48B033E42234");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XExportNumbered");

        protected override void RegisterOutputParams(GH_OutputParamManager parameters)
        {
            // Output indices 0–8 are written by SetDataList in the solve; Engraved (4), Label
            // Curves (5) and the layout outputs (6–8) stay empty unless that mode is on.
            parameters.AddTextParameter("Labels", "L", "Nhãn theo index, cùng thứ tự Geometry.", GH_ParamAccess.list);
            parameters.AddGeometryParameter("Dots", "D", "Dot nhãn đặt tại tâm mỗi object.", GH_ParamAccess.list);
            parameters.AddTextParameter("Files", "F", "Đường dẫn các file đã renvabex.", GH_ParamAccess.list);
            parameters.AddTextParameter("Information", "I", "Nhật ký từng file và lý do khi hỏng.", GH_ParamAccess.list);
            parameters.AddGeometryParameter("Engraved", "EG",
                "Object sau khi khắc (object không khắc được giữ nguyên), cùng thứ tự Labels.", GH_ParamAccess.list);
            parameters.AddCurveParameter("Label Curves", "LC",
                "Đường tâm nét chữ đã cuộn lên mặt ống.",
                GH_ParamAccess.list);
            parameters.AddGeometryParameter("Layout", "LY",
                "Chi tiết đã bày đúng như trong file gộp, cùng thứ tự Labels. Rỗng khi Layout = 0.",
                GH_ParamAccess.list);
            parameters.AddGeometryParameter("Layout Dots", "LD",
                "Dot nhãn tại chi tiết đã bày.", GH_ParamAccess.list);
            parameters.AddCurveParameter("Stock Bars", "SB",
                "Khung từng cây phôi (Layout 2, 3) — chỉ để xem, không renvabex vào file.",
                GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess dataAccess)
        {
            // With no geometry tree the solve stops before any output is set.
            if (!dataAccess.GetDataTree(0, out GH_Structure<IGH_GeometricGoo> geometry)) return;

            var directory = string.Empty;
            var rawPrefix = "CAY1";
            var formats = new List<string>();
            var export = false;
            // Directory is the only other input whose absence ends the solve; the rest fall back
            // to the defaults declared here.
            if (!dataAccess.GetData(1, ref directory)) return;
            dataAccess.GetData(2, ref rawPrefix);

            dataAccess.GetDataList(3, formats);
            dataAccess.GetData(4, ref export);

            var engrave = false;
            var labelHeight = 7d;
            var labelDepth = 0.5;
            var labelStroke = 1d;
            var labelEndOffset = 15d;
            dataAccess.GetData(5, ref engrave);
            dataAccess.GetData(6, ref labelHeight);
            dataAccess.GetData(7, ref labelDepth);
            dataAccess.GetData(8, ref labelStroke);
            dataAccess.GetData(9, ref labelEndOffset);

            // Cờ tùy chọn: thiếu thì giữ giá trị mặc định, thứ tự tham số luôn cố định.
            var output = 0;
            var layoutMode = 0;
            var gap = 10d;
            var stockLength = 6000d;
            dataAccess.GetData(10, ref output);
            dataAccess.GetData(11, ref layoutMode);
            dataAccess.GetData(12, ref gap);
            dataAccess.GetData(13, ref stockLength);

            var startNumber = 1;
            dataAccess.GetData(14, ref startNumber);
            var wholeTube = true;
            dataAccess.GetData(15, ref wholeTube);

            // Các kích thước nhập bằng mm; UnitScale(mm, model) = hệ số mm -> đơn vị tài liệu.
            var doc = RhinoDoc.ActiveDoc;
            // Converts mm inputs to model units. For a document in meters the factor is 0.001, so
            // a 7 mm label height becomes 0.007. With no active document the values are used as
            // given.
            var unitScale = doc != null
                ? RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem)
                : 1d;
            // Skips scaling when the factor is 1, non-positive or infinite, so a bad factor never
            // zeroes or blows up the sizes.
            if (unitScale != 1d && unitScale > 0d && !double.IsInfinity(unitScale))
            {
                labelHeight *= unitScale;
                labelDepth *= unitScale;
                labelStroke *= unitScale;
                labelEndOffset *= unitScale;
                gap *= unitScale;
                stockLength *= unitScale;
            }

            // Labels are built as prefix + "-" + number, so a negative start would produce a
            // double dash.
            if (startNumber < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Start Number phải từ 0 trở lên (số âm cho tên file kiểu CAY1--3).");
                return;
            }
            if (output < 0 || output > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Output chỉ nhận 0, 1 hoặc 2.");
                return;
            }
            if (layoutMode < 0 || layoutMode > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Layout chỉ nhận 0 tới 3.");
                return;
            }
            // Written as !(x >= 0) so that NaN, which fails every comparison, is rejected along
            // with negatives.
            if (!(gap >= 0) || !(stockLength >= 0) || double.IsInfinity(gap) || double.IsInfinity(stockLength))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Gap và Stock Length phải là số không âm.");
                return;
            }
            // Output 0 gives single files only, 1 gives both, and 2 gives combined files only.
            var toFiles = output != 2;
            var toCombined = output != 0;

            // Null entries are dropped before numbering, so index i here is what sets the number
            // Start + i.
            var source = geometry.AllData(true).OfType<IGH_GeometricGoo>().ToList();
            if (source.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Geometry đang rỗng.");
                return;
            }
            if (source.Count > MaxObjectCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Số object vượt giới hạn an toàn {MaxObjectCount:N0}.");
                return;
            }

            if (!NumberedExportEngine.TryNormalizePrefix(rawPrefix, out var safePrefix, out var prefixFailure))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, prefixFailure);
                return;
            }

            // layoutSource keeps the unengraved items, because items may be replaced by
            // ApplyEngraving below. The layout is computed from the original geometry and then
            // applied to the engraved items.
            var items = BuildItemsCached(source, safePrefix, startNumber);
            var layoutSource = items;
            dataAccess.SetDataList(0, items.Select(item => item.Label));
            // Invalid anchors yield null rather than being skipped, so Dots stays index-aligned
            // with Labels.
            dataAccess.SetDataList(1, items.Select(item => item.Anchor.IsValid
                ? GH_Convert.ToGeometricGoo(new TextDot(item.Label, item.Anchor))
                : null));

            // Items whose geometry could not be converted are counted but not removed, so later
            // labels keep their numbers.
            var emptyCount = items.Count(item => item.Geometry.Count == 0);
            if (emptyCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{emptyCount} object không chuyển đổi được sang geometry xuất file được; "
                    + "chúng vẫn giữ số thứ tự để nhãn phía sau không tụt bậc.");
            }

            var info = new List<string>();
            // Fire is called on every solve, including non-export ones, so the latch always sees
            // the current Export state.
            var exporting = (_exportLatch ??= CreateLatch()).Fire(dataAccess.Iteration, export);

            if (engrave)
            {
                var settings = new PipeEngraveSettings(
                    labelHeight, labelDepth, labelStroke, labelEndOffset,
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01, SmGh.UnitToMm);
                try
                {
                    // Invalid settings throw ArgumentException; the message becomes an error and
                    // nothing further is output.
                    PipeLabelEngraver.Validate(settings);
                }
                catch (ArgumentException ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                    return;
                }

                // Update returns one entry per object, and each entry's Index points back into
                // items.
                var entries = _engraver.Update(items, settings);
                // Only a run that will pass the directory and format checks cuts synchronously.
                // Otherwise engraving stays in the background and the export step later reports
                // the failure.
                if (exporting && FormatsAndDirectoryLookValid(directory, formats))
                {
                    bool finished;
                    try
                    {
                        // Finishes all pending cuts on this thread, polling Esc; a false result
                        // means the user cancelled.
                        finished = _engraver.CutNow(entries, GH_Document.IsEscapeKeyDown);
                    }
                    catch (Exception ex)
                    {
                        // Any cutting exception aborts the whole run before a single file is
                        // written.
                        Fail(dataAccess, info, ex.Message + " — chưa renvabex file nào.");
                        return;
                    }
                    if (!finished)
                    {
                        Fail(dataAccess, info,
                            "Đã hủy khắc bằng Esc — chưa renvabex file nào. Bấm Export lại để tiếp tục (ống đã khắc được giữ lại).");
                        return;
                    }
                    // Re-reads the entries so the cuts completed by CutNow are picked up by
                    // ApplyEngraving.
                    entries = _engraver.Refresh(entries);
                }
                else
                {
                    // When the background work finishes, the constructor's callback re-solves the
                    // component, and Update then returns the finished cuts.
                    _engraver.StartBackground(entries);
                }

                items = ApplyEngraving(items, entries, info, exporting);
                // Items without exactly one geometry give null, keeping Engraved aligned with
                // Labels.
                dataAccess.SetDataList(4, items.Select(item => item.Geometry.Count == 1
                    ? GH_Convert.ToGeometricGoo(item.Geometry[0])
                    : null));
                // The stroke curves are copied so downstream components cannot alter the plans
                // held by the scheduler.
                dataAccess.SetDataList(5, entries
                    .Where(e => e.Plan != null)
                    .SelectMany(e => e.Plan.Strokes)
                    .Select(c => c.DuplicateCurve()));
            }
            else
            {
                // With Engrave off, the scheduler's entries are dropped.
                _engraver.Clear();
            }

            var layout = (NumberedLayoutMode)layoutMode;
            var layoutItems = items;
            NumberedLayoutResult arranged = null;
            // Whole Tube matters only when combined files are written and the layout is a stock
            // layout (2 or 3).
            var tubeFiles = wholeTube && toCombined
                && (layout == NumberedLayoutMode.StockSequential
                    || layout == NumberedLayoutMode.StockSmart);

            if (layout != NumberedLayoutMode.AsIs)
            {
                // Bar lengths and placement come from the unengraved items in layoutSource, then
                // ApplyLayout moves the possibly engraved items by the same arrangement.
                arranged = NumberedLayout.Arrange(
                    layoutSource, layout, gap, stockLength,
                    RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01, SmGh.UnitToMm);
                layoutItems = NumberedExportEngine.ApplyLayout(items, arranged);
                dataAccess.SetDataList(6, layoutItems.Select(item => item.Geometry.Count == 1
                    ? GH_Convert.ToGeometricGoo(item.Geometry[0])
                    : null));
                dataAccess.SetDataList(7, layoutItems.Select(item => item.Anchor.IsValid
                    ? GH_Convert.ToGeometricGoo(new TextDot(item.Label, item.Anchor))
                    : null));
                // Bar outlines are preview output only; the export below uses layoutItems and
                // never these curves.
                dataAccess.SetDataList(8, arranged.Bars
                    .Where(bar => bar.Outline != null)
                    .Select(bar => bar.Outline));

                foreach (var warning in arranged.Warnings) Note(info, warning);
                // Passing null names when no combined file is written lets DescribeBars omit the
                // "→ file" part.
                DescribeBars(arranged, items,
                    toCombined ? NumberedExportEngine.CombinedNames(arranged, safePrefix) : null,
                    tubeFiles, info);
                if (!toCombined)
                    info.Add("Layout chỉ áp vào file gộp: đặt Output = 1 hoặc 2 để renvabex file gộp theo cách bày này.");
                // Gap is compared in model units against the layout's tolerance, so a gap too
                // small to separate the segments is flagged.
                if (tubeFiles && arranged.Gap <= arranged.Tolerance)
                    Note(info, "Whole Tube với Gap = 0: các đoạn chạm nhau, phần mềm máy cắt không thấy đường cắt tách chi tiết. Đặt Gap bằng bề rộng mạch cắt.");
            }
            else if (toCombined)
            {
                info.Add("Layout = 0: file gộp giữ nguyên vị trí mô hình, chi tiết KHÔNG nằm trên trục cây phôi. Máy cắt ống: chọn Layout 2 hoặc 3.");
            }

            // With Layout 0, arranged is null here and CombinedNames receives that null.
            var combinedNames = toCombined
                ? NumberedExportEngine.CombinedNames(arranged, safePrefix)
                : new List<string>();

            if (!exporting)
            {
                string summary;
                switch (combinedNames.Count)
                {
                    case 0:
                        summary = string.Empty;
                        break;
                    case 1:
                        // Example: one name "CAY1-ALL" with Output 1 and Whole Tube active reads
                        // "(từng file + file gộp CAY1-ALL = một ống phôi cả cây)".
                        summary = $" ({(toFiles ? "từng file + " : "")}file gộp {combinedNames[0]}{(tubeFiles ? " = một ống phôi cả cây" : "")})";
                        break;
                    default:
                        // With several names only the first and last are shown, e.g. "3 file gộp
                        // CAY1-ALL-1 … CAY1-ALL-3".
                        summary = $" ({(toFiles ? "từng file + " : "")}{combinedNames.Count} file gộp {combinedNames[0]} … {combinedNames[combinedNames.Count - 1]}, "
                            + (tubeFiles ? "mỗi cây phôi một file = một ống phôi cả cây)" : "mỗi cây phôi một file)");
                        break;
                }
                // Export true but not firing means this press has already written its files.
                info.Add(export
                    ? "Đã renvabex xong lượt này. Tắt rồi bật Export để renvabex lại."
                    : $"Sẵn sàng renvabex {items.Count - emptyCount:N0} object" + summary + ". Bật Export để bắt đầu.");
                dataAccess.SetDataList(3, info);
                return;
            }

            // The full format check runs only when files are about to be written; preview solves
            // skip it.
            if (!NumberedExportEngine.TryNormalizeFormats(formats, out var extensions, out var formatFailure))
            {
                Fail(dataAccess, info, formatFailure);
                return;
            }
            // May create the directory, so it runs only after the format check has passed.
            if (!NumberedExportEngine.TryPrepareDirectory(directory, out var fullDirectory, out var directoryFailure))
            {
                Fail(dataAccess, info, directoryFailure);
                return;
            }

            var writable = items.Where(item => item.Geometry.Count > 0).ToArray();
            if (writable.Length == 0)
            {
                Fail(dataAccess, info, "Không có object nào hợp lệ để renvabex.");
                return;
            }

            // Path lengths for single and combined names are checked together before anything is
            // written, so a too-long path fails the whole run rather than leaving it half done.
            var singleNames = toFiles
                ? writable.Select(item => item.Label)
                : Enumerable.Empty<string>();
            if (!NumberedExportEngine.TryCheckPathLengths(
                    singleNames.Concat(combinedNames), fullDirectory, extensions, out var pathFailure))
            {
                Fail(dataAccess, info, pathFailure);
                return;
            }

            var outcome = new NumberedExportOutcome();
            if (toFiles)
            {
                // The single-file export also polls Esc; its counts and log merge with the
                // combined results.
                Merge(outcome, NumberedExportEngine.Export(
                    writable, fullDirectory, extensions, RhinoDoc.ActiveDoc, GH_Document.IsEscapeKeyDown));
            }
            if (toCombined)
            {
                var groupNotes = new List<string>();
                // Each yielded group becomes one combined file, with its own name, content and
                // block flag. Notes are gathered during enumeration and logged afterwards.
                foreach (var file in NumberedExportEngine.CombinedGroups(layoutItems, arranged, safePrefix, tubeFiles, groupNotes))
                {
                    Merge(outcome, NumberedExportEngine.ExportCombined(
                        file.Items, fullDirectory, file.Name, extensions, RhinoDoc.ActiveDoc, file.Content, file.AsBlock));
                }
                foreach (var note in groupNotes) Note(info, note);
            }

            // Example: 4 writable objects, 2 formats, Output 1 with one combined name gives 4×2 +
            // 1×2 = 10, shown as "n/10 files".
            var expected = (toFiles ? writable.Length * extensions.Length : 0) + combinedNames.Count * extensions.Length;
            dataAccess.SetDataList(2, outcome.Files);
            info.Add(outcome.Failed == 0
                ? $"Đã renvabex {outcome.Files.Count:N0} file cho {writable.Length:N0} object vào {fullDirectory}"
                : $"Renvabex được {outcome.Files.Count:N0} file, HỎNG {outcome.Failed:N0}. Thư mục: {fullDirectory}");
            info.AddRange(outcome.Log);
            if (outcome.Failed > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"{outcome.Failed:N0} file không renvabex được; xem output Information.");
            dataAccess.SetDataList(3, info);
            Message = $"{outcome.Files.Count}/{expected} files";
        }

        /// <summary>Dựng danh sách items có nhớ đầu vào, thời gian mỗi lượt tỷ lệ với số object đổi.</summary>
        private List<NumberedExportItem> BuildItemsCached(
            List<IGH_GeometricGoo> source, string safePrefix, int startNumber)
        {
            // Fast path: same count, start and prefix, and every element the very same reference,
            // so the cached list instance is returned as is.
            if (_itemCache != null
                && _itemSource != null
                && _itemSource.Length == source.Count
                && _itemStart == startNumber
                && string.Equals(_itemPrefix, safePrefix, System.StringComparison.Ordinal))
            {
                var identical = true;
                for (var i = 0; i < source.Count && identical; i++)
                    identical = ReferenceEquals(_itemSource[i], source[i]);
                if (identical) return _itemCache;
            }

            // Keys compare by reference, so a distinct object that merely equals an old one is
            // rebuilt. TryAdd keeps the first entry when one object appeared twice.
            var previous = new Dictionary<IGH_GeometricGoo, NumberedExportItem>(
                ReferenceEqualityComparer.Instance);
            if (_itemCache != null && _itemSource != null)
                for (var i = 0; i < _itemSource.Length && i < _itemCache.Count; i++)
                {
                    var goo = _itemSource[i];
                    if (goo != null) previous.TryAdd(goo, _itemCache[i]);
                }

            List<NumberedExportItem> built;
            // With nothing cached, everything is built in one call.
            if (previous.Count == 0)
            {
                built = NumberedExportEngine.BuildItems(source, safePrefix, startNumber);
            }
            else
            {
                built = new List<NumberedExportItem>(source.Count);
                for (var i = 0; i < source.Count; i++)
                {
                    // The label always comes from the new index. Example: old input [A, B, C] and
                    // new input [B, C, D] with prefix P and start 1 reuse the geometry of B and C
                    // as P-1 and P-2, and only D is built, as P-3.
                    var label = $"{safePrefix}-{startNumber + i}";
                    var goo = source[i];
                    // Remove makes each old entry reusable once; a repeated reference in the new
                    // input gets built fresh the second time.
                    if (goo != null && previous.Remove(goo, out var kept))
                        built.Add(new NumberedExportItem(label, kept.Geometry, kept.Anchor));
                    else
                        built.Add(NumberedExportEngine.BuildItems(
                            new IGH_GeometricGoo[] { goo }, safePrefix, startNumber + i)[0]);
                }
            }

            _itemCache = built;
            // A copy of the input list is stored, so later changes to source do not affect the
            // next comparison.
            _itemSource = source.ToArray();
            _itemPrefix = safePrefix;
            _itemStart = startNumber;
            return _itemCache;
        }

        /// <summary>
        /// Adds the file list and log of a partial export to the running outcome and sums their
        /// failure counts.
        /// </summary>
        private static void Merge(NumberedExportOutcome into, NumberedExportOutcome part)
        {
            into.Files.AddRange(part.Files);
            into.Log.AddRange(part.Log);
            into.Failed += part.Failed;
        }

        /// <summary>Nhật ký file gộp: mỗi cây tiết diện nào, nằm cây nào, còn dư bao nhiêu, và
        /// tên file. Nối đuôi mà không nói file nào là tiết diện nào thì người xuất CNC không
        /// biết "CAY1-ALL-2" là gì.</summary>
        private static void DescribeBars(
            NumberedLayoutResult layout, List<NumberedExportItem> items,
            List<string> files, bool tubeFiles, List<string> info)
        {
            // Layout with no bars adds nothing to the log.
            if (layout.Bars.Count == 0) return;

            var stock = layout.StockLength;
            var unlimited = stock <= layout.Tolerance;
            // Bars without a profile are listed as "?". Distinct names decide whether the
            // split-by-profile note is added.
            var profiles = layout.Bars
                .Select(bar => bar.Profile?.Name ?? "?")
                .Distinct()
                .ToList();
            info.Add(unlimited
                ? $"Xếp nối đuôi, {layout.Bars.Count:N0} cây (mỗi tiết diện một cây)."
                : $"Cần {layout.Bars.Count:N0} cây phôi {stock:0.##}.");

            if (profiles.Count > 1)
                info.Add($"{profiles.Count} tiết diện khác nhau ({string.Join(", ", profiles)}): một cây phôi chỉ một tiết diện nên tách cây theo tiết diện.");

            info.Add(layout.Bars.Count > 1
                ? "Preview dàn các cây cách nhau theo Y để nhìn; trong file, cây nào cũng nằm trên trục X (Y = 0, Z = 0)."
                : "Trục cây phôi trùng trục X (Y = 0, Z = 0), chi tiết đầu bắt đầu tại X = 0.");

            if (tubeFiles)
                info.Add($"Whole Tube: mỗi file gộp là MỘT ống phôi{(unlimited ? "" : $" dài {stock:0.##}")} — các chi tiết là các đoạn "
                    + $"cách nhau khe cắt {layout.Gap:0.###}{(unlimited ? "" : ", cuối cây là phần dư")}. Vị trí @X tính từ đầu cây.");

            for (var b = 0; b < layout.Bars.Count; b++)
            {
                var bar = layout.Bars[b];
                // Offsets are measured from the bar start. Example: lengths 1200 and 800 with gap
                // 10 log @0 and @1210.
                var startX = 0d;
                var offsets = new List<string>(bar.Items.Count);
                foreach (var idx in bar.Items)
                {
                    offsets.Add($"{items[idx].Label} @{startX:0.#} ({layout.Lengths[idx]:0.#})");
                    startX += layout.Lengths[idx] + layout.Gap;
                }
                var detail = string.Join(", ", offsets);
                var leftover = unlimited
                    ? string.Empty
                    : $", dư {Math.Max(0d, stock - bar.Used - layout.Gap):0.##}";
                // File names are matched to bars by position; a bar beyond the name list gets no
                // path.
                var path = files != null && b < files.Count ? " → " + files[b] : string.Empty;
                info.Add($"Cây {bar.Number} [{bar.Profile?.Name ?? "?"}]{path}: dùng {bar.Used:0.##}{leftover} — {detail}");
            }
        }

        /// <summary>
        /// Quick check for choosing synchronous cutting. It does not create the directory or keep
        /// the parsed formats.
        /// </summary>
        private static bool FormatsAndDirectoryLookValid(string directory, List<string> formats)
            => !string.IsNullOrWhiteSpace(directory)
               && NumberedExportEngine.TryNormalizeFormats(formats, out _, out _);

        /// <summary>Ghép kết quả khắc vào danh sách dùng để renvabex file. Object không khắc được
        /// giữ nguyên geometry gốc.</summary>
        private List<NumberedExportItem> ApplyEngraving(
            List<NumberedExportItem> items, List<PipeEngraveScheduler.Entry> entries,
            List<string> info, bool exporting)
        {
            // Built in entry order, with each entry mapping back to items through entry.Index.
            var engraved = new List<NumberedExportItem>(items.Count);
            var done = 0;
            var pending = 0;
            var failed = 0;
            foreach (var entry in entries)
            {
                var item = items[entry.Index];
                // A finished cut replaces the object with a single copied Brep, keeping its label
                // and anchor.
                if (entry.Cut != null)
                {
                    engraved.Add(new NumberedExportItem(
                        item.Label, new GeometryBase[] { entry.Cut.Brep.DuplicateBrep() }, item.Anchor));
                    done++;
                    foreach (var warning in entry.Cut.Warnings) Note(info, item.Label + ": " + warning);
                    continue;
                }
                // Unfinished or failed entries keep the original item. An error counts as failed,
                // a plan without a cut counts as pending, and an entry with neither is in neither
                // count.
                engraved.Add(item);
                if (entry.Error != null)
                {
                    failed++;
                    Note(info, item.Label + ": không khắc — " + entry.Error);
                }
                else if (entry.Plan != null)
                    pending++;
            }
            // Scheduler-wide progress, shown only while background cutting is running.
            var (progressDone, progressTotal) = _engraver.Progress;
            var prefix = $"Khắc nhãn: xong {done:N0}/{items.Count:N0}";
            if (pending > 0)
            {
                prefix += _engraver.Running
                    ? $", đang khắc nền {pending:N0} ống ({progressDone}/{progressTotal})"
                    : $", chờ khắc {pending:N0}";
            }
            if (failed > 0) prefix += $", không khắc được {failed:N0}";
            // Inserted at the front so the engraving summary heads the Information list, with the
            // pending note right after it.
            info.Insert(0, prefix + ".");
            if (pending > 0)
            {
                info.Insert(1, "Đường tâm nét (Label Curves) đã hiện; ống có rãnh sẽ tự hiện khi khắc nền xong. Bấm Export lúc nào cũng được — Export khắc nốt rồi mới renvabex.");
            }

            // A trailing ellipsis marks that background cuts are still pending.
            Message = pending > 0 ? $"khắc {done}/{items.Count}…" : $"khắc {done}/{items.Count}";
            // The warning is raised only on an export run, where unengraved objects are actually
            // written.
            if (exporting && failed > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{failed:N0} object xuất ra CHƯA khắc nhãn; xem Information.");
            return engraved;
        }

        /// <summary>Renvabex vào thông điệp cảnh báo và nhật ký đồng thời.</summary>
        private void Note(List<string> info, string message)
        {
            // Shows the message on the component and also logs it to the Information output.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            info.Add(message);
        }

        private void Fail(IGH_DataAccess dataAccess, List<string> info, string message)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, message);
            info.Add(message);
            // Sets Information right away because every caller returns straight after Fail.
            dataAccess.SetDataList(3, info);
        }
    }
}
