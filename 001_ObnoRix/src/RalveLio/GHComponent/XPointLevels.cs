/*
 * Measures each input point against a reference plane and outputs three things in input order: a
 * text tree of unsigned local coordinates, a list of signed levels and a list of signed local
 * points. In each solve, SolveLicensedInstance first checks the plane, the rounding and the point
 * count. It then projects each valid point onto the plane and fills three preview lists (dimension
 * line, text dot, foot point), which DrawViewportWires reads. BeforeSolveInstance empties those
 * lists once per solution, so they collect points from every iteration. Baking and CSV export run
 * only when their latches report a request, and baking copies the accumulated dots into the active
 * Rhino document as one undoable step.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    public class XPointLevels : LicensedGHComponent
    {
        /// <summary>
        /// Upper bound on points per iteration; larger lists are rejected with an error before any
        /// preview or output is produced.
        /// </summary>
        private const int MaxPointCount = 100000;

        /// <summary>
        /// Preview state shared with DrawViewportWires: _arrows and _textDots gain one entry per
        /// valid point in lockstep, so their indices match, and _closestPoints holds the matching
        /// foot on the plane.
        /// </summary>
        private readonly List<PointLevelsDimesion> _arrows = new();
        private readonly List<TextDot> _textDots = new();
        private readonly List<Point3d> _closestPoints = new();
        /// <summary>
        /// Created on first solve and kept for the component's life; the result of Fire decides
        /// whether this iteration bakes or saves.
        /// </summary>
        private ActionLatch _bakeLatch;
        private ActionLatch _saveLatch;

        public XPointLevels()
            : base("XPointLevels", "PL", "Đo độ cao các điểm chọn so với mặt Plane", "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Measure Point", "MP", "Nhập điểm cần đo độ cao", GH_ParamAccess.list);
            pManager.AddPlaneParameter(" Original Plane", "OP", "Nhập mặt phẳng làm gốc", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddIntegerParameter("Round", "r", "so sau day phay", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("Bake Text Dot", "BTXT", "Tao 3D trong model", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Bake CSV", "BCSV", "Xuat file CSV", GH_ParamAccess.item, false);
            pManager.AddTextParameter("Directory", "DIR", "Cho luu Csv", GH_ParamAccess.item, "");
            // Only Measure Point is required; the others fall back to their registered defaults
            // (WorldXY, 1 decimal, no bake, no save, empty directory).
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Kiến trúc hai lớp: Text và ba kênh số (cao độ / toạ độ cục bộ) chạy SONG SONG theo
            // thứ tự input. Text giữ nguyên định dạng cũ (X, Y là trị tuyệt đối — file gốc không đổi
            // nghiệp vụ); kênh số mới mang dấu để nối thẳng Tween Between Curves làm đường Section.
            pManager.AddTextParameter("Text", "T", "Xuất text ra csv (X, Y, Z là TRỊ TUYỆT ĐỐI như bản cũ).", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Level", "Z", "Cao độ CÓ DẤU so với Original Plane (dương = phía pháp tuyến), cùng thứ tự input; điểm hỏng ra NaN.", GH_ParamAccess.list);
            pManager.AddPointParameter("Local", "L", "Toạ độ CÓ DẤU của từng điểm trong Original Plane (X, Y, Z), cùng thứ tự input.", GH_ParamAccess.list);
        }

        protected override void BeforeSolveInstance()
        {
            // Grasshopper runs this once before all iterations of a solution, so clearing here
            // rather than in the solve lets previews from every data-tree iteration coexist.
            base.BeforeSolveInstance();
            _arrows.Clear();
            _textDots.Clear();
            _closestPoints.Clear();
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var points = new List<Point3d>();
            var originPlane = Plane.WorldXY;
            var decimals = 1;
            var bakeTextDot = false;
            var saveCsv = false;
            var directory = string.Empty;

            // A missing or empty point list ends the iteration without setting any output.
            if (!DA.GetDataList(0, points)) return;
            if (!DA.GetData(1, ref originPlane)) return;
            if (!DA.GetData(2, ref decimals)) return;
            if (!DA.GetData(3, ref bakeTextDot)) return;
            if (!DA.GetData(4, ref saveCsv)) return;
            if (!DA.GetData(5, ref directory)) return;

            var bakeRequested = (_bakeLatch ??= CreateLatch()).Fire(DA.Iteration, bakeTextDot);
            var saveRequested = (_saveLatch ??= CreateLatch()).Fire(DA.Iteration, saveCsv);

            // Validate tham số TRƯỚC mọi preview/bake/save — không renvabex CSV dở, không tạo preview rác.
            if (!originPlane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Original Plane is invalid.");
                return;
            }

            // Math.Round accepts at most 15 fractional digits and the F format needs a
            // non-negative count, so this range keeps FormatNumber from throwing.
            if (decimals < 0 || decimals > 15)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Round must be between 0 and 15.");
                return;
            }

            if (points.Count > MaxPointCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Point count exceeds the safety limit of {MaxPointCount:N0}.");
                return;
            }

            var result = new DataTree<string>();
            var levels = new List<double>(points.Count);
            var locals = new List<GH_Point>(points.Count);
            // Text items go on the iteration's base branch, or on {0} when none is resolved.
            var path = UsefulFunctions.IterationBasePath(this, DA, 0) ?? new GH_Path(0);

            for (var index = 0; index < points.Count; index++)
            {
                var point = points[index];
                // Invalid points still take a slot in Level and Local (NaN and null) to keep input
                // order, but they add no text, preview or CSV row.
                if (!point.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Point {index}: invalid point; item was skipped.");
                    levels.Add(double.NaN);
                    locals.Add(null);
                    continue;
                }

                // Dot products with the plane axes give local coordinates; for example, WorldXY
                // and point (3,-4,2) give text values x=3, y=4, z=2, level 2 and local (3,-4,2).
                var relative = point - originPlane.Origin;
                var x = System.Math.Abs(relative * originPlane.XAxis);
                var y = System.Math.Abs(relative * originPlane.YAxis);
                var z = System.Math.Abs(relative * originPlane.ZAxis);

                levels.Add(relative * originPlane.ZAxis);
                locals.Add(new GH_Point(new Point3d(relative * originPlane.XAxis, relative * originPlane.YAxis, relative * originPlane.ZAxis)));

                // Foot of the perpendicular on the plane; for the example above it is (3,-4,0),
                // and the dimension line runs from it up to the point.
                var closestPoint = originPlane.PointAt(relative * originPlane.XAxis, relative * originPlane.YAxis);
                _closestPoints.Add(closestPoint);

                var dimension = new PointLevelsDimesion
                {
                    line = new Line(closestPoint, point),
                    X = x,
                    Y = y,
                    Z = z
                };

                _arrows.Add(dimension);
                // Numbering uses the input index, so skipped points leave gaps in the text labels.
                result.Add($"{index + 1}: X = {FormatNumber(x, decimals)}; Y = {FormatNumber(y, decimals)}; Z = {FormatNumber(z, decimals)}", path);
                _textDots.Add(new TextDot($"[ {index + 1} ] {FormatNumber(z, decimals)}", point));
            }

            // At this moment _textDots also holds dots from earlier iterations of the same
            // solution, and those are baked too.
            if (bakeRequested && _textDots.Count > 0)
            {
                BakeOnce();
            }

            if (saveRequested)
            {
                // The CSV likewise covers every accumulated dimension, numbered by position in
                // _arrows rather than by input index.
                var csv = BuildCsv(_arrows, decimals);
                // A failed write only adds an error; the computed outputs are still set below.
                if (!AtomicTextFile.TryWriteUtf8(directory, csv, out _, out var error))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "CSV save failed: " + error);
                }
            }

            DA.SetDataTree(0, result);
            DA.SetDataList(1, levels);
            DA.SetDataList(2, locals);
        }

        private void BakeOnce()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document is available for Bake.");
                return;
            }

            // All added dots form a single undo step, and the finally block closes the record even
            // if adding throws.
            var serial = doc.BeginUndoRecord("ObnoRix XPointLevels Bake");
            var added = new List<System.Guid>();
            try
            {
                foreach (var dot in _textDots)
                {
                    var guid = doc.Objects.AddTextDot(dot);
                    // An empty Guid marks a dot the document did not add; such dots stay out of
                    // the group, and no group is made when nothing was added.
                    if (guid != System.Guid.Empty)
                    {
                        added.Add(guid);
                    }
                }

                if (added.Count > 0)
                {
                    doc.Groups.Add("XPointLevels", added);
                }
            }
            finally
            {
                doc.EndUndoRecord(serial);
            }
        }

        private static string BuildCsv(IReadOnlyList<PointLevelsDimesion> values, int decimals)
        {
            // Header row first, then one line per dimension with unsigned X, Y and Z, separated by
            // commas and ended with '\n'.
            var builder = new StringBuilder("合番,X,Y,Z\n");
            for (var index = 0; index < values.Count; index++)
            {
                var value = values[index];
                builder.Append(index + 1)
                    .Append(',').Append(FormatNumber(value.X, decimals))
                    .Append(',').Append(FormatNumber(value.Y, decimals))
                    .Append(',').Append(FormatNumber(value.Z, decimals))
                    .Append('\n');
            }
            return builder.ToString();
        }

        private static string FormatNumber(double value, int decimals)
        {
            // Rounds, then formats with exactly that many digits in invariant culture, so the
            // separator is always a dot; for example, 12.345 with 1 gives "12.3" and 2 with 0
            // gives "2".
            return System.Math.Round(value, decimals).ToString($"F{decimals}", CultureInfo.InvariantCulture);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // The two lists grow together, so taking the minimum only guards against mismatched
            // lengths.
            var count = System.Math.Min(_arrows.Count, _textDots.Count);
            for (var index = 0; index < count; index++)
            {
                args.Display.DrawArrow(_arrows[index].line, System.Drawing.Color.Coral);
                args.Display.DrawDot(_textDots[index], System.Drawing.Color.SlateGray, System.Drawing.Color.Red, System.Drawing.Color.Brown);
            }

            if (_closestPoints.Count > 0)
            {
                // Feet on the plane are drawn as small X markers.
                args.Display.DrawPoints(_closestPoints, Rhino.Display.PointStyle.X, 4, System.Drawing.Color.Aqua);
            }
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XPointLevels");

        /// <summary>
        /// Grasshopper identifies the component in saved files by this Guid, so it must not change.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("B31FB24F-E45E-422E-8653-062F0E65AE04");
    }
}
