/*
 * A Grasshopper component that unfolds a sheet-metal Brep into a flat blank and builds its
 * manufacturing data: outline, bend lines and regions, formed features, bounding box and cut list.
 * SolveLicensedInstance reads and checks the inputs. It resolves the fixed face, grain and exclude
 * points against one face list from SmPick.Faces, then picks a bend rule from the Rule input and
 * from whether the workshop profile holds the sheet's material. A local Request builder feeds
 * SheetMetalUnfoldEngine.Run, and a failed profile-rule run is retried once with the sheet's
 * K-factor. The outcome is written to outputs by fixed index, then wrapped into a pattern and part
 * whose cut list is appended to the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// SM Flat Pattern — khối tôn → phôi phẳng + chi tiết sản xuất
    /// (phôi, đường gập, vùng gập, hình dập, khung bao, cut list).
    /// </summary>
    public class SmFlatPatternComponent : SmPickComponent
    {
        /// <summary>
        /// Tooltip text for the Fixed input, kept in a constant to keep the long registration call
        /// readable. It lists the accepted forms: a face index, a direction string or vector, or a
        /// point or curve near a face.
        /// </summary>
        private const string FixedTip =
            "Mặt cố định (Fixed face): số thứ tự mặt tấm (hiện trên viewport " +
            "khi chọn component — nối number slider) · hướng \"+Z\"/\"-Y\" hoặc " +
            "vectơ (mặt tấm có pháp tuyến NGOÀI theo hướng đó) · điểm / curve " +
            "gần mặt. Trống = mặt phẳng lớn nhất. Phôi nhìn từ phía ngoài của " +
            "mặt này: chiều gập UP/DOWN tính theo nó.";

        /// <summary>
        /// Passes name, nickname, description, category "ObnoRix" and subcategory "SheetMetal" to
        /// the base component.
        /// </summary>
        public SmFlatPatternComponent() : base(
            "SM Flat Pattern", "SMFlat",
            "Khối tôn → phôi phẳng + CHI TIẾT SẢN XUẤT trong một bước (như " +
            "Flat Pattern của SolidWorks). Tự dùng thông số đi kèm khối\n" +
            "(SM Sheet Metal): vật liệu có luật trong hồ sơ xưởng → trải theo " +
            "hồ sơ; không có → K của khối — hoặc chọn K-factor / DIN 6935 /\n" +
            "Bend Allowance / Bend Deduction. Mặt cố định chọn bằng số (hiện " +
            "trên viewport khi chọn component), hướng \"+Z\" hoặc điểm.\n" +
            "Hình dập (SM Forming Tool) tự bỏ khỏi phôi, ra biên chân dập; " +
            "Cuts khoét lỗ mồi. Ra vùng gập, khung bao (theo vân), cut list.",
            "ObnoRix", "SheetMetal")
        { }

        /// <summary>
        /// The registration order fixes the input indices 0–16 that SolveLicensedInstance reads
        /// with DA.GetData. Inserting or reordering a parameter means updating those indices and
        /// the optional-index array at the end of this method.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Sheet", "S",
                "Khối tôn (từ SM Sheet Metal và các lệnh SM, hoặc khối tôn bất kỳ).",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Fixed", "FF", FixedTip, GH_ParamAccess.item);
            pManager.AddTextParameter("Part ID", "ID",
                "Mã chi tiết (A–Z a–z 0–9 . _ -), làm tên file DXF.", GH_ParamAccess.item);
            pManager.AddTextParameter("Revision", "Rev", "Revision.",
                GH_ParamAccess.item, "A");
            pManager.AddIntegerParameter("Quantity", "Q", "Số lượng.",
                GH_ParamAccess.item, 1);
            pManager.AddCurveParameter("Map curves", "C",
                "Curve nằm trên khối (vạch dấu, chữ khắc, Marks của SM Forming Tool…) — " +
                "mang sang phôi, KHÔNG cắt.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "Pl",
                "Mặt phẳng đặt phôi (Align 0–2).", GH_ParamAccess.item, Plane.WorldXY);
            pManager.AddTextParameter("Profile", "Prof",
                "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). " +
                "Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal " +
                "→ cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Rule", "Rule",
                "Bù gập (như Bend Allowance của SolidWorks): 0 Tự động — vật liệu của " +
                "khối có luật hồ sơ xưởng thì theo hồ sơ, không thì K của khối · 1 K-factor " +
                "(Value, trống = K của khối) · 2 DIN 6935 · 3 Bend Allowance (Value = BA, " +
                "mọi chỗ gập) · 4 Bend Deduction (Value = BD theo mốc giao hai mặt ngoài, " +
                "mọi chỗ gập).",
                GH_ParamAccess.item, 0);
            // Names the parameter just added (ParamCount - 1, the Rule input). The labels follow
            // the values 0–4 in the same order as the ruleIn switch, so their order must not
            // change.
            SmGh.Named((Grasshopper.Kernel.Parameters.Param_Integer)
                    pManager[pManager.ParamCount - 1],
                "Tự động", "K-factor", "DIN 6935", "Bend Allowance", "Bend Deduction");
            pManager.AddNumberParameter("Value", "V",
                "K (Rule 1) · BA (Rule 3) · BD (Rule 4), đơn vị tài liệu.",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Cuts", "Cut",
                "Curve kín nằm trên khối cần KHOÉT vào phôi: lỗ mồi của lỗ cổ bẻ, " +
                "khe xẻ (output Cuts của SM Forming Tool). Curve trùng lỗ đã có thì bỏ qua.",
                GH_ParamAccess.list);
            pManager.AddGenericParameter("Grain", "G",
                "Hướng vân/cán (Grain direction): vectơ, đường thẳng hoặc \"+X\"… trên " +
                "KHỐI — chiếu lên mặt cố định. Khung bao tính theo vân; Align 2 xoay vân dọc X.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Align", "Al",
                "Đặt phôi: 0 góc dưới-trái trên Plane · 1 cạnh dài khung bao nhỏ nhất dọc X · " +
                "2 vân dọc X · 3 TẠI CHỖ (phôi trên mặt cố định trong 3D, như Flatten).",
                GH_ParamAccess.item, 0);
            // Labels the Align input for values 0–3. The integer is later cast straight to
            // SheetPlacement, so the label order has to match that cast.
            SmGh.Named((Grasshopper.Kernel.Parameters.Param_Integer)
                    pManager[pManager.ParamCount - 1],
                "Góc dưới-trái", "Khung nhỏ nhất", "Theo vân", "Tại chỗ");
            pManager.AddBooleanParameter("Simplify bends", "SB",
                "Như Simplify bends: biên cong trong vùng gập thành đoạn thẳng.",
                GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Exclude", "X",
                "Faces to exclude: điểm gần mặt / số thứ tự mặt tấm — phần nối liền " +
                "với nó bên trong lỗ của mặt tấm bị bỏ khỏi phôi, biên chân ra Forms " +
                "(cầu dập: nối Centers của SM Forming Tool).", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Forms", "Fm",
                "True = tự nhận hình dập (dimple, gân, lỗ cổ bẻ…) nằm trong lỗ của mặt " +
                "tấm: bỏ khỏi phôi, biên chân dập ra output Forms (layer SM_FORM khi xuất " +
                "DXF). False = hình dập làm trải thất bại như trước.",
                GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Corner treatment", "CT",
                "Như Corner treatment của SolidWorks: đầu vùng gập bị cắt XIÊN (cánh vát " +
                "góc / miter, cánh cắt nghiêng) được vuông hoá trên phôi — góc giữa hai " +
                "vùng gập thành 90°, thêm vật liệu (ít hàn đắp; dễ rách hơn khi gập). " +
                "Relief, lỗ, khe không bị lấp. SolidWorks bật sẵn; ở đây mặc định TẮT = " +
                "phôi đúng hình học 3D.", GH_ParamAccess.item, false);
            // Đầu vào tuỳ chọn: Fixed, Part ID, Map curves, Profile, Value,
            // Cuts, Grain, Exclude.
            foreach (int i in new[] { 1, 2, 5, 7, 9, 10, 11, 14 })
                pManager[i].Optional = true;
        }

        /// <summary>
        /// Output order gives the indices 0–12 that SolveLicensedInstance writes with DA.SetData;
        /// for example, 8 is Report and 11 is Bounding Box.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Flat", "F", "Mặt phôi phẳng.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outline", "O", "Biên ngoài và lỗ.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Up", "BU", "Đường gập LÊN.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Down", "BDn", "Đường gập XUỐNG.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI",
                "Từng chỗ gập: góc, chiều, R, BA, BD, K/luật, cờ thiếu relief.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Mapped", "M",
                "Map curves đã mang sang phôi.", GH_ParamAccess.list);
            pManager.AddParameter(new SmPatternParam(), "Pattern", "FP",
                "Phôi có kiểu (nối SM Part nếu cần thêm bề mặt, hướng vân…).",
                GH_ParamAccess.item);
            pManager.AddParameter(new SmPartParam(), "Part", "P",
                "Chi tiết sản xuất — nối SM Validate, SM DXF, SM BOM, SM Part Info.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R",
                "Luật đã dùng, kích thước phôi, bảng gập, hình dập, cut list.",
                GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend Regions", "BR",
                "Vùng gập trên phôi (dải rộng BA quanh đường gập) — như khi tắt Merge faces.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Forms", "Fm",
                "Biên chân hình dập trên phôi (không cắt — vị trí dập).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bounding Box", "BB",
                "Khung bao nhỏ nhất của phôi (theo vân nếu có Grain) — như Bounding Box của SolidWorks.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Cut List", "CL",
                "Thuộc tính cut list như Sheet Metal Properties: Bounding Box Length/Width/Area, " +
                "Area-Blank, Cutting Length-Outer/Inner, Cut Outs, Bends, Bend Radius, Mass, Flattened-Mass.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs one solve in order: validation, face and direction resolution, profile and rule
        /// selection, unfold with an optional fallback, then output. Each early return leaves the
        /// outputs that have not yet been set empty.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            // Without a sheet there is nothing to unfold, so the solve ends with no message.
            if (!DA.GetData(0, ref brep) || brep is null) return;
            IGH_Goo fixedGoo = null;
            IGH_Goo grainGoo = null;
            string partId = "";
            string revision = "A";
            string profilePath = "";
            int ruleIn = 0;
            int align = 0;
            int quantity = 1;
            bool simplify = false;
            bool forms = true;
            bool corner = false;
            var maps = new List<Curve>();
            var cuts = new List<Curve>();
            var excludeGoos = new List<IGH_Goo>();
            Plane plane = Plane.WorldXY;
            // NaN marks "no value"; haveValue below is true only when the input was read and is
            // finite.
            double value = double.NaN;
            DA.GetData(1, ref fixedGoo);
            DA.GetData(2, ref partId);
            DA.GetData(3, ref revision);
            DA.GetData(4, ref quantity);
            DA.GetDataList(5, maps);
            DA.GetData(6, ref plane);
            DA.GetData(7, ref profilePath);
            DA.GetData(8, ref ruleIn);
            bool haveValue = DA.GetData(9, ref value) && double.IsFinite(value);
            DA.GetDataList(10, cuts);
            DA.GetData(11, ref grainGoo);
            DA.GetData(12, ref align);
            DA.GetData(13, ref simplify);
            DA.GetDataList(14, excludeGoos);
            DA.GetData(15, ref forms);
            DA.GetData(16, ref corner);
            var ci = System.Globalization.CultureInfo.CurrentCulture;
            // The document tolerance is used both for face picking here and as ModelTolerance in
            // the unfold request.
            double tol = SmGh.DocTolerance;

            // Range checks run before any geometry work, so a bad Rule or Align costs nothing.
            if (ruleIn < 0 || ruleIn > 4)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Rule phải 0..4 (chuột phải → chọn theo tên).");
                return;
            }
            if (align < 0 || align > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Align phải 0..3.");
                return;
            }
            // Rules 3 and 4 have no fallback for a missing value. Rule 1 without a value just uses
            // the sheet's K-factor instead.
            if ((ruleIn == 3 || ruleIn == 4) && !haveValue)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Rule " + (ruleIn == 3 ? "Bend Allowance" : "Bend Deduction") +
                    " cần Value (" + (ruleIn == 3 ? "BA" : "BD") +
                    ", đơn vị tài liệu).");
                return;
            }

            // ---- Mặt cố định: số thứ tự (hiện trên viewport) hoặc điểm/curve ----
            var faces = SmPick.Faces(brep, tol);
            Point3d fixedPoint = Point3d.Unset;
            // With no Fixed input, faces are displayed with nothing selected and fixedPoint stays
            // Unset in the request. A failed pick ends the solve.
            if (fixedGoo is null)
                Show(faces, Array.Empty<int>());
            else if (!PickOne(fixedGoo, faces, "mặt cố định", out fixedPoint))
                return;

            // ---- Grain trên khối ----
            Vector3d grain = Vector3d.Unset;
            // Grain is validated only when supplied; otherwise it stays Unset and is passed
            // through as Unset.
            if (grainGoo != null && !TryDirection(grainGoo, out grain))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Grain phải là vectơ, đường thẳng/curve (đầu → cuối) hoặc chữ \"+X\"/\"-Y\"….");
                return;
            }

            var exclude = new List<Point3d>();
            // Null entries are skipped. The first entry that cannot be resolved stops the whole
            // solve with its reason as an error.
            foreach (var goo in excludeGoos.Where(g => g is not null))
            {
                if (!SmPick.Resolve(goo, faces, "mặt loại trừ", out var p, out _, out var why))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, why); return; }
                exclude.Add(p);
            }

            // ---- Khối có mang thông số tôn không ----
            var info = SmSheetInfo.Read(brep);
            if (info is null && ruleIn == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Khối không mang thông số tôn (không đi qua SM Sheet Metal) — trải bằng K 0,5, bề dày đo trên khối.");

            SmMaterial material = null;
            SmProfileHandle profile = null;
            // The profile is loaded only when the sheet carries a material id. A blank path is
            // passed as null so the loader searches its default locations. If loading fails or the
            // material is absent, material stays null and rule 0 falls back to the K-factor.
            if (info != null && info.MaterialId.Length > 0)
            {
                profile = SmProfiles.Load(
                    string.IsNullOrWhiteSpace(profilePath) ? null : profilePath, out string loadErr);
                if (profile is null)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Không nạp được hồ sơ xưởng: " + loadErr + " — trải bằng K của khối.");
                else
                    material = SmProfiles.FindMaterial(profile, info.MaterialId);
                // Warned only for rule 0, because only the automatic rule would have used the
                // profile material.
                if (profile != null && material is null && ruleIn == 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Vật liệu '" + info.MaterialId + "' không có trong " + profile.Describe() +
                        " — trải bằng K của khối.");
            }
            // K resolution order is the Rule 1 value, then the sheet's stored K, then 0.5. For
            // example, rule 1 with no value on a sheet storing K 0.33 gives 0.33, and the same
            // input on a plain Brep gives 0.5. The value is set for every rule, even those that do
            // not use K.
            double sheetK = (ruleIn == 1 && haveValue)
                ? value
                : (info is not null ? info.KFactor : 0.5);   // không có thông số → K 0,5

            // Rule 0 becomes Profile only when a profile material was found; otherwise it becomes
            // KFactor.
            SheetBendRule rs = ruleIn switch
            {
                1 => SheetBendRule.KFactor,
                2 => SheetBendRule.Din6935,
                3 => SheetBendRule.Allowance,
                4 => SheetBendRule.Deduction,
                _ => material is not null ? SheetBendRule.Profile : SheetBendRule.KFactor
            };

            // A local function capturing every resolved input, so the fallback request differs
            // from the first only in Rule. Null map and cut curves are dropped, and BendValue is
            // NaN except for rules 3 and 4.
            SheetUnfoldRequest Request(SheetBendRule rule) => new SheetUnfoldRequest
            {
                Part = brep,
                Rule = rule,
                KFactor = sheetK,
                FixedPoint = fixedPoint,
                Profile = profile,
                ProfileMaterial = material?.Id ?? "",
                MapCurves = maps.Where(c => c != null).ToList(),
                Target = plane,
                UnitToMm = SmGh.UnitToMm,
                ModelTolerance = tol,
                UnitName = SmGh.UnitName,
                BendValue = ruleIn == 3 || ruleIn == 4 ? value : double.NaN,
                SimplifyBends = simplify,
                ExcludeForms = forms,
                ExcludeFaces = exclude,
                CutCurves = cuts.Where(c => c != null).ToList(),
                Placement = (SheetPlacement)align,
                Grain = grain,
                CornerTreatment = corner,
            };

            // Adds the missing-relief flag when either end of the bend lacks relief.
            string BendInfo(SheetBend b)
                => b.Label(ci) + (b.MissingReliefAtStart || b.MissingReliefAtEnd ? " · THIẾU RELIEF" : "");

            // Luật hồ sơ không trải được → thử lại bằng K của khối.
            var request = Request(rs);
            var outcome = SheetMetalUnfoldEngine.Run(request);
            // The retry happens only after a failed Profile run. Messages from the first run are
            // discarded when outcome is replaced, so its first error text is kept for the warning.
            if (!outcome.Ok && request.Rule == SheetBendRule.Profile)
            {
                // If no error message exists, FirstOrDefault returns the default tuple with a null
                // Item2, which becomes "".
                string firstErr = outcome.Messages
                    .FirstOrDefault(m => m.Item1 == SheetMessageLevel.Error).Item2 ?? "";
                request = Request(SheetBendRule.KFactor);
                outcome = SheetMetalUnfoldEngine.Run(request);
                // The warning is shown only if the K-factor retry succeeds; a failed retry reports
                // its own messages below.
                if (outcome.Ok)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Luật hồ sơ không trải được (" + firstErr +
                        ") — đã trải bằng K " + request.KFactor.ToString("0.###", ci) + " của khối.");
            }
            // Engine levels map one to one for Error and Warning; any other level becomes a
            // Remark.
            foreach (var (level, text) in outcome.Messages)
                AddRuntimeMessage(level == SheetMessageLevel.Error ? GH_RuntimeMessageLevel.Error
                    : level == SheetMessageLevel.Warning ? GH_RuntimeMessageLevel.Warning
                    : GH_RuntimeMessageLevel.Remark, text);
            // Written before the Ok check so a failed unfold still shows the engine report. On
            // success it is overwritten by the combined report at the end.
            DA.SetData(8, outcome.Report);
            if (!outcome.Ok) { Message = "không trải được"; return; }

            // The pattern may be null. In that case Flat, Outline, bends and Forms are still
            // output, but Pattern, Part, Bounding Box and Cut List stay empty.
            var pattern = SmPatternBuilder.FromUnfold(outcome, request);

            DA.SetData(0, outcome.Flat);
            DA.SetDataList(1, outcome.Outline);
            // Bends are split by their Up flag into the two line outputs; the Bend Info output
            // below keeps every bend in engine order.
            DA.SetDataList(2, outcome.Bends.Where(b => b.Up).Select(b => b.Line));
            DA.SetDataList(3, outcome.Bends.Where(b => !b.Up).Select(b => b.Line));
            DA.SetDataList(4, outcome.Bends.Select(BendInfo));
            // Flattens the per-input lists of mapped curves into one list.
            DA.SetDataList(5, outcome.MappedCurves.SelectMany(x => x));
            DA.SetDataList(9, outcome.Bends.Select(b => b.Region));
            DA.SetDataList(10, outcome.Forms);

            // Uses request after a possible retry, so the text names the rule actually applied.
            string ruleText = RuleText(request, material, info, ci);
            var report = new List<string>
            {
                outcome.Report,
                "Luật: " + ruleText,
            };

            if (pattern != null)
            {
                DA.SetData(6, new SmPatternGoo(pattern));
                var part = new SmPart
                {
                    PartId = (partId ?? "").Trim(),
                    Revision = (revision ?? "").Trim(),
                    Quantity = quantity,
                    Material = material,
                    MaterialText = material is null ? (info?.MaterialId ?? "") : "",
                    Pattern = pattern,
                    Grain = outcome.GrainFlat.IsValid ? outcome.GrainFlat : Vector3d.Unset,
                };
                // An empty ID passes silently. An invalid ID only warns, and the part is still
                // output.
                if (part.PartId.Length > 0 && !SmValidation.IsValidPartId(part.PartId))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Part ID '{part.PartId}' không dùng được làm tên file (chỉ A–Z a–z 0–9 . _ -).");
                DA.SetData(7, new SmPartGoo(part));

                // ---- Thuộc tính cut list ----
                var cutList = SmCutList.From(part);
                // The box curve is output only when the cut list produced a valid box.
                if (cutList.BoundingBox.IsValid)
                    DA.SetData(11, cutList.BoundingBox.ToNurbsCurve());
                var cutLines = cutList.Lines(ci);
                DA.SetDataList(12, cutLines);
                report.Add("Cut list:");
                report.AddRange(cutLines.Select(l => "  " + l));
            }

            DA.SetData(8, string.Join("\n", report));
            // Builds the short status text under the component. For example, 4 bends with K 0.4472
            // and 2 forms give "4 gập · K 0.45 · 2 dập", while the report shows K to three
            // decimals (0.447).
            Message = outcome.Bends.Count + " gập · " +
                (request.Rule == SheetBendRule.Profile
                    ? "hồ sơ"
                    : request.Rule == SheetBendRule.KFactor
                        ? "K " + request.KFactor.ToString("0.##", ci)
                        : request.Rule == SheetBendRule.Din6935 ? "DIN" : request.Rule == SheetBendRule.Allowance ? "BA" : "BD") +
                (outcome.Forms.Count > 0 ? " · " + outcome.Forms.Count + " dập" : "");
        }

        /* ---------------- phụ trợ ---------------- */

        private static string RuleText(SheetUnfoldRequest request, SmMaterial material, SmSheetInfo info,
            System.Globalization.CultureInfo ci)
        {
            // The Profile branch reads material.Id without a null check. It relies on Profile
            // being chosen only when a material was found. The KFactor suffix appears whenever the
            // sheet carried info, whether K came from the sheet or from Value.
            return request.Rule switch
            {
                SheetBendRule.Profile => "hồ sơ xưởng · " + material.Id,
                SheetBendRule.KFactor =>
                    "K-factor " + request.KFactor.ToString("0.###", ci) +
                    (info is null ? "" : " (thông số khối / nhập)"),
                SheetBendRule.Din6935 => "DIN 6935",
                SheetBendRule.Allowance => "Bend Allowance " + request.BendValue.ToString("0.###", ci),
                _ => "Bend Deduction " + request.BendValue.ToString("0.###", ci),
            };
        }

        /// <summary>
        /// Hướng từ input Grain: GH_Vector, GH_String (+X/+Y/+Z/-X/-Y/-Z), đường
        /// thẳng hoặc curve (đầu → cuối), hoặc giá trị đổi được sang vectơ.
        /// </summary>
        internal static bool TryDirection(IGH_Goo goo, out Vector3d v)
        {
            // Checks are tried in order (vector, string, curve, general conversion), and the first
            // matching type decides the result. A string that is not an axis name therefore fails
            // without trying the general conversion.
            v = Vector3d.Unset;
            // Invalid or zero vectors are rejected, because a zero direction cannot orient the
            // grain.
            if (goo is GH_Vector gv) { v = gv.Value; return v.IsValid && !v.IsZero; }
            if (goo is GH_String gs) return SmPick.Axis(gs.Value ?? "", out v);
            Curve c = null;
            if (GH_Convert.ToCurve(goo, ref c, GH_Conversion.Both) && c != null)
            {
                // Uses the chord from start to end; a line from (0,0,0) to (5,0,0) gives (5,0,0).
                // A closed curve gives a zero vector and is rejected.
                v = c.PointAtEnd - c.PointAtStart;
                return v.IsValid && !v.IsZero;
            }
            // còn lại: đổi sang vectơ
            Vector3d raw = Vector3d.Unset;
            // The last resort is any value Grasshopper can convert to a vector, still excluding
            // invalid and zero results.
            if (GH_Convert.ToVector3d(goo, ref raw, GH_Conversion.Both)
                && raw.IsValid && !raw.IsZero)
            { v = raw; return true; }
            return false;
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// would leave existing files unable to find the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8E3A5C71-4B2D-4F96-9C0E-1A7D5B3F8C24");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Icon loaded from the embedded resource "Icons/SmFlatPatternComponent".
        /// </summary>
        protected override System.Drawing.Bitmap Icon =>
            Helpers.BitmapFromResource("Icons/SmFlatPatternComponent");
    }
}
