using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign;

/// <summary>
/// Xuất kết quả dựng chung cho các component tính năng tôn: báo cáo,
/// lỗi/cảnh báo và solid (mang theo thông tin tấm từ Brep gốc).
/// </summary>
internal static class SmFeatureOutput
{
    public static bool Put(GH_Component c, IGH_DataAccess DA, SmBuildResult r, int reportIndex, Brep? source = null)
    {
        // The report is written before the Ok check so that a failed build still shows its report.
        DA.SetData(reportIndex, r.Report);
        if (!r.Ok)
        {
            c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Error);
            return false;
        }
        foreach (var warning in r.Warnings)
            c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);

        // Sheet info from the source Brep is attached to the solid before it is output.
        SmSheetInfo.Carry(source, r.Solid);
        DA.SetData(0, r.Solid);
        return true;
    }

    public static List<Point3d> Hints(IEnumerable<IGH_Goo> goos)
        => goos.Select<IGH_Goo, Point3d>(SmGh.EdgeHint).Where(p => p.IsValid).ToList();
}
