/*
 * Grasshopper component that turns a bent bar path and a cross-section into a straight,
 * pre-notched bar for tube laser cutting, with fold checks and an optional file export. Solving
 * reads the inputs by registration index and parses the section through ReadSection, either as a
 * text code or as closed curves. The section is then rotated and passed with everything else to
 * ProfileBendEngine.Run in one request. The engine's result feeds the outputs by index, and
 * export, when switched on, writes only the straight Brep through NumberedExportEngine. The
 * GetData and SetData indices in the solve method must match the order in which parameters are
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using BelbeVan.GH.MetalDesign;
using BelbeVan.Helps;
using BelbeVan.Utils.Profile;

namespace BelbeVan.GH.Profile
{
    /// <summary>
    /// Thanh định hình GẬP → thanh THẲNG có rãnh V cắt sẵn trước khi gập, xuất STP cho laser
    /// cắt ống: mỗi góc chừa vách bản lề phía ngoài góc, các vách còn lại khoét V khép kín
    /// đúng mặt phân giác khi gập. Cung R: nhiều rãnh hoặc máy uốn ống (bảng L-R-A). Tự kiểm bằng gập ngược.
    /// </summary>
    public class ProfileBendComponent : LicensedGHComponent
    {
        /// <summary>
        /// Passes display name, nickname, the long description, category "ObnoRix" and subcategory
        /// "Tube" to the licensed base component.
        /// </summary>
        public ProfileBendComponent()
            : base("Profile Bend", "PBend",
                "Thanh định hình GẬP (hộp, ống tròn, L, U, thép dẹt, tiết diện tuỳ ý) "
                + "→ thanh THẲNG có rãnh V cắt sẵn trước khi gập, xuất STP\ncho laser cắt ống. "
                + "Mỗi góc chừa VÁCH BẢN LỀ phía ngoài góc (gập như tôn: BA, BD theo K), các vách "
                + "còn lại khoét V khép kín\nđúng mặt phân giác khi gập. Cung R: nhiều rãnh (đa giác "
                + "tiếp tuyến cung) hoặc máy uốn ống (không rãnh, bảng L-R-A).\nTự kiểm: gập ngược thanh thẳng — đường "
                + "tâm trùng thiết kế, mép rãnh không chồng. Khớp chữ T: nối Envelope của thanh "
                + "kia vào Cutters.",
                "ObnoRix", "Tube")
        {
        }

        /// <summary>
        /// Registration order fixes the input indices 0..20 that SolveLicensedInstance reads and
        /// that the Optional list at the end refers to. Inserting or reordering a parameter shifts
        /// every later index in both places.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0. It is required: if it is missing or null, the solve returns silently.
            pManager.AddCurveParameter("Path", "C", "Đường thanh: polyline (góc gập) và/hoặc đoạn + cung " +
                "(gập tạo cung R). Phẳng hoặc 3D. Đường kín = khung kín, điểm đầu là mối hàn nối.",
                GH_ParamAccess.item);
            // List access lets the input take either one text code or several curves, where inner
            // curves are holes; ReadSection decides which it is.
            pManager.AddGenericParameter("Section", "S",
                "Tiết diện: mã chữ SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · " +
                "CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · " +
                "FB 40x5 (cao × dày) · RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 " +
                "(cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính " +
                "góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm. " +
                "— hoặc curve kín (tiết diện tuỳ ý; curve trong là lỗ).",
                GH_ParamAccess.list);
            pManager.AddIntegerParameter("Reference", "Ref",
                "Path là: 0 đường TÂM tiết diện · 1 mép TRÁI · 2 mép PHẢI (nhìn dọc chiều đi, mặt phẳng đường hướng lên). Mép chỉ dùng cho đường phẳng.",
                GH_ParamAccess.item, 0);
            // Named is applied to ParamCount − 1, so it labels the parameter just added and must
            // come right after that AddIntegerParameter. The error message in the solve refers
            // users to these names via right-click.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Tâm", "Mép trái", "Mép phải");
            pManager.AddIntegerParameter("Rotate", "Rot",
                "Xoay tiết diện quanh trục thanh: 0 · 90° · 180° · 270° (L / U: chọn chân nào nằm phía NGOÀI góc làm bản lề; RHS: cạnh nào nằm trong mặt phẳng gập).",
                GH_ParamAccess.item, 0);
            // The labels map to rotate values 0..3, which Section.Rotated receives after parsing.
            SmGh.Named(pManager[pManager.ParamCount - 1], "0°", "90°", "180°", "270°");
            pManager.AddVectorParameter("Up", "Up",
                "Hướng LÊN của tiết diện ở đầu thanh. Trống = pháp tuyến mặt phẳng đường (đường phẳng) / Z.",
                GH_ParamAccess.item);
            // Values 0..2 are cast directly to ProfileArcMode, so the range check in the solve
            // must agree with this list.
            pManager.AddIntegerParameter("Arc mode", "Arc",
                "Cung trên đường: 0 Tự động (ống / thanh tròn → máy uốn, còn lại → nhiều rãnh) · 1 Nhiều rãnh V · 2 Máy uốn (không rãnh, bảng L-R-A).",
                GH_ParamAccess.item, 0);
            SmGh.Named(pManager[pManager.ParamCount - 1], "Tự động", "Nhiều rãnh", "Máy uốn");
            pManager.AddNumberParameter("Max notch angle", "MaxA",
                "Góc lớn nhất mỗi rãnh khi chia cung (độ). Nhỏ hơn = cung mượt hơn, nhiều rãnh hơn.",
                GH_ParamAccess.item, 10.0);
            // Has no default. When it is left empty, the local variable stays NaN, which the
            // engine receives as-is and ReadSection treats as zero thickness for curve sections.
            pManager.AddNumberParameter("Hinge depth", "h",
                "Độ sâu vách bản lề từ mặt ngoài góc. Trống = bề dày thành (hộp, L, U, dẹt); ống tròn 1,5·t; thanh tròn D/4.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Hinge radius", "rh", "Bán kính trong khi gập vách bản lề. 0 = gập sắc.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("K-factor", "K", "Lớp trung hoà của vách bản lề (như tôn). Hiệu chỉnh bằng thanh thử.", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Weld gap", "G",
                "Khe hàn giữa hai mép rãnh sau khi gập (và ở mối nối của khung kín).",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Relief", "Rel", "Đường kính lỗ relief ở đỉnh rãnh (chống nứt góc bản lề). 0 = không.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Fold check", "FC", "Dựng thanh gập lại từ thanh thẳng để soát (tốn thời gian khi nhiều rãnh).", GH_ParamAccess.item, true);
            pManager.AddTextParameter("Part ID", "ID", "Tên chi tiết = tên file STP.", GH_ParamAccess.item, "BAR-1");
            pManager.AddTextParameter("Folder", "F", "Thư mục xuất (đường dẫn tuyệt đối).", GH_ParamAccess.item);
            pManager.AddTextParameter("Formats", "Fmt", "Định dạng xuất: stp, step, igs, 3dm… (mỗi định dạng một file).", GH_ParamAccess.list, "stp");
            // When false, nothing is written and the Files output stays empty.
            pManager.AddBooleanParameter("Export", "E", "True = renvabex file thanh thẳng.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Springback", "SB", "Uốn MÁY: đàn hồi (%) — góc đặt máy = góc thiết kế × (1 + SB/100); lấy từ uốn thử (góc đặt / góc đo sau khi nhả − 1). 0 = không bù. Không ảnh hưởng rãnh V.", GH_ParamAccess.item, 0.0);
            pManager.AddBrepParameter("Cutters", "Cut",
                "Khối đặc trong KHÔNG GIAN THIẾT KẾ cần khoét vào thanh: khớp chữ T (nối Envelope của thanh kia — ống tròn ra miệng cá), lỗ bu lông, rãnh, tấm xuyên… Ánh xạ cứng theo từng đoạn lên thanh thẳng; phần trong vùng rãnh gập / đoạn uốn máy bị bỏ (báo).",
                GH_ParamAccess.list);
            // Input 19, read into radiusGrowth and passed as RadiusGrowthPercent.
            pManager.AddNumberParameter("Radius growth", "RG", "Uốn MÁY: giãn bán kính (%) — khuôn CLR = R thiết kế, ống nhả ra R·(1 + RG/100) (đo trên ống thử). L trong L-R-A bớt (R' − R)·tan(A/2) mỗi phía để giữ đỉnh thiết kế; Report renvabex khuôn CLR = R/(1 + RG) nếu cần đúng R. 0 = không bù.", GH_ParamAccess.item, 0.0);
            // Input 20 is converted in the solve from a length per 90° into a radial neutral-layer
            // offset before it reaches the engine.
            pManager.AddNumberParameter("Elongation", "El", "Uốn MÁY: ống giãn dài bao nhiêu mỗi 90° uốn (đơn vị tài liệu; đo: chiều dài trải của ống thử sau uốn − chiều dài cắt). Chiều dài cắt / L-R-A bớt đúng chừng ấy theo góc (lớp trung hoà lệch vào trong). 0 = trung hoà ở đường tâm.", GH_ParamAccess.item, 0.0);
            // Indices 4, 7, 14 and 18 are Up, Hinge depth, Folder and Cutters. They have no
            // default value, so without Optional the component would refuse to solve when they are
            // empty.
            foreach (int i in new[] { 4, 7, 14, 18 }) pManager[i].Optional = true;
        }

        /// <summary>
        /// Output indices 0..10 follow this order, and SetData calls in the solve use the same
        /// numbers.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Straight", "B", "Thanh THẲNG có rãnh, trục dọc +X từ gốc — xuất STP cho laser ống (nối được XExport Numbered).", GH_ParamAccess.item);
            pManager.AddBrepParameter("Folded", "Fd", "Thanh gập lại từ thanh thẳng, đặt trùng đường thiết kế — để soát (các đoạn + dải bản lề đã uốn).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Marks", "M", "Dấu khắc trên thanh thẳng: đường giữa dải gập trên mặt ngoài bản lề; uốn máy: vòng đầu/cuối cung.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Notch outlines", "NO", "Đa giác từng rãnh trên mặt phẳng qua trục thanh.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Cut length", "L", "Chiều dài cắt thanh thẳng.", GH_ParamAccess.item);
            pManager.AddTextParameter("Notches", "N", "Từng rãnh: vị trí, góc, phía bản lề, BA, BD, miệng rãnh.", GH_ParamAccess.list);
            pManager.AddTextParameter("L-R-A", "LRA", "Bảng máy uốn ống: L (đoạn thẳng trước chỗ uốn) · R (xoay ống) · A (góc uốn).", GH_ParamAccess.list);
            pManager.AddTextParameter("Files", "Fi", "File đã renvabex.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Section", "Sec", "Tiết diện đã dùng (ở đầu thanh thẳng).", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tiết diện, chiều dài, bảng rãnh, L-R-A, tự kiểm.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Envelope", "Env", "Khối bao ngoài ĐẶC từng đoạn trong không gian thiết kế (góc vát theo phân giác; đoạn uốn máy = khối xoay) — nối vào Cutters của thanh khác để cắt khớp chữ T.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Reads inputs, validates ranges, builds a ProfileBendRequest, runs the engine, then
        /// publishes results and optionally exports. Every early return leaves the outputs not yet
        /// set empty.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve path = null;
            List<IGH_Goo> sectionGoos = new List<IGH_Goo>();
            int reference = 0, rotate = 0, arcMode = 0;
            Vector3d up = Vector3d.Unset;
            // These are defaults for values that GetData may leave untouched. hingeDepth starts as
            // NaN so that an empty optional input can be told apart from zero.
            double maxAngle = 10, hingeDepth = double.NaN, hingeRadius = 0, kFactor = 0.5, gap = 0, relief = 0, springback = 0, radiusGrowth = 0, neutralOffset = 0;
            List<Brep> cutters = new List<Brep>();
            bool fold = true, export = false;
            string id = "BAR-1", folder = "";
            List<string> formatGoos = new List<string>();
            // A missing path ends the solve with no message, because Grasshopper already flags
            // missing required inputs.
            if (!DA.GetData(0, ref path) || path == null) return;
            // A list made entirely of nulls counts as no section. The warning lists example codes
            // so the user can type one.
            if (!DA.GetDataList(1, sectionGoos) || sectionGoos.All(g => g == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Chưa có tiết diện. Ví dụ: SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · "
                    + "CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · FB 40x5 (cao × dày) · "
                    + "RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 "
                    + "(cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính "
                    + "góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm.");
                return;
            }
            DA.GetData(2, ref reference);
            DA.GetData(3, ref rotate);
            DA.GetData(4, ref up);
            DA.GetData(5, ref arcMode);
            DA.GetData(6, ref maxAngle);
            DA.GetData(7, ref hingeDepth);
            DA.GetData(8, ref hingeRadius);
            DA.GetData(9, ref kFactor);
            DA.GetData(10, ref gap);
            DA.GetData(11, ref relief);
            DA.GetData(12, ref fold);
            DA.GetData(13, ref id);
            DA.GetData(14, ref folder);
            DA.GetDataList(15, formatGoos);
            DA.GetData(16, ref export);
            DA.GetData(17, ref springback);
            DA.GetDataList(18, cutters);
            DA.GetData(19, ref radiusGrowth);
            DA.GetData(20, ref neutralOffset);
            // Notch, L-R-A and Message strings format numbers with the user's current decimal
            // separator.
            CultureInfo ci = CultureInfo.CurrentCulture;
            // Enum casts further down rely on this check. For example, reference = 3 would
            // otherwise become an undefined ProfileReference value.
            if (reference < 0 || reference > 2 || rotate < 0 || rotate > 3 || arcMode < 0 || arcMode > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Reference 0..2, Rotate 0..3, Arc mode 0..2 (chuột phải → chọn theo tên).");
                return;
            }
            // unit converts document units to millimetres, because text section codes are written
            // in mm.
            double tol = SmGh.DocTolerance, unit = SmGh.UnitToMm;

            // hingeDepth is passed as the thickness for curve-drawn sections. A null result
            // carries its reason in secError.
            ProfileSection section = ReadSection(sectionGoos, unit, tol, hingeDepth, out string secError);
            if (section == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, secError);
                return;
            }
            // Rotation is applied after parsing, so text and curve sections turn the same way.
            section = section.Rotated(rotate);

            // Null cutters are dropped here so the engine only receives real Breps.
            ProfileBendRequest request = new ProfileBendRequest
            {
                Path = path,
                Section = section,
                Reference = (ProfileReference)reference,
                Up = up,
                ArcMode = (ProfileArcMode)arcMode,
                MaxNotchAngleDeg = maxAngle,
                HingeDepth = hingeDepth,
                HingeRadius = hingeRadius,
                KFactor = kFactor,
                WeldGap = gap,
                ReliefDiameter = relief,
                BuildFolded = fold,
                Tolerance = tol,
                UnitToMm = unit,
                SpringbackPercent = springback,
                RadiusGrowthPercent = radiusGrowth,
                NeutralOffset = -neutralOffset / (Math.PI / 2),
                Cutters = cutters.Where(c => c != null).ToList()
            };
            ProfileBendResult result = ProfileBendEngine.Run(request);
            // The report is set before the Ok check, so it still explains a failed run.
            DA.SetData(9, result.Report);
            if (!result.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                // Message sets the component's label to an error marker, replacing the length
                // summary set on success.
                Message = "lỗi";
                return;
            }
            // Warnings only appear when the run succeeds; on failure, only the single Error is
            // raised.
            foreach (string warning in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);

            DA.SetData(0, result.Straight);
            DA.SetDataList(1, result.FoldedParts);
            DA.SetDataList(2, result.Marks);
            // Notches without an outline are skipped, so this list can be shorter than the Notches
            // text list.
            DA.SetDataList(3, result.Notches.Where(n => n.Outline != null).Select(n => n.Outline));
            DA.SetData(4, result.CutLength);
            // Index is shown 1-based, so the notch with Index 0 appears as N1. Station, angle,
            // hinge side, BA, BD and opening each appear on one line.
            DA.SetDataList(5, result.Notches.Select(n => string.Format(ci,
                "N{0}: s {1:0.###} · {2:0.##}° · bản lề {3} · BA {4:0.###} · BD {5:0.###} · miệng {6:0.###}",
                n.Index + 1, n.Station, n.AngleDeg, n.Side, n.Allowance, n.Deduction, n.Opening)));
            // Tuples are L, R and A. The machine set angle is appended from SetAngles at the same
            // index, and only when springback is positive and that row bends (A > 0).
            DA.SetDataList(6, result.Lra.Select((x, i) => string.Format(ci, "{0}: L {1:0.###} · R {2:0.##}° · A {3:0.##}°{4}", i + 1, x.Item1, x.Item2, x.Item3,
                springback > 0 && x.Item3 > 0 ? string.Format(ci, " → đặt máy {0:0.##}°", result.SetAngles[i]) : "")));
            DA.SetDataList(10, result.Envelope);

            // Tiết diện ở đầu thanh thẳng: X tiết diện → −Y, Y tiết diện → +Z.
            Plane secPlane = new Plane(Point3d.Origin, -Vector3d.YAxis, Vector3d.ZAxis);
            // The target plane's X axis is −Y and its Y axis is +Z, so PlaneToPlane from WorldXY
            // moves a section point (x, y) to (0, −x, y) at the start of the straight bar.
            DA.SetDataList(8, section.Curves.Select(c =>
            {
                // Duplicating first keeps the section's own curves in their original place.
                Curve d = c.DuplicateCurve();
                d.Transform(Transform.PlaneToPlane(Plane.WorldXY, secPlane));
                return d;
            }));

            List<string> written = new List<string>();
            // The three Try checks run in order and stop at the first failure, before any file is
            // touched. In that case the Files output and the Message are not set.
            if (export)
            {
                if (!NumberedExportEngine.TryNormalizePrefix(id, out string prefix, out string prefixError)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Part ID: " + prefixError); return; }
                if (!NumberedExportEngine.TryNormalizeFormats(formatGoos, out string[] formats, out string formatError)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, formatError); return; }
                if (!NumberedExportEngine.TryPrepareDirectory(folder, out string directory, out string directoryError)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, directoryError); return; }
                // One item carries only the straight Brep; its anchor point is the centre of an
                // accurate bounding box.
                var item = new NumberedExportItem(prefix, new GeometryBase[] { result.Straight },
                    result.Straight.GetBoundingBox(true).Center);
                // Export goes through the active Rhino document.
                NumberedExportOutcome outcome = NumberedExportEngine.Export(new[] { item }, directory, formats, RhinoDoc.ActiveDoc);
                written.AddRange(outcome.Files);
                // Only log lines containing the failure word are raised as errors; other log lines
                // are dropped.
                foreach (string line in outcome.Log.Where(l => l.Contains("HỎNG")))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, line);
            }
            // This list is empty when Export is false.
            DA.SetDataList(7, written);
            // The component label shows a summary. For example, CutLength 1234.56, 3 notches and 2
            // bends give "L 1234.6 · 3 rãnh · 2 uốn"; the bend part is omitted when there are no
            // bends.
            Message = string.Format(ci, "L {0:0.#} · {1} rãnh{2}", result.CutLength, result.Notches.Count,
                result.Bends.Count > 0 ? " · " + result.Bends.Count + " uốn" : "");
        }

        /// <summary>Goo đầu tiên = chuỗi mã chữ; nếu không, mọi goo phải là Curve (vẽ tuỳ ý).</summary>
        internal static ProfileSection ReadSection(List<IGH_Goo> goos, double unitToMm, double tol, double thickness, out string error)
        {
            // The error stays empty when a section is built; callers test for a null return, not
            // for the text.
            error = "";
            // The first non-null item decides the mode. A GH_String there is parsed as a code, and
            // any later items are ignored.
            if (goos.FirstOrDefault(g => g != null) is GH_String single)
            {
                // TryParse's result is not checked here: a failed parse returns null with error
                // filled in by TryParse.
                ProfileSection.TryParse(single.Value, unitToMm, tol, out ProfileSection parsed, out error);
                return parsed;
            }
            var curves = new List<Curve>();
            foreach (IGH_Goo goo in goos)
            {
                if (goo == null) continue;
                Curve c = null;
                // Secondary conversion also accepts goo that only converts to a curve, not just
                // GH_Curve. A string-convertible item is parsed as a code only if no curve has
                // been collected yet; a string after curves falls through to the error branch.
                if (GH_Convert.ToCurve(goo, ref c, GH_Conversion.Secondary) && c != null) curves.Add(c);
                else if (GH_Convert.ToString(goo, out string s, GH_Conversion.Secondary) && curves.Count == 0)
                {
                    ProfileSection.TryParse(s, unitToMm, tol, out ProfileSection named, out error);
                    return named;
                }
                else { error = "Section phải là mã chữ (SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · "
                    + "CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · FB 40x5 (cao × dày) · "
                    + "RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 "
                    + "(cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính "
                    + "góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm.) hoặc curve kín."; return null; }
            }
            // A NaN or infinite thickness, such as an empty hinge depth, is replaced by 0 before
            // FromCurves.
            return ProfileSection.FromCurves(curves,
                double.IsFinite(thickness) ? thickness : 0, tol, out error);
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4B7E2D19-6A3C-4F58-9E1D-2C8B5A7F3E64");
        /// <summary>
        /// Secondary places the component in the second group of its subcategory tab.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        /// <summary>
        /// The icon is loaded from an embedded resource path.
        /// </summary>
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/ProfileBendComponent");
    }
}
