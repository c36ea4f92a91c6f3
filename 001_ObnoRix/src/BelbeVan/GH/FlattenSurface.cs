/*
 * A Grasshopper component that gathers twenty inputs describing a shape and how to flatten it, and
 * packs them into one request for the shared flattening pipeline. It runs that pipeline under an
 * Esc watch, passes the pipeline's messages on as runtime messages, and spreads each successful
 * piece's results across lists and data trees. Input and output indices in the solve method must
 * match the registration order, because every read and write is by position. The component's
 * status message sums up the outcome: the piece count when there is more than one piece, then
 * either a developable verdict or the largest strain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using ToolCore;
using ToolCore.Blank;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// Trải phẳng mặt / lưới / Brep — mặt cong hai chiều giữ đúng chiều dài cạnh biên,
    /// mặt khai triển được cho ra hình khai triển CHÍNH XÁC. Lõi: <see cref="ToolCore.Blank"/>
    /// (dùng chung với Blank From Mesh).
    /// </summary>
    public class FlattenSurface : LicensedGHComponent
    {
        /// <summary>
        /// Registers the display name, nickname and long description, and places the component
        /// under the ObnoRix category in the Flattens subcategory.
        /// </summary>
        public FlattenSurface()
          : base("Flatten Surface", "Flatten",
                 "Trải phẳng mặt / Brep / lưới với biến dạng nhỏ nhất.\n" +
                 "Mặt khai triển được (trụ, nón, mặt kẻ khai triển) → hình khai triển CHÍNH XÁC.\n" +
                 "Mặt cong hai chiều / loft xoắn → giữ đúng chiều dài cạnh biên, biến dạng dồn vào lòng tấm, kèm bản đồ giãn/co.\n" +
                 "Tự cắt đường nối của mặt kín, cắt thêm theo curve, xếp nhiều mảnh, ánh xạ curve.\n" +
                 "Tôn dày: khai Thickness + Side để trải theo lớp trung hoà thay vì mặt vẽ.\n" +
                 "Lõi dùng chung với Blank From Mesh (ToolCore).",
                 "ObnoRix", "Flattens")
        {
        }

        // ----- Inputs -----

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 is the only required input, because the loop at the end of this method skips
            // index 0; the solve method returns early when it gets no shape.
            pManager.AddGeometryParameter("Shape", "S",
                "Mặt cần trải: Surface, Brep (một hay nhiều mặt), Extrusion, SubD hoặc Mesh.\n" +
                "Polysurface nối liền trải thành MỘT mảnh; các mảnh rời được trải riêng và xếp cạnh nhau.",
                GH_ParamAccess.item);
            // A default of 0 is handed to the pipeline as is; the solve method does not pick an
            // automatic size itself.
            pManager.AddNumberParameter("Element size", "h",
                "Cỡ cạnh lưới (đơn vị tài liệu). 0 = Auto (khoảng 8.000 tam giác theo diện tích).\n" +
                "Chỗ cong gắt tự mịn hơn theo Accuracy.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Accuracy", "δ",
                "Sai lệch dây cung cho phép khi chia lưới (đơn vị tài liệu). 0 = Auto = h/100.",
                GH_ParamAccess.item, 0.0);
            // Defaults to true, and the solve method's local default is also true, so an
            // unconnected input behaves the same either way.
            pManager.AddBooleanParameter("Cut seams", "Seam",
                "Tự cắt dọc đường nối (seam) của mặt kín — trụ, nón, ống — để trải ra một tấm.\n" +
                "Tắt thì mặt kín trải thành vành khuyên (biến dạng rất lớn).",
                GH_ParamAccess.item, true);
            pManager.AddCurveParameter("Cut curves", "Cuts",
                "Đường cắt thêm, nằm TRÊN mặt, chạy từ mép tới mép (hoặc khép kín).\n" +
                "Dùng để giảm biến dạng của mặt cong hai chiều hoặc chia mảnh.",
                GH_ParamAccess.list);
            // Origin, Direction and Fiber have no default value, so when they are unconnected
            // their locals stay Unset and the pipeline receives Unset.
            pManager.AddPointParameter("Origin", "O",
                "Điểm trên mặt sẽ nằm ở gốc của Plane. Bỏ trống = tự đặt (hình chữ nhật bao nhỏ nhất, cạnh dài theo X, góc dưới-trái ở gốc).",
                GH_ParamAccess.item);
            pManager.AddVectorParameter("Direction", "D",
                "Hướng trên mặt tại Origin sẽ trùng trục X của Plane (ví dụ hướng cán của tôn).",
                GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "P",
                "Mặt phẳng đặt hình trải. Hình nhìn từ phía PHÁP TUYẾN của mặt.",
                GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddCurveParameter("Map curves", "C",
                "Curve trên mặt cần mang sang hình trải: đường gấp, lỗ, vạch dấu…",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Strain limit", "L",
                "Ngưỡng biến dạng cho phép (%) — thang màu bão hoà ở ±L và cảnh báo khi vượt.\n" +
                "Ví dụ: tôn thép ~0.5, nhôm ~1, vải/da 3–5.",
                GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Keep edges", "Keep",
                "Giữ ĐÚNG chiều dài mọi cạnh biên (vòng ngoài, lỗ, đường cắt) như trên mặt thật — biến dạng " +
                "của mặt cong hai chiều / loft xoắn dồn vào LÒNG tấm. Đây là thứ tôn, ốp mặt dựng cần để " +
                "ráp với chi tiết bên cạnh.\n" +
                "Tắt = biến dạng nhỏ nhất chia đều cả lòng lẫn biên (cạnh có thể lệch vài mm/m).\n" +
                "Mặt khai triển được cho cùng một kết quả dù bật hay tắt.",
                GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Thickness", "t",
                "Bề dày tấm (đơn vị tài liệu). 0 = trải đúng mặt đưa vào.\n" +
                "Dương = trải theo LỚP TRUNG HOÀ của tấm — chiều dài đúng cho tôn dày. " +
                "Ví dụ trụ cuốn 90° R ngoài 500 dày 10: trải mặt ngoài dài 785,40, lớp giữa 777,54 (thừa 7,85).",
                GH_ParamAccess.item, 0.0);
            // The integer is cast straight to SheetFace in the request, so the meaning of 0, 1 and
            // 2 in this description depends on that enum's values; no range check is done here.
            pManager.AddIntegerParameter("Side", "Side",
                "Hình đưa vào là mặt nào của tấm:\n" +
                "0 = mặt GIỮA · 1 = mặt NGOÀI (phía lồi của chỗ uốn) · 2 = mặt TRONG (phía lõm).\n" +
                "Không phụ thuộc chiều pháp tuyến của mặt — phía lõm được tự nhận.\n" +
                "Mặt uốn cả hai phía (yên ngựa, chữ S) chỉ nhận mặt giữa với K = 0.5.",
                GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("K-factor", "K",
                "Vị trí lớp trung hoà tính từ mặt TRONG, theo phần bề dày (0…1).\n" +
                "Tôn cuốn bán kính lớn (R/t > 5): 0.5 — đúng DIN 6935. Chỗ uốn gắt hơn: 0.3–0.45.",
                GH_ParamAccess.item, 0.5);
            pManager.AddIntegerParameter("Roll lines", "N",
                "Số đường lăn / đường chấn trên hình trải của mảnh KHAI TRIỂN ĐƯỢC (tôn cuốn, nón, ống chuyển tiếp). 0 = không.\n" +
                "Mỗi đường gập MỘT góc bằng nhau (tổng góc uốn / N) — một dao, gõ đều; khoảng cách tự dãn theo độ cong. Đường nằm theo ĐƯỜNG SINH (hướng mặt không cong).",
                GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Auto cuts", "AC",
                "Mặt KHÔNG khai triển được (chỏm cầu, yên ngựa…): tự rạch tối đa N vết cho tới khi biến dạng xuống dưới Strain limit. 0 = không.\n" +
                "Có cắt thì hình trải ra là hình ĐÃ cắt; vết cắt ra ở output Auto Cuts để xem và duyệt. Mỗi vết chỉ được nhận khi làm biến dạng giảm thật; hình luôn giữ MỘT mảnh.\n" +
                "Mỗi vết thử tới ba phương án, mỗi phương án là một lần trải — lưới lớn sẽ chậm (Esc để huỷ).",
                GH_ParamAccess.item, 0);
            // The text is parsed by FlattenMaterial.TryParse together with Ratio and Fiber; any
            // error text it returns stops the solve before any meshing.
            pManager.AddTextParameter("Material", "Mat",
                "Vật liệu tấm — tấm \"rẻ\" ở kiểu biến dạng nào thì hình trải dồn biến dạng về kiểu ấy:\n" +
                "• Isotropic (mặc định): như cũ, co và giãn giá bằng nhau.\n" +
                "• Shrink: co rẻ, giãn đắt — tôn gò nóng / gò đường nhiệt (vỏ tàu): phôi to hơn, tấm chỉ phải co.\n" +
                "• Stretch: giãn rẻ, co (nhăn) đắt — da, màng: phôi nhỏ hơn, tấm chỉ phải giãn.\n" +
                "• Woven: vải dệt / composite — sợi gần như không giãn, góc giữa hai họ sợi đổi được; cần Fiber.",
                GH_ParamAccess.item, "Isotropic");
            pManager.AddNumberParameter("Material ratio", "Ratio",
                "Shrink/Stretch: giá của phía RẺ so với phía đắt (0.1 = rẻ gấp 10). Woven: giá trượt so với giá giãn sợi.",
                GH_ParamAccess.item, 0.1);
            pManager.AddVectorParameter("Fiber", "Fib",
                "Hướng sợi dọc (Woven) — chiếu lên mặt tại từng điểm; sợi ngang vuông góc với nó trên mặt.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter("Keep corners", "KeepC",
                "Giữ GÓC biên (bẻ ≥ 30°, hoặc gắt hẳn so với hai bên) đúng góc trên mặt thật — tấm ốp, " +
                "tấm loft.\nMặt cong hai chiều mà chỉ giữ cạnh (Keep edges) thì góc tấm lệch cỡ 1–2° " +
                "(góc lõm tới 6°); bật cái này góc lệch dưới 1e-4° mà cạnh vẫn giữ. Report luôn renvabex " +
                "góc lệch bao nhiêu.\nMẶC ĐỊNH BẬT (từ 27/09/2026). Tắt để có nghiệm cũ (chỉ giữ cạnh).",
                GH_ParamAccess.item, true);
            // Marks inputs 1 through 19 optional, which covers all twenty inputs except Shape;
            // adding an input means raising this bound as well.
            for (int i = 1; i <= 19; i++) Params.Input[i].Optional = true;
        }

        // ----- Outputs -----

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // There are ten outputs, at indices 0 to 9; the Report output is index 6, which the
            // solve method writes before any other output.
            pManager.AddBrepParameter("Surface", "S",
                "Mặt phẳng đã trải (có lỗ), dựng từ đường thẳng + cung — mỗi mảnh một mặt.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Outline", "O",
                "Biên hình trải (vòng ngoài và lỗ), đường thẳng + cung, mỗi mảnh một nhánh.",
                GH_ParamAccess.tree);
            pManager.AddMeshParameter("Strain Map", "M",
                "Lưới phẳng tô màu biến dạng khi ép tấm về mặt: đỏ = phải giãn, xanh = phải co, " +
                "xám = gần 0. Bão hoà ở ±Strain limit, vượt ngưỡng thì màu sẫm.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Mapped Curves", "C",
                "Map curves đã mang sang hình trải — mỗi curve vào một nhánh.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Strain", "E",
                "Biến dạng chính trội của từng mặt lưới (%): dương = giãn, âm = co. Mỗi mảnh một nhánh.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Max Strain", "Max",
                "Biến dạng lớn nhất về độ lớn (%) trên mọi mảnh. ~0 nghĩa là khai triển được.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R",
                "Kết luận, diện tích, biến dạng, lưới, bộ giải và các kiểm tra độc lập.",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Roll Lines", "RL",
                "Đường lăn / đường chấn trên hình trải (theo đường sinh), mỗi mảnh một nhánh.",
                GH_ParamAccess.tree);
            pManager.AddNumberParameter("Roll Angles", "RA",
                "Góc gập (độ) tại từng đường lăn, cùng thứ tự Roll Lines.",
                GH_ParamAccess.tree);
            pManager.AddCurveParameter("Auto Cuts", "AC",
                "Vết tự cắt (input Auto cuts) — đường 3D trên mặt đưa vào, bắt đầu ở biên; mỗi mảnh một nhánh.",
                GH_ParamAccess.tree);
        }

        // ----- Solve -----

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // The local defaults repeat the registered defaults, so the values stay sensible when
            // GetData finds no data and leaves a local unchanged.
            IGH_GeometricGoo goo = null;
            double h = 0.0, accuracy = 0.0, limit = 1.0;
            bool cutSeams = true, keepEdges = true;
            List<Curve> cuts = new List<Curve>();
            List<Curve> maps = new List<Curve>();
            Point3d origin = Point3d.Unset;
            Vector3d direction = Vector3d.Unset;
            Plane target = Plane.WorldXY;
            double thickness = 0.0, kFactor = 0.5;
            int sideIndex = 0;
            int rollLines = 0;
            int autoCuts = 0;
            string materialKind = "Isotropic";
            double materialRatio = 0.1;
            Vector3d fiber = Vector3d.Unset;
            bool keepCorners = true;
            // A missing or null shape ends the solve silently; every output then stays empty and
            // no message is added.
            if (!DA.GetData(0, ref goo) || goo == null) return;
            DA.GetData(1, ref h);
            DA.GetData(2, ref accuracy);
            DA.GetData(3, ref cutSeams);
            DA.GetDataList(4, cuts);
            DA.GetData(5, ref origin);
            DA.GetData(6, ref direction);
            DA.GetData(7, ref target);
            DA.GetDataList(8, maps);
            DA.GetData(9, ref limit);
            DA.GetData(10, ref keepEdges);
            DA.GetData(11, ref thickness);
            DA.GetData(12, ref sideIndex);
            DA.GetData(13, ref kFactor);
            DA.GetData(14, ref rollLines);
            DA.GetData(15, ref autoCuts);
            DA.GetData(16, ref materialKind);
            DA.GetData(17, ref materialRatio);
            DA.GetData(18, ref fiber);
            DA.GetData(19, ref keepCorners);

            // Vector3d.Unset is not valid, so an unconnected Fiber input becomes null instead of a
            // vector.
            V3? fiberV = fiber.IsValid ? new V3(fiber.X, fiber.Y, fiber.Z) : (V3?)null;
            FlattenMaterial material = FlattenMaterial.TryParse(materialKind, materialRatio, fiberV, out string materialError);
            // The error text is checked by its length: any non-empty text is shown as an error and
            // the solve stops with no outputs.
            if (materialError.Length > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, materialError);
                Message = "lỗi";
                return;
            }
            // When the parsed material is null but a fiber was supplied, only a remark is added;
            // nothing else in this method uses the fiber after parsing.
            if (material == null && fiberV.HasValue)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Fiber chỉ dùng khi Material = Woven — đã bỏ qua.");

            // When no Rhino document is open, the fallbacks below treat units as millimetres with
            // a scale of 1.0 and a tolerance of 0.001.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // ScriptVariable unwraps the goo to its Rhino object; the as-cast makes Shape null for
            // anything that is not a GeometryBase. Null entries are removed from both curve lists.
            // UnitToMm is the factor from model units to millimetres; for example, a document in
            // metres gives 1000.
            var request = new Utils.SurfaceFlattenRequest
            {
                Shape = goo?.ScriptVariable() as GeometryBase,
                ElementSize = h,
                Accuracy = accuracy,
                CutSeams = cutSeams,
                CutCurves = cuts.Where(c => c != null).ToList(),
                Origin = origin,
                Direction = direction,
                Target = target,
                MapCurves = maps.Where(c => c != null).ToList(),
                StrainLimitPercent = limit,
                PreserveBoundaryLengths = keepEdges,
                Thickness = thickness,
                Face = (SheetFace)sideIndex,
                KFactor = kFactor,
                RollLines = rollLines,
                AutoCuts = autoCuts,
                Material = material,
                PreserveCorners = keepCorners,
                UnitToMm = doc != null
                    ? Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Millimeters)
                    : 1.0,
                ModelTolerance = doc?.ModelAbsoluteTolerance ?? 1e-3,
                UnitName = doc?.GetUnitSystemName(true, false, false, true) ?? "mm"
            };
            if (doc == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Không có tài liệu Rhino đang mở — coi đơn vị là mm, dung sai 0.001.");

            Utils.SurfaceFlattenOutcome outcome;
            try
            {
                // The Esc watch is scoped to the pipeline run only. A cancel arrives as
                // OperationCanceledException, which must be caught before the general Exception
                // handler; C# rejects the reverse order.
                using (new Utils.EscapeWatch())
                    outcome = Utils.SurfaceFlattenPipeline.Run(request);
            }
            catch (OperationCanceledException)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả.");
                Message = "đã huỷ";
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is reduced to its message as a runtime error, and all
                // outputs stay unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi khi trải mặt: " + ex.Message);
                Message = "lỗi";
                return;
            }

            // Maps the pipeline's message levels onto Grasshopper levels: Error and Warning map
            // one to one, and any other level becomes a Remark.
            foreach (var msg in outcome.Messages)
                AddRuntimeMessage(msg.Item1 == Utils.FlattenMessageLevel.Error ? GH_RuntimeMessageLevel.Error :
                                  msg.Item1 == Utils.FlattenMessageLevel.Warning ? GH_RuntimeMessageLevel.Warning :
                                  GH_RuntimeMessageLevel.Remark, msg.Item2);

            // The report is written before the success check, so it is still output when no piece
            // flattened.
            DA.SetData(6, outcome.Report);
            // Only pieces flagged Ok feed the outputs; failed pieces still count in the status
            // prefix below.
            var pieces = outcome.Pieces.Where(p => p.Ok).ToList();
            if (pieces.Count == 0)
            {
                Message = "không trải được";
                return;
            }
            var outlineTree = new DataTree<Curve>();
            var strainTree = new DataTree<double>();
            var rollTree = new DataTree<Curve>();
            var rollAngleTree = new DataTree<double>();
            var autoCutTree = new DataTree<Curve>();
            // DA.Iteration tells apart the solves made for successive shapes, so branch paths from
            // different shapes do not collide.
            int iteration = DA.Iteration;
            foreach (var piece in pieces)
            {
                // The path uses the piece's own Index rather than a loop counter, so skipped
                // pieces leave gaps. For example, if pieces 0 and 2 succeed on the second shape,
                // the branches are {1;0} and {1;2}.
                var path = new GH_Path(iteration, piece.Index);
                outlineTree.AddRange(piece.Outline, path);
                strainTree.AddRange(piece.FaceStrainPercent, path);
                rollTree.AddRange(piece.RollLines, path);
                rollAngleTree.AddRange(piece.RollAnglesDeg, path);
                autoCutTree.AddRange(piece.AutoCuts, path);
            }
            var mapTree = new DataTree<Curve>();
            // Mapped curves are indexed by their position in the pipeline's result, not by piece,
            // so each map curve gets its own branch {iteration;i}.
            for (int i = 0; i < outcome.MappedCurves.Count; i++)
                mapTree.AddRange(outcome.MappedCurves[i], new GH_Path(iteration, i));

            // Pieces with a null Surface or StrainMap are left out of these flat lists, so a list
            // position need not match the piece index used in the trees.
            DA.SetDataList(0, pieces.Where(p => p.Surface != null).Select(p => p.Surface));
            DA.SetDataTree(1, outlineTree);
            DA.SetDataList(2, pieces.Where(p => p.StrainMap != null).Select(p => p.StrainMap));
            DA.SetDataTree(3, mapTree);
            DA.SetDataTree(4, strainTree);
            // The largest absolute strain comes from the pipeline's outcome and is not recomputed
            // from the pieces here.
            DA.SetData(5, outcome.MaxAbsStrainPercent);
            DA.SetDataTree(7, rollTree);
            DA.SetDataTree(8, rollAngleTree);
            DA.SetDataTree(9, autoCutTree);

            // Developable is true only when every successful piece reports it. Otherwise the
            // message shows the largest strain formatted "0.##", so 0.4567 becomes ±0.46%.
            bool developable = pieces.All(p => p.Core.Developable);
            // The prefix counts all pieces, including failed ones, and appears only when there are
            // two or more; for example, three pieces give "3 mảnh · ".
            string prefix = outcome.Pieces.Count > 1 ? outcome.Pieces.Count + " mảnh · " : "";
            Message = prefix + (developable ? "khai triển được" :
                "±" + outcome.MaxAbsStrainPercent.ToString("0.##") + "%");
        }

        /// <summary>
        /// Grasshopper uses this fixed GUID to find the component in saved definitions, so changing
        /// it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("BFABEA68-C1B8-4BD6-897A-C44B27F94182");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        /// <summary>
        /// The icon is loaded by resource name through the shared helper on each access to this
        /// property.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Helps.Helpers.BitmapFromResource("Icons/FlattenSurface");
    }
}
