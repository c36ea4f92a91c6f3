/*
 * Looks up one sheet-metal material by code or alias in the workshop profile and exposes it as a
 * typed value plus its plain fields. The Profile path goes to SmGh.Profile, which gives a profile
 * handle. SmProfiles then lists the material ids and finds the requested one. If the material is
 * found, all six outputs are filled. If it is not found, only the Report output is filled. The
 * component is obsolete and hidden, and remains only for older definitions.
 */
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Tra một vật liệu trong hồ sơ xưởng — mọi thông số vật liệu đi từ hồ sơ
/// ToolCore (dùng chung với ITool/JaldaTec), không viết thẳng vào definition.</summary>
public class SmMaterialComponent : LicensedGHComponent
{
    public override Guid ComponentGuid => new Guid("3B8E2A61-9C4D-4F0E-8A7B-51D2C6E9F013");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    /// <summary>
    /// Hidden exposure keeps the component off the toolbar tabs, while the Obsolete flag still lets
    /// existing definitions load it.
    /// </summary>
    public override bool Obsolete => true; // hồ sơ Sheet Metal đã hợp nhất — xem Sheet Settings

    protected override string ReplacedBy => "Sheet Settings";

    public SmMaterialComponent()
        : base("SM Material", "SMMat",
               "Tra vật liệu tôn trong hồ sơ xưởng (mã, tên khác, khối lượng riêng, bề dày có trong kho).\n"
                 + "Hồ sơ dùng chung với ITool/JaldaTec; thiếu file thì dùng bộ MẪU chưa kiểm và báo rõ.",
               "ObnoRix", "Legacy")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // When nothing is connected, the default value SmCatalog.FallbackMaterialId is used as the
        // lookup code.
        pManager.AddTextParameter("Code", "C",
            "Mã hoặc tên khác của vật liệu trong hồ sơ, ví dụ SUS304, 'inox 304', SPCC, A5052.",
            GH_ParamAccess.item, SmCatalog.FallbackMaterialId);
        pManager.AddTextParameter("Profile", "Prof",
            "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). "
            + "Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; "
            + "không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo).",
            GH_ParamAccess.item);
        // An unconnected Profile leaves profilePath as an empty string, which is passed to
        // SmGh.Profile unchanged.
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new SmMaterialParam(), "Material", "M",
            "Vật liệu có kiểu — nối vào SM Part, SM Bend Rule.", GH_ParamAccess.item);
        pManager.AddTextParameter("ID", "ID", "Mã chuẩn của vật liệu trong hồ sơ.", GH_ParamAccess.item);
        pManager.AddTextParameter("Name", "N", "Tên chuẩn.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Density", "ρ", "Khối lượng riêng (kg/m³); 0 = hồ sơ chưa khai.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Stock Thickness", "St", "Các bề dày có trong kho (mm).", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Nguồn dữ liệu và các vật liệu có trong hồ sơ.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        string code = "";
        string profilePath = "";
        DA.GetData(0, ref code);
        DA.GetData(1, ref profilePath);

        // A null handle ends the solve before any output is set.
        SmProfileHandle handle = SmGh.Profile(this, profilePath);
        if (handle is null) return;

        CultureInfo ci = CultureInfo.CurrentCulture;
        // The id list is built before the lookup so that both the miss warning and the success
        // report can list the available materials.
        string known = string.Join(", ", SmProfiles.MaterialIds(handle));
        // A null code is turned into an empty string so the lookup always receives a string.
        SmMaterial m = SmProfiles.FindMaterial(handle, code ?? "");
        if (m is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Vật liệu '{code}' không có trong {handle.Describe()}. Có: {known}.");
            // On a miss, only Report is set, so Material, ID, Name, Density and Stock Thickness
            // stay empty downstream.
            DA.SetData(5, $"Không tìm thấy '{code}'. {handle.Describe()} có: {known}");
            return;
        }

        // The negated comparison treats NaN the same as zero or negative, so any undeclared
        // density only raises a remark and the material is still output.
        if (!(m.DensityKgM3 > 0))
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"Hồ sơ chưa khai khối lượng riêng cho {m.Id} — BOM sẽ không có khối lượng.");

        DA.SetData(0, new SmMaterialGoo(m));
        DA.SetData(1, m.Id);
        DA.SetData(2, m.Name);
        DA.SetData(3, m.DensityKgM3);
        DA.SetDataList(4, m.StockThicknessMm);
        // Density and thicknesses are formatted with the current culture, and each missing value
        // is written as "chưa khai" instead of a number.
        DA.SetData(5, $"{m.Id} ({m.Name})" + (m.Aliases.Length > 0 ? $" · tên khác: {m.Aliases}" : "")
            + $"\nKhối lượng riêng: {(m.DensityKgM3 > 0 ? m.DensityKgM3.ToString("0.#", ci) + " kg/m³" : "chưa khai")}"
            + $"\nBề dày kho: {(m.StockThicknessMm.Count > 0 ? string.Join(" / ", m.StockThicknessMm.Select(t => t.ToString("0.##", ci))) + " mm" : "chưa khai")}"
            + $"\nNguồn: {handle.Describe()}\nVật liệu trong hồ sơ: {known}");
        // The canvas label under the component shows the resolved canonical id, not the text that
        // was typed in.
        Message = m.Id;
    }

    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmMaterialComponent");
}
