/*
 * Builds a marking face for each bent plate brep. It measures the plate thickness as the shortest
 * edge in millimetres and looks up a marking distance for that material and thickness in
 * UsefulFunctions.TryKegakiDist. It then joins two large faces of the plate, offsets the joined
 * pair both ways by that distance and keeps the smaller result. SolveLicensedInstance reads the
 * inputs and resolves the material code and unit scale once, then calls TrySolve per brep and
 * writes two lists of equal length in which failed plates hold null. Baking is gated by an
 * ActionLatch kept across solves in _bakeLatch, and only the non-null faces are sent to Bake.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ObnoRix.Helps;
using ObnoRix.Utils;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    public class XKegaki : LicensedGHComponent
    {
        // Bake đúng 1 lần / lượt bật-tắt.
        private ObnoRix.Utils.ActionLatch _bakeLatch;
        public XKegaki()
          : base("XKegaki", "Kegaki",
              "Mặt vạch dấu (kegaki) cho tấm gấp chữ L: độ dày = cạnh ngắn nhất của tấm, " +
              "lượng kegaki tra bảng theo vật liệu.",
              "ObnoRix", "Fabrication")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "brepd", "Các tấm gấp (khối kín).",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("Material", "M", "1=AL, 2=SUS, 3=ST, 4=CU",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter("bake", "bake",
                "Bật để bake vào layer kegakiFace. Tắt rồi bật lại để bake lượt kế tiếp.",
                GH_ParamAccess.item, false);
            pManager[2].Optional = false;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "brepd", "ケガキ面 — cùng thứ tự input, tấm lỗi ra ô trống.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("ケガキ", "ケガキ", "Vật liệu-lượng kegaki của từng tấm.",
                GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var breps = new List<Brep>();
            int material = 0;
            bool bake = false;
            // Both the brep list and the material code are required; without either, the solve
            // stops before any output is set.
            if (!DA.GetDataList(0, breps)) return;
            if (!DA.GetData(1, ref material)) return;
            // The return value is ignored, so bake stays false if the flag cannot be read.
            DA.GetData(2, ref bake);

            // The latch is created on the first solve and then reused. It is fired before the
            // material check, so it is updated even on iterations that then stop with a material
            // error.
            bool doBake = (_bakeLatch ??= CreateLatch()).Fire(DA.Iteration, bake);

            string materialName;
            switch (material)
            {
                case 1: materialName = "AL"; break;
                case 2: materialName = "SUS"; break;
                case 3: materialName = "ST"; break;
                case 4: materialName = "CU"; break;
                // Any code outside 1 to 4 stops the solve with an error and sets no outputs.
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Material chỉ nhận 1 (AL), 2 (SUS), 3 (ST) hoặc 4 (CU).");
                    return;
            }

            var doc = RhinoDoc.ActiveDoc;
            double tolerance = doc?.ModelAbsoluteTolerance ?? 0.01;
            // The negated comparison also catches NaN, which a plain tolerance <= 0 check would
            // let through.
            if (!(tolerance > 0)) tolerance = 0.01;
            // Bảng kegaki tính theo mm
            double toMm = doc != null
                ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters)
                : 1.0;
            // Example: a model in metres gives toMm = 1000 and one in inches gives 25.4. Without a
            // document, model lengths are treated as millimetres.
            if (!double.IsFinite(toMm) || toMm <= 0.0) toMm = 1.0;

            var results = new List<Brep>(breps.Count);
            var meta = new List<string>(breps.Count);
            for (int i = 0; i < breps.Count; i++)
            {
                if (TrySolve(breps[i], material, tolerance, toMm,
                        out Brep face, out double kegaki, out string error))
                {
                    results.Add(face);
                    // The invariant culture keeps a dot as the decimal separator; material 2 with
                    // a distance of 0.5 gives SUS-0.5.
                    meta.Add(materialName + "-" + kegaki.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Tấm {i}: {error}");
                    results.Add(null);   // giữ index thẳng hàng
                    meta.Add(null);
                }
            }

            // Only faces that succeeded are baked, and only on an iteration where the latch fired.
            if (doBake)
                Bake(results.Where(f => f != null).ToList());

            DA.SetDataList(0, results);
            DA.SetDataList(1, meta);
        }

        /// <summary>
        /// Tách 2 mặt cánh, đo độ dày theo CẠNH NGẮN NHẤT, tra lượng kegaki, offset hai
        /// chiều và lấy mặt có diện tích nhỏ hơn.
        /// </summary>
        private static bool TrySolve(Brep brep, int material, double tolerance, double toMm,
            out Brep face, out double kegaki, out string error)
        {
            face = null;
            kegaki = 0.0;
            error = string.Empty;
            if (brep == null || !brep.IsValid)
            {
                error = "Brep null hoặc không hợp lệ.";
                return false;
            }

            // Edges no longer than the tolerance are skipped so that degenerate edges do not count
            // as the thickness. If every edge is skipped, shortest stays at MaxValue and the plate
            // is rejected.
            double shortest = double.MaxValue;
            foreach (var edge in brep.Edges)
            {
                if (edge == null || !edge.IsValid) continue;
                double length = edge.GetLength();
                if (length > tolerance && length < shortest) shortest = length;
            }
            if (shortest == double.MaxValue)
            {
                error = "Không đọc được cạnh để đo độ dày.";
                return false;
            }

            // The length is converted to millimetres and rounded to one decimal before the lookup:
            // a 0.00152 m edge becomes 1.52 mm and then 1.5. Math.Round sends exact midpoints to
            // even, so 1.25 becomes 1.2.
            double thickness = Math.Round(shortest * toMm, 1);
            // On a failed lookup, available holds the thicknesses the table has for this material,
            // and the error quotes it.
            if (!UsefulFunctions.TryKegakiDist(material, thickness, out kegaki, out string available))
            {
                error = $"Bảng kegaki không có số liệu cho độ dày {thickness:0.0#} (cạnh ngắn nhất của tấm). " +
                        $"Độ dày có số liệu với vật liệu này: {available}.";
                return false;
            }

            // ShrinkFaces runs on a copy so the input brep is left as it was. Each shrunk face is
            // then duplicated into its own brep and sorted largest first.
            Brep shrunk = brep.DuplicateBrep();
            shrunk.Faces.ShrinkFaces();
            List<Brep> orderedFaces = shrunk.Faces
                .Select(f => f.DuplicateFace(false))
                .Where(f => f != null)
                .OrderByDescending(f => f.GetArea())
                .ToList();
            // At least three faces are needed because the pairing below may reach for the third
            // largest.
            if (orderedFaces.Count < 3)
            {
                error = $"Tấm chỉ có {orderedFaces.Count} mặt — cần tấm gấp dày (khối kín).";
                return false;
            }

            // Mặt 0 nối với mặt 1 nếu hai mặt cắt nhau, ngược lại với mặt 2
            bool joinsWithSecond = Intersection.BrepBrep(
                orderedFaces[0], orderedFaces[1], tolerance,
                out Curve[] intersectionCurves, out Point3d[] _)
                && intersectionCurves != null && intersectionCurves.Length != 0;
            // An intersection call that succeeds but returns no curves counts as not touching, so
            // the third face is used.
            var toJoin = new List<Brep> { orderedFaces[0], joinsWithSecond ? orderedFaces[1] : orderedFaces[2] };
            // Only joined[0] is used; if the pair joins into more than one piece, the other pieces
            // are ignored.
            Brep[] joined = Brep.JoinBreps(toJoin, tolerance);
            if (joined == null || joined.Length == 0 || joined[0] == null)
            {
                error = "Không nối được hai mặt cánh.";
                return false;
            }

            var candidates = new List<Brep>();
            // The table value is in millimetres. Example: 0.5 mm in a metre model offsets by
            // 0.0005.
            double distance = kegaki / toMm;   // offset theo đơn vị của model
            // Offsetting with both signs gives one result on each side; solid is false and extend
            // is true. If one direction fails or is invalid, it is dropped and the other can still
            // succeed.
            foreach (double signed in new[] { distance, -distance })
            {
                Brep[] offset = Brep.CreateOffsetBrep(joined[0], signed, false, true, tolerance,
                    out Brep[] _, out Brep[] _);
                if (offset != null && offset.Length > 0 && offset[0] != null && offset[0].IsValid)
                    candidates.Add(offset[0]);
            }
            if (candidates.Count == 0)
            {
                error = $"Offset {kegaki} thất bại.";
                return false;
            }

            // When both directions succeed, the one with the smaller area is returned; with one
            // success, that one is returned.
            face = candidates.OrderBy(c => c.GetArea()).First();
            return true;
        }

        private void Bake(List<Brep> faces)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có Rhino document để bake.");
                return;
            }
            // An empty list returns before any undo record is opened.
            if (faces.Count == 0) return;

            // The bake to layer kegakiFace in green runs inside one undo record. EndUndoRecord
            // sits in finally so the record is closed even when the bake throws, and the exception
            // becomes an error message instead of propagating.
            uint undo = doc.BeginUndoRecord("ObnoRix XKegaki Bake");
            try
            {
                UsefulFunctions.bake(faces, "kegakiFace", System.Drawing.Color.Green,out _,doc);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bake thất bại: " + ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(undo);
            }
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/XKegaki");

        public override Guid ComponentGuid => new Guid("C9B503C2-B280-4352-82C9-ABF26CD8B998");
    }
}
