/*
 * Grasshopper component that checks center lines, radii, tolerance, weld gap and wall thicknesses,
 * passes them to PipeMiterEngine.Run, and publishes the pipes, cutter surfaces and log lines it
 * returns. Checks run in a fixed order, and the first failure adds an Error message and returns
 * before the engine runs, so no outputs are set. Radius and Wall Thickness each take either one
 * shared value or one value per center line, matched by index.
 */
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino.Geometry;

namespace ObnoRix.GH;

public sealed class PipeMiterCutter : LicensedGHComponent
{
    public PipeMiterCutter() : base("Pipe Miter", "PipeMiter",
        "Miter các pipe tại endpoint chung. Hỗ trợ một bán kính chung hoặc một bán kính cho từng center line.",
        "ObnoRix", "Tube")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager parameters)
    {
        parameters.AddCurveParameter("Center Lines", "L", "Center line mở của các pipe.", GH_ParamAccess.list);
        parameters.AddNumberParameter("Radius", "R", "Một radius chung hoặc một radius cho từng pipe.", GH_ParamAccess.list);
        parameters.AddNumberParameter("Tolerance", "T", "0 = dùng document tolerance.", GH_ParamAccess.item, 0.0);
        // Index 2 is the Tolerance parameter just added, so it must be marked optional after it is
        // registered.
        parameters[2].Optional = true;
        parameters.AddNumberParameter("Weld Gap", "G", "Khe hở chừa cho thợ hàn giữa đầu ống nhánh và mặt ống chạy. 0 = cope sát mặt.", GH_ParamAccess.item, 0.0);
        parameters[3].Optional = true;
        parameters.AddNumberParameter("Wall Thickness", "W", "BỀ DÀY THÀNH ống, đánh index giống Radius: một giá trị chung hoặc một giá trị cho từng Center Line. Bỏ trống hoặc 0 = ống đặc.", GH_ParamAccess.list);
        parameters[4].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager parameters)
    {
        parameters.AddBrepParameter("Miter Pipes", "P", "Pipe đã miter, cùng thứ tự input.", GH_ParamAccess.list);
        parameters.AddSurfaceParameter("Cutters", "C", "Mặt phẳng miter và trim đầu tự do.", GH_ParamAccess.list);
        parameters.AddTextParameter("Log", "L", "Cảnh báo hình học và fallback.", GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess dataAccess)
    {
        var lines = new List<Curve>();
        var radii = new List<double>();
        var thicknesses = new List<double>();
        var tolerance = 0.0;
        var gap = 0.0;
        if (!dataAccess.GetDataList(0, lines) || lines.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Center Lines đang rỗng."); return; }
        if (!dataAccess.GetDataList(1, radii) || radii.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius đang rỗng."); return; }
        // One radius is shared by every line; otherwise the counts must match, so 3 lines with 2
        // radii is rejected.
        if (radii.Count != 1 && radii.Count != lines.Count)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Radius cần 1 giá trị chung hoặc đúng {lines.Count} giá trị theo index Center Lines; hiện có {radii.Count}.");
            return;
        }
        for (var i = 0; i < radii.Count; i++)
        {
            if (!double.IsFinite(radii[i]) || radii[i] <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Radius[{i}] phải là số dương.");
                return;
            }
        }
        // The return values of these reads are ignored, so a missing tolerance or gap keeps the
        // 0.0 set above.
        dataAccess.GetData(2, ref tolerance);
        dataAccess.GetData(3, ref gap);
        dataAccess.GetDataList(4, thicknesses);
        // With no active document, tolerance falls back to 0.001 and angle tolerance to 1 degree;
        // a tolerance input that is zero, negative or not finite is replaced by the document
        // value.
        var documentTolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
        tolerance = double.IsFinite(tolerance) && tolerance > 0 ? tolerance : documentTolerance;
        var angleTolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? Rhino.RhinoMath.ToRadians(1.0);
        if (!double.IsFinite(gap) || gap < 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Weld Gap phải là số không âm.");
            return;
        }
        // The radii have already passed the finite and positive checks, so this is simply the
        // smallest radius. For example, radii 5 and 3 allow a gap only below 3.
        var minRadius = radii.Where(double.IsFinite).DefaultIfEmpty(0).Min();
        if (gap > 0 && gap >= minRadius)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Weld Gap ({gap:G4}) phải nhỏ hơn radius nhỏ nhất ({minRadius:G4}).");
            return;
        }
        // An empty list is allowed and means solid pipes, as is one shared value or one value per
        // line.
        if (thicknesses.Count != 0 && thicknesses.Count != 1 && thicknesses.Count != lines.Count)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Wall Thickness cần 1 giá trị chung hoặc đúng {lines.Count} giá trị theo index Center Lines; hiện có {thicknesses.Count}.");
            return;
        }
        for (var i = 0; i < thicknesses.Count; i++)
        {
            if (!double.IsFinite(thicknesses[i]) || thicknesses[i] < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Wall Thickness[{i}] phải là số không âm.");
                return;
            }
            // Pairs each thickness with the radius at the same index, clamped to the last radius.
            // With a single shared radius, thickness[2] is checked against radii[0].
            var radius = radii[Math.Min(i, radii.Count - 1)];
            if (thicknesses[i] > 0 && thicknesses[i] >= radius)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Wall Thickness[{i}] ({thicknesses[i]:G4}) phải nhỏ hơn bán kính ({radius:G4}).");
                return;
            }
        }
        var result = PipeMiterEngine.Run(lines, radii, thicknesses, 0, true, gap, tolerance, angleTolerance);
        dataAccess.SetDataList(0, result.Pipes);
        dataAccess.SetDataList(1, result.Cutters);
        dataAccess.SetDataList(2, result.Log);
        // Each log line is also shown on the component as a Remark.
        foreach (var message in result.Log)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, message);
        // Counts only the non-null entries in Pipes, so 5 lines with one null pipe shows "4/5
        // pipes".
        Message = $"{result.Pipes.Count(pipe => pipe is not null)}/{lines.Count} pipes";
    }

    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/PipeMiterCutter");

    public override Guid ComponentGuid => new("cbcf2fed-bc5f-4cdf-b1b8-a408f7a0345b");
}
