/*
 * Builds a Grasshopper component that turns a bent bar path and a cross-section into a straight
 * bar with pre-cut notches, plus a refolded check model, marks, tables and optional file export.
 * SolveLicensedInstance reads the 21 inputs and validates the three index inputs. It builds a
 * ProfileSection through ReadSection, rotates it, packs everything into a ProfileBendRequest and
 * passes that to ProfileBendEngine.Run. The result fills the eleven outputs, and the export latch
 * decides whether the straight brep is written through NumberedExportEngine. The latch field is
 * the only state kept between solves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.GH.MetalDesign;
using ObnoRix.Helps;
using ObnoRix.Utils;
using ObnoRix.Utils.Profile;
using Rhino.Geometry;

namespace ObnoRix.GH.Profile
{
    /// <summary>
    /// Thanh định hình gập → thanh THẲNG có rãnh V cắt sẵn;
    /// thanh GẬP để soát; khớp chữ T: Envelope vào Cutters thanh khác.
    /// </summary>
    public class ProfileBendComponent : LicensedGHComponent
    {
        /// <summary>
        /// Created lazily on the first solve and then reused. Its Fire result, given the iteration
        /// and the Export boolean, decides whether files are written during a solve.
        /// </summary>
        ActionLatch _exportLatch;
        /// <summary>
        /// Passes name, nickname, description, category and subcategory to the licensed base
        /// component.
        /// </summary>
        public ProfileBendComponent()
            : base("Profile Bend",
                "PBend",
                "Thanh định hình GẬP (hộp, ống tròn, L, U, thép dẹt, tiết diện tuỳ ý) → thanh THẲNG có rãnh V cắt sẵn trước khi gập, xuất STP\ncho laser cắt ống. Mỗi góc chừa VÁCH BẢN LỀ phía ngoài góc (gập như tôn: BA, BD theo K), các vách còn lại khoét V khép kín\nđúng mặt phân giác khi gập. Cung R: nhiều rãnh (đa giác tiếp tuyến cung) hoặc máy uốn ống (không rãnh, bảng L-R-A).\nTự kiểm: gập ngược thanh thẳng — đường tâm trùng thiết kế, mép rãnh không chồng. Khớp chữ T: nối Envelope của thanh kia vào Cutters.",
                "ObnoRix",
                "Tube")
        {
        }

        /// <summary>
        /// Input registration order fixes the indices that SolveLicensedInstance reads with
        /// GetData. Inserting or reordering an input means updating those indices and the
        /// optional-index list at the end.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Path", "C",
                "Đường thanh: polyline (góc gập) và/hoặc đoạn + cung (gập tạo cung R). Phẳng hoặc 3D. Đường kín = khung kín, điểm đầu là mối hàn nối.",
                GH_ParamAccess.item);
            // List access lets one text code, or a closed outer curve together with inner hole
            // curves, arrive at once. ReadSection decides which form it is.
            pManager.AddGenericParameter("Section", "S",
                "Tiết diện: mã chữ SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · FB 40x5 (cao × dày) · RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 (cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm. — hoặc curve kín (tiết diện tuỳ ý; curve trong là lỗ).",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("Reference", "Ref",
                "Path là: 0 đường TÂM tiết diện · 1 mép TRÁI · 2 mép PHẢI (nhìn dọc chiều đi, mặt phẳng đường hướng lên). Mép chỉ dùng cho đường phẳng.",
                GH_ParamAccess.item, 0);
            // Acts on the parameter added last, so this call must stay directly after the
            // Reference registration. The three labels match values 0..2.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Tâm", "Mép trái", "Mép phải");
            pManager.AddIntegerParameter("Rotate", "Rot",
                "Xoay tiết diện quanh trục thanh: 0 · 90° · 180° · 270° (L / U: chọn chân nào nằm phía NGOÀI góc làm bản lề; RHS: cạnh nào nằm trong mặt phẳng gập).",
                GH_ParamAccess.item, 0);
            // Labels the four quarter-turn values of Rotate. It must follow that registration
            // directly.
            SmGh.Named(pManager[pManager.ParamCount - 1], "0°", "90°", "180°", "270°");
            pManager.AddVectorParameter("Up", "Up",
                "Hướng LÊN của tiết diện ở đầu thanh. Trống = pháp tuyến mặt phẳng đường (đường phẳng) / Z.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Arc mode", "Arc",
                "Cung trên đường: 0 Tự động (ống / thanh tròn → máy uốn, còn lại → nhiều rãnh) · 1 Nhiều rãnh V · 2 Máy uốn (không rãnh, bảng L-R-A).",
                GH_ParamAccess.item, 0);
            // Labels Arc mode values 0..2. It must follow that registration directly.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Tự động", "Nhiều rãnh", "Máy uốn");
            pManager.AddNumberParameter("Max notch angle", "MaxA",
                "Góc lớn nhất mỗi rãnh khi chia cung (độ). Nhỏ hơn = cung mượt hơn, nhiều rãnh hơn.",
                GH_ParamAccess.item, 10.0);
            // No default is registered, so an empty input leaves hingeIn as NaN. ReadSection turns
            // NaN into a thickness of 0 for curve sections, and the request receives the NaN as
            // is.
            pManager.AddNumberParameter("Hinge depth", "h",
                "Độ sâu vách bản lề từ mặt ngoài góc. Trống = bề dày thành (hộp, L, U, dẹt); ống tròn 1,5·t; thanh tròn D/4.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Hinge radius", "rh",
                "Bán kính trong khi gập vách bản lề. 0 = gập sắc.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("K-factor", "K",
                "Lớp trung hoà của vách bản lề (như tôn). Hiệu chỉnh bằng thanh thử.",
                GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Weld gap", "G",
                "Khe hàn giữa hai mép rãnh sau khi gập (và ở mối nối của khung kín).",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Relief", "Rel",
                "Đường kính lỗ relief ở đỉnh rãnh (chống nứt góc bản lề). 0 = không.",
                GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Fold check", "FC",
                "Dựng thanh gập lại từ thanh thẳng để soát (tốn thời gian khi nhiều rãnh).",
                GH_ParamAccess.item, true);
            pManager.AddTextParameter("Part ID", "ID", "Tên chi tiết = tên file STP.", GH_ParamAccess.item, "BAR-1");
            pManager.AddTextParameter("Folder", "F", "Thư mục xuất (đường dẫn tuyệt đối).", GH_ParamAccess.item);
            pManager.AddTextParameter("Formats", "Fmt",
                "Định dạng xuất: stp, step, igs, 3dm… (mỗi định dạng một file).",
                GH_ParamAccess.list, "stp");
            pManager.AddBooleanParameter("Export", "E", "True = renvabex file thanh thẳng.", GH_ParamAccess.item, false);
            // Springback is registered after Export, so its index is 17 and not grouped with the
            // other machine-bend inputs.
            pManager.AddNumberParameter("Springback", "SB",
                "Uốn MÁY: đàn hồi (%) — góc đặt máy = góc thiết kế × (1 + SB/100); lấy từ uốn thử (góc đặt / góc đo sau khi nhả − 1). 0 = không bù. Không ảnh hưởng rãnh V.",
                GH_ParamAccess.item, 0.0);
            pManager.AddBrepParameter("Cutters", "Cut",
                "Khối đặc trong KHÔNG GIAN THIẾT KẾ cần khoét vào thanh: khớp chữ T (nối Envelope của thanh kia — ống tròn ra miệng cá), lỗ bu lông, rãnh, tấm xuyên… Ánh xạ cứng theo từng đoạn lên thanh thẳng; phần trong vùng rãnh gập / đoạn uốn máy bị bỏ (báo).",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Radius growth", "RG",
                "Uốn MÁY: giãn bán kính (%) — khuôn CLR = R thiết kế, ống nhả ra R·(1 + RG/100) (đo trên ống thử). L trong L-R-A bớt (R' − R)·tan(A/2) mỗi phía để giữ đỉnh thiết kế; Report renvabex khuôn CLR = R/(1 + RG) nếu cần đúng R. 0 = không bù.",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Elongation", "El",
                "Uốn MÁY: ống giãn dài bao nhiêu mỗi 90° uốn (đơn vị tài liệu; đo: chiều dài trải của ống thử sau uốn − chiều dài cắt). Chiều dài cắt / L-R-A bớt đúng chừng ấy theo góc (lớp trung hoà lệch vào trong). 0 = trung hoà ở đường tâm.",
                GH_ParamAccess.item, 0.0);
            // Indices 4 Up, 7 Hinge depth, 14 Folder and 18 Cutters are the inputs that have no
            // registered default. They are marked optional so an empty one does not stop the
            // solve.
            foreach (int i in new[] { 4, 7, 14, 18 })
                pManager[i].Optional = true;
        }

        /// <summary>
        /// Output order fixes the SetData indices: Report is 9, Section is 8 and Envelope is 10.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Straight", "B",
                "Thanh THẲNG có rãnh, trục dọc +X từ gốc — xuất STP cho laser ống (nối được XExport Numbered).",
                GH_ParamAccess.item);
            pManager.AddBrepParameter("Folded", "Fd",
                "Thanh gập lại từ thanh thẳng, đặt trùng đường thiết kế — để soát (các đoạn + dải bản lề đã uốn).",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Marks", "M",
                "Dấu khắc trên thanh thẳng: đường giữa dải gập trên mặt ngoài bản lề; uốn máy: vòng đầu/cuối cung.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Notch outlines", "NO",
                "Đa giác từng rãnh trên mặt phẳng qua trục thanh.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Cut length", "L", "Chiều dài cắt thanh thẳng.", GH_ParamAccess.item);
            pManager.AddTextParameter("Notches", "N",
                "Từng rãnh: vị trí, góc, phía bản lề, BA, BD, miệng rãnh.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("L-R-A", "LRA",
                "Bảng máy uốn ống: L (đoạn thẳng trước chỗ uốn) · R (xoay ống) · A (góc uốn).",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Files", "Fi", "File đã renvabex.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Section", "Sec", "Tiết diện đã dùng (ở đầu thanh thẳng).", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R",
                "Tiết diện, chiều dài, bảng rãnh, L-R-A, tự kiểm.",
                GH_ParamAccess.item);
            pManager.AddBrepParameter("Envelope", "Env",
                "Khối bao ngoài ĐẶC từng đoạn trong không gian thiết kế (góc vát theo phân giác; đoạn uốn máy = khối xoay) — nối vào Cutters của thanh khác để cắt khớp chữ T.",
                GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Local defaults mirror the registered defaults. Up starts as Unset and hingeIn as NaN
            // so an empty optional input can be told apart from a value.
            Curve path = null;
            var sectionGoos = new List<IGH_Goo>();
            int refIndex = 0, rotate = 0, arcIndex = 0;
            Vector3d up = Vector3d.Unset;
            double maxAngle = 10.0, hingeIn = double.NaN, hingeR = 0.0, k = 0.5;
            double weld = 0.0, relief = 0.0, springback = 0.0, growth = 0.0, elongation = 0.0;
            var cutters = new List<Brep>();
            bool check = true, go = false;
            string partId = "BAR-1", folder = "";
            var formats = new List<string>();

            // A missing path ends the solve silently, with no message and no outputs.
            if (!DA.GetData(0, ref path) || path == null) return;
            // A list that holds only nulls counts as no section. The warning lists example codes.
            if (!DA.GetDataList(1, sectionGoos) || sectionGoos.All(g => g == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Chưa có tiết diện. Ví dụ: SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · FB 40x5 (cao × dày) · RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 (cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm.");
                return;
            }
            // Returns of the remaining GetData calls are ignored, so an empty optional input keeps
            // its local default.
            DA.GetData(2, ref refIndex);
            DA.GetData(3, ref rotate);
            DA.GetData(4, ref up);
            DA.GetData(5, ref arcIndex);
            DA.GetData(6, ref maxAngle);
            DA.GetData(7, ref hingeIn);
            DA.GetData(8, ref hingeR);
            DA.GetData(9, ref k);
            DA.GetData(10, ref weld);
            DA.GetData(11, ref relief);
            DA.GetData(12, ref check);
            DA.GetData(13, ref partId);
            DA.GetData(14, ref folder);
            DA.GetDataList(15, formats);
            DA.GetData(16, ref go);
            DA.GetData(17, ref springback);
            DA.GetDataList(18, cutters);
            DA.GetData(19, ref growth);
            DA.GetData(20, ref elongation);

            // Fire runs before any validation, so the latch sees the Export value on every solve,
            // even one that later stops on an error.
            bool fired = (_exportLatch ??= CreateLatch()).Fire(DA.Iteration, go);

            // Any index outside its named range stops the solve before the section is parsed.
            if (refIndex < 0 || refIndex > 2
                || rotate < 0 || rotate > 3
                || arcIndex < 0 || arcIndex > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Reference 0..2, Rotate 0..3, Arc mode 0..2 (chuột phải → chọn theo tên).");
                return;
            }

            // Text codes are in millimetres, so toMm converts between document units and mm. Tol
            // comes from the document.
            double tol = SmGh.DocTolerance, toMm = SmGh.UnitToMm;
            // hingeIn goes in as the wall thickness used for curve-defined sections.
            ProfileSection section = ReadSection(sectionGoos, toMm, tol, hingeIn, out string sectionError);
            if (section == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, sectionError);
                return;
            }
            // The quarter-turn rotation applies to the parsed section, whether it came from a code
            // or from curves.
            section = section.Rotated(rotate);

            // NeutralOffset converts the elongation measured per 90° bend into an inward
            // neutral-axis offset by dividing by π/2. For example, an elongation of 1.5 gives
            // -1.5/1.5708 ≈ -0.955. Null cutter breps are dropped here.
            var request = new ProfileBendRequest
            {
                Path = path, Section = section,
                Reference = (ProfileReference)refIndex, Up = up,
                ArcMode = (ProfileArcMode)arcIndex, MaxNotchAngleDeg = maxAngle,
                HingeDepth = hingeIn, HingeRadius = hingeR, KFactor = k,
                WeldGap = weld, ReliefDiameter = relief, BuildFolded = check,
                Tolerance = tol, UnitToMm = toMm, SpringbackPercent = springback,
                RadiusGrowthPercent = growth, NeutralOffset = -elongation / (Math.PI / 2.0),
                Cutters = cutters.Where(c => c != null).ToList(),
            };
            var result = ProfileBendEngine.Run(request);
            // The report is set before the Ok check, so it still appears when the engine fails.
            DA.SetData(9, result.Report);
            if (!result.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                // The error text becomes the component message. The solve then returns with all
                // outputs other than the report left unset.
                Message = "lỗi";
                return;
            }
            foreach (string w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            DA.SetData(0, result.Straight);
            DA.SetDataList(1, result.FoldedParts);
            DA.SetDataList(2, result.Marks);
            // Only notches that have an outline contribute curves. This list can therefore be
            // shorter than the Notches text list.
            DA.SetDataList(3, result.Notches.Where(n => n.Outline != null).Select(n => n.Outline));
            DA.SetData(4, result.CutLength);
            // Notch labels are one-based (Index + 1), with station, angle, hinge side, allowance,
            // deduction and opening formatted per row.
            DA.SetDataList(5, result.Notches.Select(n =>
                $"N{n.Index + 1}: s {n.Station:0.###} · {n.AngleDeg:0.##}° · bản lề {n.Side} · BA {n.Allowance:0.###} · BD {n.Deduction:0.###} · miệng {n.Opening:0.###}"));
            // Each L-R-A tuple is printed as L, R and A. The machine set angle is appended only
            // when springback is positive and the row's angle A is above zero, reading SetAngles
            // at the same row index as Lra.
            DA.SetDataList(6, result.Lra.Select((x, i) =>
                $"{i + 1}: L {x.Item1:0.###} · R {x.Item2:0.##}° · A {x.Item3:0.##}°"
                + (springback > 0 && x.Item3 > 0 ? $" → đặt máy {result.SetAngles[i]:0.##}°" : "")));
            DA.SetDataList(10, result.Envelope);

            {
                // This plane has X axis -Y and Y axis Z, so its normal is -X. Mapping the section
                // from WorldXY places it in the YZ plane at the start of the straight bar, which
                // runs along +X. For example, section point (10, 5, 0) lands at (0, -10, 5).
                var secPlane = new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis);
                DA.SetDataList(8, section.Curves.Select(c =>
                {
                    // The duplicate keeps the transform from changing the curves held by the
                    // section object.
                    var dc = c.DuplicateCurve();
                    dc.Transform(Transform.PlaneToPlane(Plane.WorldXY, secPlane));
                    return dc;
                }));
            }

            // When export does not fire, the list stays empty and still gets assigned, which
            // clears the Files output.
            var files = new List<string>();
            if (fired)
            {
                // Each validation step returns on failure. That return skips the Files output and
                // the summary message for this solve.
                if (!NumberedExportEngine.TryNormalizePrefix(partId, out string prefix, out string prefixError))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Part ID: " + prefixError); return; }
                if (!NumberedExportEngine.TryNormalizeFormats(formats, out string[] normalized, out string formatError))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, formatError); return; }
                if (!NumberedExportEngine.TryPrepareDirectory(folder, out string dir, out string dirError))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, dirError); return; }
                // A single export item is built, named by the normalized Part ID prefix. It holds
                // only the straight brep, and the third argument is that brep's bounding-box
                // centre.
                var item = new NumberedExportItem(prefix, new GeometryBase[] { result.Straight }, result.Straight.GetBoundingBox(true).Center);
                // Export runs against the active Rhino document, with null passed as the last
                // argument.
                var outcome = NumberedExportEngine.Export(new[] { item }, dir, normalized, Rhino.RhinoDoc.ActiveDoc, null);
                files.AddRange(outcome.Files);
                // Only log lines containing that marker are raised as component errors. The other
                // log lines are not shown.
                foreach (string line in outcome.Log.Where(l => l.Contains("HỎNG")))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, line);
            }
            DA.SetDataList(7, files);
            // The message shows cut length to one decimal and the notch count, and adds the bend
            // count only when there are machine bends. For example, "L 1234.5 · 6 rãnh".
            Message = $"L {result.CutLength:0.#} · {result.Notches.Count} rãnh{(result.Bends.Count > 0 ? $" · {result.Bends.Count} uốn" : "")}";
        }

        /// <summary>Tiết diện từ goo đầu vào: mã chữ (string) hoặc curve kín.</summary>
        internal static ProfileSection ReadSection(List<IGH_Goo> goos, double unitToMm, double tol, double thickness, out string error)
        {
            // Returns the parsed section or null, with the reason placed in error.
            error = "";
            // Only the first non-null item is checked for being a GH_String. When it is one, the
            // whole list is treated as a text code and the rest is ignored.
            if (goos.FirstOrDefault(g => g != null) is GH_String s)
            {
                ProfileSection.TryParse(s.Value, unitToMm, tol, out var spec, out error);
                return spec;
            }

            var curves = new List<Curve>();
            foreach (var g in goos)
            {
                if (g == null) continue;
                Curve curve = null;
                // Curve conversion is tried first for each item. Every item that converts is
                // collected, and the loop moves on to the next.
                if (Grasshopper.Kernel.GH_Convert.ToCurve(g, ref curve, Grasshopper.Kernel.GH_Conversion.Both) && curve != null)
                { curves.Add(curve); continue; }
                // Text is accepted only while no curve has been collected, and it returns straight
                // away. Text that comes after a curve falls through to the error.
                if (Grasshopper.Kernel.GH_Convert.ToString(g, out string text, Grasshopper.Kernel.GH_Conversion.Both) && curves.Count == 0)
                {
                    ProfileSection.TryParse(text, unitToMm, tol, out var spec, out error);
                    return spec;
                }
                // Any item that converts to neither a curve nor usable text makes the whole input
                // fail, even if other items were valid curves.
                error = "Section phải là mã chữ (SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · FB 40x5 (cao × dày) · RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 (cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm.) hoặc curve kín.";
                return null;
            }
            // A NaN thickness, which comes from an empty Hinge depth, becomes 0 before the curves
            // are turned into a section.
            return ProfileSection.FromCurves(curves, double.IsFinite(thickness) ? thickness : 0.0, tol, out error);
        }

        /// <summary>
        /// Grasshopper stores this GUID in saved definitions. Changing it makes existing files lose
        /// the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4B7E2D19-6A3C-4F58-9E1D-2C8B5A7F3E64");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        /// <summary>
        /// The icon is loaded from an embedded resource by path.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/ProfileBendComponent");
    }
}
