/*
 * Turns a list of box-section bar Breps into a drawing sheet. Inputs are read and checked, missing
 * names are filled in, and BoxBarDrawingEngine.Run analyses each bar and lays out the cells,
 * reusing the _analysis cache across solves. The solver then flattens the cells into curve,
 * dimension and text outputs, building real Rhino dimensions when the factory can. It also reports
 * per-bar lengths, cut angles, cell indices and transforms. Dots and preview labels collected
 * during a solve are kept in fields and cleared in BeforeSolveInstance. They are later drawn in
 * the viewport, added to the clipping box, and baked either as dots by the button or as text
 * entities by BakeGeometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using static ObnoRix.Utils.BoxBarDrawingEngine;

namespace ObnoRix.GH
{
    /// <summary>
    /// Box Bar Drawing: bản vẽ sản xuất cho thanh định hình hộp (vuông / chữ nhật, rỗng hoặc đặc) cắt vát hai đầu, nằm
    /// ở vị trí và hướng bất kỳ trong 3D. Mỗi thanh chiếu vào mặt lớn nhất, cạnh dài nằm ngang; ra nét thấy, nét khuất,
    /// kích thước, bảng cắt, góc cắt và dot số thứ tự. Các ô xếp thành lưới; thanh giống nhau (kể cả xoay) gom một ô.
    /// </summary>
    public partial class BoxBarDrawing : LicensedGHComponent
    {
        public BoxBarDrawing()
            : base("Box Bar Drawing", "BoxDraw",
                "Bản vẽ sản xuất cho thanh định hình hộp (vuông / chữ nhật, rỗng hoặc đặc) cắt vát\n" +
                "hai đầu, nằm ở vị trí và hướng bất kỳ trong 3D.\n" +
                "Mỗi thanh chiếu vào MẶT LỚN NHẤT (nhìn theo pháp tuyến của nó), cạnh dài nằm ngang;\n" +
                "nét thấy + nét khuất. Renvabex chiều dài tổng, chiều dài cạnh, góc vát và kích thước vát\n" +
                "từng đầu; đầu cắt nghiêng thì thêm hình chiếu mặt cạnh. Xếp vào lưới ô bằng nhau;\n" +
                "thanh giống hệt nhau (kể cả xoay, KHÔNG kể ảnh gương) gom một ô kèm số lượng.",
                "ObnoRix", "Tube")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Bars", "B", "Các thanh hộp (Brep/Extrusion kín). Mỗi Brep một thanh, vị trí và hướng tuỳ ý.", GH_ParamAccess.list);
            pManager.AddTextParameter("Names", "N", "Tên / mã từng thanh, cùng thứ tự với Bars. Trống = T1, T2, …", GH_ParamAccess.list);
            // Only Names (index 1) is optional here; Prefix and Start number are made optional
            // after they are added.
            pManager[pManager.ParamCount - 1].Optional = true;
            // A column count of 0 means automatic; negative values are clamped to 0 before Run.
            pManager.AddIntegerParameter("Columns", "Col", "Số cột của lưới. 0 = tự chọn cho tờ gần tỉ lệ khổ A nằm ngang.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Margin", "M", "Lề trong mỗi ô.", GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("Text height", "T", "Chiều cao chữ và kích thước.", GH_ParamAccess.item, 5.0);
            pManager.AddIntegerParameter("Side view", "SV", "Hình chiếu mặt cạnh: 0 = tự động (chỉ khi có đầu cắt nghiêng / không phẳng), 1 = luôn vẽ, 2 = không vẽ.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Merge tolerance", "tol", "Dung sai gom thanh giống nhau. 0 = không gom, mỗi thanh một ô.", GH_ParamAccess.item, 0.1);
            pManager.AddPlaneParameter("Sheet plane", "P", "Mặt phẳng đặt tờ bản vẽ; góc trên-trái lưới tại gốc, hàng đi xuống theo −Y.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddTextParameter("Prefix", "Pre", "Phần đầu nhãn dot, nối số bằng dấu gạch như XExport Numbered: \"CAY1\" → CAY1-1, CAY1-2…\n" +
                "Trống = chỉ renvabex số. Thanh không có Names thì tên mặc định cũng theo nhãn này.", GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Start number", "S", "Số của thanh ĐẦU TIÊN trong Bars; các thanh sau tăng dần 1.", GH_ParamAccess.item, 1);
            pManager[pManager.ParamCount - 2].Optional = true;
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Grid", "G", "Khung ô lưới.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Visible", "V", "Nét thấy của hình chiếu.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Hidden", "H", "Nét khuất (thành trong của ống…). Gán linetype nét đứt khi bake.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dimensions", "Dim", "Kích thước THẬT của Rhino (như Tube Drawing 2D): LinearDimension cho chiều dài, cạnh, vát; " +
                "AngularDimension cho góc vát. Bake/Xbake ra dimension. " +
                "Không có tài liệu Rhino thì ra nét + chữ số.", GH_ParamAccess.list);
            pManager.AddTextParameter("Texts", "Tx", "Chữ: trị số kích thước, nhãn đầu A/B, khối thông số mỗi ô.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Text planes", "Tp", "Mặt phẳng đặt chữ, cùng thứ tự với Texts.", GH_ParamAccess.list);
            pManager.AddTextParameter("Cut list", "CL", "Bảng cắt: một dòng cho mỗi chi tiết khác nhau.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L", "Chiều dài tổng (mũi dài tới mũi dài) của từng thanh đầu vào.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Cut angles", "Ang", "Mỗi nhánh một thanh đầu vào: {A xoay, A nghiêng, B xoay, B nghiêng} độ, 0 = cắt vuông, thanh nằm trên mặt nhìn.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Cell", "C", "Ô chứa từng thanh đầu vào (−1 = không vẽ được).", GH_ParamAccess.list);
            pManager.AddTransformParameter("To drawing", "X", "Biến đổi đưa từng thanh đầu vào về đúng ô của nó (chiếu phẳng).", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt, cảnh báo, lý do thanh KHÔNG vẽ được, bảng cắt.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dots", "Dot", "TextDot số thứ tự: trên mỗi thanh input renvabex số theo thứ tự danh sách Bars (1, 2, 3…),\n" +
                "trong mỗi ô bản vẽ renvabex các số đã gom vào ô (vd \"1-3, 7\"). Nút Bake Dot bake cả hai.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var breps = new List<Brep>();
            var names = new List<string>();
            var columns = 0;
            var sideViewMode = 0;
            var margin = 20.0;
            var textHeight = 5.0;
            var mergeTolerance = 0.1;
            var sheet = Plane.WorldXY;

            // GetDataList fails when Bars has no data, so nothing is output at all.
            if (!DA.GetDataList(0, breps)) return;
            DA.GetDataList(1, names);
            DA.GetData(2, ref columns);
            DA.GetData(3, ref margin);
            DA.GetData(4, ref textHeight);
            DA.GetData(5, ref sideViewMode);
            DA.GetData(6, ref mergeTolerance);
            DA.GetData(7, ref sheet);
            var prefix = "";
            var start = 1;
            DA.GetData(8, ref prefix);
            DA.GetData(9, ref start);
            // An empty bar list also stops here, before any names or dots are built.
            if (breps.Count == 0) return;
            // Start is checked before DefaultNames because names and dot labels are both built as
            // start + i.
            if (start < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Start number phải từ 0 trở lên.");
                return;
            }
            // Example: names {"A", " "} with three bars, an empty prefix and start 1 gives "A",
            // "T2", "T3".
            names = DefaultNames(names, breps.Count, prefix, start);

            // Written as !(textHeight > 0) so that NaN is rejected too; textHeight <= 0 would let
            // NaN through.
            if (!(textHeight > 0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Chiều cao chữ phải lớn hơn 0.");
                return;
            }

            // Columns is clamped to 0 or more and SideView to 0..2, so 5 becomes 2 and -1 becomes
            // 0. An invalid sheet plane falls back to WorldXY, and the geometric tolerance comes
            // from the document.
            var result = Run(breps, names,
                             new Options
                             {
                                 Columns = Math.Max(0, columns),
                                 Margin = margin,
                                 TextHeight = textHeight,
                                 SideView = Math.Max(0, Math.Min(2, sideViewMode)),
                                 MergeTolerance = mergeTolerance,
                                 Tolerance = Helpers.DocTolerance(this),
                                 Sheet = sheet.IsValid ? sheet : Plane.WorldXY
                             },
                             _analysis);

            // A bar's Error becomes a warning and each of its Warnings a remark, each prefixed
            // with the bar name so messages can be traced to a bar.
            for (int i = 0; i < result.Bars.Count; i++)
            {
                Bar bar = result.Bars[i];
                if (bar.Error != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, bar.Name + ": " + bar.Error);
                foreach (var warning in bar.Warnings)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, bar.Name + ": " + warning);
            }

            // Dots are built before the empty-cells check, so bars still get numbered dots even
            // when no cell could be drawn. They are also kept in _dots for the Bake Dot button.
            var dotsByLine = BuildDots(breps, result, textHeight, prefix, start);
            _dots.AddRange(dotsByLine);
            DA.SetDataList(12, dotsByLine);

            // When no bar is drawable, only the report is output and every other output stays
            // empty.
            if (result.Cells.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không thanh nào vẽ được.");
                DA.SetDataList(11, result.Report);
                return;
            }

            // The factory works against the active Rhino document; without one,
            // CanCreateDimensions is false and the fallback below is used.
            var factory = new DrawingDimensionFactory(RhinoDoc.ActiveDoc, textHeight, 1);
            bool canBuild = factory.CanCreateDimensions; // one notice, not one per dimension
            if (!canBuild) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có tài liệu Rhino đang mở: kích thước ra dạng nét + chữ số thay vì Dimension.");
            var visible = new List<Curve>();
            var hidden = new List<Curve>();
            var dims = new List<object>();
            var texts = new List<string>();
            var tPlanes = new List<Plane>();
            // Counts dimension specs the factory rejected across all cells; BuildDimensions
            // increments it through ref.
            int missing = 0;
            foreach (Cell cell in result.Cells)
            {
                visible.AddRange(cell.Visible);
                hidden.AddRange(cell.Hidden);
                // With a document, real Rhino annotations are built from the cell's specs;
                // otherwise the cell's precomputed Dimensions are output instead.
                if (canBuild)
                    dims.AddRange(BuildDimensions(cell, factory, ref missing));
                else
                    dims.AddRange(cell.Dimensions);
                foreach (Label label in cell.Labels)
                {
                    // Without real dimensions these labels stay, carrying the measured values as
                    // plain text. Only labels that are output reach _previewText, so the preview
                    // and bake match the Texts output.
                    if (canBuild && label.IsDimension) continue; // laid out by the real dimensions above
                    texts.Add(label.Text);
                    tPlanes.Add(label.Plane);
                    _previewText.Add(label);
                }
            }
            if (missing > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, missing + " kích thước không dựng được (số đo lệch hình học) nên đã bỏ.");

            // Mỗi thanh: chiều dài, biến đổi về ô và bốn góc cắt; thanh không vẽ được ra null / nhánh rỗng.
            var angles = new GH_Structure<GH_Number>();
            var lengths = new List<GH_Number>();
            var xforms = new List<GH_Transform>();
            for (int i = 0; i < result.Bars.Count; i++)
            {
                Bar bar = result.Bars[i];
                var path = new GH_Path(DA.Iteration, i);
                if (!bar.Ok)
                {
                    lengths.Add(null);
                    xforms.Add(null);
                    angles.EnsurePath(path);
                }
                else
                {
                    lengths.Add(new GH_Number(bar.Length));
                    xforms.Add(new GH_Transform(result.ToDrawing[i]));
                    foreach (double angle in new[] { bar.A.MiterDeg, bar.A.BevelDeg, bar.B.MiterDeg, bar.B.BevelDeg })
                        angles.Append(double.IsNaN(angle) ? null : new GH_Number(angle), path);
                }
            }

            DA.SetDataList(0, result.Grid);
            DA.SetDataList(1, visible);
            DA.SetDataList(2, hidden);
            DA.SetDataList(3, dims);
            DA.SetDataList(4, texts);
            DA.SetDataList(5, tPlanes);
            // One cut-list line per cell, in cell order.
            DA.SetDataList(6, result.Cells.Select(c => c.CutLine));
            DA.SetDataList(7, lengths);
            DA.SetDataTree(8, angles);
            DA.SetDataList(9, result.CellOf);
            DA.SetDataList(10, xforms);
            DA.SetDataList(11, result.Report);
        }

        protected override void BeforeSolveInstance()
        {
            // The solver only appends to these lists, so they must be emptied at the start of each
            // solution. Because this runs once per solution rather than once per iteration, dots
            // and labels from every iteration of a solution accumulate together.
            _previewText.Clear();
            _dots.Clear();
            base.BeforeSolveInstance();
        }

        #region Dot number baking

        // Dot số thứ tự của lần giải gần nhất: một dot trên mỗi thanh đầu vào, một dot ở góc trên-trái mỗi ô.
        private readonly List<TextDot> _dots = new List<TextDot>();

        /// <summary>
        /// The analysis cache is passed to every Run call and lives as long as this component
        /// instance.
        /// </summary>
        private readonly ObnoRix.Utils.BoxBarDrawingEngine.AnalysisCache _analysis = new ObnoRix.Utils.BoxBarDrawingEngine.AnalysisCache();

        /// <summary>
        /// Dot cho mỗi thanh hợp lệ tại tâm hộp bao của nó, và dot renvabex các số đã gom ở góc trên-trái mỗi ô có thanh.
        /// </summary>
        internal static List<TextDot> BuildDots(IList<Brep> breps, Result result, double textHeight, string prefix = "", int start = 1)
        {
            var dots = new List<TextDot>();
            for (int i = 0; i < breps.Count; i++)
            {
                Brep b = breps[i];
                // Null or invalid Breps get no dot, but numbering still uses the list index. With
                // start 1 and a null third Brep, the dots read 1, 2, 4.
                if (b != null && b.IsValid)
                    dots.Add(new TextDot(NumberDots.Label(prefix, start + i), b.GetBoundingBox(true).Center));
            }
            foreach (Cell cell in result.Cells)
            {
                if (cell.Members.Count == 0) continue;
                // The cell dot is inset 2 × textHeight from the top-left corner, located from
                // frame corners 0, 1 and 3.
                Point3d p = NumberDots.TopLeftInset(cell.Frame.Corner(0), cell.Frame.Corner(1), cell.Frame.Corner(3), 2 * textHeight);
                // Members are indices into Bars; adding start turns them into the displayed
                // numbers that CellLabel joins into one label.
                dots.Add(new TextDot(NumberDots.CellLabel(prefix, cell.Members.Select(m => start + m).ToList()), p));
            }
            return dots;
        }

        /// <summary>
        /// Dựng Dimension thật của Rhino cho từng kích thước của ô; kích thước không dựng được thì đếm vào <paramref name="missing"/>.
        /// </summary>
        internal static List<AnnotationBase> BuildDimensions(Cell cell, DrawingDimensionFactory factory, ref int missing)
        {
            var output = new List<AnnotationBase>();
            foreach (DimSpec s in cell.DimensionSpecs)
            {
                // Horizontal and vertical specs both use Linear, differing only in the flag; any
                // other kind is built as an angular dimension around s.Vertex.
                AnnotationBase dim =
                    s.Kind == DimKind.Horizontal ? factory.Linear(s.Plane, s.A, s.B, s.Line, true, s.Value) :
                    s.Kind == DimKind.Vertical   ? factory.Linear(s.Plane, s.A, s.B, s.Line, false, s.Value) :
                    factory.Angle(s.Plane, s.Vertex, s.A, s.B, s.Line, s.Value);
                // A null from the factory means the dimension could not be built, so it is counted
                // and left out rather than failing the cell.
                if (dim != null) output.Add(dim);
                else missing++;
            }
            return output;
        }

        /// <summary>
        /// Tên từng thanh: giữ tên đã cho; thanh không có tên lấy nhãn dot (khi có Prefix) hoặc T + số.
        /// </summary>
        internal static List<string> DefaultNames(IList<string> names, int count, string prefix, int start)
        {
            var output = new List<string>(count);
            bool useLabel = !string.IsNullOrWhiteSpace(prefix);
            for (int i = 0; i < count; i++)
            {
                // Names shorter than the bar count are padded, because missing entries are treated
                // like empty ones.
                string given = i < names.Count ? names[i] : null;
                // A whitespace-only name counts as empty and is replaced by a default.
                if (!string.IsNullOrWhiteSpace(given)) output.Add(given);  
                else output.Add(useLabel
                    ? NumberDots.Label(prefix, start + i)
                    : "T" + (start + i).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return output;
        }

        public override void CreateAttributes()
        {
            // Replaces the default attributes with ones that draw a "Bake Dot" button wired to
            // BakeDots.
            m_attributes = new BakeButtonAttributes(this, "Bake Dot", new Action(BakeDots));
        }

        private void BakeDots()
        {
            // Before any solve, or after one with no bars, _dots is empty and only a message is
            // printed.
            if (_dots.Count == 0)
            {
                RhinoApp.WriteLine("Box Bar Drawing: chưa có dot để bake (component chưa chạy hoặc không có thanh).");
                return;
            }
            // Bakes the dots from the most recent solve into the active document and reports how
            // many ids were returned.
            List<Guid> ids = NumberDots.Bake(RhinoDoc.ActiveDoc, _dots);
            RhinoApp.WriteLine("Box Bar Drawing: đã bake " + ids.Count + " dot vào layer \"ObnoRix Dots\".");
        }
        #endregion

        #region Preview text

        // Chữ xem trước trong viewport, cũng được bake thành TextEntity.
        private readonly List<Label> _previewText = new List<Label>();

        const string PreviewFont = "Arial";
        private static readonly System.Drawing.Color DimensionColour = System.Drawing.Color.FromArgb(0, 90, 200);

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // When the component is selected, every label uses the selection colour; otherwise
            // dimension labels use DimensionColour and other labels the normal wire colour.
            bool selected = Attributes != null && Attributes.Selected;
            foreach (Label t in _previewText)
            {
                System.Drawing.Color colour = selected ? args.WireColour_Selected : (t.IsDimension ? DimensionColour : args.WireColour);
                // Uses the same alignment mapping as BakeGeometry, so the preview and baked text
                // line up.
                Alignment(t.Align, out var h, out var v);
                args.Display.Draw3dText(t.Text, colour, t.Plane, t.Height, PreviewFont,
                    false, false, h, v);
            }
        }

        // The same alignment the bake gives: anything but BottomCenter or MiddleCenter is BottomLeft.
        private static void Alignment(TextAlign align, out TextHorizontalAlignment horizontal, out TextVerticalAlignment vertical)
        {
            horizontal = align is TextAlign.BottomCenter or TextAlign.MiddleCenter ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Left;
            vertical = align == TextAlign.MiddleCenter ? TextVerticalAlignment.Middle : TextVerticalAlignment.Bottom;
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // Each label's text box is merged into the base box so preview text near the sheet
                // edges is not clipped. If the base box is invalid, the first text box replaces
                // it.
                BoundingBox box = base.ClippingBox;
                foreach (Label t in _previewText)
                {
                    BoundingBox b = BoxBarDrawingEngine.TextBox(t);
                    box = box.IsValid ? BoundingBox.Union(box, b) : b;
                }
                return box;
            }
        }

        public override void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids)
        {
            base.BakeGeometry(doc, att, obj_ids);
            // Base geometry is baked first; text entities are added only when a document is given.
            if (doc == null) return;

            // Null attributes fall back to the document defaults.
            ObjectAttributes attributes = att ?? doc.CreateDefaultAttributes();
            // Text uses the document's current dimension style, with the height then overridden
            // per label.
            DimensionStyle style = doc.DimStyles.Current;
            foreach (var label in _previewText)
            {
                TextEntity text = TextEntity.Create(label.Text, label.Plane, style, false, 0d, 0d);
                // Labels for which TextEntity.Create returns null are skipped without adding
                // anything.
                if (text == null) continue;
                text.TextHeight = label.Height;
                text.Justification =
                    label.Align == TextAlign.BottomCenter ? TextJustification.BottomCenter :
                    label.Align == TextAlign.MiddleCenter ? TextJustification.MiddleCenter :
                    TextJustification.BottomLeft;
                Guid id = doc.Objects.AddText(text, attributes);
                // Guid.Empty means the object was not added; obj_ids may be null, so the id is
                // recorded only when a list was supplied.
                if (id != Guid.Empty) obj_ids?.Add(id);
            }
        }
        #endregion

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new Guid("4B7D2E91-6C35-4F8A-B1D2-8E3A5C47F960");

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/BoxBarDrawing");
    }
}
