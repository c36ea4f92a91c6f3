/*
 * Turns referenced Rhino geometry into a sheet-metal solid that carries thickness, radius,
 * K-factor and material data. The solve reads inputs, then resolves an optional material, loading
 * the shop profile only when the material comes as text, or when it comes resolved but K or Radius
 * is empty. Empty thickness and radius are filled from the material's stock and the profile rules
 * before SmSheetEngine.Create builds the solid. K is resolved afterwards from the thickness and
 * radius the engine reports. The data is then written onto the solid, and remarks are appended to
 * the report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Helps.EUs.MiddleT;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Điểm VÀO thép tấm, nhánh tham chiếu thẳng: geometry sẵn trên Rhino
    /// → khối tôn mang thông số (Solid/T/R/K/cảm biến). Máy ăn "S" của mọi
    /// component SM — Radius/K/Material bỏ trống sẽ lấy từ đây.
    /// </summary>
    public class SmSheetMetalComponent : LicensedGHComponent
    {
        public SmSheetMetalComponent()
            : base("SM Sheet Metal", "SMSheet",
                "Điểm BẮT ĐẦU chi tiết tôn — nhận mọi hình Rhino: curve kín (tấm phẳng, curve bên trong là lỗ) · curve hở (profile gập:\n" +
                "polyline tự bo góc, hoặc đoạn + cung trơn) · mặt / polysurface vẽ bằng mặt (đắp bề dày, nếp gãy thành chỗ gập R thật) ·\n" +
                "khối tôn có sẵn (STEP/IGES từ SolidWorks, Inventor…: đo t, R). Ra khối tôn MANG thông số t, R, K, vật liệu: nối vào mọi\n" +
                "component SM — Radius/K để trống sẽ lấy từ đây; SM Flat Pattern tự trải theo vật liệu và ra thẳng chi tiết sản xuất.",
                "ObnoRix", "SheetMetal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 takes a list and is converted through Geometry, so mixed kinds of items can
            // arrive in one wire.
            pManager.AddGenericParameter("Geometry", "G",
                "Curve kín / curve hở / mặt, polysurface / khối tôn có sẵn — tham chiếu thẳng từ Rhino. Nhiều curve kín: lớn nhất là biên, curve bên trong là lỗ.",
                GH_ParamAccess.list);
            // Thickness, Radius and K have no default value, so an unconnected input leaves the
            // NaN set in SolveLicensedInstance, which is how the solve detects "empty".
            pManager.AddNumberParameter("Thickness", "T", "Bề dày. Trống = bề dày kho đầu tiên của Material, hoặc đo trên khối có sẵn.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Radius", "R",
                "Bán kính TRONG mặc định cho mọi lệnh sau. Trống = đo trên khối có sẵn / tối thiểu của hồ sơ xưởng / = t.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K",
                "Lớp trung hoà mặc định. Trống = theo luật hồ sơ xưởng của Material (tại t, R, 90°), không có thì 0,5.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Material", "M", "SM Material, hoặc mã/tên vật liệu (chữ, ví dụ SUS304 / \"inox 304\") tra trong hồ sơ.", GH_ParamAccess.item);
            // Depth, Flip and Direction get defaults here, so they do not need marking optional.
            pManager.AddNumberParameter("Depth", "D", "Chiều sâu đùn cho profile HỞ.", GH_ParamAccess.item, 50);
            pManager.AddBooleanParameter("Flip", "F", "Curve hở: vật liệu bên PHẢI hướng vẽ (mặc định bên trái). Mặt: đắp bề dày THEO pháp tuyến (mặc định về phía SAU mặt, ngược pháp tuyến — xem/đảo pháp tuyến bằng lệnh Dir của Rhino).", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Direction", "Dir", "Curve: hướng đùn — 0 theo pháp tuyến mặt phẳng curve · 1 ngược · 2 đối xứng.", GH_ParamAccess.item, 0);
            pManager.AddTextParameter("Profile", "Prof", "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).", GH_ParamAccess.item);
            // Indices 1, 2, 3, 4 and 8 are Thickness, Radius, K-factor, Material and Profile.
            foreach (int i in new[] { 1, 2, 3, 4, 8 })
                pManager[i].Optional = true;
            SmGh.Named(pManager[7], new[] { "Theo pháp tuyến", "Ngược lại", "Đối xứng" });
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0–6 are addressed by number in the solve; Report (6) is set there
            // even when building fails.
            pManager.AddBrepParameter("Sheet", "S", "Khối tôn mang thông số — nối vào Brep của mọi component SM và SM Flat Pattern.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày đã dùng.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Radius", "R", "Bán kính trong mặc định.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K", "K mặc định.", GH_ParamAccess.item);
            pManager.AddParameter(new SmMaterialParam(), "Material", "M", "Vật liệu đã tra (nối vào SM Part / SM Bend Rule).", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "I", "Thông số đi kèm khối.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "Rep", "Dựng từ đâu, đo được gì, lấy mặc định từ đâu.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Checks direct wrappers first (Brep, Surface, Box as a Brep, Mesh), then tries secondary
        /// conversion to Curve and then to Brep. Null or unconvertible items are dropped without a
        /// message, so the result can be empty, which the caller reports as an error.
        /// </summary>
        internal static List<GeometryBase> Geometry(IEnumerable<IGH_Goo> goos)
        {
            var list = new List<GeometryBase>();
            foreach (var g in goos)
            {
                if (g == null) continue;
                switch (g)
                {
                    case GH_Brep gb when gb.Value != null: list.Add(gb.Value); continue;
                    case GH_Surface gs when gs.Value != null: list.Add(gs.Value); continue;
                    // An invalid box does not match here and falls through to the curve and brep
                    // conversions below.
                    case GH_Box gbx when gbx.Value.IsValid: list.Add(gbx.Value.ToBrep()); continue;
                    case GH_Mesh gm when gm.Value != null: list.Add(gm.Value); continue;
                }
                Curve c = null;
                // Curve conversion runs before brep conversion, so an item convertible to both is
                // added as a curve.
                if (GH_Convert.ToCurve(g, ref c, GH_Conversion.Secondary) && c != null) { list.Add(c); continue; }
                Brep b = null;
                if (GH_Convert.ToBrep(g, ref b, GH_Conversion.Secondary) && b != null) { list.Add(b); continue; }
            }
            return list;
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var geomGoos = new List<IGH_Goo>();
            IGH_Goo matGoo = null;
            // NaN means "not supplied"; depth 50 matches the input default.
            double t = double.NaN, r = double.NaN, k = double.NaN, depth = 50;
            bool flip = false;
            int dir = 0;
            string profPath = "";
            // With no geometry, or only nulls, the solve ends silently with no message and no
            // outputs.
            if (!DA.GetDataList(0, geomGoos) || geomGoos.All(g => g == null)) return;
            DA.GetData(1, ref t);
            DA.GetData(2, ref r);
            DA.GetData(3, ref k);
            DA.GetData(4, ref matGoo);
            DA.GetData(5, ref depth);
            DA.GetData(6, ref flip);
            DA.GetData(7, ref dir);
            DA.GetData(8, ref profPath);
            // Direction is checked before any profile loading so a bad value costs nothing.
            if (dir < 0 || dir > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direction phải 0, 1 hoặc 2.");
                return;
            }

            var ci = System.Globalization.CultureInfo.CurrentCulture;
            // Used as millimetres per model unit: mm values are divided by it and model values
            // multiplied. With mmu = 10, a 2 mm stock thickness becomes t = 0.2.
            double mmu = SmGh.UnitToMm;
            var notes = new List<string>();

            SmProfileHandle profile = null;
            SmMaterial mat = null;
            string matReq = "";
            if (matGoo != null)
            {
                // A resolved SmMaterialGoo needs no profile for the lookup; if the text lookup's
                // profile load returns null, the solve stops.
                if (!(matGoo is SmMaterialGoo)) // tra chữ → luôn có hồ sơ (mẫu chưa kiểm khi không có file)
                {
                    profile = SmGh.Profile(this, profPath);
                    if (profile == null) return;
                }
                // matReq receives the requested text, so a non-empty matReq with a null mat means
                // the name was not found.
                mat = SmGh.Material(matGoo, profile, out matReq);
                if (mat == null && matReq.Length > 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Vật liệu '{matReq}' không có trong hồ sơ — không tra được bề dày kho, K, bán kính tối thiểu.");
                // hồ sơ chưa có nhưng Material là SmMaterial (hồ sơ trên dây): vân tải hồ sơ bổ sung
                if (mat != null && profile == null && (double.IsNaN(k) || double.IsNaN(r)))
                    profile = SmProfiles.Load(string.IsNullOrWhiteSpace(profPath) ? null : profPath, out _);
            }

            // bề dày trống → kho đầu tiên của vật liệu / với khối: đo trực tiếp
            if (!(t > 0) && mat != null && mat.StockThicknessMm.Count > 0)
            {
                // The !(t > 0) test also catches NaN, so a missing, zero or negative thickness is
                // replaced by the first stock thickness.
                t = mat.StockThicknessMm[0] / mmu;
                notes.Add($"Thickness trống → bề dày kho đầu tiên của {mat.Id}: {mat.StockThicknessMm[0]:0.###} mm.");
            }

            // bán kính trống → luật hồ sơ xưởng (theo t, K mặc định 0,5 — chưa biết K)
            if (double.IsNaN(r) && mat != null && profile != null && t > 0
                && SmProfiles.TryRadiusRange(profile, mat.Id, t * mmu, out double rMin, out _, out string rRule)
                && double.IsFinite(rMin))
            {
                // Radius never drops below t: with t = 2 and rMin = 1.5 (mmu = 1) r is 2; with
                // rMin = 3 r is 3. If t is still unknown here, r stays NaN for the engine.
                r = Math.Max(t, rMin / mmu);
                notes.Add($"Radius trống → max(t, tối thiểu {rMin:0.###} mm theo luật '{rRule}') = {r:0.###}.");
            }

            var geoms = Geometry(geomGoos);
            if (geoms.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry phải là curve, mặt, polysurface hoặc khối.");
                return;
            }
            // The engine gets 0.5 when K is missing; the real default is resolved later because it
            // depends on the thickness and radius the engine settles on.
            var built = SmSheetEngine.Create(geoms, t, r, double.IsFinite(k) ? k : 0.5, depth, flip, dir, SmGh.DocTolerance, out var info);
            // Report is written before the Ok check so a failed build still shows what was tried;
            // on success it is overwritten below.
            DA.SetData(6, built.Report);
            if (!built.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, built.Error);
                return;
            }
            if (!double.IsFinite(k))
            {
                k = 0.5;
                if (mat != null && profile != null)
                {
                    // K is looked up for a 90° bend at the built thickness and radius in mm, and
                    // kept only when strictly between 0 and 1.
                    var res = SmProfiles.ResolveBend(profile, mat.Id, info.Thickness * mmu, info.Radius * mmu, 90, 0);
                    if (res.Known && res.Deduction.NeutralFactorK > 0 && res.Deduction.NeutralFactorK < 1)
                    {
                        k = res.Deduction.NeutralFactorK;
                        notes.Add($"K trống → {k:0.###} theo {res.Describe()}.");
                    }
                }
                // Other notes begin with "Thickness" or "Radius", so the prefix test only sees a K
                // note; this prevents a second note when the profile itself returned exactly 0.5.
                if (k == 0.5 && notes.All(n => !n.StartsWith("K", StringComparison.Ordinal))) notes.Add("K trống → 0,5 (không có luật hồ sơ).");
            }
            info.KFactor = k;
            // When the lookup failed, the requested text is still stored as the material id.
            if (mat != null) { info.MaterialId = mat.Id; info.DensityKgM3 = mat.DensityKgM3; info.ProfileId = mat.ProfileId; }
            else if (matReq.Length > 0) info.MaterialId = matReq;
            // bề dày ngoài kho (khi biết vật liệu) → cảnh báo, không chặn
            if (mat != null && SmProfiles.IsStockThickness(mat, info.Thickness * mmu) == false)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Bề dày {info.Thickness * mmu:0.###} mm KHÔNG có trong kho {mat.Id} ({string.Join(", ", mat.StockThicknessMm.Select(x => x.ToString("0.##", ci)))} mm).");
            // Written only after K and material fields are filled, so the solid carries the final
            // values.
            info.WriteTo(built.Solid);
            // Engine warnings are raised first, then the collected notes as remarks.
            foreach (var w in built.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            foreach (var n in notes) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, n);
            DA.SetData(0, built.Solid);
            DA.SetData(1, info.Thickness);
            DA.SetData(2, info.Radius);
            DA.SetData(3, info.KFactor);
            // Material output stays empty unless a material was resolved.
            if (mat != null) DA.SetData(4, new SmMaterialGoo(mat));
            DA.SetData(5, info.ToString());
            // Replaces the early Report with the engine report, the notes and the attached data.
            DA.SetData(6, built.Report + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : "") + "\nThông số đi kèm khối: " + info?.ToString());
            Message = $"{info.Source} · t {info.Thickness.ToString("0.##", ci)}";
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this Guid, so changing it orphans existing
        /// definitions.
        /// </summary>
        public override Guid ComponentGuid => new("2C6E8A14-9F3B-4D57-A1E0-6B8D3C5F7A92");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmSheetMetalComponent");
    }
}
