using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using ToolCore.Blank;
using ToolCore.RhinoAdapters;
using ToolCore.Tube;

namespace ObnoRix.GH
{
    /// <summary>
    /// 2D drawing of bent round tubes: the centre line, the outer outline, the radius of every arc as a Rhino
    /// RadialDimension (<see cref="ObnoRix.Utils.TubeAnnotationFactory.Radius"/>), the chord of every arc as a
    /// LinearDimension (<see cref="ObnoRix.Utils.TubeAnnotationFactory.Chord"/>), the outer arc length as a Leader
    /// (<see cref="ObnoRix.Utils.TubeAnnotationFactory.CurveLength"/>), and the part's overall span between the two ends
    /// of the outline (<see cref="ObnoRix.Utils.TubeAnnotationFactory.Span"/>). The cell labels are shown in the preview
    /// and baked as Text.
    /// <para>
    /// Many parts in one go, laid out on a square grid of equal cells; identical parts collapse into one cell shown
    /// once with a qty (<c>ToolCore.Tube.TubeSheet</c>).
    /// </para>
    /// <para>
    /// It also outputs one TextDot per input curve, numbered by its position in the input list and placed at the
    /// midpoint of the curve, plus one per grid cell listing the numbers of the parts gathered into it, e.g. "1-3, 7".
    /// The dots are baked with the component's "Bake Dot" button.
    /// </para>
    /// </summary>
    public class TubeDrawing2D : ObnoRix.Helps.LicensedGHComponent
    {
        private const string PreviewFont = "Arial";

        private readonly struct PreviewText
        {
            public PreviewText(string text, Plane plane, double height)
            {
                Text = text;
                Plane = plane;
                Height = height;
            }

            public string Text { get; }

            public Plane Plane { get; }

            public double Height { get; }
        }

        private readonly List<PreviewText> _previewTexts = new List<PreviewText>();

        /// <summary>The numbered dots output by the last solve; "Bake Dot" bakes them.</summary>
        private readonly List<TextDot> _dots = new List<TextDot>();

        public TubeDrawing2D()
            : base("Tube Drawing 2D",
                   "TubeDraw",
                   "Bản vẽ 2D cho ống tròn uốn cong: đường tâm, biên ngoài, kích thước R và dây\n" +
                   "cung của MỖI cung, đo ở biên ngoài — là Dimension thật của Rhino, dây cung đặt\n" +
                   "phía lưng cung; chiều dài cung ngoài renvabex bằng Leader như DimCurveLength.\n" +
                   "Nhãn ô hiện trên preview và bake thành Text.\n" +
                   "Nhiều chi tiết một lần, xếp lên lưới ô vuông bằng nhau; chi tiết giống hệt\n" +
                   "nhau gom thành một ô kèm số lượng. Mỗi ô renvabex R= / L= / đường kính / số lượng.\n" +
                   "Cạnh ngang của mỗi hình lấy theo đường nối HAI ĐẦU ỐNG.",
                   "ObnoRix",
                   "Tube")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Centrelines", "C",
                "ĐƯỜNG TÂM của các ống, mỗi đường một chi tiết.\n" +
                "Phải là chuỗi đoạn thẳng và cung tròn — ống uốn thật uốn trên cối bán kính\n" +
                "cố định, nên đường NURBS tự do không có bán kính uốn để đọc ra.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Diameter", "D",
                "Đường kính NGOÀI của ống (mm). Một số dùng cho tất cả, hoặc một số cho mỗi đường.",
                GH_ParamAccess.list, 27.2);
            pManager.AddIntegerParameter("Columns", "Col",
                "Số cột của lưới. 0 = tự tính theo căn bậc hai số ô.",
                GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Margin", "M", "Lề trong mỗi ô (mm).",
                GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Text height", "T", "Chiều cao chữ (mm).",
                GH_ParamAccess.item, 4.0);
            pManager.AddNumberParameter("Merge tolerance", "tol",
                "Dung sai gom chi tiết giống nhau (mm). Hai ống lệch nhau dưới mức này coi là một.",
                GH_ParamAccess.item, 0.1);
            pManager.AddTextParameter("Prefix", "P",
                "Phần đầu nhãn dot, nối số bằng dấu gạch như XExport Numbered: \"CAY1\" → CAY1-1, CAY1-2…\n" +
                "Trống = chỉ renvabex số.",
                GH_ParamAccess.item, "");
            pManager.AddIntegerParameter("Start number", "S",
                "Số của đường tâm ĐẦU TIÊN trong danh sách; các đường sau tăng dần 1.", GH_ParamAccess.item, 1);
            // Prefix and start number are optional; their defaults are set in
            // SolveLicensedInstance.
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Grid", "G", "Khung ô lưới.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Outline", "O", "Biên ngoài của ống.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Centreline", "C", "Đường tâm trên bản vẽ.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dimensions", "Dim",
                "Kích thước THẬT của Rhino cho mỗi cung, đo ở biên ngoài: RadialDimension cho R,\n" +
                "LinearDimension (Aligned) cho dây cung, đặt phía lưng cung, Leader renvabex chiều dài\n" +
                "cung ngoài (như DimCurveLength), cộng dây cung toàn chi tiết. Bake/Xbake ra annotation.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Texts", "Tx", "Chữ: bốn thông số mỗi ô.",
                GH_ParamAccess.list);
            pManager.AddPlaneParameter("Text planes", "Tp", "Mặt phẳng đặt chữ, cùng thứ tự với Texts.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt, cộng lý do của những chi tiết KHÔNG vẽ được.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Dots", "Dot",
                "TextDot số thứ tự: trên mỗi đường tâm input renvabex số theo thứ tự danh sách (1, 2, 3…),\n" +
                "trong mỗi ô bản vẽ renvabex các số đã gom vào ô (vd \"1-3, 7\"). Nút Bake Dot bake cả hai.",
                GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var paths = new List<Curve>();
            var diameters = new List<double>();
            var columns = 0;
            var margin = 10.0;
            var textHeight = 4.0;
            var tolerance = 0.1;
            if (!DA.GetDataList(0, paths)) return;
            DA.GetDataList(1, diameters);
            DA.GetData(2, ref columns);
            DA.GetData(3, ref margin);
            DA.GetData(4, ref textHeight);
            DA.GetData(5, ref tolerance);
            var prefix = "";
            var startNumber = 1;
            DA.GetData(6, ref prefix);
            DA.GetData(7, ref startNumber);
            // The start number is checked before the empty-input return, so a negative value is
            // reported even when there is nothing to draw.
            if (startNumber < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Start number phải từ 0 trở lên.");
                return;
            }

            if (paths.Count == 0) return;
            // One diameter is enough for all curves, but with none there is no tube to size.
            if (diameters.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Chưa có đường kính ống.");
                return;
            }

            var parsed = new List<TubePathResult>();
            var labels = new List<string>();
            // 0.01 mm expressed in model units.
            var pathTolerance = 0.01 / ObnoRix.GH.MetalDesign.SmGh.UnitToMm;
            for (var i = 0; i < paths.Count; i++)
            {
                var curve = paths[i];
                // When fewer diameters than curves are given, the last one is reused. For example,
                // 3 curves with diameters [27.2, 33.7] give the third tube 33.7.
                var outer = diameters[Math.Min(i, diameters.Count - 1)];
                parsed.Add(RhinoTubeAdapter.ToTubePath(curve, outer, pathTolerance));
                labels.Add("Ống " + ObnoRix.Utils.NumberDots.Label(prefix, startNumber + i));
            }

            var annotations = new ObnoRix.Utils.TubeAnnotationFactory(Rhino.RhinoDoc.ActiveDoc, textHeight);
            var options = new TubeSheetOptions
            {
                Columns = Math.Max(0, columns),
                MarginMm = (margin > 0 ? margin : 10) + annotations.Allowance,
                LengthToleranceMm = tolerance > 0 ? tolerance : 0.1,
                LineHeightMm = textHeight * 1.5,
                LabelHeightMm = textHeight * 6.5,
            };

            var sheet = TubeSheet.Build(parsed, options, labels);
            var dots = BuildDots(paths, parsed, sheet, options, textHeight, prefix, startNumber);
            // _dots is cleared before every solve, so it holds only this solve's dots for the Bake
            // Dot button.
            _dots.AddRange(dots);
            // Dots are output before the empty-sheet check, so the input curves stay numbered even
            // when no cell could be drawn.
            DA.SetDataList(7, dots);

            foreach (var reject in sheet.Rejected)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{reject.Name}: {reject.Message}");
            if (sheet.Cells.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không chi tiết nào vẽ được.");
                DA.SetDataList(6, Report(sheet));
                return;
            }

            var gridCurves = new List<Curve>();
            var outlineCurves = new List<Curve>();
            var centrelineCurves = new List<Curve>();
            var texts = new List<string>();
            var textPlanes = new List<Plane>();

            // Dimensions drawn by the adapter are skipped; they are built below as Rhino annotations.
            foreach (var piece in RhinoTubeAdapter.Draw(sheet, textHeight))
            {
                // Curve pieces and text pieces are told apart by whether a curve is present. A
                // piece with neither is dropped.
                if (piece.Role == TubeLayerRole.Dimension)
                    continue;
                if (piece.Curve != null)
                {
                    switch (piece.Role)
                    {
                        case TubeLayerRole.Grid: gridCurves.Add(piece.Curve); break;
                        case TubeLayerRole.Outline: outlineCurves.Add(piece.Curve); break;
                        case TubeLayerRole.Centreline: centrelineCurves.Add(piece.Curve); break;
                    }
                }
                else if (!string.IsNullOrEmpty(piece.Text))
                {
                    // XY is the conventional orientation for laying out 2D drawing text.
                    var plane = new Plane(piece.TextOrigin, Vector3d.ZAxis);
                    texts.Add(piece.Text);
                    textPlanes.Add(plane);
                    // A text piece with no height of its own uses the component's text height.
                    _previewTexts.Add(new PreviewText(piece.Text, plane, piece.TextHeightMm > 0 ? piece.TextHeightMm : textHeight));
                }
            }

            var builtDimensions = BuildDimensions(sheet, annotations, out var badDimensions);
            // Without a document, no dimension could be attempted at all. Otherwise, only the
            // count of failed ones is reported.
            if (!annotations.CanCreateDimensions)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                  "Không có tài liệu Rhino đang mở nên không dựng được kích thước.");
            else if (badDimensions > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                  $"{badDimensions} kích thước không dựng được (số đo lệch hình học) nên đã bỏ.");

            DA.SetDataList(0, gridCurves);
            DA.SetDataList(1, outlineCurves);
            DA.SetDataList(2, centrelineCurves);
            DA.SetDataList(3, builtDimensions);
            DA.SetDataList(4, texts);
            DA.SetDataList(5, textPlanes);
            DA.SetDataList(6, Report(sheet));
        }

        /// <summary>
        /// Builds the Rhino annotations of every cell: per arc its radius, its chord and its outer arc length, then
        /// the overall span of the part unless a chord already measures the same two points. <paramref name="missing"/>
        /// counts the annotations that could not be created.
        /// </summary>
        internal static List<Rhino.Geometry.AnnotationBase> BuildDimensions(
            TubeSheetResult sheet,
            ObnoRix.Utils.TubeAnnotationFactory annotations,
            out int missing)
        {
            var result = new List<Rhino.Geometry.AnnotationBase>();
            missing = 0;
            // With no open document, nothing is built and the missing count stays 0. The caller
            // reports that case separately.
            if (!annotations.CanCreateDimensions)
                return result;

            foreach (var cell in sheet.Cells)
            {
                var draft = cell.Draft;
                var radii = draft.Radii;
                var chords = draft.Chords;
                var arcs = draft.Centreline.Where(s => s.IsArc).ToList();
                // Radii, chords and arcs are paired by index, on the assumption that all three
                // follow the arc order of the draft. Chords and arcs are only used while their
                // index exists.
                for (var i = 0; i < radii.Count; i++)
                {
                    var r = radii[i];
                    var centre = At(r.Centre);
                    var onArc = At(r.OnArc);
                    var radialDimension = annotations.Radius(centre, onArc, At(r.LeaderEnd), r.RadiusMm);
                    if (radialDimension is not null) result.Add(radialDimension);
                    else missing++;

                    if (i < chords.Count)
                    {
                        var c = chords[i];
                        var lengthDimension = annotations.Chord(At(c.From), At(c.To), onArc, centre);
                        if (lengthDimension is not null) result.Add(lengthDimension);
                        else missing++;
                    }

                    if (i < arcs.Count)
                    {
                        var arc = arcs[i];
                        var arcDimension = annotations.CurveLength(centre, r.RadiusMm, arc.StartAngleDeg, arc.SweepDeg);
                        if (arcDimension is not null) result.Add(arcDimension);
                        else missing++;
                    }
                }

                if (TryOuterSpan(draft, out var spanFrom, out var spanTo))
                {
                    // The coincidence tolerance is at least 0.01 and grows with the span. A span
                    // of 500 gives 0.01, and a span of 50000 gives 0.05.
                    var tolerance = Math.Max(0.01, spanFrom.DistanceTo(spanTo) * 1e-6);
                    // The overall span is only added when no arc chord already joins the same two
                    // points. The check matches the points in either direction.
                    var alreadyMeasured = chords.Any(c => SameSpan(At(c.From), At(c.To), spanFrom, spanTo, tolerance));
                    if (!alreadyMeasured)
                    {
                        SpanSide(draft, spanFrom, spanTo, out var sideDirection, out var bodyOffset);
                        var dimension = annotations.Span(spanFrom, spanTo, sideDirection, bodyOffset);
                        if (dimension is not null) result.Add(dimension);
                        else missing++;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The two ends of the longer of the outline's two sides, which the overall dimension spans.
        /// </summary>
        private static bool TryOuterSpan(TubeDraft draft, out Point3d from, out Point3d to)
        {
            from = to = Point3d.Unset;
            var arcs = draft.Centreline.Count;
            // This assumes the outline runs the outer side first (one run per centreline segment),
            // then one end piece, then the inner side, then the other end piece. Any other count
            // means that layout cannot be relied on, so no span is drawn.
            if (arcs == 0 || draft.Outline.Count != 2 * arcs + 2)
                return false;

            var outer = draft.Outline.GetRange(0, arcs);
            var inner = draft.Outline.GetRange(arcs + 1, arcs);
            var outerLength = outer.Sum(SegmentLength);
            var innerLength = inner.Sum(SegmentLength);
            // The longer side carries the overall dimension. On equal length the outer side wins.
            var runs = outerLength >= innerLength ? outer : inner;
            from = At(runs[0].Start);
            to = At(runs[arcs - 1].End);
            // Ends that coincide, as on a closed part, give no span.
            return from.DistanceTo(to) > 2.3283064365386963e-10;
        }

        /// <summary>
        /// Which side of the span the dimension goes on, and how far the outline reaches out on that side. The side is
        /// the one opposite to where most of the outline lies.
        /// </summary>
        private static void SpanSide(TubeDraft draft, Point3d from, Point3d to, out Vector3d side, out double bodyOffset)
        {
            var span = to - from;
            span.Unitize();
            // This is the span direction turned a quarter turn to the left in the XY plane.
            // Departures along it are signed.
            var normal = new Vector3d(-span.Y, span.X, 0.0);
            var departures = draft.Outline
                .SelectMany(s => s.Sample(5.0))
                .Select(p => (At(p) - from) * normal)
                .ToList();
            // This is the sum of signed departures of points sampled along the outline. Its sign
            // tells which side of the span most of the part lies on.
            var edge = departures.Sum();
            // A symmetric part has no preferred side; pick one deterministically.
            var sign = Math.Abs(edge) > 1e-9 ? -Math.Sign(edge) : (normal.Y > 0 ? -1.0 : 1.0);
            side = sign * normal;
            // This is the furthest the outline reaches on the chosen side, so the dimension can
            // clear the body. If nothing was sampled it is 0, and it can be negative when the
            // whole outline lies on the other side.
            bodyOffset = departures.Select(d => sign * d).DefaultIfEmpty(0.0).Max();
        }

        private static double SegmentLength(Draft2DSegment s)
        {
            if (!s.IsArc) return (s.End - s.Start).Length;
            // Arc length is the absolute sweep in radians times the radius. For example, 90° at R
            // 50 gives about 78.54.
            return Math.Abs(s.SweepDeg) * Math.PI / 180.0 * s.RadiusMm;
        }

        private static bool SameSpan(Point3d a, Point3d b, Point3d c, Point3d d, double tolerance) =>
            a.DistanceTo(c) <= tolerance && b.DistanceTo(d) <= tolerance ||
            a.DistanceTo(d) <= tolerance && b.DistanceTo(c) <= tolerance;

        private static Point3d At(V2 p) => new Point3d(p.X, p.Y, 0.0);

        protected override void BeforeSolveInstance()
        {
            // The preview texts and dots are rebuilt on every solve, so old ones must not carry
            // over.
            _previewTexts.Clear();
            _dots.Clear();
            base.BeforeSolveInstance();
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            var color = (Attributes?.Selected == true) ? args.WireColour_Selected : args.WireColour;
            foreach (var item in _previewTexts)
            {
                args.Display.Draw3dText(item.Text, color, item.Plane, item.Height,
                                        PreviewFont,
                                        bold: false, italic: false,
                                        horizontalAlignment: TextHorizontalAlignment.Left,
                                        verticalAlignment: TextVerticalAlignment.Bottom);
            }
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                var box = base.ClippingBox;
                foreach (var item in _previewTexts)
                {
                    // Rough horizontal extent is enough: clipping only needs to keep the text on screen.
                    var corner = item.Plane.Origin + new Vector3d(item.Text.Length * item.Height, item.Height, 0);
                    var textBox = new BoundingBox(new[] { item.Plane.Origin, corner });
                    box = box.IsValid ? BoundingBox.Union(box, textBox) : textBox;
                }
                return box;
            }
        }

        public override void BakeGeometry(Rhino.RhinoDoc doc, Rhino.DocObjects.ObjectAttributes att, List<Guid> obj_ids)
        {
            base.BakeGeometry(doc, att, obj_ids);
            // Text can only be baked into an existing document.
            if (doc == null) return;

            var attributes = att ?? doc.CreateDefaultAttributes();
            // Text takes the current dimension style, and then its height is overridden per label.
            var style = doc.DimStyles.Current;
            foreach (var item in _previewTexts)
            {
                var text = TextEntity.Create(item.Text, item.Plane, style, false, 0, 0);
                if (text == null) continue;
                // Created with the style's height; use the label height instead.
                text.TextHeight = item.Height;
                var id = doc.Objects.AddText(text, attributes);
                // The id list can be null, and a failed add returns an empty id that is not
                // recorded.
                if (id != Guid.Empty) obj_ids?.Add(id);
            }
        }

        /// <summary>
        /// A number for every input part and every cell.
        /// <para>
        /// Each valid input curve gets its number by its position in the input list. Cell dots list the numbers of the
        /// parts gathered into the cell, so a one-off cell reads "7" and a gathered one "1-3, 7".
        /// </para>
        /// </summary>
        internal static List<TextDot> BuildDots(
            IList<Curve> curves,
            IList<TubePathResult> parts,
            TubeSheetResult sheet,
            TubeSheetOptions options,
            double textHeight,
            string prefix = "",
            int start = 1)
        {
            var dots = new List<TextDot>();
            // One dot per valid input curve, numbered by input order whether or not the curve could be parsed.
            for (var i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                // An invalid curve gets no dot, but its number is still used up because the label
                // uses i. This keeps every other number equal to the input position.
                if (curve is null || !curve.IsValid) continue;

                dots.Add(new TextDot(ObnoRix.Utils.NumberDots.Label(prefix, start + i), curve.PointAtNormalizedLength(0.5)));
            }

            // Parts that failed to parse map to null, so they carry no signature to match a cell
            // by.
            var signatures = parts.Select(p => p?.Ok != true
                ? null
                : TubeSignature.Of(p.Path, options.LengthToleranceMm, options.AngleToleranceDeg)).ToList();

            // A cell collects the numbers of every input whose signature matches its own.
            foreach (var cell in sheet.Cells)
            {
                // The numbers come out in ascending input order. With start 1, inputs at positions
                // 0, 1, 2 and 6 give the label "1-3, 7".
                var numbers = Enumerable.Range(0, signatures.Count)
                    .Where(i => signatures[i] == cell.Signature)
                    .Select(i => start + i)
                    .ToList();
                if (numbers.Count == 0) continue;

                // Inset from the cell's top-left corner.
                var inset = 2.0 * textHeight;
                // With text height 4, the dot sits 8 in from the cell's left edge and 8 down from
                // its top.
                var position = new Point3d(cell.Origin.X + inset, cell.Origin.Y + cell.SizeMm - inset, 0.0);
                dots.Add(new TextDot(ObnoRix.Utils.NumberDots.CellLabel(prefix, numbers), position));
            }
            return dots;
        }

        public override void CreateAttributes()
        {
            m_attributes = new BakeButtonAttributes(this, "Bake Dot", BakeDots);
        }

        private void BakeDots()
        {
            // Nothing is baked before the first successful solve, or when no dots were made.
            if (_dots.Count == 0)
            {
                RhinoApp.WriteLine(
                    "Tube Drawing 2D: chưa có dot để bake (component chưa chạy hoặc không có ống).");
                return;
            }

            var ids = ObnoRix.Utils.NumberDots.Bake(Rhino.RhinoDoc.ActiveDoc, _dots);
            RhinoApp.WriteLine($"Tube Drawing 2D: đã bake {ids.Count} dot vào layer \"ObnoRix Dots\".");
        }

        /// <summary>
        /// The sheet summary, then one line per rejected part and one line per cell.
        /// </summary>
        private static List<string> Report(TubeSheetResult sheet)
        {
            var report = new List<string> { sheet.Summary() };
            foreach (var reject in sheet.Rejected)
                report.Add($"KHÔNG VẼ ĐƯỢC — {reject.Name}: {reject.Message}");
            foreach (var cell in sheet.Cells)
                report.Add(string.Join(" · ", cell.LabelLines));
            return report;
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override Guid ComponentGuid => new Guid("9D2E5C41-7A38-4B6E-95C0-1E4F8B27A3D6");

        protected override System.Drawing.Bitmap Icon =>
            ObnoRix.Helps.Helpers.BitmapFromResource("Icons/TubeDrawing2D");
    }
}
