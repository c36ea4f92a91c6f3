using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>Dùng chung cho các component dựng tôn: phát Solid + Report, đổ
    /// cảnh báo/lỗi lên node, trả point-hint của đường gập.</summary>
    internal static class SmFeatureOutput
    {
        /// <returns>false khi dựng lỗi, không có Solid để phát.</returns>
        public static bool Put(GH_Component c, IGH_DataAccess DA, SmBuildResult r, int reportIndex, Brep? source = null)
        {
            // Report is set before the Ok check, so the text explaining a failed build still
            // reaches the output.
            DA.SetData(reportIndex, r.Report);
            if (!r.Ok)
            {
                c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Error);
                return false;
            }

            foreach (string w in r.Warnings)
            {
                c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            }

            // Chuyển thông tin tôn từ nguồn sang Solid trước khi phát.
            SmSheetInfo.Carry(source, r.Solid);
            DA.SetData(0, r.Solid);
            return true;
        }

        public static List<Point3d> Hints(IEnumerable<IGH_Goo> goos)
        {
            // Hints that are not valid points are dropped, so the list can be shorter than the
            // input.
            return goos.Select(SmGh.EdgeHint).Where(p => p.IsValid).ToList();
        }
    }
}
