/*
 * A Grasshopper component that reads closed box-section bar Breps and layout options, passes them
 * to BoxBarDrawingEngine.Run, and spreads the returned cells and per-bar data over thirteen
 * outputs, the last one holding number dots. When a Rhino document is open, each cell's dimension
 * specs become real Rhino annotations through DrawingDimensionFactory. Without a document, the
 * engine's own line-and-text dimensions are output and dimension labels stay in Texts. Labels and
 * dots gathered during a solve are kept in two instance lists that are cleared in
 * BeforeSolveInstance. The viewport preview, clipping box, text baking and the Bake Dot button all
 * read those lists, so they only reflect the most recent solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils;
using Label = BelbeVan.Utils.BoxBarDrawingEngine.Label;
using TextAlign = BelbeVan.Utils.BoxBarDrawingEngine.TextAlign;

namespace BelbeVan.GH
{
    /// <summary>
    /// Generate a production drawing for rectangle / square box-section bars with oblique cut ends,
    /// at any position and orientation in 3D. Each bar is viewed along the normal of its largest face
    /// with the long edge horizontal, visible and hidden lines, overall length, edge lengths, miter
    /// angles and cut sizes per end; an oblique end adds a side-face view. Bars are laid out in an
    /// equal-cell grid, and identical bars (rotation allowed, mirror images not) share one cell with
    /// their count.
    /// </summary>
    public partial class BoxBarDrawing : LicensedGHComponent
    {
        private const string PreviewFont = "Arial";
        /// <summary>
        /// Preview colour for labels flagged IsDimension, used only while the component is not
        /// selected.
        /// </summary>
        private static readonly Color DimensionColour = Color.FromArgb(0, 90, 200);

        /// <summary>
        /// Labels that went to the Texts output in this solve, across all iterations, kept for
        /// DrawViewportWires, ClippingBox and BakeGeometry.
        /// </summary>
        private readonly List<Label> _previewTexts = new List<Label>();
        /// <summary>
        /// Dots from every iteration of the current solve, read by BakeDots when the button is
        /// pressed.
        /// </summary>
        private readonly List<TextDot> _dots = new List<TextDot>();

        public BoxBarDrawing()
            : base("Box Bar Drawing", "BoxDraw",
                   "Bản vẽ sản xuất cho thanh định hình hộp (vuông / chữ nhật, rỗng hoặc đặc) cắt vát\n" +
                   "hai đầu, nằm ở vị trí và hướng bất kỳ trong 3D.\n" +
                   "Mỗi thanh chiếu vào MẶT LỚN NHẤT (nhìn theo pháp tuyến của nó), cạnh dài nằm ngang;\n" +
                   "nét thấy + nét khuất. Renvabex chiều dài tổng, chiều dài cạnh, góc vát và kích thước vát\n" +
                   "từng đầu; đầu cắt nghiêng thì thêm hình chiếu mặt cạnh. Xếp vào lưới ô bằng nhau;\n" +
                   "thanh giống hệt nhau (kể cả xoay, KHÔNG kể ảnh gương) gom một ô kèm số lượng.",
                   "ObnoRix", "Tube")
        {
        }

        /// <summary>
        /// SolveLicensedInstance reads these inputs by position, 0 for Bars through 9 for Start
        /// number, so adding or reordering one shifts every read after it.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Bars", "B",
                "Các thanh hộp (Brep/Extrusion kín). Mỗi Brep một thanh, vị trí và hướng tuỳ ý.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Names", "N",
                "Tên / mã từng thanh, cùng thứ tự với Bars. Trống = T1, T2, …",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("Columns", "Col",
                "Số cột của lưới. 0 = tự chọn cho tờ gần tỉ lệ khổ A nằm ngang.",
                GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Margin", "M",
                "Lề trong mỗi ô.",
                GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("Text height", "T",
                "Chiều cao chữ và kích thước.",
                GH_ParamAccess.item, 5.0);
            pManager.AddIntegerParameter("Side view", "SV",
                "Hình chiếu mặt cạnh: 0 = tự động (chỉ khi có đầu cắt nghiêng / không phẳng), 1 = luôn vẽ, 2 = không vẽ.",
                GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Merge tolerance", "tol",
                "Dung sai gom thanh giống nhau. 0 = không gom, mỗi thanh một ô.",
                GH_ParamAccess.item, 0.1);
            pManager.AddPlaneParameter("Sheet plane", "P",
                "Mặt phẳng đặt tờ bản vẽ; góc trên-trái lưới tại gốc, hàng đi xuống theo −Y.",
                GH_ParamAccess.item, Plane.WorldXY);
            pManager[1].Optional = true;
            pManager.AddTextParameter("Prefix", "Pre",
                "Phần đầu nhãn dot, nối số bằng dấu gạch như XExport Numbered: \"CAY1\" → CAY1-1, CAY1-2…\nTrống = chỉ renvabex số. Thanh không có Names thì tên mặc định cũng theo nhãn này.",
                GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Start number", "S",
                "Số của thanh ĐẦU TIÊN trong Bars; các thanh sau tăng dần 1.",
                GH_ParamAccess.item, 1);
            // Prefix and Start number are made optional only after they are registered, because
            // indexing pManager needs the parameter to exist.
            pManager[8].Optional = true;
            pManager[9].Optional = true;
        }

        /// <summary>
        /// The thirteen outputs are indexed 0 to 12 in the order added here, and
        /// SolveLicensedInstance writes them by those indices; Dots is index 12.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Grid", "G",
                "Khung ô lưới.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Visible", "V",
                "Nét thấy của hình chiếu.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Hidden", "H",
                "Nét khuất (thành trong của ống…). Gán linetype nét đứt khi bake.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dimensions", "Dim",
                "Kích thước THẬT của Rhino (như Tube Drawing 2D): LinearDimension cho chiều dài, cạnh, vát; AngularDimension cho góc vát. Bake/Xbake ra dimension. Không có tài liệu Rhino thì ra nét + chữ số.", GH_ParamAccess.list);
            pManager.AddTextParameter("Texts", "Tx",
                "Chữ: trị số kích thước, nhãn đầu A/B, khối thông số mỗi ô.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Text planes", "Tp",
                "Mặt phẳng đặt chữ, cùng thứ tự với Texts.", GH_ParamAccess.list);
            pManager.AddTextParameter("Cut list", "CL",
                "Bảng cắt: một dòng cho mỗi chi tiết khác nhau.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L",
                "Chiều dài tổng (mũi dài tới mũi dài) của từng thanh đầu vào.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Cut angles", "Ang",
                "Mỗi nhánh một thanh đầu vào: {A xoay, A nghiêng, B xoay, B nghiêng} độ, 0 = cắt vuông, thanh nằm trên mặt nhìn.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Cell", "C",
                "Ô chứa từng thanh đầu vào (−1 = không vẽ được).", GH_ParamAccess.list);
            pManager.AddTransformParameter("To drawing", "X",
                "Biến đổi đưa từng thanh đầu vào về đúng ô của nó (chiếu phẳng). Thanh gom vào ô của thanh khác có thể nằm xoay 180° so với hình vẽ.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R",
                "Tóm tắt, cảnh báo, lý do thanh KHÔNG vẽ được, bảng cắt.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dots", "Dot",
                "TextDot số thứ tự: trên mỗi thanh input renvabex số theo thứ tự danh sách Bars (1, 2, 3…),\ntrong mỗi ô bản vẽ renvabex các số đã gom vào ô (vd \"1-3, 7\"). Nút Bake Dot bake cả hai.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var breps = new List<Brep>();
            var names = new List<string>();
            int columns = 0, sideView = 0; Plane sheet = Plane.WorldXY;
            double margin = 20.0, textH = 5.0, tol = 0.1;
            // An unconnected Bars input stops the solve here; a connected but empty list stops at
            // the Count check below.
            if (!DA.GetDataList(0, breps)) return;
            DA.GetDataList(1, names);
            DA.GetData(2, ref columns);
            DA.GetData(3, ref margin);
            DA.GetData(4, ref textH);
            DA.GetData(5, ref sideView);
            DA.GetData(6, ref tol);
            DA.GetData(7, ref sheet);
            string prefix = "";
            int start = 1;
            DA.GetData(8, ref prefix);
            DA.GetData(9, ref start);
            if (breps.Count == 0) return;
            // Start number is checked before DefaultNames and BuildDots use it to build labels; 0
            // is allowed.
            if (start < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Start number phải từ 0 trở lên."); return; }
            // Gives every bar a name. For example, with names {"A", ""}, three bars, no prefix and
            // start 1, the result is {"A", "T2", "T3"}.
            names = DefaultNames(names, breps.Count, prefix, start);
            // Written as !(textH > 0) so that a NaN height is rejected along with zero and
            // negative values.
            if (!(textH > 0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Chiều cao chữ phải lớn hơn 0."); return; }

            // Negative Columns becomes 0, which selects the automatic grid, and SideView is
            // clamped to 0..2, so 5 becomes 2 and -1 becomes 0. Tolerance falls back to 0.01
            // without an active document, and an invalid sheet plane is replaced by WorldXY.
            var result = BoxBarDrawingEngine.Run(breps.ToList(), names.ToList(),
                new BoxBarDrawingEngine.Options
                {
                    Columns = Math.Max(0, columns), Margin = margin, TextHeight = textH,
                    SideView = Math.Max(0, Math.Min(2, sideView)), MergeTolerance = tol,
                    Tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01,
                    Sheet = sheet.IsValid ? sheet : Plane.WorldXY,
                });
            // Dots are built and output before the empty-cell check, so input bars still get
            // number dots when no cell could be drawn.
            var dots = BuildDots(breps, result, textH, prefix, start);
            _dots.AddRange(dots);
            DA.SetDataList(12, dots);

            // Per-bar problems become component messages prefixed with the bar name: an error
            // shows as a warning and each warning as a remark.
            foreach (var bar in result.Bars)
            {
                if (bar.Error != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, bar.Name + ": " + bar.Error);
                foreach (string w in bar.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, bar.Name + ": " + w);
            }
            // When no cell was drawn, only Report is set and every other output stays empty.
            if (result.Cells.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thanh nào vẽ được.");
                DA.SetDataList(11, result.Report);
                return;
            }

            var factory = new DrawingDimensionFactory(RhinoDoc.ActiveDoc, textH, 1);
            // Decides whether each cell's DimensionSpecs are rebuilt as Rhino annotations or the
            // engine's prebuilt Dimensions objects are passed through.
            bool docAvailable = factory.CanCreateDimensions;
            if (!docAvailable)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có tài liệu Rhino đang mở: kích thước ra dạng nét + chữ số thay vì Dimension.");

            var curves = new List<Curve>();
            var hidden = new List<Curve>();
            var dims = new List<object>();
            var texts = new List<string>();
            var textPlanes = new List<Plane>();
            // Counts specs the factory could not build; BuildDimensions adds to it through its ref
            // parameter across all cells.
            int missing = 0;
            foreach (var cell in result.Cells)
            {
                curves.AddRange(cell.Visible);
                hidden.AddRange(cell.Hidden);
                if (docAvailable)
                    dims.AddRange(BuildDimensions(cell, factory, ref missing));
                else
                    dims.AddRange(cell.Dimensions);
                foreach (var label in cell.Labels)
                {
                    // With real dimensions present, dimension labels are skipped so their values
                    // are not shown twice. Texts and Text planes are filled together, so they stay
                    // index-aligned.
                    if (docAvailable && label.IsDimension) continue;
                    texts.Add(label.Text); textPlanes.Add(label.Plane); _previewTexts.Add(label);
                }
            }
            if (missing > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, missing + " kích thước không dựng được (số đo lệch hình học) nên đã bỏ.");

            // Ang output: one branch per input bar at path {iteration, bar index}.
            var angles = new GH_Structure<GH_Number>();
            var lengths = new List<GH_Number>();
            var xforms = new List<GH_Transform>();
            for (int i = 0; i < result.Bars.Count; i++)
            {
                BoxBarDrawingEngine.Bar b = result.Bars[i];
                var path = new GH_Path(DA.Iteration, i);
                // A bar that failed still takes its slot, as null in Length and To drawing and an
                // empty Ang branch, so these outputs stay aligned with the Bars input.
                if (!b.Ok) { lengths.Add(null); xforms.Add(null); angles.EnsurePath(path); continue; }
                lengths.Add(new GH_Number(b.Length));
                xforms.Add(new GH_Transform(result.ToDrawing[i]));
                // Each branch holds A miter, A bevel, B miter, B bevel in that order; a NaN angle
                // is appended as a null item so the branch keeps four slots.
                foreach (double d in new[] { b.A.MiterDeg, b.A.BevelDeg, b.B.MiterDeg, b.B.BevelDeg })
                    angles.Append(double.IsNaN(d) ? null : new GH_Number(d), path);
            }

            DA.SetDataList(0, result.Grid);
            DA.SetDataList(1, curves);
            DA.SetDataList(2, hidden);
            DA.SetDataList(3, dims);
            DA.SetDataList(4, texts);
            DA.SetDataList(5, textPlanes);
            // Cut list has one line per cell, that is, one per distinct merged part.
            DA.SetDataList(6, result.Cells.Select(c => c.CutLine));
            DA.SetDataList(7, lengths);
            DA.SetDataTree(8, angles);
            // CellOf gives, for each input bar, the index of the cell holding it.
            DA.SetDataList(9, result.CellOf);
            DA.SetDataList(10, xforms);
            DA.SetDataList(11, result.Report);
        }

        /// <summary>
        /// Clears once per solve, before any iteration runs, so labels and dots from several
        /// iterations collect together and stale ones from the previous solve are dropped.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            _previewTexts.Clear();
            _dots.Clear();
            base.BeforeSolveInstance();
        }

        /// <summary>
        /// Replaces the default attributes with ones that draw a Bake Dot button wired to BakeDots.
        /// </summary>
        public override void CreateAttributes() =>
            m_attributes = new BakeButtonAttributes(this, "Bake Dot", BakeDots);

        /// <summary>
        /// Bakes the dots from the last solve into the active document through NumberDots.Bake and
        /// reports how many ids came back.
        /// </summary>
        private void BakeDots()
        {
            if (_dots.Count == 0) { RhinoApp.WriteLine("Box Bar Drawing: chưa có dot để bake (component chưa chạy hoặc không có thanh)."); return; }
            var ids = NumberDots.Bake(RhinoDoc.ActiveDoc, _dots);
            RhinoApp.WriteLine("Box Bar Drawing: đã bake " + ids.Count + " dot vào layer \"ObnoRix Dots\".");
        }

        /// <summary>
        /// Each input bar gets an in-view dot carrying its position in the list (input number 1, 2, 3…),
        /// and each drawing cell gets one carrying the numbers of the bars it holds.
        /// </summary>
        internal static List<TextDot> BuildDots(IList<Brep> breps, BoxBarDrawingEngine.Result result, double textHeight, string prefix = "", int start = 1)
        {
            var dots = new List<TextDot>();
            for (int i = 0; i < breps.Count; i++)
            {
                Brep b = breps[i];
                // Null or invalid Breps get no dot, but numbering still uses i, so labels keep the
                // input position; with start 1 and an invalid third bar the dots read 1, 2, 4.
                if (b == null || !b.IsValid) continue;
                dots.Add(new TextDot(NumberDots.Label(prefix, start + i), b.GetBoundingBox(true).Center));
            }
            foreach (var cell in result.Cells)
            {
                if (cell.Members.Count == 0) continue;
                // The cell dot is placed by NumberDots.TopLeftInset from three corners of the cell
                // frame, inset by twice the text height (10 with the default height of 5).
                Point3d at = NumberDots.TopLeftInset(cell.Frame.Corner(0), cell.Frame.Corner(1), cell.Frame.Corner(3), 2.0 * textHeight);
                // Members are zero-based input indices shifted by start; with start 1, members {0,
                // 1, 2, 6} become 1, 2, 3, 7 before CellLabel formats them.
                dots.Add(new TextDot(NumberDots.CellLabel(prefix, cell.Members.Select(m => start + m).ToList()), at));
            }
            return dots;
        }

        /// <summary>
        /// Converts each spec by kind: Horizontal and Vertical both become linear dimensions that
        /// differ only in the boolean flag, and any other kind becomes an angular dimension around
        /// Vertex. A null result is counted in missing instead of being emitted, and missing is
        /// never reset here.
        /// </summary>
        internal static List<AnnotationBase> BuildDimensions(
            BoxBarDrawingEngine.Cell cell, DrawingDimensionFactory factory, ref int missing)
        {
            var emitted = new List<AnnotationBase>();
            foreach (BoxBarDrawingEngine.DimSpec d in cell.DimensionSpecs)
            {
                AnnotationBase dim = d.Kind == BoxBarDrawingEngine.DimKind.Horizontal
                    ? (AnnotationBase)factory.Linear(d.Plane, d.A, d.B, d.Line, true, d.Value)
                    : d.Kind == BoxBarDrawingEngine.DimKind.Vertical
                        ? factory.Linear(d.Plane, d.A, d.B, d.Line, false, d.Value)
                        : factory.Angle(d.Plane, d.Vertex, d.A, d.B, d.Line, d.Value);
                if (dim != null) emitted.Add(dim);
                else missing++;
            }
            return emitted;
        }

        /// <summary>
        /// Returns exactly count names. A non-blank supplied name is kept; a blank, null or missing
        /// one becomes NumberDots.Label(prefix, number), or "T" plus the number when there is no
        /// prefix. Names beyond count are dropped, and with prefix "CAY1" and start 1 a missing
        /// third name becomes Label("CAY1", 3).
        /// </summary>
        internal static List<string> DefaultNames(IList<string> names, int count, string prefix, int start)
        {
            var result = new List<string>(count);
            bool hasPrefix = !string.IsNullOrWhiteSpace(prefix);
            for (int i = 0; i < count; i++)
            {
                string n = i < names.Count ? names[i] : null;
                if (!string.IsNullOrWhiteSpace(n)) result.Add(n);
                else result.Add(hasPrefix
                    ? NumberDots.Label(prefix, start + i)
                    : "T" + (start + i).ToString(CultureInfo.InvariantCulture));
            }
            return result;
        }

        /// <summary>
        /// Draws each collected label as 3D text on its plane. The selection colour overrides
        /// everything; otherwise dimension labels use DimensionColour and the rest the normal wire
        /// colour.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            bool selected = Attributes != null && Attributes.Selected;
            foreach (var label in _previewTexts)
            {
                Color colour = selected ? args.WireColour_Selected
                               : label.IsDimension ? DimensionColour
                               : args.WireColour;
                Alignment(label.Align, out TextHorizontalAlignment horizontal, out TextVerticalAlignment vertical);
                args.Display.Draw3dText(label.Text, colour, label.Plane, label.Height, PreviewFont, false, false, horizontal, vertical);
            }
        }

        /// <summary>
        /// Extends the preview bounds with each label's text box so labels are not clipped; when
        /// the base box is invalid, for example with no curve output, the first label box starts
        /// the union.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                BoundingBox box = base.ClippingBox;
                foreach (var label in _previewTexts)
                {
                    BoundingBox box2 = BoxBarDrawingEngine.TextBox(label);
                    box = box.IsValid ? BoundingBox.Union(box, box2) : box2;
                }
                return box;
            }
        }

        /// <summary>
        /// After the base bakes the geometry outputs, each preview label is added as a text entity
        /// using the current dimension style. BottomCenter and MiddleCenter keep their
        /// justification and every other alignment becomes BottomLeft.
        /// </summary>
        public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            base.BakeGeometry(doc, att, obj_ids);
            if (doc == null) return;
            // A null attribute set falls back to the document's default attributes.
            var attributes = att ?? doc.CreateDefaultAttributes();
            var dimStyle = doc.DimStyles.Current;
            foreach (var label in _previewTexts)
            {
                var text = TextEntity.Create(label.Text, label.Plane, dimStyle, false, 0, 0);
                if (text == null) continue;
                text.TextHeight = label.Height;
                text.Justification = label.Align == TextAlign.BottomCenter
                    ? TextJustification.BottomCenter
                    : label.Align == TextAlign.MiddleCenter
                        ? TextJustification.MiddleCenter
                        : TextJustification.BottomLeft;
                Guid id = doc.Objects.AddText(text, attributes);
                // Only successfully added texts are recorded, and a null obj_ids list is
                // tolerated.
                if (id != Guid.Empty) obj_ids?.Add(id);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("4B7D2E91-6C35-4F8A-B1D2-8E3A5C47F960");
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/BoxBarDrawing");
    }
}
