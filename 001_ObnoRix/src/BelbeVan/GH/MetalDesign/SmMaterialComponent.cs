/*
 * Looks up a sheet-metal material by code or alias in a shop profile, then outputs it as a typed
 * material along with its id, name, density, stock thicknesses and a text report. The profile
 * handle comes from SmGh.Profile using the optional Profile text, and a null handle ends the solve
 * before any output is set. If the lookup fails, an error is raised and only the Report output is
 * filled, listing the ids the profile does hold. If a material is found but its density is not
 * positive, the solve still succeeds with a warning.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using GHS = Grasshopper.Kernel.Parameters;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Tra cứu vật liệu tôn từ hồ sơ xưởng ToolCore (mã, tên khác, khối lượng riêng, bề dày có trong kho).
    /// Hồ sơ tìm theo biến môi trường / LocalAppData\ITool\sheetmetal chung với ITool–JaldaTec; không thấy thì
    /// dùng bộ mẫu chưa kiểm và nói rõ — không tự bịa số.
    /// </summary>
    public class SmMaterialComponent : LicensedGHComponent
    {
        public SmMaterialComponent()
            : base("SM Material", "SMMat",
                "Tra vật liệu tôn trong hồ sơ xưởng (mã, tên khác, khối lượng riêng, bề dày có trong kho).\n" +
                "Hồ sơ dùng chung với ITool/JaldaTec; thiếu file thì dùng bộ MẪU chưa kiểm và báo rõ.",
                "ObnoRix", "SheetMetal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The default "SUS304" lets the component resolve a material even when nothing is
            // wired in.
            pManager.AddTextParameter("Code", "C",
                "Mã hoặc tên khác của vật liệu trong hồ sơ, ví dụ SUS304, 'inox 304', SPCC, A5052.",
                GH_ParamAccess.item, "SUS304");
            pManager.AddTextParameter("Profile", "Prof", SmProfileText.InputDescription,
                GH_ParamAccess.item);
            // When Profile is left unwired, the empty string set in SolveLicensedInstance is
            // passed to SmGh.Profile unchanged.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new SmMaterialParam(), "Material", "M",
                "Vật liệu có kiểu — nối vào SM Part, SM Bend Rule.", GH_ParamAccess.item);
            pManager.AddTextParameter("ID", "ID", "Mã chuẩn của vật liệu trong hồ sơ.", GH_ParamAccess.item);
            pManager.AddTextParameter("Name", "N", "Tên chuẩn.", GH_ParamAccess.item);
            // A value of 0 marks a density the profile does not declare, and SolveLicensedInstance
            // warns on it.
            pManager.AddNumberParameter("Density", "ρ", "Khối lượng riêng (kg/m³); 0 = hồ sơ chưa khai.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Stock Thickness", "St", "Các bề dày có trong kho (mm).", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Nguồn dữ liệu và các vật liệu có trong hồ sơ.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            string code = ""; string profile = "";
            DA.GetData(0, ref code);
            DA.GetData(1, ref profile);

            var handle = SmGh.Profile(this, profile);
            if (handle == null) return;

            var ci = System.Globalization.CultureInfo.CurrentCulture;
            // The id list is built before the lookup so that both the not-found messages and the
            // success report can show it.
            string ids = string.Join(", ", SmProfiles.MaterialIds(handle));
            // The `?? ""` keeps a null text from reaching FindMaterial.
            var m = SmProfiles.FindMaterial(handle, code ?? "");
            if (m == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Vật liệu '" + code + "' không có trong " + handle.Describe() + ". Có: " + ids + ".");
                // On failure only Report is set, so the Material output stays empty and components
                // fed by it receive nothing.
                DA.SetData(5, "Không tìm thấy '" + code + "'. " + handle.Describe() + " có: " + ids);
                return;
            }
            // Writing `!(x > 0)` instead of `x <= 0` also catches NaN; the material is still
            // output after the warning.
            if (!(m.DensityKgM3 > 0))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Hồ sơ chưa khai khối lượng riêng cho " + m.Id + " — BOM sẽ không có khối lượng.");

            DA.SetData(0, new SmMaterialGoo(m));
            DA.SetData(1, m.Id);
            DA.SetData(2, m.Name);
            DA.SetData(3, m.DensityKgM3);
            DA.SetDataList(4, m.StockThicknessMm);
            // Density uses the "0.#" format, so 7930 prints as "7930" and 2.68 as "2.7".
            // Thicknesses use "0.##", so 1.0 prints as "1" and 1.25 as "1.25". An empty stock list
            // reads "chưa khai".
            DA.SetData(5, m.Id + " (" + m.Name + ")" +
                (m.Aliases.Length > 0 ? " · tên khác: " + m.Aliases : "") +
                "\nKhối lượng riêng: " + (m.DensityKgM3 > 0 ? m.DensityKgM3.ToString("0.#", ci) + " kg/m³" : "chưa khai") +
                "\nBề dày kho: " + (m.StockThicknessMm.Count > 0
                    ? string.Join(" / ", m.StockThicknessMm.Select(t => t.ToString("0.##", ci))) + " mm" : "chưa khai") +
                "\nNguồn: " + handle.Describe() +
                "\nVật liệu trong hồ sơ: " + ids);
            // The label under the component shows the canonical id, which can differ from the
            // alias that was typed in.
            Message = m.Id;
        }

        public override Guid ComponentGuid => new Guid("3B8E2A61-9C4D-4F0E-8A7B-51D2C6E9F013");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmMaterialComponent");
    }
}
