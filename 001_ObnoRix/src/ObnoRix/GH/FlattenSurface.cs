/*
 * Flattens a surface, Brep, extrusion, SubD or mesh into 2D pieces and publishes their outlines,
 * strain data, roll lines and auto cuts as Grasshopper outputs. The input registration fixes the
 * index of each of the twenty inputs, and the solve step reads them back by those same indices. It
 * first parses the material and stops on any parse error. It then packs every input, plus the
 * active document's units and tolerance, into a SurfaceFlattenRequest and runs it through
 * SurfaceFlattenCache under an Escape watch. Successful pieces are written to ten outputs,
 * branched by iteration and piece index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using ToolCore.Blank;

namespace ObnoRix.GH
{
    /// <summary>
    /// FlattenSurface — trải phẳng Brep / mặt thường / lưới thành hình 2D, mỗi mảnh một hình.
    ///
    ///  • Đơn vị: kích thước quy về mm qua hệ số đơn vị tài liệu; không có tài liệu thì coi là mm.
    ///  • Lõi dùng chung: <see cref="ObnoRix.Utils.SurfaceFlattenCache">SurfaceFlattenCache</see>.
    /// </summary>
    public class FlattenSurface : LicensedGHComponent
    {
        /// <summary>
        /// Passes the full name, nickname, long description, category "ObnoRix" and subcategory
        /// "Fabrication" to the licensed base component. The description lists the behaviours that
        /// the inputs below switch on.
        /// </summary>
        public FlattenSurface()
            : base("Flatten Surface", "Flatten",
                "Trải phẳng mặt / Brep / lưới với biến dạng nhỏ nhất.\n" +
                "Mặt khai triển được (trụ, nón, mặt kẻ khai triển) → hình khai triển CHÍNH XÁC.\n" +
                "Mặt cong hai chiều / loft xoắn → giữ đúng chiều dài cạnh biên, biến dạng dồn vào lòng tấm, kèm bản đồ giãn/co.\n" +
                "Tự cắt đường nối của mặt kín, cắt thêm theo curve, xếp nhiều mảnh, ánh xạ curve.\n" +
                "Tôn dày: khai Thickness + Side để trải theo lớp trung hoà thay vì mặt vẽ.\n" +
                "Lõi dùng chung với Blank From Mesh (ToolCore).",
                "ObnoRix", "Fabrication")
        {
        }

        #region Params

        /// <summary>
        /// Registration order defines each input's index. SolveLicensedInstance reads 0…19 in
        /// exactly this order, so inserting or reordering an input means renumbering every GetData
        /// call that follows it.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Shape uses item access, so each solve handles one geometry, and a list on this input
            // makes Grasshopper iterate. It is the only required input.
            pManager.AddGeometryParameter("Shape", "S", "Mặt cần trải: Surface, Brep (một hay nhiều mặt), Extrusion, SubD hoặc Mesh.\nPolysurface nối liền trải thành MỘT mảnh; các mảnh rời được trải riêng và xếp cạnh nhau.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Element size", "h", "Cỡ cạnh lưới (đơn vị tài liệu). 0 = Auto (khoảng 8.000 tam giác theo diện tích).\nChỗ cong gắt tự mịn hơn theo Accuracy.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Accuracy", "δ", "Sai lệch dây cung cho phép khi chia lưới (đơn vị tài liệu). 0 = Auto = h/100.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Cut seams", "Seam", "Tự cắt dọc đường nối (seam) của mặt kín — trụ, nón, ống — để trải ra một tấm.\nTắt thì mặt kín trải thành vành khuyên (biến dạng rất lớn).", GH_ParamAccess.item, true);
            pManager.AddCurveParameter("Cut curves", "Cuts", "Đường cắt thêm, nằm TRÊN mặt, chạy từ mép tới mép (hoặc khép kín).\nDùng để giảm biến dạng của mặt cong hai chiều hoặc chia mảnh.", GH_ParamAccess.list);
            pManager.AddPointParameter("Origin", "O", "Điểm trên mặt sẽ nằm ở gốc của Plane. Bỏ trống = tự đặt (hình chữ nhật bao nhỏ nhất, cạnh dài theo X, góc dưới-trái ở gốc).", GH_ParamAccess.item);
            pManager.AddVectorParameter("Direction", "D", "Hướng trên mặt tại Origin sẽ trùng trục X của Plane (ví dụ hướng cán của tôn).", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "P", "Mặt phẳng đặt hình trải. Hình nhìn từ phía PHÁP TUYẾN của mặt.", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddCurveParameter("Map curves", "C", "Curve trên mặt cần mang sang hình trải: đường gấp, lỗ, vạch dấu…", GH_ParamAccess.list);
            pManager.AddNumberParameter("Strain limit", "L", "Ngưỡng biến dạng cho phép (%) — thang màu bão hoà ở ±L và cảnh báo khi vượt.\nVí dụ: tôn thép ~0.5, nhôm ~1, vải/da 3–5.", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Keep edges", "Keep", "Giữ ĐÚNG chiều dài mọi cạnh biên (vòng ngoài, lỗ, đường cắt) như trên mặt thật — biến dạng của mặt cong hai chiều / loft xoắn dồn vào LÒNG tấm. Đây là thứ tôn, ốp mặt dựng cần để ráp với chi tiết bên cạnh.\nTắt = biến dạng nhỏ nhất chia đều cả lòng lẫn biên (cạnh có thể lệch vài mm/m).\nMặt khai triển được cho cùng một kết quả dù bật hay tắt.", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Thickness", "t", "Bề dày tấm (đơn vị tài liệu). 0 = trải đúng mặt đưa vào.\nDương = trải theo LỚP TRUNG HOÀ của tấm — chiều dài đúng cho tôn dày. Ví dụ trụ cuốn 90° R ngoài 500 dày 10: trải mặt ngoài dài 785,40, lớp giữa 777,54 (thừa 7,85).", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Side", "Side", "Hình đưa vào là mặt nào của tấm:\n0 = mặt GIỮA · 1 = mặt NGOÀI (phía lồi của chỗ uốn) · 2 = mặt TRONG (phía lõm).\nKhông phụ thuộc chiều pháp tuyến của mặt — phía lõm được tự nhận.\nMặt uốn cả hai phía (yên ngựa, chữ S) chỉ nhận mặt giữa với K = 0.5.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("K-factor", "K", "Vị trí lớp trung hoà tính từ mặt TRONG, theo phần bề dày (0…1).\nTôn cuốn bán kính lớn (R/t > 5): 0.5 — đúng DIN 6935. Chỗ uốn gắt hơn: 0.3–0.45.", GH_ParamAccess.item, 0.5);
            pManager.AddIntegerParameter("Roll lines", "N", "Số đường lăn / đường chấn trên hình trải của mảnh KHAI TRIỂN ĐƯỢC (tôn cuốn, nón, ống chuyển tiếp). 0 = không.\nMỗi đường gập MỘT góc bằng nhau (tổng góc uốn / N) — một dao, gõ đều; khoảng cách tự dãn theo độ cong. Đường nằm theo ĐƯỜNG SINH (hướng mặt không cong).", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Auto cuts", "AC", "Mặt KHÔNG khai triển được (chỏm cầu, yên ngựa…): tự rạch tối đa N vết cho tới khi biến dạng xuống dưới Strain limit. 0 = không.\nCó cắt thì hình trải ra là hình ĐÃ cắt; vết cắt ra ở output Auto Cuts để xem và duyệt. Mỗi vết chỉ được nhận khi làm biến dạng giảm thật; hình luôn giữ MỘT mảnh.\nMỗi vết thử tới ba phương án, mỗi phương án là một lần trải — lưới lớn sẽ chậm (Esc để huỷ).", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("Material", "Mat", "Vật liệu tấm — tấm \"rẻ\" ở kiểu biến dạng nào thì hình trải dồn biến dạng về kiểu ấy:\n• Isotropic (mặc định): như cũ, co và giãn giá bằng nhau.\n• Shrink: co rẻ, giãn đắt — tôn gò nóng / gò đường nhiệt (vỏ tàu): phôi to hơn, tấm chỉ phải co.\n• Stretch: giãn rẻ, co (nhăn) đắt — da, màng: phôi nhỏ hơn, tấm chỉ phải giãn.\n• Woven: vải dệt / composite — sợi gần như không giãn, góc giữa hai họ sợi đổi được; cần Fiber.", GH_ParamAccess.item, "Isotropic");
            pManager.AddNumberParameter("Material ratio", "Ratio", "Shrink/Stretch: giá của phía RẺ so với phía đắt (0.1 = rẻ gấp 10). Woven: giá trượt so với giá giãn sợi.", GH_ParamAccess.item, 0.1);
            pManager.AddVectorParameter("Fiber", "Fib", "Hướng sợi dọc (Woven) — chiếu lên mặt tại từng điểm; sợi ngang vuông góc với nó trên mặt.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Keep corners", "KeepC", "Giữ GÓC biên (bẻ ≥ 30°, hoặc gắt hẳn so với hai bên) đúng góc trên mặt thật — tấm ốp, tấm loft.\nMặt cong hai chiều mà chỉ giữ cạnh (Keep edges) thì góc tấm lệch cỡ 1–2° (góc lõm tới 6°); bật cái này góc lệch dưới 1e-4° mà cạnh vẫn giữ. Report luôn renvabex góc lệch bao nhiêu.\nMẶC ĐỊNH BẬT (từ 27/09/2026). Tắt để có nghiệm cũ (chỉ giữ cạnh).", GH_ParamAccess.item, true);
            // The bound 20 matches the number of inputs registered above, so every input except
            // Shape (index 0) becomes optional. Origin, Direction and Fiber have no default, so
            // when they are unconnected the solve keeps them as Unset.
            for (int i = 1; i < 20; i++)
                pManager[i].Optional = true;
        }

        /// <summary>
        /// Output indices 0…9 are written by the SetData, SetDataList and SetDataTree calls at the
        /// end of the solve, so this order must stay in step with them.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Surface", "S", "Mặt phẳng đã trải (có lỗ), dựng từ đường thẳng + cung — mỗi mảnh một mặt.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Outline", "O", "Biên hình trải (vòng ngoài và lỗ), đường thẳng + cung, mỗi mảnh một nhánh.", GH_ParamAccess.tree);
            pManager.AddMeshParameter("Strain Map", "M", "Lưới phẳng tô màu biến dạng khi ép tấm về mặt: đỏ = phải giãn, xanh = phải co, xám = gần 0. Bão hoà ở ±Strain limit, vượt ngưỡng thì màu sẫm.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Mapped Curves", "C", "Map curves đã mang sang hình trải — mỗi curve vào một nhánh.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Strain", "E", "Biến dạng chính trội của từng mặt lưới (%): dương = giãn, âm = co. Mỗi mảnh một nhánh.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Max Strain", "Max", "Biến dạng lớn nhất về độ lớn (%) trên mọi mảnh. ~0 nghĩa là khai triển được.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Kết luận, diện tích, biến dạng, lưới, bộ giải và các kiểm tra độc lập.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Roll Lines", "RL", "Đường lăn / đường chấn trên hình trải (theo đường sinh), mỗi mảnh một nhánh.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Roll Angles", "RA", "Góc gập (độ) tại từng đường lăn, cùng thứ tự Roll Lines.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Auto Cuts", "AC", "Vết tự cắt (input Auto cuts) — đường 3D trên mặt đưa vào, bắt đầu ở biên; mỗi mảnh một nhánh.", GH_ParamAccess.tree);
        }

        #endregion

        /// <summary>
        /// Control runs in one direction: read inputs, parse material, build the request, run the
        /// shared flattening core, relay its messages, then fill the outputs. Each early return
        /// leaves the remaining outputs empty for this iteration.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // These local defaults repeat the registered defaults. Any value the matching GetData
            // does not overwrite is what reaches the request.
            IGH_GeometricGoo? input = null;
            double h = 0.0, accuracy = 0.0, strainLimit = 1.0;
            bool cutSeams = true, preserveEdges = true;
            var cutCurves = new List<Curve>();
            var mapCurves = new List<Curve>();
            // Unset Origin and Direction travel into the request as they are. The Origin input's
            // description says that an empty Origin means automatic placement.
            var origin = Point3d.Unset;
            var direction = Vector3d.Unset;
            var target = Plane.WorldXY;
            double thickness = 0.0, kFactor = 0.5;
            int face = 0, rollLines = 0, autoCuts = 0;
            string materialName = "Isotropic";
            double materialRatio = 0.1;
            var fiber = Vector3d.Unset;
            bool preserveCorners = true;

            // Without a geometry the solve returns silently, with no message and no outputs.
            if (!DA.GetData(0, ref input) || input == null)
                return;
            // The return values of these optional reads are ignored. Whatever the read leaves in
            // place, the initial local value or the registered default, stays in effect.
            DA.GetData(1, ref h);
            DA.GetData(2, ref accuracy);
            DA.GetData(3, ref cutSeams);
            DA.GetDataList(4, cutCurves);
            DA.GetData(5, ref origin);
            DA.GetData(6, ref direction);
            DA.GetData(7, ref target);
            DA.GetDataList(8, mapCurves);
            DA.GetData(9, ref strainLimit);
            DA.GetData(10, ref preserveEdges);
            DA.GetData(11, ref thickness);
            DA.GetData(12, ref face);
            DA.GetData(13, ref kFactor);
            DA.GetData(14, ref rollLines);
            DA.GetData(15, ref autoCuts);
            DA.GetData(16, ref materialName);
            DA.GetData(17, ref materialRatio);
            DA.GetData(18, ref fiber);
            DA.GetData(19, ref preserveCorners);

            // Fiber chỉ có nghĩa với Woven — kiểu khác thì báo đã bỏ qua.
            V3? fiberDir = fiber.IsValid ? new V3(fiber.X, fiber.Y, fiber.Z) : (V3?)null;
            // An empty message means the material name and ratio were accepted. The material
            // itself may still come back null, and the Fiber check below handles that case.
            FlattenMaterial? material = FlattenMaterial.TryParse(materialName, materialRatio, fiberDir, out string flatMessage);
            // Any parse message is treated as fatal. The component shows "lỗi" and skips
            // flattening entirely.
            if (flatMessage.Length > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, flatMessage);
                Message = "lỗi";
                return;
            }

            // Reached only after a successful parse. A null material combined with a valid Fiber
            // vector produces a remark that the fiber was ignored.
            if (material == null && fiberDir.HasValue)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Fiber chỉ dùng khi Material = Woven — đã bỏ qua.");

            // ActiveDoc can be null when Grasshopper runs without an open Rhino document. Every
            // document-dependent field below has a fallback.
            RhinoDoc? doc = RhinoDoc.ActiveDoc;
            // Null curves from the Cuts and Map inputs are dropped before the request is built.
            // The Side integer is cast straight to SheetFace.
            var request = new SurfaceFlattenRequest
            {
                Shape = input?.ScriptVariable() as GeometryBase,
                ElementSize = h,
                Accuracy = accuracy,
                CutSeams = cutSeams,
                CutCurves = cutCurves.Where(c => c != null).ToList(),
                Origin = origin,
                Direction = direction,
                Target = target,
                MapCurves = mapCurves.Where(c => c != null).ToList(),
                StrainLimitPercent = strainLimit,
                PreserveBoundaryLengths = preserveEdges,
                Thickness = thickness,
                Face = (SheetFace)face,
                KFactor = kFactor,
                RollLines = rollLines,
                AutoCuts = autoCuts,
                Material = material,
                PreserveCorners = preserveCorners,
                // Không có tài liệu Rhino (chạy ngoài Rhino) → coi đơn vị là mm, dung sai tuyệt đối mặc định.
                UnitToMm = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters) : 1.0,
                ModelTolerance = doc?.ModelAbsoluteTolerance ?? 0.001,
                UnitName = doc?.GetUnitSystemName(true, false, false, true) ?? "mm",
            };
            // The remark makes the mm and 0.001 fallbacks visible, because results still come out
            // but the sizes may be in the wrong units.
            if (doc == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Không có tài liệu Rhino đang mở — coi đơn vị là mm, dung sai 0.001.");

            // UnitToMm converts model units to millimetres, for example 1000 for a model in metres
            // or 25.4 for one in inches. With no document it falls back to 1.0.
            SurfaceFlattenOutcome outcome;
            // The EscapeWatch is scoped to the Run call and disposed whether Run returns or
            // throws. An Esc press surfaces as OperationCanceledException and becomes a warning;
            // any other exception is reported with its message as an error.
            try { using var watch = new EscapeWatch(); outcome = SurfaceFlattenCache.Run(request); }
            catch (OperationCanceledException) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả."); Message = "đã huỷ"; return; }
            catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi khi trải mặt: " + ex.Message); Message = "lỗi"; return; }

            // Maps the core's message levels onto Grasshopper's. Error and Warning pass through,
            // and every other level becomes a Remark.
            foreach ((FlattenMessageLevel lvl, string msg) in outcome.Messages)
                AddRuntimeMessage(lvl == FlattenMessageLevel.Error ? GH_RuntimeMessageLevel.Error :
                                  lvl == FlattenMessageLevel.Warning ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark, msg);
            // The Report is written before the piece check, so a run that produced no usable piece
            // still explains itself on output 6.
            DA.SetData(6, outcome.Report);

            // Only pieces flagged Ok reach the outputs. When none are Ok, the component shows
            // "không trải được" and only the Report output is filled.
            var pieces = outcome.Pieces.Where(p => p.Ok).ToList();
            if (pieces.Count == 0) { Message = "không trải được"; return; }

            var surfTree = new DataTree<Curve>();
            var strainTree = new DataTree<double>();
            var rollTree = new DataTree<Curve>();
            var rollAngTree = new DataTree<double>();
            var cutTree = new DataTree<Curve>();
            // Each path is {iteration, p.Index}, taking the piece's own index rather than its
            // position in the filtered list. Branches from different iterations never collide, and
            // a failed piece leaves a gap instead of shifting the others.
            int it = DA.Iteration;
            foreach (SurfaceFlattenPiece p in pieces) // nhánh theo iteration × mảnh
            {
                var path = new GH_Path(it, p.Index);
                // Despite its name, surfTree holds each piece's Outline curves and feeds output 1.
                surfTree.AddRange(p.Outline, path);
                strainTree.AddRange(p.FaceStrainPercent, path);
                rollTree.AddRange(p.RollLines, path);
                rollAngTree.AddRange(p.RollAnglesDeg, path);
                cutTree.AddRange(p.AutoCuts, path);
            }
            var mappedTree = new DataTree<Curve>();
            // Mapped curves are branched by map-curve index i, not by piece. For example, three
            // map curves in iteration 0 produce branches {0;0}, {0;1} and {0;2}.
            for (int i = 0; i < outcome.MappedCurves.Count; i++)
                mappedTree.AddRange(outcome.MappedCurves[i], new GH_Path(it, i));

            // Surfaces and strain maps are flat lists that skip nulls. If a piece has no surface,
            // list positions no longer line up with the Outline branch numbers.
            DA.SetDataList(0, pieces.Where(p => p.Surface != null).Select(p => p.Surface!));
            DA.SetDataTree(1, surfTree);
            DA.SetDataList(2, pieces.Where(p => p.StrainMap != null).Select(p => p.StrainMap!));
            DA.SetDataTree(3, mappedTree);
            DA.SetDataTree(4, strainTree);
            DA.SetData(5, outcome.MaxAbsStrainPercent);
            DA.SetDataTree(7, rollTree);
            DA.SetDataTree(8, rollAngTree);
            DA.SetDataTree(9, cutTree);

            // allOk looks only at the Ok pieces, while the count in seg includes every piece the
            // core returned. For example, three pieces with a max strain of 0.4237 display "3 mảnh
            // · ±0.42%".
            bool allOk = pieces.All(p => p.Core.Developable);
            string seg = outcome.Pieces.Count > 1 ? outcome.Pieces.Count + " mảnh · " : "";
            // With a single piece the count prefix is omitted. If every Ok piece is developable,
            // the label reads "khai triển được" instead of a strain value.
            Message = seg + (allOk ? "khai triển được" : $"±{outcome.MaxAbsStrainPercent:0.##}%");
        }

        #region Assets

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// makes existing files lose the component.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("BFABEA68-C1B8-4BD6-897A-C44B27F94182");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// The icon is loaded through Helpers.BitmapFromResource under the name
        /// "Icons/FlattenSurface".
        /// </summary>
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/FlattenSurface");

        #endregion
    }
}
