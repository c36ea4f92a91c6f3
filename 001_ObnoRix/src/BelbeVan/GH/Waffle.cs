/*
 * Cuts interlocking slots where two families of sheets cross, and is marked obsolete. Each U sheet
 * is intersected with each V sheet. Every straight intersection curve yields two capped cylinders
 * of radius (thickness+gap)/2 at the curve's midpoint: one aimed at one end is added to the U
 * sheet, and one aimed at the other end is added to the V sheet. Each sheet is then split by its
 * own cylinders, and pieces that fall inside a cylinder are dropped. The remaining pieces are
 * thickened on both sides through Useful.OffsetBrepBothside, output, and optionally baked. The two
 * debug line lists are shared between the solve and the viewport drawing.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Geometry;
using BelbeVan.Helps;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace BelbeVan.GH
{
    public class Waffle : LicensedGHComponent
    {
        /// <summary>
        /// This text is used both in the component description and in a warning raised on every
        /// solve.
        /// </summary>
        internal const string Replacement =
            "Waffle (cũ) đã ngừng phát triển: rãnh chỉ đúng khi hai tấm vuông góc và giao tuyến thẳng. " +
            "Dùng Waffle for Sheet (ObnoRix › Fabrication) — rãnh chính xác cho mọi góc giao và mặt cong.";

        /// <summary>
        /// These hold one arrow per cut direction for display. They are cleared only in
        /// BeforeSolveInstance, so arrows from every iteration of one solution accumulate.
        /// </summary>
        List<Line> debugLinesU = new List<Line>();
        List<Line> debugLinesV = new List<Line>();

        public Waffle()
          : base("Waffle", "Waffle",
              "[Ngừng phát triển] Tạo ngàm cho rib. " + Replacement,
              "ObnoRix", "Intersect")
        {
        }

        // Đánh dấu obsolete: trên canvas hiện nền cam và Grasshopper tự thay lời nhắc mặc định
        // (ta vẫn phát thông báo có tên thay thế ở SolveLicensedInstance).
        public override bool Obsolete => true;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface-U", "srf-U", "Chọn surfaces theo phương U", GH_ParamAccess.list);
            pManager.AddBrepParameter("Surface-V", "srf-V", "Chọn surfaces theo phương V", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "t", "Bề dầy tấm", GH_ParamAccess.item);
            pManager.AddNumberParameter("Gap", "g", "khe hở rãnh cắt", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Flip Cut", "fc", "Thay đổi hướng cắt rãnh", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Bake", "b", "Tạo geometry ra môi trường 3D", GH_ParamAccess.item, false);
            pManager.AddLineParameter("Cut Direction", "dir", "Đường thẳng chỉ hướng cắt", GH_ParamAccess.item);

            // Flip Cut and Bake default to false. Cut Direction has no default, so when it is
            // unconnected dir stays a default Line whose direction is zero.
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps U", "bU", "Surface-U sau khi tạo rãnh cắt.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Breps V", "bV", "Surface-V sau khi tạo rãnh cắt.", GH_ParamAccess.list);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            debugLinesU.Clear();
            debugLinesV.Clear();
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Lời nhắc chống thủng: giao tuyến thẳng chỉ đúng khi vuông góc.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Replacement);

            List<Brep> sU = new List<Brep>();
            List<Brep> sV = new List<Brep>();
            // The default Line has a zero direction, which makes the directionNormal.IsZero check
            // below skip any reorientation.
            Line dir = new Line();
            double thickness = 0.0;
            double gap = 0.0;
            bool flipCut = false;
            bool bake = false;

            if (!DA.GetDataList(0, sU)) return;
            if (!DA.GetDataList(1, sV)) return;
            if (!DA.GetData(2, ref thickness)) return;
            if (!DA.GetData(3, ref gap)) return;

            DA.GetData(4, ref flipCut);
            DA.GetData(5, ref bake);
            DA.GetData(6, ref dir);

            Vector3d directionNormal = dir.Direction;
            directionNormal.Unitize();

            // Thickness 6 and gap 0.5 give a radius of 3.25, so each slot is 6.5 wide.
            double cylinderRadius = (thickness + gap) / 2.0;
            // Overwritten for each intersection curve, so each cylinder takes its own curve's
            // length.
            double length = 0;

            int n0 = sU.Count, l0 = sV.Count;
            // Null and invalid breps and repeated entries are removed. The counts taken just
            // before are used to report how many were dropped.
            sU = sU.Where(b => b != null && b.IsValid).Distinct().ToList();
            sV = sV.Where(b => b != null && b.IsValid).Distinct().ToList();
            int droppedU = n0 - sU.Count, droppedV = l0 - sV.Count;
            if (droppedU + droppedV > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Bỏ {droppedU} surface U và {droppedV} surface V null/không hợp lệ/trùng.");

            // This rejects NaN and infinity as well as a non-positive sum, for example thickness 3
            // with gap -3.
            if (!double.IsFinite(cylinderRadius) || cylinderRadius <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Thickness + Gap phải là số dương.");
                return;
            }
            // If either family is empty nothing can intersect, so the solve ends without output or
            // message.
            if (sU.Count == 0 || sV.Count == 0) return;

            // Every sheet starts with an empty cylinder list. A sheet that meets nothing later
            // fails to split and is passed through whole.
            Dictionary<Brep, List<Brep>> sUand_cylinders = sU.ToDictionary(b => b, b => new List<Brep>());
            Dictionary<Brep, List<Brep>> sVand_cylinders = sV.ToDictionary(b => b, b => new List<Brep>());

            foreach (var u in sU)
            {
                foreach (var v in sV)
                {
                    Curve[] intersections;
                    Point3d[] points;
                    // A fixed absolute tolerance of 0.01 is used here, not the document tolerance.
                    Intersection.BrepBrep(u, v, 0.01, out intersections, out points);

                    if (intersections != null)
                    {
                        foreach (var crv in intersections)
                        {
                            // Only straight intersection curves get slots. Curved intersections
                            // are skipped without a message.
                            if (crv.IsLinear())
                            {
                                Point3d start = crv.PointAtStart;
                                Point3d end = crv.PointAtEnd;
                                Point3d mid = crv.PointAtNormalizedLength(0.5);

                                length = crv.GetLength();

                                // The two vectors point from the midpoint toward the curve's start
                                // and end, so they start out opposite each other.
                                Vector3d startToMid = start - mid;
                                Vector3d endToMid = end - mid;

                                // If direction vector is nonzero, reorient startToMid and endToMid to match
                                if (!directionNormal.IsZero)
                                {
                                    // With a direction given, the U vector is flipped to run along
                                    // dir and the V vector to run against it, whatever way the
                                    // curve is oriented. With dir +Z and a curve drawn bottom to
                                    // top, startToMid is -Z and becomes +Z, while endToMid is +Z
                                    // and becomes -Z. A vector perpendicular to dir has a zero dot
                                    // product and is left as it is.
                                    if (startToMid * directionNormal < 0.0)
                                        startToMid = -startToMid;

                                    if (endToMid * -directionNormal < 0.0)
                                        endToMid = -endToMid;
                                }

                                // The vector is zero only when the start coincides with the
                                // midpoint, which is a degenerate curve, and then no U cylinder is
                                // made.
                                if (!startToMid.IsZero)
                                {
                                    startToMid.Unitize();
                                    // Flip Cut reverses both cut directions, which swaps the half
                                    // of the crossing that each family loses.
                                    if (flipCut)
                                        startToMid = -startToMid;

                                    // The circle's plane normal is the cylinder axis, so the solid
                                    // runs from mid for a full curve length. A 10-long crossing
                                    // gives a cylinder that passes its end by 5. Capping makes it
                                    // closed, which IsPointInside needs.
                                    var cyl = new Cylinder(new Circle(new Plane(mid, startToMid), cylinderRadius), length);
                                    var brep = cyl.ToBrep(true, true);
                                    if (brep != null)
                                        sUand_cylinders[u].Add(brep);

                                    // The arrow has the same extent as the cylinder, so the
                                    // preview shows the slot's reach.
                                    debugLinesU.Add(new Line(mid, mid + startToMid * length));
                                }

                                if (!endToMid.IsZero)
                                {
                                    endToMid.Unitize();
                                    if (flipCut)
                                        endToMid = -endToMid;

                                    var cyl = new Cylinder(new Circle(new Plane(mid, endToMid), cylinderRadius), length);
                                    var brep = cyl.ToBrep(true, true);
                                    if (brep != null)
                                        sVand_cylinders[v].Add(brep);

                                    debugLinesV.Add(new Line(mid, mid + endToMid * length));
                                }
                            }

                        }
                    }
                }
            }

            List<Brep> split_sU = new List<Brep>();
            foreach (var pair in sUand_cylinders)
            {
                Brep sURef = pair.Key.DuplicateBrep();
                List<Brep> cyls = pair.Value;
                // Splitting a duplicate leaves the input brep untouched. The split tolerance is
                // 0.01.
                Brep[] splitResults = sURef.Split(cyls, 0.01);

                if (splitResults != null && splitResults.Length > 0)
                {
                    foreach (var piece in splitResults)
                    {
                        bool insideNone = true;
                        foreach (var cyl in cyls)
                        {
                            // A piece whose point nearest its bounding-box centre lies inside a
                            // cylinder is treated as slot material and dropped.
                            if (cyl.IsPointInside(piece.ClosestPoint(piece.GetBoundingBox(true).Center), 0.01, true))
                            {
                                insideNone = false;
                                break;
                            }
                        }

                        if (insideNone)
                            split_sU.Add(piece);
                    }
                }
                else
                {
                    // When the split returns null or no pieces, the whole sheet is kept without a
                    // slot.
                    split_sU.Add(sURef);
                }
            }

            List<Brep> split_sV = new List<Brep>();
            // This loop works the same way as the U loop above, using the V sheets and their
            // cylinders.
            foreach (var pair in sVand_cylinders)
            {
                Brep sVRef = pair.Key.DuplicateBrep();
                List<Brep> cyls = pair.Value;
                Brep[] splitResults = sVRef.Split(cyls, 0.01);

                if (splitResults != null && splitResults.Length > 0)
                {
                    foreach (var piece in splitResults)
                    {
                        bool insideNone = true;
                        foreach (var cyl in cyls)
                        {
                            // A piece is kept only if its sample point lies inside none of the
                            // sheet's cylinders.
                            if (cyl.IsPointInside(piece.ClosestPoint(piece.GetBoundingBox(true).Center), 0.01, true))
                            {
                                insideNone = false;
                                break;
                            }
                        }

                        if (insideNone)
                            split_sV.Add(piece);
                    }
                }
                else
                {
                    split_sV.Add(sVRef);
                }
            }

            // Only thickness is used for thickening. The gap affects the slot width alone.
            var Result_U = BelbeVan.Helps.Useful.OffsetBrepBothside(split_sU, thickness);
            var Result_V = BelbeVan.Helps.Useful.OffsetBrepBothside(split_sV, thickness);

            // This runs on each solve while Bake is true, adding breps to the layers WaffleU and
            // WaffleV, which are fetched or created.
            if (bake)
            {
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                Layer layerU = BelbeVan.Helps.Useful.GetOrCreateLayer(doc, "WaffleU", Color.DarkOrange);
                Layer layerV = BelbeVan.Helps.Useful.GetOrCreateLayer(doc, "WaffleV", Color.DarkCyan);
                var attrU = new ObjectAttributes { LayerIndex = layerU.Index };
                var attrV = new ObjectAttributes { LayerIndex = layerV.Index };
                foreach (var brep in Result_U) doc.Objects.AddBrep(brep, attrU);
                foreach (var brep in Result_V) doc.Objects.AddBrep(brep, attrV);
            }

            DA.SetDataList(0, Result_U.ToList());
            DA.SetDataList(1, Result_V.ToList());
        }

        /// <summary>
        /// Draws the cut arrows collected in the last solution, aqua for U and coral for V.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (debugLinesU == null || debugLinesV == null)
                return;

            foreach (var line in debugLinesU)
                args.Display.DrawArrow(line, Color.Aqua);

            foreach (var line in debugLinesV)
                args.Display.DrawArrow(line, Color.Coral);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Waffle");

        /// <summary>
        /// Grasshopper uses this fixed id to match the component in saved definitions, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("29201DC6-BB89-4AEB-A06D-7579544BABE3");
    }
}
