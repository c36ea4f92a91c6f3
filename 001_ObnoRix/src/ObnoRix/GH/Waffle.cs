/*
 * Cuts slots into two crossing groups of sheet breps, U and V, so they can interlock, then
 * thickens the cut sheets and can bake them. Each solve tests every U brep against every V brep.
 * Each straight intersection curve yields two cylinder cutters: one aims toward one end of the
 * curve and goes to the U sheet, the other aims toward the other end and goes to the V sheet.
 * Curved intersections produce no slot. Cutters are gathered per source brep, so each brep is
 * split once by all its cutters, and pieces lying inside a cutter are then dropped. The arrow
 * lists filled during a solve are cleared in BeforeSolveInstance and drawn by DrawViewportWires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using ObnoRix.Utils;
using ObnoRix.Helps;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;

namespace ObnoRix.GH
{
    /// <summary>
    /// Every solve starts by posting Replacement as a warning, and the same text is appended to the
    /// component description.
    /// </summary>
    public class Waffle : LicensedGHComponent
    {
        internal const string Replacement =
            "Waffle (cũ) đã ngừng phát triển: rãnh chỉ đúng khi hai tấm vuông góc và giao tuyến thẳng. " +
            "Dùng Waffle for Sheet (ObnoRix › Fabrication) — rãnh chính xác cho mọi góc giao và mặt cong.";

        /// <summary>
        /// Created on the first solve through CreateLatch and then kept, so the bake trigger state
        /// carries over between solutions.
        /// </summary>
        ObnoRix.Utils.ActionLatch _bakeLatch;
        public Waffle() : base("Waffle", "Waffle", "[Ngừng phát triển] Tạo ngàm cho rib. " + Replacement,
            "ObnoRix", "Geometry")
        { }

        // Ẩn khỏi palette (GH_InstanceDescription.Exposure) nhưng vẫn load/solve như cũ —
        // definition cũ đã save Waffle không mất component.
        public override bool Obsolete => true;

        /// <summary>
        /// Preview arrows, one per cutter axis, each starting at the intersection midpoint and
        /// running the intersection length in the slot direction; they accumulate over every
        /// iteration of one solution.
        /// </summary>
        private List<Line> debugLinesU = new List<Line>();
        private List<Line> debugLinesV = new List<Line>();
        /// <summary>
        /// Inputs are read back by index in SolveLicensedInstance, so registration order matters: 0
        /// U, 1 V, 2 thickness, 3 gap, 4 flip, 5 bake, 6 direction.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface-U", "srf-U", "Chọn surfaces theo phương U", GH_ParamAccess.list);
            pManager.AddBrepParameter("Surface-V", "srf-V", "Chọn surfaces theo phương V", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "t", "Bề dầy tấm", GH_ParamAccess.item);
            pManager.AddNumberParameter("Gap", "g", "khe hở rãnh cắt", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Flip Cut", "fc", "Thay đổi hướng cắt rãnh", GH_ParamAccess.item,false);
            pManager.AddBooleanParameter("Bake", "b", "Tạo geometry ra môi trường 3D", GH_ParamAccess.item,false);
            pManager.AddLineParameter("Cut Direction", "dir", "Đường thẳng chỉ hướng cắt", GH_ParamAccess.item);
            // Flip, bake and cut direction may stay unconnected; without a direction the slot
            // sides follow each intersection curve's own start and end.
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps U", "bU", "Surface-U sau khi tạo rãnh cắt.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Breps V", "bV", "Surface-V sau khi tạo rãnh cắt.", GH_ParamAccess.list);

        }

        /// <summary>
        /// Clearing once per solution rather than per iteration keeps arrows from all iterations
        /// visible together while discarding those of the previous solution.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            debugLinesU.Clear();
            debugLinesV.Clear();
        }

        /// <summary>
        /// Thickness and gap are required, so a missing one ends the iteration with no output; the
        /// remaining inputs keep their defaults when unset.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            AddRuntimeMessage(
                GH_RuntimeMessageLevel.Warning,
                Replacement);

            List<Brep> Usurface = new List<Brep>();
            List<Brep> Vsurface = new List<Brep>();
            Line referenceLine = new Line();
            double thickness = 0;
            double gap = 0;
            bool flip = false;
            bool bake = false;
            if (!DA.GetDataList(0, Usurface)) { return; }
            if (!DA.GetDataList(1, Vsurface)) { return; }
            if (!DA.GetData(2, ref thickness)) { return; }
            if (!DA.GetData(3, ref gap)) { return; }
            DA.GetData(4, ref flip);
            DA.GetData(5, ref bake);
            DA.GetData(6, ref referenceLine);
            // Bake chỉ kích hoạt một lần khi latch báo có yêu cầu mới.
            bool bakeRequested = (_bakeLatch ??= CreateLatch())
                .Fire(DA.Iteration, bake);
            double tolerance = Helpers.DocTolerance(this);

            // Xác định hướng cắt từ đường tham chiếu.
            Vector3d referenceDir = referenceLine.Direction;
            // An unconnected direction leaves the default Line, whose zero direction cannot be
            // unitized and stays zero, which later switches off the reference orientation.
            referenceDir.Unitize();

            // Cylinder radius, making the slot thickness + gap wide: thickness 6 and gap 0.4 give
            // radius 3.2 and a 6.4 slot.
            double resultantThickness = (thickness + gap) / 2.0;
            double crossingLength = 0;

            // After filtering these become counts of removed entries: 5 inputs with one null and
            // one entry dropped by Distinct leave 3 and count 2.
            int originalUCount = Usurface.Count;
            int originalVCount = Vsurface.Count;
            // Distinct also keeps the later ToDictionary calls from throwing on a repeated key.
            Usurface = Usurface.Where(b => b != null && b.IsValid).Distinct().ToList();
            Vsurface = Vsurface.Where(b => b != null && b.IsValid).Distinct().ToList();
            originalUCount -= Usurface.Count;
            originalVCount -= Vsurface.Count;
            if (originalUCount + originalVCount > 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    $"Bỏ {originalUCount} surface U và {originalVCount} surface V null/không hợp lệ/trùng.");
            }
            // Checked after filtering, so the drop warning is still posted when this error ends
            // the solve; NaN and infinite sums also fail here.
            if (!double.IsFinite(resultantThickness) || resultantThickness <= 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Thickness + Gap phải là số dương.");
                return;
            }
            // An empty group after filtering ends the solve silently with no output.
            if (Usurface.Count == 0 || Vsurface.Count == 0) { return; }
            // Maps each source brep to the cutters gathered against it over all of its pairings.
            var brepUToCutters = Usurface.ToDictionary(b => b, b => new List<Brep>());
            var brepVToCutters = Vsurface.ToDictionary(b => b, b => new List<Brep>());

            // Mỗi Brep chỉ cắt một lần bằng toàn bộ cutter của nó.
            foreach (var brepU in Usurface)
            {
                foreach (var brepV in Vsurface)
                {
                    // Pair count is the product of the two group sizes; the intersection points
                    // are not used.
                    Rhino.Geometry.Intersect.Intersection.BrepBrep(brepU, brepV, tolerance, out Curve[] intersection, out Point3d[] intersectionPoints);
                    if (intersection == null) continue;
                    foreach (var line in intersection)
                    {
                        // Only straight intersection curves get slots; curved ones are skipped
                        // without a message.
                        if (line.IsLinear())
                        {
                            Point3d aPoint = line.PointAtStart;
                            Point3d bPoint = line.PointAtEnd;
                            Point3d centerPoint = line.PointAtNormalizedLength(0.5);
                            // crossingLength holds the intersection length, used as cylinder
                            // height and preview arrow length. It is also reused across loop
                            // iterations.
                            crossingLength = line.GetLength();

                            // On a straight crossing the offsets from the midpoint to the start
                            // and to the end point opposite ways, giving the two halves of the
                            // half-lap.
                            Vector3d sideUPos = aPoint - centerPoint;
                            Vector3d sideVPos = bPoint - centerPoint;
                            // With a direction, the U half is turned to point along it and the V
                            // half against it, so reversing a surface or curve does not swap which
                            // side each sheet is slotted from.
                            if (!referenceDir.IsZero)
                            {
                                if (sideUPos * referenceDir < 0) { sideUPos = -sideUPos; }
                                if (sideVPos * -referenceDir < 0) { sideVPos = -sideVPos; }
                            }

                            if (!sideUPos.IsZero)
                            {
                                sideUPos.Unitize();
                                if (flip) sideUPos = -sideUPos;
                                // The cylinder starts at the midpoint, its axis along the side,
                                // with height equal to the whole crossing length. For a 100-long
                                // crossing it runs 100 from the midpoint, overshooting the edge by
                                // 50.
                                Cylinder cutUPos = new Cylinder(new Circle(new Plane(centerPoint, sideUPos), resultantThickness), crossingLength);
                                // Both ends capped so the cutter is closed, which the later
                                // IsPointInside test relies on.
                                Brep cutUPosBrep = cutUPos.ToBrep(true, true);
                                if (cutUPosBrep != null)
                                {
                                    brepUToCutters[brepU].Add(cutUPosBrep);
                                }
                                // The arrow is recorded even when ToBrep returns null, so the
                                // preview can show a slot that was not cut.
                                debugLinesU.Add(new Line(centerPoint, centerPoint + sideUPos * crossingLength));
                            }

                            if (!sideVPos.IsZero)
                            {
                                sideVPos.Unitize();
                                if (flip) sideVPos = -sideVPos;
                                Cylinder cutVPos = new Cylinder(new Circle(new Plane(centerPoint, sideVPos), resultantThickness), crossingLength);
                                Brep cutVPosBrep = cutVPos.ToBrep(true, true);
                                if (cutVPosBrep != null)
                                {
                                    brepVToCutters[brepV].Add(cutVPosBrep);
                                }
                                debugLinesV.Add(new Line(centerPoint, centerPoint + sideVPos * crossingLength));
                            }
                        }
                    }
                }
            }

            // Tạo Result Breps cho phương U
            List<Brep> ResultBrepsU = new List<Brep>();
            foreach (var pair in brepUToCutters)
            {
                Brep sourceBrep = pair.Key;
                List<Brep> cutters = pair.Value;
                // Splitting a duplicate leaves the input geometry unchanged.
                Brep brepU = sourceBrep.DuplicateBrep();
                // Chọn luôn toàn bộ mảnh giữ lại, không suy đoán theo số BrepFace.
                Brep[] trimmedU = brepU.Split(cutters, tolerance);
                // A null or empty split result keeps the whole duplicate uncut.
                if (trimmedU != null && trimmedU.Length > 0)
                {
                    foreach (var trim in trimmedU)
                    {
                        bool keep = true;
                        // The probe is pulled back onto the piece because the bounding-box centre
                        // of a curved or bent piece can lie off the piece itself.
                        Point3d probeU = trim.ClosestPoint(trim.GetBoundingBox(true).Center);
                        foreach (var cutter in cutters)
                        {
                            // A piece is dropped when the point on it nearest its bounding-box
                            // centre lies inside any cutter, which removes the material inside
                            // the slot. A piece whose such point falls outside every cutter is kept.
                            if (cutter.IsPointInside(probeU, tolerance, true))
                            {
                                keep = false;
                                break;
                            }
                        }
                        if (keep)
                        {
                            ResultBrepsU.Add(trim);
                        }
                    }
                }
                else
                {
                    ResultBrepsU.Add(brepU); // Không có phần cắt lại thì giữ nguyên.
                }
            }

            // Tạo Result Breps cho phương V
            List<Brep> ResultBrepsV = new List<Brep>();
            // Same split and filter as the U loop, applied to the V breps and their cutters.
            foreach (var pair in brepVToCutters)
            {
                Brep sourceBrep = pair.Key;
                List<Brep> cutters = pair.Value;
                Brep brepV = sourceBrep.DuplicateBrep();
                Brep[] trimmedV = brepV.Split(cutters, tolerance);
                if (trimmedV != null && trimmedV.Length > 0)
                {
                    foreach (var trim in trimmedV)
                    {
                        bool keep = true;
                        Point3d probeV = trim.ClosestPoint(trim.GetBoundingBox(true).Center);
                        foreach (var cutter in cutters)
                        {
                            if (cutter.IsPointInside(probeV, tolerance, true))
                            {
                                keep = false;
                                break;
                            }
                        }
                        if (keep)
                        {
                            ResultBrepsV.Add(trim);
                        }
                    }
                }
                else
                {
                    ResultBrepsV.Add(brepV); // Không có phần cắt lại thì giữ nguyên.
                }
            }

            // Giữ offset thủ công, chỉ bake khi người dùng kích hoạt và không làm đổi output.
            List<Brep> ResultBrepsUOffset = Useful.OffsetBrepBothside(ResultBrepsU, thickness);
            // Both sides are offset by thickness alone; the gap enters only the slot radius.
            List<Brep> ResultBrepsVOffset = Useful.OffsetBrepBothside(ResultBrepsV, thickness);
            var activeDoc = RhinoDoc.ActiveDoc;
            // Baking needs both a fresh latch trigger and an open Rhino document; with no active
            // document the request is dropped while the outputs are still set.
            if (bakeRequested && activeDoc != null)
            {
                // One undo record around layer creation and every added brep lets a single undo
                // remove the whole bake.
                uint undoSerial = activeDoc.BeginUndoRecord("ObnoRix Waffle Bake");
                try
                {
                    Layer layerU = Useful.GetOrCreateLayer(
                        activeDoc, "WaffleU", System.Drawing.Color.DarkOrange);
                    Layer layerV = Useful.GetOrCreateLayer(
                        activeDoc, "WaffleV", System.Drawing.Color.DarkCyan);
                    var attrU = new ObjectAttributes { LayerIndex = layerU.Index };
                    var attrV = new ObjectAttributes { LayerIndex = layerV.Index };
                    foreach (var brep in ResultBrepsUOffset)
                    {
                        activeDoc.Objects.AddBrep(brep, attrU);
                    }
                    foreach (var brep in ResultBrepsVOffset)
                    {
                        activeDoc.Objects.AddBrep(brep, attrV);
                    }
                }
                finally
                {
                    // Ending the record in finally closes it even when adding objects throws; a
                    // zero serial means no record was opened.
                    if (undoSerial > 0) { activeDoc.EndUndoRecord(undoSerial); }
                }
            }

            // The offset lists go out whether or not a bake happened.
            DA.SetDataList(0, ResultBrepsUOffset);
            DA.SetDataList(1, ResultBrepsVOffset);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (debugLinesU == null || debugLinesV == null) return;

            // Aqua arrows mark U cutter directions and coral arrows mark V.
            foreach (var line in debugLinesU)
                args.Display.DrawArrow(line, System.Drawing.Color.Aqua);

            foreach (var line in debugLinesV)
                args.Display.DrawArrow(line, System.Drawing.Color.Coral);

        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Helpers.BitmapFromResource("Icons/Waffle");
            }
        }

        /// <summary>
        /// Grasshopper matches saved instances to this GUID, so changing it would break definitions
        /// that already contain the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("29201DC6-BB89-4AEB-A06D-7579544BABE3"); }
        }

    }
}
