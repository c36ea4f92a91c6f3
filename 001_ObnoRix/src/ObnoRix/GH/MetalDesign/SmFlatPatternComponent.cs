/*
 * Unfolds a sheet-metal Brep into a flat blank and, when a pattern can be built, into a production
 * part with cut-list data, as a hidden, obsolete Grasshopper component. SolveLicensedInstance
 * reads the 17 inputs by index and checks Rule, Align and Value. It then resolves the fixed face,
 * grain and excluded faces against one face list, reads the sheet's own parameters and the
 * workshop profile, and picks a bend rule. Everything is packed into one SheetUnfoldRequest, which
 * SheetUnfoldCache.Run processes under an Esc watch. The outcome is spread over 13 outputs, the
 * SmPart and the cut list, with a short summary in Message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Utils;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>
    /// SM Flat Pattern — KHỐI TÔN → PHÔI PHẲNG + CHI TIẾT SẢN XUẤT trong MỘT bước, như
    /// Flat Pattern của SolidWorks: "Fixed face", bend table, punch forms giữ đúng
    /// vị trí ngay trên phôi, cùng ra SM Pattern (FP) và SM Part (P).
    /// </summary>
    public class SmFlatPatternComponent : SmPickComponent
    {
        /// <summary>Tip input Fixed.</summary>
        private const string FixedTip = "Mặt cố định (Fixed face): số thứ tự mặt tấm (hiện trên viewport khi chọn component — nối number slider) · hướng \"+Z\"/\"-Y\" hoặc vectơ (mặt tấm có pháp tuyến NGOÀI theo hướng đó) · điểm / curve gần mặt. Trống = mặt phẳng lớn nhất. Phôi nhìn từ phía ngoài của mặt này: chiều gập UP/DOWN tính theo nó.";

        /// <summary>
        /// Registers under the "ObnoRix" category, "Legacy" subcategory.
        /// </summary>
        public SmFlatPatternComponent()
            : base("SM Flat Pattern", "SMFlat",
                "Khối tôn → phôi phẳng + CHI TIẾT SẢN XUẤT trong một bước (như Flat Pattern của SolidWorks). Tự dùng thông số đi kèm khối\n(SM Sheet Metal): vật liệu có luật trong hồ sơ xưởng → trải theo hồ sơ; không có → K của khối — hoặc chọn K-factor / DIN 6935 /\nBend Allowance / Bend Deduction. Mặt cố định chọn bằng số (hiện trên viewport khi chọn component), hướng \"+Z\" hoặc điểm.\nHình dập (SM Forming Tool) tự bỏ khỏi phôi, ra biên chân dập; Cuts khoét lỗ mồi. Ra vùng gập, khung bao (theo vân), cut list.",
                "ObnoRix", "Legacy")
        { }

        /// <summary>
        /// Registration order fixes the indices 0–16 that SolveLicensedInstance reads with
        /// DA.GetData, so inserting or reordering a parameter silently shifts every later read.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Sheet", "S", "Khối tôn (từ SM Sheet Metal và các lệnh SM, hoặc khối tôn bất kỳ).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Fixed", "FF", FixedTip, GH_ParamAccess.item);
            pManager.AddTextParameter("Part ID", "ID", "Mã chi tiết (A–Z a–z 0–9 . _ -), làm tên file DXF.", GH_ParamAccess.item);
            pManager.AddTextParameter("Revision", "Rev", "Revision.", GH_ParamAccess.item, "A");
            pManager.AddIntegerParameter("Quantity", "Q", "Số lượng.", GH_ParamAccess.item, 1);
            pManager.AddCurveParameter("Map curves", "C", "Curve nằm trên khối (vạch dấu, chữ khắc, Marks của SM Forming Tool…) — mang sang phôi, KHÔNG cắt.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "Pl", "Mặt phẳng đặt phôi (Align 0–2).", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddTextParameter("Profile", "Prof", "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Rule", "Rule", "Bù gập (như Bend Allowance của SolidWorks): 0 Tự động — vật liệu của khối có luật hồ sơ xưởng thì theo hồ sơ, không thì K của khối · 1 K-factor (Value, trống = K của khối) · 2 DIN 6935 · 3 Bend Allowance (Value = BA, mọi chỗ gập) · 4 Bend Deduction (Value = BD theo mốc giao hai mặt ngoài, mọi chỗ gập).", GH_ParamAccess.item, 0);
            // Labels the parameter just added (Rule) so values 0..4 show by name; the label order
            // must match the ruleIn switch in SolveLicensedInstance.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Tự động", "K-factor", "DIN 6935", "Bend Allowance", "Bend Deduction");
            pManager.AddNumberParameter("Value", "V", "K (Rule 1) · BA (Rule 3) · BD (Rule 4), đơn vị tài liệu.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Cuts", "Cut", "Curve kín nằm trên khối cần KHOÉT vào phôi: lỗ mồi của lỗ cổ bẻ, khe xẻ (output Cuts của SM Forming Tool). Curve trùng lỗ đã có thì bỏ qua.", GH_ParamAccess.list);
            // Điểm vào kiểu SolidWorks.
            pManager.AddGenericParameter("Grain", "G", "Hướng vân/cán (Grain direction): vectơ, đường thẳng hoặc \"+X\"… trên KHỐI — chiếu lên mặt cố định. Khung bao tính theo vân; Align 2 xoay vân dọc X.", GH_ParamAccess.item);
            // Align values 0..3 are cast straight to SheetPlacement when the request is built, so
            // this numbering must match that enum.
            pManager.AddIntegerParameter("Align", "Al", "Đặt phôi: 0 góc dưới-trái trên Plane · 1 cạnh dài khung bao nhỏ nhất dọc X · 2 vân dọc X · 3 TẠI CHỖ (phôi trên mặt cố định trong 3D, như Flatten).", GH_ParamAccess.item, 0);
            SmGh.Named(pManager[pManager.ParamCount - 1], "Góc dưới-trái", "Khung nhỏ nhất", "Theo vân", "Tại chỗ");
            pManager.AddBooleanParameter("Simplify bends", "SB", "Như Simplify bends: biên cong trong vùng gập thành đoạn thẳng.", GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Exclude", "X", "Faces to exclude: điểm gần mặt / số thứ tự mặt tấm — phần nối liền với nó bên trong lỗ của mặt tấm bị bỏ khỏi phôi, biên chân ra Forms (cầu dập: nối Centers của SM Forming Tool).", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Forms", "Fm", "True = tự nhận hình dập (dimple, gân, lỗ cổ bẻ…) nằm trong lỗ của mặt tấm: bỏ khỏi phôi, biên chân dập ra output Forms (layer SM_FORM khi xuất DXF). False = hình dập làm trải thất bại như trước.", GH_ParamAccess.item, true);
            // Xử lý đầu cánh gập.
            pManager.AddBooleanParameter("Corner treatment", "CT", "Như Corner treatment của SolidWorks: đầu vùng gập bị cắt XIÊN (cánh vát góc / miter, cánh cắt nghiêng) được vuông hoá trên phôi — góc giữa hai vùng gập thành 90°, thêm vật liệu (ít hàn đắp; dễ rách hơn khi gập). Relief, lỗ, khe không bị lấp. SolidWorks bật sẵn; ở đây mặc định TẮT = phôi đúng hình học 3D.", GH_ParamAccess.item, false);
            // Marks Fixed, Part ID, Map curves, Profile, Value, Cuts, Grain and Exclude optional;
            // every other input has a default except Sheet (0), which stays required.
            foreach (int i in new[] { 1, 2, 5, 7, 9, 10, 11, 14 })
            { pManager[i].Optional = true; }
        }

        /// <summary>
        /// Output indices 0–12 here are the ones SolveLicensedInstance writes with
        /// SetData/SetDataList.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Flat", "F", "Mặt phôi phẳng.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outline", "O", "Biên ngoài và lỗ.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Up", "BU", "Đường gập LÊN.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Down", "BDn", "Đường gập XUỐNG.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Từng chỗ gập: góc, chiều, R, BA, BD, K/luật, cờ thiếu relief.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Mapped", "M", "Map curves đã mang sang phôi.", GH_ParamAccess.list);
            pManager.AddParameter(new SmPatternParam(), "Pattern", "FP", "Phôi có kiểu (nối SM Part nếu cần thêm bề mặt, hướng vân…).", GH_ParamAccess.item);
            pManager.AddParameter(new SmPartParam(), "Part", "P", "Chi tiết sản xuất — nối SM Validate, SM DXF, SM BOM, SM Part Info.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Luật đã dùng, kích thước phôi, bảng gập, hình dập, cut list.", GH_ParamAccess.item);
            // Dải gập + layer hình dập + bbox theo vân.
            pManager.AddCurveParameter("Bend Regions", "BR", "Vùng gập trên phôi (dải rộng BA quanh đường gập) — như khi tắt Merge faces.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Forms", "Fm", "Biên chân hình dập trên phôi (không cắt — vị trí dập).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bounding Box", "BB", "Khung bao nhỏ nhất của phôi (theo vân nếu có Grain) — như Bounding Box của SolidWorks.", GH_ParamAccess.item);
            // Cut list properties.
            pManager.AddTextParameter("Cut List", "CL", "Thuộc tính cut list như Sheet Metal Properties: Bounding Box Length/Width/Area, Area-Blank, Cutting Length-Outer/Inner, Cut Outs, Bends, Bend Radius, Mass, Flattened-Mass.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            IGH_Goo fixedGoo = null, direction = null;
            string partId = "", revision = "A", profilePath = "";
            int quantity = 1, ruleIn = 0, align = 0;
            // NaN means "no Value"; hasValue below is true only when the input was supplied and
            // finite.
            double value = double.NaN;
            bool simplify = false, forms = true;
            bool corner = false;
            var maps = new List<Curve>();
            var cuts = new List<Curve>();
            var excludeGoo = new List<IGH_Goo>();
            Plane plane = Plane.WorldXY;

            // Without a Sheet the solve stops here and leaves every output empty.
            if (!DA.GetData(0, ref brep) || brep == null) { return; }
            DA.GetData(1, ref fixedGoo);
            DA.GetData(2, ref partId);
            DA.GetData(3, ref revision);
            DA.GetData(4, ref quantity);
            DA.GetDataList(5, maps);
            DA.GetData(6, ref plane);
            DA.GetData(7, ref profilePath);
            DA.GetData(8, ref ruleIn);
            // double.IsFinite also rejects infinity, so an infinite Value counts as missing and
            // makes Rule 3/4 fail the check below.
            bool hasValue = DA.GetData(9, ref value) && double.IsFinite(value);
            DA.GetDataList(10, cuts);
            DA.GetData(11, ref direction);
            DA.GetData(12, ref align);
            DA.GetData(13, ref simplify);
            DA.GetDataList(14, excludeGoo);
            DA.GetData(15, ref forms);
            DA.GetData(16, ref corner);

            var ci = System.Globalization.CultureInfo.CurrentCulture;
            var tol = SmGh.DocTolerance;

            // Range checks run before any geometry work, so a bad Rule or Align costs nothing.
            if (ruleIn < 0 || ruleIn > 4) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Rule phải 0..4 (chuột phải → chọn theo tên)."); return; }
            if (align < 0 || align > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Align phải 0..3."); return; }
            // Only BA and BD need an explicit Value; Rule 1 without Value falls back to the
            // sheet's K further down.
            if ((ruleIn == 3 || ruleIn == 4) && !hasValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Rule {(ruleIn == 3 ? "Bend Allowance" : "Bend Deduction")} cần Value ({(ruleIn == 3 ? "BA" : "BD")}, đơn vị tài liệu).");
                return;
            }

            // The face list is built once and shared by Fixed, Exclude and the on-viewport
            // numbering.
            var faces = SmPick.Faces(brep, tol);
            var fixedPoint = Point3d.Unset;
            // With no Fixed input, fixedPoint stays Point3d.Unset and goes to the request
            // unchanged; if a Fixed value cannot be resolved, the solve stops.
            if (fixedGoo == null) { Show(faces); }
            else if (!PickOne(fixedGoo, faces, "mặt cố định", out fixedPoint)) { return; }

            var grain = Vector3d.Unset;                                     // vân/cán
            // Grain is parsed only when given; otherwise it stays Vector3d.Unset in the request.
            if (direction != null && !TryDirection(direction, out grain))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Grain phải là vectơ, đường thẳng/curve (đầu → cuối) hoặc chữ \"+X\"/\"-Y\"….");
                return;
            }

            var exclude = new List<Point3d>();
            // Null entries are skipped, and each remaining one becomes a point; the first entry
            // that fails to resolve aborts the whole solve with the resolver's message.
            foreach (var g in excludeGoo.Where(g => g != null))
            {
                if (!SmPick.Resolve(g, faces, "mặt loại trừ", out var p, out _, out var err))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err); return; }
                exclude.Add(p);
            }

            // Thông số khối (K/Gauge) + hồ sơ xưởng.
            var sheetInfo = SmSheetInfo.Read(brep);
            // The remark is raised only under Rule 0, since the other rules name their own basis.
            if (sheetInfo == null && ruleIn == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Khối không mang thông số tôn (không đi qua SM Sheet Metal) — trải bằng K 0,5, bề dày đo trên khối."); }

            SmProfileHandle profile = null;
            SmMaterial material = null;
            // The profile is loaded only when the sheet carries a non-empty material id. Otherwise
            // profile and material stay null, and Rule 0 ends up as K-factor. A blank path passes
            // null, letting SmProfiles choose the default location.
            if (sheetInfo != null && sheetInfo.MaterialId.Length > 0)
            {
                profile = SmProfiles.Load(string.IsNullOrWhiteSpace(profilePath) ? null : profilePath, out var profileError);
                if (profile == null)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Không nạp được hồ sơ xưởng: {profileError} — trải bằng K của khối."); }
                else
                {
                    material = SmProfiles.FindMaterial(profile, sheetInfo.MaterialId);
                    // The missing-material warning matters only for Rule 0, because the other
                    // rules do not read the profile material.
                    if (material == null && ruleIn == 0)
                    { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Vật liệu '{sheetInfo.MaterialId}' không có trong {profile.Describe()} — trải bằng K của khối."); }
                }
            }

            // Rule 1 K-factor mặc định = K của khối.
            double sheetK = ruleIn == 1 && hasValue ? value : (sheetInfo != null ? sheetInfo.KFactor : 0.5);

            // Rule 0 becomes Profile only when a profile material was found; otherwise it is
            // K-factor with the sheetK just computed.
            var unfoldRule = ruleIn switch
            {
                1 => SheetBendRule.KFactor,
                2 => SheetBendRule.Din6935,
                3 => SheetBendRule.Allowance,
                4 => SheetBendRule.Deduction,
                _ => material != null ? SheetBendRule.Profile : SheetBendRule.KFactor,
            };

            // Null curves are dropped from both curve lists. BendValue stays NaN except for BA/BD.
            // The Align cast is safe here because align was range-checked to 0..3.
            var request = new SheetUnfoldRequest
            {
                Part = brep,
                Rule = unfoldRule,
                KFactor = sheetK,
                FixedPoint = fixedPoint,
                Profile = profile,
                ProfileMaterial = material?.Id ?? "",
                MapCurves = maps.Where(c => c != null).ToList(),
                Target = plane,
                UnitToMm = SmGh.UnitToMm,
                ModelTolerance = tol,
                UnitName = SmGh.UnitName,
                BendValue = (ruleIn == 3 || ruleIn == 4) ? value : double.NaN,
                SimplifyBends = simplify,
                ExcludeForms = forms,
                ExcludeFaces = exclude,
                CutCurves = cuts.Where(c => c != null).ToList(),
                Placement = (SheetPlacement)align,
                Grain = grain,
                CornerTreatment = corner,
            };

            // The using declaration disposes the watch when the try block ends, so the Esc hook
            // covers only the unfold call; a cancel arrives as OperationCanceledException.
            SheetUnfoldOutcome output;
            try
            {
                // Mọi lần chạy "chậm" (phát hiện phần nhô, dựng lại khối, tách vùng gập…)
                // đều có thể huỷ bằng Esc.
                using var watch = new EscapeWatch();
                output = SheetUnfoldCache.Run(request);
            }
            catch (OperationCanceledException)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc)."); return; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NullReferenceException)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi khi trải tôn: " + ex.Message); return; }

            // Profile đã chọn mà khối không nằm dưới luật → KHÔNG fallback K, báo lỗi rõ.
            if (!output.Ok && request.Rule == SheetBendRule.Profile)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Hồ sơ xưởng không phủ chi tiết này — không trải bằng K thay thế. " +
                    $"Bổ sung luật vào hồ sơ, hoặc chọn Rule = 1 (K-factor, K = {request.KFactor.ToString("0.###", ci)}) nếu chấp nhận phôi theo K.");
            }

            // Engine levels other than Error and Warning are shown as Remarks.
            foreach (var (level, text) in output.Messages)
            { AddRuntimeMessage(level == SheetMessageLevel.Error ? GH_RuntimeMessageLevel.Error
                : level == SheetMessageLevel.Warning ? GH_RuntimeMessageLevel.Warning
                : GH_RuntimeMessageLevel.Remark, text); }

            // The Report is written before the Ok check so it reaches the output even on failure;
            // on success it is overwritten by the fuller summary.
            DA.SetData(8, output.Report);
            if (!output.Ok)
            {
                Message = "không trải được";
                return;
            }

            // FromUnfold may return null; the geometry outputs are still set, but Pattern, Part,
            // Bounding Box and Cut List stay empty.
            var pattern = SmPatternBuilder.FromUnfold(output, request);
            DA.SetData(0, output.Flat);
            DA.SetDataList(1, output.Outline);
            DA.SetDataList(2, output.Bends.Where(b => b.Up).Select(b => b.Line));
            DA.SetDataList(3, output.Bends.Where(b => !b.Up).Select(b => b.Line));
            // Each bend label gets a missing-relief marker when either end lacks relief.
            DA.SetDataList(4, output.Bends.Select(b => b.Label(ci) + (b.MissingReliefAtStart || b.MissingReliefAtEnd ? " · THIẾU RELIEF" : "")));
            // MappedCurves is nested (several curves per input curve) and is flattened into one
            // list.
            DA.SetDataList(5, output.MappedCurves.SelectMany(x => x));
            DA.SetDataList(9, output.Bends.Select(b => b.Region));   // dải gập
            DA.SetDataList(10, output.Forms);                         // biên chân dập
            var ruleText = RuleText(request, material, sheetInfo, ci);
            var summary = new List<string> { output.Report, $"Luật: {ruleText}" };

            if (pattern != null)
            {
                DA.SetData(6, new SmPatternGoo(pattern));
                // MaterialText carries the sheet's raw material id only when no profile material
                // matched, so a part never holds both.
                var part = new SmPart
                {
                    PartId = (partId ?? "").Trim(),
                    Revision = (revision ?? "").Trim(),
                    Quantity = quantity,
                    Material = material,
                    MaterialText = material == null ? (sheetInfo?.MaterialId ?? "") : "",
                    Pattern = pattern,
                    Grain = output.GrainFlat.IsValid ? output.GrainFlat : Vector3d.Unset,
                };
                // An empty Part ID passes silently, and an invalid one only warns; the part is
                // still emitted.
                if (part.PartId.Length > 0 && !SmValidation.IsValidPartId(part.PartId))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Part ID '{part.PartId}' không dùng được làm tên file (chỉ A–Z a–z 0–9 . _ -).");
                }
                DA.SetData(7, new SmPartGoo(part));

                // Bounding box như cut list của SolidWorks + từng dòng thuộc tính.
                var cutList = SmCutList.From(part);
                // The bounding-box curve is set only when the cut list produced a valid box.
                if (cutList.BoundingBox.IsValid)
                { DA.SetData(11, cutList.BoundingBox.ToNurbsCurve()); }
                var cutLines = cutList.Lines(ci);
                DA.SetDataList(12, cutLines);
                summary.Add("Cut list:");
                summary.AddRange(cutLines.Select(l => "  " + l));
            }

            // The summary is the engine report, a rule line, then each cut-list line indented by
            // two spaces (cut-list lines only when a pattern exists).
            DA.SetData(8, string.Join("\n", summary));
            // K is shown with two decimals here but three in RuleText: K 0.3333 reads "K 0.33" in
            // Message and "0.333" in the rule line, using the current culture's separator.
            // Deduction is the fallback branch.
            var ruleShort = request.Rule == SheetBendRule.Profile ? "hồ sơ"
                : request.Rule == SheetBendRule.KFactor ? "K " + request.KFactor.ToString("0.##", ci)
                : request.Rule == SheetBendRule.Din6935 ? "DIN"
                : request.Rule == SheetBendRule.Allowance ? "BA" : "BD";
            // Example: three bends under K 0.5 with two forms give "3 gập · K 0.5 · 2 dập"; the
            // forms part is left out when the count is zero.
            Message = $"{output.Bends.Count} gập · {ruleShort}"
                      + (output.Forms.Count > 0 ? $" · {output.Forms.Count} dập" : "");
        }

        /// <summary>Dòng tóm tắt luật (chi tiết đầy đủ nằm trong Report).</summary>
        private static string RuleText(SheetUnfoldRequest request, SmMaterial material, SmSheetInfo info, System.Globalization.CultureInfo ci) => request.Rule switch
        {
            SheetBendRule.Profile => "hồ sơ xưởng · " + material!.Id,
            SheetBendRule.KFactor => "K-factor " + request.KFactor.ToString("0.###", ci) + (info != null ? " (thông số khối / nhập)" : ""),
            SheetBendRule.Din6935 => "DIN 6935",
            SheetBendRule.Allowance => "Bend Allowance " + request.BendValue.ToString("0.###", ci),
            _ => "Bend Deduction " + request.BendValue.ToString("0.###", ci),
        };

        /// <summary>Vectơ / đường thẳng / chữ "+Z"… / đường cong TUYẾN TÍNH (đầu→cuối).</summary>
        internal static bool TryDirection(IGH_Goo goo, out Vector3d v)
        {
            v = Vector3d.Unset;
            if (goo is GH_Vector gv) { v = gv.Value; return v.IsValid && !v.IsZero; }
            if (goo is GH_String gs) { return SmPick.Axis(gs.Value ?? "", out v); }

            Curve curve = null;
            if (GH_Convert.ToCurve(goo, ref curve, GH_Conversion.Primary) && curve != null)
            {
                v = curve.PointAtEnd - curve.PointAtStart;
                return v.IsValid && !v.IsZero;
            }
            var converted = Vector3d.Unset;
            if (GH_Convert.ToVector3d(goo, ref converted, GH_Conversion.Primary) && converted.IsValid && !converted.IsZero)
            { v = converted; return true; }
            return false;
        }

        /// <summary>
        /// Grasshopper finds saved instances by this GUID, so changing it stops existing
        /// definitions from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8E3A5C71-4B2D-4F96-9C0E-1A7D5B3F8C24");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Hidden plus Obsolete keeps existing definitions working while directing users to the
        /// replacement named below.
        /// </summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Recognize → Flatten";
        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmFlatPatternComponent");
    }
}
