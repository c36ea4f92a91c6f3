/*
 * Rotates the second face of each two-face sheet part flat about its bend line, lays the parts out
 * on a grid, and adds dimensions and a bend table. For each input brep, SolveCore measures each
 * face's farthest vertex from the bend line, rotates one face flat and joins it to the other, then
 * moves the result onto world XY using a heading arrow stored in omoteDirect. A layout helper
 * returns the grid cells, labels and sizes. From these, SolveCore builds per-cell dimensions,
 * table rows, the optional CSV and bake, and edge-curve branches. DrawViewportWires and
 * ClippingBox read the field lists left by the last solve.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

using ObnoRix.Helps;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Geometry.Voronoi;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

using Rhino;

using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.UI;

using RalveLio.ClassUseful;
using RalveLio.Properties;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Legacy component that is hidden and marked obsolete; its list fields live on between a solve
    /// and the viewport redraws that follow it.
    /// </summary>
    public class XFlatten_L : LicensedGHComponent
    {
        /// <summary>
        /// One 20-unit arrow per surviving input brep, in input order; the second pass indexes it
        /// in step with the joined breps, and the preview draws it and bounds it.
        /// </summary>
        List<Line> omoteDirect = new List<Line>();

        List<TextDot> DotInputs = new List<TextDot>();
        /// <summary>
        /// Replaced wholesale by the layout helper's out argument, so the Clear in SolveCore only
        /// matters when a solve stops before the layout step.
        /// </summary>
        List<TextDot> DotOutputs = new List<TextDot>();
        /// <summary>
        /// Filled once per grid cell: ld_W, built on the lower horizontal cell edge, goes into
        /// LinearDimensionsL, and ld_L, built on the left edge, goes into LinearDimensionsW.
        /// </summary>
        List<LinearDimension> LinearDimensionsL = new List<LinearDimension>();
        List<LinearDimension> LinearDimensionsW = new List<LinearDimension>();

        public XFlatten_L() : base("XFlatten->L", "FL", "Trải phẳng chi tiết chữ L (một đường gập) theo bảng kegaki cũ, xếp lưới + renvabex kích thước. Legacy — dùng nhóm Sheet Metal cho chi tiết mới.", "ObnoRix", "Legacy")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        public override bool Obsolete => true;

        protected override string ReplacedBy => "Recognize → Flatten";

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "brepd", "reps", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Material", "M", "1=AL, 2=SUS, 3=ST, 4=CU", GH_ParamAccess.item);
            pManager.AddBooleanParameter("bake", "bake", "True = bake kết quả vào Rhino.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("csv", "csv", "savecsv", GH_ParamAccess.item, false);
            pManager.AddTextParameter("dir", "dir", "dir csv", GH_ParamAccess.item);
            pManager.AddIntegerParameter("row", "row",
                "Số chi tiết mỗi hàng của lưới xếp.", GH_ParamAccess.item, 10);
            // Input 2 already has a default value, so it still yields data when nothing is wired
            // to it.
            pManager[2].Optional = false;

        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {

            pManager.AddBrepParameter("Breps", "bs", "Khối đã trải phẳng", GH_ParamAccess.list);
            pManager.AddCurveParameter("Curves", "c", "Khối đã trải phẳng", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Grid", "g", "grid cells", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bbox", "b", "Bouding box", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dim W", "w", "Kich thuoc", GH_ParamAccess.list);
            pManager.AddGenericParameter("Dim L", "l", "Kich thuoc", GH_ParamAccess.list);
            pManager.AddGeometryParameter("PartNumber", "n", "Số thứ tự trên chi tiết đã trải.", GH_ParamAccess.list);
            pManager.AddGeometryParameter("PartNumber flat", "nf", "Số thứ tự tại ô lưới.", GH_ParamAccess.list);
            pManager.AddTextParameter("BendInfo", "BendInfo", "Thông tin gập từng chi tiết (hướng, góc, kích thước A/B, kegaki).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            try { SolveCore(DA); }
            catch (Exception ex) when (ex is ArgumentException or NullReferenceException
                                       or InvalidOperationException or IndexOutOfRangeException)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Không trải được — đầu vào không phải chi tiết chữ L hợp lệ: " + ex.Message);

            }
        }

        private void SolveCore(IGH_DataAccess DA)
        {
            // 1. Khai báo tất cả biến ở đầu câu lệnh
            List<Brep> Brep = new List<Brep>();
            int Material = 0;
            bool bake = false, create_csv = false;
            string material = null, file_path = "";
            int row = 0;

            // Reset dimension markers
            omoteDirect.Clear();
            // All preview data is cleared first, so an early return leaves an empty preview rather
            // than stale arrows, while a failure mid-loop leaves whatever was added before it.
            DotInputs.Clear();
            DotOutputs.Clear();
            LinearDimensionsL.Clear();
            LinearDimensionsW.Clear();


            List<string> BendInfomations = new List<string>();
            List<Brep> allVertex_Weld = new List<Brep>();
            List<int> PartNumber = new List<int>();


            List<double> Dimension_A = new List<double>();
            List<double> Dimension_B = new List<double>();

            List<double> DimensionKegaki_A = new List<double>();
            List<double> DimensionKegaki_B = new List<double>();

            List<double> Bend_Angles = new List<double>();
            List<string> BendDirects = new List<string>();
            List<string> Infomations = new List<string>();
            List<Point3d> massCenter = new List<Point3d>();


            // 2. Gán giá trị đầu vào từ GH
            if (!DA.GetDataList(0, Brep)) return;

            // Null and invalid breps are dropped before numbering, so part numbers count only the
            // breps that survive this filter.
            Brep = Brep.Where(b => b != null && b.IsValid).ToList();
            if (Brep.Count == 0) return;

            if (!DA.GetData(1, ref Material)) return;
            if (!DA.GetData(2, ref bake)) return;
            if (!DA.GetData(3, ref create_csv)) return;
            // dir has no default and is not optional, so the solve stops here unless a path is
            // wired, even when csv is false.
            if (!DA.GetData(4, ref file_path)) return;
            if (!DA.GetData(5, ref row)) return;


            // Codes outside 1 to 4 leave material null, which concatenates as nothing into the
            // info column.
            switch (Material)
            {
                case 1: material = "AL"; break;
                case 2: material = "SUS"; break;
                case 3: material = "ST"; break;
                case 4: material = "CU"; break;
            }

            // 3. Quy trình xử lý hình học
            for (int i = 0; i < Brep.Count; i++)
            {
                PartNumber.Add(i);
                massCenter.Add(RalveLio.ClassUseful.LegacyFlattenHelpers.BrepCentroid(Brep[i], out _));

                List<Brep> f = RalveLio.ClassUseful.LegacyFlattenHelpers.BrepSortListArea(Brep[i].Faces);
                // The helper's face list is reversed and its first three entries are taken, so a
                // brep with fewer than three faces throws and is reported through the catch.
                f.Reverse();
                Brep fb = f[0], fi = f[1], fp = f[2];

                List<Brep> f2 = new List<Brep>();
                Rhino.Geometry.Intersect.Intersection.BrepBrep(fb, fi, 0.001,
                    out Curve[] ci, out _);
                // If fb and fi produce an intersection curve they become the measured pair;
                // otherwise fp is paired with fb without checking contact, and an empty result
                // from that pair throws at intercurve2s[0].
                if (ci.Length != 0) { f2.Add(fb); f2.Add(fi); }
                else { f2.Add(fb); f2.Add(fp); }

                BrepVertexList verlist0 = f2[0].Vertices, verlist1 = f2[1].Vertices;

                // The angle comes back in degrees, since it is later passed to DegreesToRadians.
                // The helper also returns a value used in the info column, the heading vectors,
                // and a brep whose faces 0 and 1 are the two faces to unfold.
                RalveLio.ClassUseful.LegacyFlattenHelpers.BrepAngle(
                    Brep[i], Material, out double angle, out string direct, out double res1,
                    out List<Vector3d> omotediredct, out Brep fs);

                BrepFaceList faceslist = fs.Faces;
                Brep face1 = faceslist[0].DuplicateFace(false), face2 = faceslist[1].DuplicateFace(false);

                BrepVertexList verlist_2 = face1.Vertices, verlist_3 = face2.Vertices;


                Plane facePlane = UsefulFunctions.NormalCentroidSurface(face1.Faces[0]);
                // Arrow from the centroid plane of face1 along the first heading vector; the
                // second pass uses it to orient the part on XY.
                omoteDirect.Add(new Line(facePlane.Origin, omotediredct[0], 20));


                Rhino.Geometry.Intersect.Intersection.BrepBrep(face1, face2, 0.01,
                    out Curve[] intercurves, out _);
                Curve intercurve_ = intercurves[0];
                // The bend curve is extended 1000 units at both ends, so vertex distances from
                // CrvClosedPt are taken to the long line and not cut off at the curve's ends.
                Curve intercurv_ = UsefulFunctions.ExtendCurve(intercurve_, 1000, 1000);

                List<double> ptclosed_2_d_A = new List<double>(), ptclosed_3_d_A = new List<double>();
                List<double> ptclosed_2_d_B = new List<double>(), ptclosed_3_d_B = new List<double>();

                foreach (Rhino.Geometry.BrepVertex ver2 in verlist_2)
                {
                    UsefulFunctions.CrvClosedPt(intercurv_, ver2.Location, out double dis_);
                    ptclosed_2_d_A.Add(dis_);
                }
                // The kegaki size of a face is its farthest vertex from the bend line; for
                // example, vertices at 0, 0, 45.2 and 45.2 give 45.2. An empty vertex list makes
                // Max throw InvalidOperationException, which the catch reports.
                DimensionKegaki_A.Add(ptclosed_2_d_A.Max());


                foreach (Rhino.Geometry.BrepVertex ver3 in verlist_3)
                {
                    UsefulFunctions.CrvClosedPt(intercurv_, ver3.Location, out double dis_);
                    ptclosed_3_d_A.Add(dis_);
                }
                DimensionKegaki_B.Add(ptclosed_3_d_A.Max());


                // Same measurement on the f2 pair with its own intersection curve, giving the A
                // and B sizes written next to the kegaki sizes.
                Rhino.Geometry.Intersect.Intersection.BrepBrep(f2[0], f2[1], 0.01,
                    out Curve[] intercurve2s, out _);
                Curve intercurve2 = UsefulFunctions.ExtendCurve(intercurve2s[0], 1000, 1000);
                foreach (Rhino.Geometry.BrepVertex i1 in verlist0)
                {
                    UsefulFunctions.CrvClosedPt(intercurve2, i1.Location, out double dis);
                    ptclosed_2_d_B.Add(dis);
                }
                Dimension_A.Add(ptclosed_2_d_B.Max());



                foreach (Rhino.Geometry.BrepVertex i2 in verlist1)
                {
                    UsefulFunctions.CrvClosedPt(intercurve2, i2.Location, out double dis);
                    ptclosed_3_d_B.Add(dis);
                }
                Dimension_B.Add(ptclosed_3_d_B.Max());


                //Move平面ウラ仕様
                Point3d bend_mass = UsefulFunctions.CrvMidPoint(intercurve_);
                Vector3d bendline_vector = intercurve_.PointAtEnd - intercurve_.PointAtStart;
                Plane bendplane = new Plane(bend_mass, bendline_vector);
                // The axis passes through the midpoint of the unextended bend curve along its
                // start-to-end direction. The turn is 180 minus the bend angle, so a 90° bend
                // turns 90° (π/2) and a 135° bend turns 45°.
                double angle2 = RalveLio.ClassUseful.LegacyFlattenHelpers.DegreesToRadians(180 - angle);

                // The rotated face is later joined to face1 at 0.001 tolerance, and only the first
                // brep of the join result is kept for the part.
                Brep brep4_revolve = RalveLio.ClassUseful.LegacyFlattenHelpers.RotateBrep(face2, angle2, bendplane);

                Plane face_flat1_center = UsefulFunctions.NormalCentroidSurface(face1.Faces[0]);
                Plane face_revolve_center = UsefulFunctions.NormalCentroidSurface(brep4_revolve.Faces[0]);

                Vector3d face_flat_normal = face_flat1_center.Normal;
                Vector3d face_revolve_normal = face_revolve_center.Normal;
                // IsParallelTo returns 1 or -1 for parallel or antiparallel normals and 0
                // otherwise. A non-zero result keeps the positive turn, recomputed the same way,
                // and 0 redoes the turn with the opposite sign.
                if (face_flat_normal.IsParallelTo(face_revolve_normal) != 0)
                {
                    brep4_revolve = RalveLio.ClassUseful.LegacyFlattenHelpers.RotateBrep(face2, angle2, bendplane);
                }

                // Nếu không bằng thì gập về hướng ngược lại
                else
                {
                    brep4_revolve = RalveLio.ClassUseful.LegacyFlattenHelpers.RotateBrep(face2, -angle2, bendplane);
                }


                // 1. Tạo danh sách để chứa các brep cần ghép
                List<Brep> breps_to_join = new List<Brep>();

                // 2. Thêm các brep đã trải phẳng vào danh sách
                breps_to_join.Add(face1);          // Phần 1 (MAIN)
                breps_to_join.Add(brep4_revolve);  // Phần 2 (ウラ)

                // 3. Ghép các brep trong danh sách lại với nhau
                Brep[] joined_brep_array = Rhino.Geometry.Brep.JoinBreps(breps_to_join, 0.001);

                // 4. Thêm brep đã ghép vào danh sách tổng
                allVertex_Weld.Add(joined_brep_array[0]);

                /////Create Info/////
                Bend_Angles.Add(angle);
                // Info is the material name, a dash and the helper's res1; with a material code
                // outside 1 to 4 it becomes a dash followed by res1.
                Infomations.Add(material + "-" + res1);
                // The direction column holds the fixed label ウラ for every part.
                BendDirects.Add("ウラ");
            }


            List<Brep> allVertex = new List<Brep>();
            for (int i = 0; i < allVertex_Weld.Count; i++)
            {
                // omoteDirect[i] matches allVertex_Weld[i] because the first loop added one entry
                // to each list per brep.
                Line omotedirect = omoteDirect[i];

                Vector3d direct3 = omotedirect.Direction;
                // The source plane sits at the arrow's start with the reversed arrow as its
                // normal, and the part is moved from it onto WorldXY.
                Plane originPlane = new Plane(omotedirect.PointAt(0), -direct3);
                Plane destPlane = Plane.WorldXY;

                Brep movedBrep = RalveLio.ClassUseful.LegacyFlattenHelpers.MovePlaneToPlane(
                    allVertex_Weld[i], originPlane, destPlane);
                allVertex.Add(movedBrep);
            }

            // The per-row count from the row input is passed straight to the layout. Its
            // DotOutputs argument overwrites the field the preview reads, and DatumWidths and
            // DatumLengths fill the W and L table columns.
            RalveLio.ClassUseful.UsefulFunctions.Patterns(allVertex, row,
                out List<Brep> Flat_vertex, out List<Curve> Grids, out List<TextEntity> Text_part_number, out DotOutputs, out List<double> DatumWidths, out List<double> DatumLengths, out double DistanceX, out List<Rectangle3d> rectangle, out List<TextEntity> CellPartNumbers);

            foreach (Curve grid in Grids)
            {
                Curve line_renvabex_L = null, line_renvabex_W = null;
                Curve[] gridSegments = grid.DuplicateSegments();
                List<Curve> sorts = new List<Curve>(), sortss = new List<Curve>();

                foreach (Curve gridSegment in gridSegments)
                {
                    double angle = Vector3d.VectorAngle(gridSegment.PointAtEnd - gridSegment.PointAtStart, Plane.WorldXY.XAxis);
                    // Only segments at exactly 0 or π to the world X axis count as horizontal;
                    // every other segment, including slightly skewed ones, goes into sortss.
                    if (angle.CompareTo(0) == 0 || angle.CompareTo(Math.PI) == 0) { sorts.Add(gridSegment); }
                    else { sortss.Add(gridSegment); }
                }

                // Each cell needs at least two segments in each list; with fewer, the index throws
                // and the catch reports it.
                Point3d mid_P = UsefulFunctions.CrvMidPoint(sorts[0]);
                Point3d mid_P1 = UsefulFunctions.CrvMidPoint(sorts[1]);

                // The horizontal edge with the smaller midpoint Y, the bottom one, is chosen; a
                // tie picks sorts[0].
                if (mid_P.Y.CompareTo(mid_P1.Y) > 0) line_renvabex_L = sorts[1];
                else line_renvabex_L = sorts[0];

                Point3d mid_P2 = UsefulFunctions.CrvMidPoint(sortss[0]);
                Point3d mid_P3 = UsefulFunctions.CrvMidPoint(sortss[1]);

                // Likewise, the non-horizontal edge with the smaller midpoint X, the left one, is
                // chosen.
                if (mid_P2.X.CompareTo(mid_P3.X) > 0) line_renvabex_W = sortss[1];
                else line_renvabex_W = sortss[0];

                // Both dimensions get DistanceX / 297 as their size argument, so they scale with
                // the layout; only the final flag differs between the two edges.
                LinearDimension ld_W = RalveLio.ClassUseful.LegacyFlattenHelpers.XLinearDimension(
                    line_renvabex_L.PointAtStart, line_renvabex_L.PointAtEnd, DistanceX / 297, false);
                LinearDimension ld_L = RalveLio.ClassUseful.LegacyFlattenHelpers.XLinearDimension(
                    line_renvabex_W.PointAtStart, line_renvabex_W.PointAtEnd, DistanceX / 297, true);

                LinearDimensionsL.Add(ld_W);
                LinearDimensionsW.Add(ld_L);
            }

            // 4. Thực hiện renvabex CSV
            List<string> BendInfomation;
            // Rows are built by part index, so the width and length lists from the layout must
            // hold at least one entry per part.
            var pf = CSVMaker(PartNumber, DatumWidths, DatumLengths, Dimension_A, Dimension_B, DimensionKegaki_A, DimensionKegaki_B, Bend_Angles, BendDirects, Infomations, out BendInfomation);

            List<Curve> Bbox = new List<Curve>();
            foreach (Rectangle3d r in rectangle) Bbox.Add(r.ToNurbsCurve());

            BendInfomations = BendInfomation;

            // The CSV text is written only when csv is true, while the BendInfo output is filled
            // regardless.
            if (create_csv) { RalveLio.ClassUseful.LegacyFlattenHelpers.SaveCsv(file_path, pf); }


            if (bake)
            {
                // Baking targets the active Rhino document. Each dot list is passed to the bake
                // helper with the name Dot and purple colour, and each batch of returned IDs is
                // grouped as Input or Output.
                RhinoDoc doc = RhinoDoc.ActiveDoc;

                List<Guid> GID_Curves_bake_cell;
                UsefulFunctions.bake(DotInputs, "Dot", System.Drawing.Color.Purple, out GID_Curves_bake_cell, doc);

                List<Guid> GID_Curves_bake_Text;
                UsefulFunctions.bake(DotOutputs, "Dot", System.Drawing.Color.Purple, out GID_Curves_bake_Text, doc);


                UsefulFunctions.BakeGroup(GID_Curves_bake_cell, "Input", doc);
                UsefulFunctions.BakeGroup(GID_Curves_bake_Text, "Output", doc);
            }

            // --- BỘ SẮP XẾP DATATREE CHO CURVE ---
            DataTree<Curve> flat_Curves_dt = new DataTree<Curve>();

            for (int i = 0; i < Flat_vertex.Count; i++)
            {
                Brep b = Flat_vertex[i];
                Curve[] chuoi_cong = b.DuplicateEdgeCurves();
                // Each flat part gets branch {i}.
                GH_Path current_path = new GH_Path(i);

                // Its edge curves are joined at 0.01, so connected edges merge into longer curves
                // within that branch.
                Curve[] noi_dai = Curve.JoinCurves(chuoi_cong, 0.01);
                foreach (Curve c in noi_dai)
                {
                    flat_Curves_dt.Add(c, current_path);
                }
            }
            // -------------------------------------
            DA.SetDataList(0, Flat_vertex);
            DA.SetDataTree(1, flat_Curves_dt);
            DA.SetDataList(2, Bbox);
            DA.SetDataList(3, Grids);
            DA.SetDataList(4, LinearDimensionsW);
            DA.SetDataList(5, LinearDimensionsL);
            DA.SetDataList(6, Text_part_number);
            DA.SetDataList(7, CellPartNumbers);
            DA.SetDataList(8, BendInfomations);
        }

        /// <summary>
        /// Returns the header plus one newline-terminated row per part as a single string. Through
        /// BendInfomations it also returns the same lines as a list whose first item is the header,
        /// so the list has one more entry than there are parts.
        /// </summary>
        private string CSVMaker(List<int> partnumber, List<double> W, List<double> L,
            List<double> Dimension_A, List<double> Dimension_B,
            List<double> DimensionKegaki_A, List<double> DimensionKegaki_B,
            List<double> BendAngle, List<string> BendDirect, List<string> Infos, out List<string> BendInfomations)
        {

            BendInfomations = new List<string>();

            string csvText = "部品番号,材質,W,L,A寸法,B寸法,A寸法ケガキ,B寸法ケガキ,曲げ角度,曲げ方向\n";
            BendInfomations.Add(csvText);

            for (int i = 0; i < partnumber.Count; i++)
            {
                // Numbers are written with one decimal, so 123.456 becomes 123.5 and 40 becomes
                // 40.0.
                string nameW = string.Format("{0:0.0}", W[i]);
                string nameL = string.Format("{0:0.0}", L[i]);
                string name_sizeA = string.Format("{0:0.0}", Dimension_A[i]);
                string name_sizeB = string.Format("{0:0.0}", Dimension_B[i]);

                string nameR_sizeA = string.Format("{0:0.0}", DimensionKegaki_A[i]);
                string nameR_sizeB = string.Format("{0:0.0}", DimensionKegaki_B[i]);
                string name_angle = string.Format("{0:0.0}", BendAngle[i]);
                // BendDirect entries are strings, so the numeric format has no effect and the
                // label is written unchanged.
                string name_direct = string.Format("{0:0.0}", BendDirect[i]);

                string CsvLine =
            $"{(partnumber[i] + 1)},{Infos[i]},{nameW},{nameL}," +
            $"{name_sizeA},{name_sizeB}," +
            $"{nameR_sizeA},{nameR_sizeB},{name_angle},{name_direct}\n";

                BendInfomations.Add(CsvLine);
                csvText += CsvLine;
            }
            return csvText;
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            // Vẽ mũi tên ウラ heading cho mỗi Breps.

            foreach (Line line in omoteDirect)
            {
                args.Display.DrawArrow(line, Color.Coral);
            }

            // Dot Part-number lên từng ô lưới + kích thước W/L; số ô lưới có thể ≠ số chi tiết.
            int n = Math.Min(DotOutputs.Count, Math.Min(LinearDimensionsW.Count, LinearDimensionsL.Count));
            // Taking the smallest of the three counts keeps every index valid; for example, 5 dots
            // with 4 dimension pairs draws 4 cells.
            for (int i = 0; i < n; i++)
            {
                args.Display.DrawDot(DotOutputs[i], Color.SlateGray, Color.Green, Color.Green);
                args.Display.DrawAnnotation(LinearDimensionsW[i], Color.Red);
                args.Display.DrawAnnotation(LinearDimensionsL[i], Color.Red);
            }

        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // The bounds cover only the heading arrows, not the dots or dimensions; with no
                // arrows the box stays empty.
                BoundingBox bb = BoundingBox.Empty;
                foreach (var line in omoteDirect)
                {
                    bb.Union(line.BoundingBox);
                }
                return bb;
            }
        }

        protected override Bitmap Icon => Resources.LShape;

        public override Guid ComponentGuid => new Guid("2608d927-a43a-4828-87da-063f8b741094");
    }
}
