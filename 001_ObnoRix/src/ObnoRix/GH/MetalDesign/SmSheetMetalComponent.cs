/*
 * Grasshopper component that turns Rhino geometry into a sheet-metal solid carrying thickness,
 * inner radius, K-factor and material data, so later components can read those values back from
 * the solid. The solve step reads the inputs and resolves the material and shop profile first. It
 * fills a blank thickness from the material's first stock thickness and a blank radius from the
 * profile's minimum. It then normalises the geometry with Geometry and builds the solid through
 * SmSheetEngine.Create. Only after a successful build does it look up a blank K from the profile
 * rule at 90°, write every value onto the solid and fill the outputs. The component is marked
 * obsolete and hidden.
 */
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Rhino;
using Rhino.Geometry;
using Brep = Rhino.Geometry.Brep;
using Extrusion = Rhino.Geometry.Extrusion;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>SM Sheet Metal — curve / mặt / khối tôn → khối tôn MANG thông số t, R, K, vật liệu,
    /// để mọi component SM khác tự lấy được r và K.</summary>
    public class SmSheetMetalComponent : LicensedGHComponent
    {
        public SmSheetMetalComponent()
            : base("SM Sheet Metal", "SMSheet",
                "Điểm BẮT ĐẦU chi tiết tôn — nhận mọi hình Rhino: curve kín (tấm phẳng, curve bên trong là lỗ) · curve hở (profile gập:\npolyline tự bo góc, hoặc đoạn + cung trơn) · mặt / polysurface vẽ bằng mặt (đắp bề dày, nếp gãy thành chỗ gập R thật) ·\nkhối tôn có sẵn (STEP/IGES từ SolidWorks, Inventor…: đo t, R). Ra khối tôn MANG thông số t, R, K, vật liệu: nối vào mọi\ncomponent SM — Radius/K để trống sẽ lấy từ đây; SM Flat Pattern tự trải theo vật liệu và ra thẳng chi tiết sản xuất.",
                "ObnoRix", "Legacy")
        {
        }

        /// <summary>
        /// Registration order fixes input indices 0–8, which the solve step reads by number and the
        /// optional loop below lists by number, so reordering inputs means updating both.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Geometry", "G",
                "Curve kín / curve hở / mặt, polysurface / khối tôn có sẵn — tham chiếu thẳng từ Rhino. Nhiều curve kín: lớn nhất là biên, curve bên trong là lỗ.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "T",
                "Bề dày. Trống = bề dày kho đầu tiên của Material, hoặc đo trên khối có sẵn.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Radius", "R",
                "Bán kính TRONG mặc định cho mọi lệnh sau. Trống = đo trên khối có sẵn / tối thiểu của hồ sơ xưởng / = t.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K",
                "Lớp trung hoà mặc định. Trống = theo luật hồ sơ xưởng của Material (tại t, R, 90°), không có thì 0,5.",
                GH_ParamAccess.item);
            pManager.AddGenericParameter("Material", "M", "SM Material, hoặc mã/tên vật liệu (chữ, ví dụ SUS304 / \"inox 304\") tra trong hồ sơ.", GH_ParamAccess.item);
            // The default of 50 matches the initial value of depth in the solve step.
            pManager.AddNumberParameter("Depth", "D", "Chiều sâu đùn cho profile HỞ.", GH_ParamAccess.item, 50);
            pManager.AddBooleanParameter("Flip", "F",
                "Curve hở: vật liệu bên PHẢI hướng vẽ (mặc định bên trái). Mặt: đắp bề dày THEO pháp tuyến (mặc định về phía SAU mặt, ngược pháp tuyến — xem/đảo pháp tuyến bằng lệnh Dir của Rhino).",
                GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Direction", "Dir", "Curve: hướng đùn — 0 theo pháp tuyến mặt phẳng curve · 1 ngược · 2 đối xứng.", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("Profile", "Prof",
                "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).",
                GH_ParamAccess.item);
            // Indices 5, 6 and 7 have defaults and 0 is required, so only the inputs without
            // defaults are marked optional here.
            foreach (var i in new[] { 1, 2, 3, 4, 8 }) // thickness, radius, k, material, profile — trống lấy từ nguồn sau
                pManager[i].Optional = true;
            SmGh.Named(pManager[7], "Theo pháp tuyến", "Ngược lại", "Đối xứng");
        }

        /// <summary>
        /// Output indices 0–6 are written by number in the solve step; Report is index 6 and is set
        /// twice there.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Sheet", "S", "Khối tôn mang thông số — nối vào Brep của mọi component SM và SM Flat Pattern.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày đã dùng.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Radius", "R", "Bán kính trong mặc định.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K", "K mặc định.", GH_ParamAccess.item);
            // A custom parameter type is used so the Material output can carry the SmMaterialGoo
            // built from the resolved material.
            pManager.AddParameter(new SmMaterialParam(), "Material", "M",
                "Vật liệu đã tra (nối vào SM Part / SM Bend Rule).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "I", "Thông số đi kèm khối.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "Rep",
                "Dựng từ đâu, đo được gì, lấy mặc định từ đâu.", GH_ParamAccess.item);
        }

        /// <summary>Gom input về Rhino curve / brep / mesh — GH_Brep, GH_Surface, GH_Box, GH_Mesh lấy thẳng giá trị,
        /// còn lại thử đổi sang curve rồi brep.</summary>
        internal static List<GeometryBase> Geometry(IEnumerable<IGH_Goo> goos)
        {
            // Breps, surfaces and meshes are taken as they are, and a valid box is turned into a
            // brep. Anything else is tried as a curve first and then as a brep. Null items and
            // items that fail both conversions are dropped without a message, so the list can be
            // shorter than the input.
            var list = new List<GeometryBase>();
            foreach (var g in goos)
            {
                if (g is null) continue;
                switch (g)
                {
                    case GH_Brep gb when gb.Value != null: list.Add(gb.Value); continue;
                    case GH_Surface gs when gs.Value != null: list.Add(gs.Value); continue;
                    case GH_Box gk when gk.Value.IsValid: list.Add(gk.Value.ToBrep()); continue;
                    case GH_Mesh gm when gm.Value != null: list.Add(gm.Value); continue;
                }
                Curve? crv = null;
                if (GH_Convert.ToCurve(g, ref crv, GH_Conversion.Both) && crv != null)
                    list.Add(crv);
                else
                {
                    Brep? brp = null;
                    if (GH_Convert.ToBrep(g, ref brp, GH_Conversion.Both) && brp != null)
                        list.Add(brp);
                }
            }
            return list;
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var raw = new List<IGH_Goo?>();
            IGH_Goo? matIn = null;
            // NaN marks an input as blank: it stays NaN when the optional input has no data, and
            // the code below tests for that to decide whether to fill the value in.
            double thicknessIn = double.NaN, radiusIn = double.NaN, kIn = double.NaN;
            double depth = 50.0;
            bool flip = false;
            int dir = 0;
            string profilePath = "";
            // tất cả tham số tùy chọn lỗi thì khối vẫn ra
            if (!DA.GetDataList(0, raw) || raw.All(g => g is null)) return;
            DA.GetData(1, ref thicknessIn);
            DA.GetData(2, ref radiusIn);
            DA.GetData(3, ref kIn);
            DA.GetData(4, ref matIn);
            DA.GetData(5, ref depth);
            DA.GetData(6, ref flip);
            DA.GetData(7, ref dir);
            DA.GetData(8, ref profilePath);
            // Direction is checked before any profile is loaded, so an invalid value stops the
            // solve without touching files.
            if (dir < 0 || dir > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direction phải 0, 1 hoặc 2.");
                return;
            }

            var ci = System.Globalization.CultureInfo.CurrentCulture;
            // Conversion factor between document units and millimetres: values in document units
            // are multiplied by k to give mm, and mm values are divided by k. For example, in a
            // metre document with k = 1000, a 1.5 mm stock thickness becomes 0.0015.
            double k = SmGh.UnitToMm;
            var notes = new List<string>();

            // vật liệu + hồ sơ trước (cần để tra kho và luật bend)
            SmProfileHandle? profile = null;
            SmMaterial? material = null;
            string unknownMat = "";
            if (matIn is not null)
            {
                // Text material codes need the profile to look them up, so the profile is loaded
                // here and a failed load ends the solve. A ready SmMaterialGoo does not need the
                // profile at this point.
                if (matIn is not SmMaterialGoo)
                {
                    profile = SmGh.Profile(this, profilePath);
                    if (profile is null) return;
                }
                material = SmGh.Material(matIn, profile, out unknownMat);
                // The warning appears only when a name was given but not found; an unusable input
                // that yields no name stays silent.
                if (material is null && unknownMat.Length > 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Vật liệu '{unknownMat}' không có trong hồ sơ — không tra được bề dày kho, K, bán kính tối thiểu.");
            }
            // Material là SM Material nên hồ sơ chưa nạp — nạp khi còn cần tra R hoặc K
            if (material is not null && profile is null && (double.IsNaN(kIn) || double.IsNaN(radiusIn)))
                profile = SmProfiles.Load(string.IsNullOrWhiteSpace(profilePath) ? null : profilePath, out _);

            // bề dày trống → bề dày kho đầu tiên của vật liệu; khối có sẵn thì engine đo
            double thickness = thicknessIn;
            // !(thickness > 0) also catches NaN, zero and negative values. If no stock list
            // exists, the value goes to the engine unchanged.
            if (!(thickness > 0) && material is not null && material.StockThicknessMm.Count > 0)
            {
                thickness = material.StockThicknessMm[0] / k;
                notes.Add(string.Format(ci, "Thickness trống → bề dày kho đầu tiên của {0}: {1:0.###} mm.",
                    material.Id, material.StockThicknessMm[0]));
            }
            // bán kính trống ≥ tối thiểu theo máy (xưởng không ép gập R nhỏ hơn tối thiểu)
            double radius = radiusIn;
            // The radius is filled only when it was blank (NaN), and only when a positive
            // thickness exists, because the rule lookup is keyed on thickness in mm.
            if (double.IsNaN(radius) && material is not null && profile is not null && thickness > 0
                && SmProfiles.TryRadiusRange(profile, material.Id, thickness * k, out double rMin, out _, out string rRule)
                && double.IsFinite(rMin))
            {
                // Never below t. For example, with t = 2 in a mm document, rMin 1.5 gives R = 2
                // and rMin 3 gives R = 3.
                radius = Math.Max(thickness, rMin / k);
                notes.Add(string.Format(ci, "Radius trống → max(t, tối thiểu {0:0.###} mm theo luật '{1}') = {2:0.###}.",
                    rMin, rRule, radius));
            }

            var geoms = Geometry(raw);
            if (geoms.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry phải là curve, mặt, polysurface hoặc khối.");
                return;
            }
            // A blank K goes to the engine as 0.5; the profile-based K is found only after the
            // engine reports the actual t and R.
            var res = SmSheetEngine.Create(geoms, thickness, radius, double.IsFinite(kIn) ? kIn : 0.5,
                depth, flip, dir, SmGh.DocTolerance, out SmSheetInfo info);

            // Report is written before the success check so a failed build still explains itself;
            // on success it is overwritten below with the notes and parameters added.
            DA.SetData(6, res.Report); // Report ngay cả khi lỗi — để biết sai ở đâu
            if (!res.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, res.Error!);
                return;
            }

            // K trống: luật hồ sơ tại (t, R, 90°) → 0,5 chỉ là giả định cuối cùng
            if (!double.IsFinite(kIn))
            {
                kIn = 0.5;
                if (material is not null && profile is not null)
                {
                    // Uses the thickness and radius the engine actually used or measured,
                    // converted to mm, rather than the raw inputs.
                    var res90 = SmProfiles.ResolveBend(profile, material.Id,
                        info.Thickness * k, info.Radius * k, 90.0, 0.0);
                    // Only a known rule with K strictly between 0 and 1 replaces the 0.5 fallback.
                    if (res90.Known && res90.Deduction.NeutralFactorK > 0
                        && res90.Deduction.NeutralFactorK < 1)
                    {
                        kIn = res90.Deduction.NeutralFactorK;
                        notes.Add(string.Format(ci, "K trống → {0:0.###} theo {1}.", kIn, res90.Describe()));
                    }
                }
                // When the rule itself returns exactly 0.5, a note starting with "K" already
                // exists, so this check stops a second, wrong note. The thickness and radius notes
                // start with other words.
                if (kIn == 0.5 && notes.All(n => !n.StartsWith("K", StringComparison.Ordinal)))
                    notes.Add("K trống → 0,5 (không có luật hồ sơ).");
            }

            // thông số lên info + attribute
            info.KFactor = kIn;
            if (material is not null)
            {
                info.MaterialId = material.Id;
                info.DensityKgM3 = material.DensityKgM3;
                info.ProfileId = material.ProfileId;
                // Only an explicit false raises the warning; any other result passes silently.
                if (SmProfiles.IsStockThickness(material, info.Thickness * k) == false)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        string.Format(ci, "Bề dày {0:0.###} mm KHÔNG có trong kho {1} ({2} mm).",
                            info.Thickness * k, material.Id,
                            string.Join(", ", material.StockThicknessMm.Select(x => x.ToString("0.##", ci)))));
            }
            else if (unknownMat.Length > 0)
                info.MaterialId = unknownMat;
            // Every info field must be set before this call, because the values written onto the
            // solid are what downstream components read.
            info.WriteTo(res.Solid);

            foreach (var w in res.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            foreach (var n in notes)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, n);

            DA.SetData(0, res.Solid);
            DA.SetData(1, info.Thickness);
            DA.SetData(2, info.Radius);
            DA.SetData(3, info.KFactor);
            // The Material output stays empty when no material was resolved, including an unfound
            // name.
            if (material is not null) DA.SetData(4, new SmMaterialGoo(material));
            DA.SetData(5, info.ToString());
            DA.SetData(6, res.Report + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : "")
                                     + "\nThông số đi kèm khối: " + info);
            // The component label shows the geometry source and the thickness used, to two
            // decimals.
            Message = info.Source + " · t " + info.Thickness.ToString("0.##", ci);
        }

        /// <summary>
        /// Grasshopper matches saved components by this id, so changing it breaks the link with
        /// existing files.
        /// </summary>
        public override Guid ComponentGuid => new("2C6E8A14-9F3B-4D57-A1E0-6B8D3C5F7A92");
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>Đã thay bằng «Base Flange»; component cũ vẫn chạy trong file cũ.</summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Base Flange";

        /// <summary>
        /// The icon is loaded from an embedded resource path.
        /// </summary>
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmSheetMetalComponent");
    }
}
