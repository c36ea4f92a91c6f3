/*
 * Lays flattened panel Breps out as a numbered grid. PatternArrangeEngine.Solve receives the
 * panels together with row count, spacing, plane, text height, cell mode, label prefix and model
 * tolerance. Emit then turns each returned placement into outputs: a transformed copy, joined edge
 * curves in a branch keyed by the placement's Index, a grid cell, a nominal bounding rectangle,
 * two dimensions, a centred label and a report line. Preview dots, dimensions and a box are kept
 * in _preview. BeforeSolveInstance clears it, each iteration adds to it, and DrawViewportWires and
 * ClippingBox read it.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;
using RalveLio.ClassUseful;
using RhinoPlane = Rhino.Geometry.Plane;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Xếp các tấm đã trải phẳng thành lưới đánh số. Việc tìm khung bao và xoay
    /// tấm do PatternArrangeEngine làm; component này dựng Brep đã đặt, biên,
    /// ô lưới, khung bao, đường kích thước, số hiệu và Report, kèm preview.
    /// Tấm bị bỏ qua được báo ra Report, số hiệu các tấm còn lại giữ theo index.
    /// </summary>
    /// <remarks>
    /// Phụ thuộc: ObnoRix.Utils.PatternArrangeEngine,
    ///            PatternLayoutEngine, PatternAnnotationFactory.
    /// </remarks>
    public class XPatterns : LicensedGHComponent
    {
        /// <summary>Ngưỡng số nhãn vs. viewport preview: trên 400 tấm thì preview chỉ vẽ số hiệu, bỏ đường kích thước.</summary>
        private const int MaxPreviewDimensions = 400;

        public XPatterns()
          : base("XPatterns", "PA",
              "Xếp các tấm đã trải phẳng thành lưới đánh số: khung bao nhỏ nhất cho từng tấm, xoay về nằm ngang, rồi rải theo thứ tự đọc trái→phải, trên→dưới.",
              "ObnoRix", "Utilities") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // List access, so one solve sees every panel of the current branch together and
            // numbers them as one grid.
            pManager.AddBrepParameter("Breps", "b",
                "Các tấm đã trải phẳng, mỗi Brep là một tấm.",
                GH_ParamAccess.list);

            pManager.AddIntegerParameter("Per Row", "n",
                "Số tấm trên mỗi hàng ngang.",
                GH_ParamAccess.item, 10);
            pManager[1].Optional = true;

            pManager.AddNumberParameter("Spacing", "s",
                "Khe hở giữa các ô. 0 = tự tính theo cỡ tấm, đủ chỗ cho đường kích thước.",
                GH_ParamAccess.item, 0.0);
            pManager[2].Optional = true;

            pManager.AddPlaneParameter("Plane", "pl",
                "Mặt phẳng trải lưới. Mặc định World XY.",
                GH_ParamAccess.item, RhinoPlane.WorldXY);
            pManager[3].Optional = true;

            pManager.AddNumberParameter("Text Height", "t",
                "Cỡ chữ số hiệu và kích thước. 0 = tự tính.",
                GH_ParamAccess.item, 0.0);
            pManager[4].Optional = true;

            pManager.AddBooleanParameter("Uniform Cells", "u",
                "True = mọi ô vuông bằng tấm lớn nhất (giống bản cũ). False = ô co theo cột và hàng.",
                GH_ParamAccess.item, false);
            pManager[5].Optional = true;

            pManager.AddTextParameter("Prefix", "p",
                "Tiền tố số hiệu. Để trống thì nhãn chỉ là số: 1, 2, 3…; đặt \"CAY1\" thì thành CAY1-1, CAY1-2…",
                GH_ParamAccess.item, string.Empty);
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "bs",
                "Tấm đã xoay và đưa vào ô.", GH_ParamAccess.list);

            pManager.AddCurveParameter("Curves", "crvs",
                "Biên của từng tấm, mỗi tấm một nhánh.", GH_ParamAccess.tree);

            pManager.AddRectangleParameter("Grid", "g",
                "Ô lưới của từng tấm.", GH_ParamAccess.list);

            pManager.AddCurveParameter("bbox", "b",
                "Khung bao nhỏ nhất tại vị trí đã xếp.", GH_ParamAccess.list);

            pManager.AddGenericParameter("Dim W", "Dim W",
                "Kích thước cạnh ngắn.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dim L", "Dim L",
                "Kích thước cạnh dài.", GH_ParamAccess.list);

            pManager.AddGeometryParameter("Numbers", "n",
                "Số hiệu đặt giữa tấm.", GH_ParamAccess.list);

            pManager.AddTextParameter("Report", "i",
                "Kích thước từng tấm, hiệu suất lưới và lý do khi bỏ qua tấm.",
                GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Clears the banner first, so an iteration that returns early never shows the previous
            // count; Emit sets it again only on success.
            Message = null;

            List<Brep> input = new() { };
            if (!DA.GetDataList(0, input)) { return; }

            // These locals repeat the registered defaults, so each keeps its value when GetData
            // does not assign the optional input.
            int nPerRow = 10;
            double spacing = 0.0;
            double textHeight = 0.0;
            RhinoPlane plane = RhinoPlane.WorldXY;
            bool uniformCells = false;
            string prefix = string.Empty;

            DA.GetData(1, ref nPerRow);
            DA.GetData(2, ref spacing);
            DA.GetData(3, ref plane);
            DA.GetData(4, ref textHeight);
            DA.GetData(5, ref uniformCells);
            DA.GetData(6, ref prefix);

            // A connected but empty list still reaches this point, because GetDataList can succeed
            // with zero items.
            if (input.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Breps đang rỗng.");
                return;
            }

            // Falls back to 0.001 when there is no active Rhino document.
            double abs = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            PatternArrangeEngine.Arrangement arrangement;
            // Only ArgumentException is turned into a component error; any other exception from
            // Solve propagates.
            try
            {
                arrangement = PatternArrangeEngine.Solve(
                    input, nPerRow, spacing, plane, textHeight,
                    uniformCells, prefix, abs);
            }
            catch (ArgumentException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            // Only the count is shown here; the per-panel reasons are appended to the end of
            // Report in Emit.
            if (arrangement.Skipped.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{arrangement.Skipped.Count} tấm bị bỏ qua; số hiệu các tấm còn lại giữ nguyên theo index. Xem Report.");
            }

            Emit(DA, arrangement);
        }

        /// <summary>
        /// Dữ liệu preview: số hiệu, đường kích thước và khung bao để vẽ trên viewport.
        /// </summary>
        private sealed class Preview
        {
            /// <summary>
            /// Empty defaults let drawing code loop over the fields without null checks.
            /// </summary>
            public IReadOnlyList<TextDot> Dots = Array.Empty<TextDot>();
            public IReadOnlyList<LinearDimension> Dimensions = Array.Empty<LinearDimension>();
            public BoundingBox Box = BoundingBox.Empty;
        }

        /// <summary>
        /// Null until the first Emit of a solution. Each Emit replaces it with a new object rather
        /// than mutating it, so readers copy the reference once and use that snapshot.
        /// </summary>
        private Preview _preview;

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Required because Emit merges into the previous value; without this reset, previews
            // from earlier solutions would pile up.
            _preview = null;
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            Preview preview = _preview;
            if (preview is null) { return; }

            foreach (TextDot dot in preview.Dots)
            { args.Display.DrawDot(dot, System.Drawing.Color.SlateGray, System.Drawing.Color.White, System.Drawing.Color.White); }

            foreach (LinearDimension dim in preview.Dimensions)
            { args.Display.DrawAnnotation(dim, System.Drawing.Color.Red); }
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                BoundingBox box = base.ClippingBox;
                Preview preview = _preview;
                // BoundingBox.Empty is not valid, so a preview with nothing placed does not alter
                // the base box.
                if (preview is not null && preview.Box.IsValid)
                { box.Union(preview.Box); }
                return box;
            }
        }

        /// <summary>
        /// Builds every output list in placement order, fills Report, sets all eight outputs, then
        /// merges this iteration's preview data into _preview.
        /// </summary>
        private void Emit(IGH_DataAccess DA, PatternArrangeEngine.Arrangement arrangement)
        {
            IReadOnlyList<PatternArrangeEngine.Placement> solve = arrangement.Placements;
            RhinoPlane layoutPlane = arrangement.Plane;
            double textHeight = arrangement.TextHeight;
            // One offset serves two purposes: it places dimension lines below and left of each
            // panel, and it sets the margin around the sheet. With text height 5, gap is 10, so a
            // length dimension sits 10 units below the panel.
            double gap = textHeight * 2.0;

            // Đầu ra: Breps, Curves (Tree), Grid, bbox, Dim W, Dim L, Numbers, Report.
            List<Brep> outputBreps = new(solve.Count);
            DataTree<Curve> outputCurves = new();
            List<Rectangle3d> outputGrid = new(solve.Count);
            List<Curve> outputBbox = new(solve.Count);
            List<LinearDimension> outputDw = new(solve.Count);
            List<LinearDimension> outputDl = new(solve.Count);
            List<TextEntity> outputNumbers = new(solve.Count);
            List<TextDot> previewDots = new(solve.Count);
            List<LinearDimension> previewDims = new(solve.Count * 2);
            BoundingBox preview = BoundingBox.Empty;

            // Capacity covers one line per placement, each skipped message and the summary.
            List<string> report = new(solve.Count + arrangement.Skipped.Count + 1);

            PatternAnnotationFactory annotationFactory =
                new(RhinoDoc.ActiveDoc, textHeight);
            // Scales with text height and has a floor of 1e-9, so the value stays positive when
            // text height is 0. With text height 5 it is 0.0005.
            double edgeTolerance = Math.Max(1e-9, textHeight * 0.0001);
            GH_Path basePath = UsefulFunctions.IterationBasePath(this, DA, 1);

            PatternLayoutEngine.Layout layout = arrangement.Layout;

            for (int i = 0; i < solve.Count; i++)
            {
                PatternArrangeEngine.Placement placement = solve[i];

                // Transform changes the Brep in place, so the source is duplicated first to leave
                // the input geometry untouched.
                Brep outputBrep = placement.Source.DuplicateBrep();
                outputBrep.Transform(placement.Transform);
                outputBreps.Add(outputBrep);
                preview.Union(outputBrep.GetBoundingBox(false));

                GH_Path path = UsefulFunctions.BranchPath(basePath, placement.Index);
                // Creates the branch even if joining yields no curves, so each placement still has
                // its own branch.
                outputCurves.EnsurePath(path);

                // Edges are joined into closed outlines; a panel with holes yields one curve per
                // loop in the same branch.
                foreach (Curve curve in Curve.JoinCurves(outputBrep.DuplicateEdgeCurves(),
                    edgeTolerance))
                {
                    outputCurves.Add(curve, path);
                }

                PatternLayoutEngine.Cell cell = placement.Cell;
                // Cell origin is (cell.X, cell.Y) in layout-plane coordinates, with Length along
                // the plane's X axis and Width along its Y axis.
                outputGrid.Add(new Rectangle3d(
                    new RhinoPlane(layoutPlane.PointAt(cell.X, cell.Y), layoutPlane.XAxis, layoutPlane.YAxis),
                    cell.Length, cell.Width));

                double x = placement.X;
                double y = placement.Y;
                // This rectangle is built from the placement's reported origin and size, not
                // measured from the transformed Brep.
                Rectangle3d nominal = new(
                    new RhinoPlane(
                        layoutPlane.PointAt(x, y),
                        layoutPlane.XAxis,
                        layoutPlane.YAxis),
                    placement.Length,
                    placement.Width);
                outputBbox.Add(nominal.ToNurbsCurve());

                // Length dimension runs along the bottom edge, with its text point at mid-length,
                // gap below. For x=0, y=0, Length=100, gap=10 it spans (0,0)→(100,0) with the
                // label at (50,-10).
                LinearDimension dl = annotationFactory.Dimension(
                    layoutPlane,
                    layoutPlane.PointAt(x, y),
                    layoutPlane.PointAt(x + placement.Length, y),
                    layoutPlane.PointAt(x + placement.Length * 0.5, y - gap));
                // Width dimension runs up the left edge, with its label gap to the left at
                // mid-height.
                LinearDimension dw = annotationFactory.Dimension(
                    layoutPlane,
                    layoutPlane.PointAt(x, y),
                    layoutPlane.PointAt(x, y + placement.Width),
                    layoutPlane.PointAt(x - gap, y + placement.Width * 0.5));
                // A null dimension from the factory is still added, which keeps Dim W and Dim L
                // index-aligned with Breps; only the preview filters nulls out.
                outputDl.Add(dl);
                outputDw.Add(dw);
                // With more than 400 placements, dimensions stay in the outputs but are left out
                // of the viewport preview.
                if (solve.Count <= MaxPreviewDimensions)
                {
                    if (dl is not null) { previewDims.Add(dl); }
                    if (dw is not null) { previewDims.Add(dw); }
                }

                Point3d center = layoutPlane.PointAt(
                    x + placement.Length * 0.5,
                    y + placement.Width * 0.5);
                outputNumbers.Add(annotationFactory.Text(placement.Label, layoutPlane, center));
                previewDots.Add(new TextDot(placement.Label, center));

                // Numbers use invariant formatting, while row and column are shown 1-based. For
                // row 0, column 2 the line reads "hàng 1, cột 3".
                report.Add(
                    $"[{placement.Label}] " +
                    System.FormattableString.Invariant($"L × W = {placement.Length:G6} × {placement.Width:G6}") +
                    $"  →  hàng {cell.Row + 1}, cột {cell.Column + 1}");
            }

            // Expands the preview box to the sheet plus a gap margin, running from y=+gap down to
            // -(SheetWidth+gap). For SheetLength 500, SheetWidth 300 and gap 10 it covers x
            // -10..510 and y -310..10.
            preview.Union(new Rectangle3d(
                new RhinoPlane(layoutPlane.PointAt(-gap, -layout.SheetWidth - gap), layoutPlane.XAxis, layoutPlane.YAxis),
                layout.SheetLength + 2.0 * gap,
                layout.SheetWidth + 2.0 * gap).BoundingBox);

            // The summary goes to the top after the loop. Its total is placed plus skipped, for
            // example "Xếp 8/10" when two panels are skipped.
            report.Insert(0,
                System.FormattableString.Invariant($"Xếp {arrangement.Placements.Count:N0}/{(arrangement.Placements.Count + arrangement.Skipped.Count):N0} tấm vào lưới ") +
                System.FormattableString.Invariant($"{layout.Rows} hàng × {layout.Columns} cột; khổ {layout.SheetLength:G6} × {layout.SheetWidth:G6}; ") +
                System.FormattableString.Invariant($"khe hở {layout.Spacing:G6}; hiệu suất {layout.Efficiency:P1}; cỡ chữ {textHeight:G4}."));

            if (!annotationFactory.CanCreateDimensions)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có tài liệu Rhino nên không dựng được đường kích thước.");
                report.Insert(1, "Không có tài liệu Rhino: bỏ phần đường kích thước, các output khác vẫn đủ.");
            }
            // Both notes are inserted at index 1, so when both apply, this preview-limit note ends
            // up above the no-document note.
            if (solve.Count > MaxPreviewDimensions)
            {
                report.Insert(1,
                    System.FormattableString.Invariant($"Quá {MaxPreviewDimensions:N0} tấm nên viewport chỉ hiện số hiệu, ") +
                    "không vẽ đường kích thước. Output Dim W / Dim L vẫn đủ.");
            }
            report.AddRange(arrangement.Skipped);

            // Output indices follow registration order, so Dim W (index 4) receives dw and Dim L
            // (index 5) receives dl.
            DA.SetDataList(0, outputBreps);
            DA.SetDataTree(1, outputCurves);
            DA.SetDataList(2, outputGrid);
            DA.SetDataList(3, outputBbox);
            DA.SetDataList(4, outputDw);
            DA.SetDataList(5, outputDl);
            DA.SetDataList(6, outputNumbers);
            DA.SetDataList(7, report);

            // Emit runs once per iteration, so earlier iterations' preview items are kept in front
            // and their box is unioned in; the viewport then shows every branch of the solution.
            Preview previous = _preview;
            if (previous is not null)
            {
                previewDots.InsertRange(0, previous.Dots);
                previewDims.InsertRange(0, previous.Dimensions);
                preview.Union(previous.Box);
            }
            _preview = new Preview
            {
                Dots = previewDots,
                Dimensions = previewDims,
                Box = preview
            };

            Message = arrangement.Skipped.Count == 0
                ? $"{solve.Count} tấm"
                : $"{solve.Count} tấm, bỏ {arrangement.Skipped.Count}";
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XPatterns");
        public override Guid ComponentGuid => new("5581AB8D-9B74-44F0-AB33-02AD3DD98BE6");
    }
}
