/*
 * Checks the Grasshopper inputs for center lines, per-line diameters, extension, weld gap and wall
 * thickness. It then halves the diameters into radii and passes everything, with the active
 * document's tolerances, to PipeMiterEngine.Run. Any failed check adds an error and returns before
 * the engine runs, so no outputs are set. The engine's pipes go out as a Brep tree with one branch
 * per input line, and its cutters and log go out as lists. Each log entry is also raised as a
 * warning, and the component message counts the pipes that came back non-null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using ObnoRix.Helps;
using Rhino;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    public sealed class PipeNotchCutter : LicensedGHComponent
    {
        public PipeNotchCutter()
            : base(
                "Pipe Miter (Smart Trim)",
                "PipeMiterSmart",
                "Tạo pipe và trim đầu tự do. Tại nút nối: miter từng nhóm cùng đường kính trước, sau đó khoét nhóm nhỏ theo mặt đã xử lý của nhóm lớn hơn. Có fallback khi cắt thất bại.",
                "ObnoRix", "Tube")
        { }

        protected override void RegisterInputParams(GH_InputParamManager parameters)
        {
            parameters.AddCurveParameter("Center Lines", "L", "Center line mở của các pipe.", GH_ParamAccess.list);
            // With the default of 2.0 and nothing connected, every pipe gets radius 1.0.
            parameters.AddNumberParameter(
                "Diameters",
                "D",
                "ĐƯỜNG KÍNH ống: một giá trị chung hoặc danh sách D[i] ứng với Center Lines[i] trong cùng branch. Bán kính dựng ống = D/2. Định nghĩa cũ từng đặt tên input này là Radius nhưng vẫn nhận đường kính; dữ liệu nhập bằng bán kính cần nhân 2.",
                GH_ParamAccess.list,
                2.0);
            parameters.AddNumberParameter("Extension", "E", "Độ extend tối thiểu trước khi miter; engine tự tăng khi cần.", GH_ParamAccess.item, 10.0);
            parameters.AddNumberParameter(
                "Weld Gap",
                "G",
                "Khe hở chừa cho thợ hàn giữa đầu ống nhánh và mặt ống chạy. 0 = cope sát mặt.",
                GH_ParamAccess.item,
                0.0);
            // Index 3 is Weld Gap only because of the order of the Add calls above, so inserting
            // or reordering inputs would make a different input optional.
            parameters[3].Optional = true;
            parameters.AddNumberParameter(
                "Wall Thickness",
                "W",
                "BỀ DÀY THÀNH ống, đánh index giống Diameters: một giá trị chung hoặc một giá trị cho từng Center Line. Bỏ trống hoặc 0 = ống đặc.",
                GH_ParamAccess.list);
            // When Wall Thickness is left empty, walls stays an empty list and passes the count
            // check below as the solid-pipe case.
            parameters[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager parameters)
        {
            parameters.AddBrepParameter("Final Pipes", "P", "Pipe đã miter/trim; một branch cho mỗi input.", GH_ParamAccess.tree);
            parameters.AddSurfaceParameter("Cutters", "C", "Mặt phẳng trim/miter và mặt ống chính dùng để cope.", GH_ParamAccess.list);
            parameters.AddTextParameter("Log", "L", "Cảnh báo hình học và fallback.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess dataAccess)
        {
            var lines = new List<Curve>();
            var walls = new List<double>();
            var diameters = new List<double>();
            double extension = 10.0;
            double weldGap = 0.0;

            if (!dataAccess.GetDataList(0, lines) || lines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Center Lines đang rỗng.");
                return;
            }
            if (!dataAccess.GetDataList(1, diameters) || diameters.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameters đang rỗng.");
                return;
            }
            // One diameter is broadcast to every line; otherwise diameters match lines by index.
            // For example, three lines with two diameters is rejected.
            if (diameters.Count != 1 && diameters.Count != lines.Count)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"Diameters cần 1 đường kính chung hoặc đúng {lines.Count} đường kính theo index Center Lines; hiện có {diameters.Count}.");
                return;
            }

            dataAccess.GetData(2, ref extension);
            // Weld Gap is optional, so if no value arrives weldGap keeps its 0.0 initializer.
            dataAccess.GetData(3, ref weldGap);
            dataAccess.GetDataList(4, walls);

            // Without an active document, 0.001 and one degree stand in as tolerances.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            double angleTolerance = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? RhinoMath.ToRadians(1.0);
            var radii = diameters.Select(diameter => diameter * 0.5).ToList();
            for (int i = 0; i < radii.Count; i++)
            {
                // NaN, infinity and radii no larger than the tolerance are rejected. For example,
                // D = 0.002 with tolerance 0.001 gives r = 0.001, which fails because of <=.
                if (!double.IsFinite(radii[i]) || radii[i] <= tolerance)
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Error,
                        $"Diameters[{i}] phải là số hữu hạn và D/2 phải lớn hơn document tolerance ({tolerance:G4}).");
                    return;
                }
            }
            if (!double.IsFinite(extension) || extension < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Extension phải là số không âm.");
                return;
            }
            if (!double.IsFinite(weldGap) || weldGap < 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Weld Gap phải là số không âm.");
                return;
            }

            // The gap is checked against the smallest radius of all pipes, not each pipe's own.
            // For example, D = {4, 10} gives a smallest radius of 2, so a gap of 2 is rejected
            // even for the larger pipe.
            double smallestRadius = radii.Min();
            if (weldGap >= smallestRadius)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"Weld Gap ({weldGap:G4}) phải nhỏ hơn bán kính nhỏ nhất ({smallestRadius:G4}).");
                return;
            }

            // Zero values means solid pipes, one value is shared by all lines, and otherwise there
            // is one value per line.
            if (walls.Count != 0 && walls.Count != 1 && walls.Count != lines.Count)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    $"Wall Thickness cần 1 giá trị chung hoặc đúng {lines.Count} giá trị theo index Center Lines; hiện có {walls.Count}.");
                return;
            }

            for (int i = 0; i < walls.Count; i++)
            {
                if (!double.IsFinite(walls[i]) || walls[i] < 0.0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Wall Thickness[{i}] phải là số không âm.");
                    return;
                }
                // A shared wall applies to every pipe, so it must fit inside the thinnest one. A
                // per-line wall is checked against its own radius, and Math.Min keeps the index in
                // range when one diameter is shared: with three walls and a single radius, each
                // wall is checked against radii[0].
                double pipeRadius = walls.Count == 1 ? smallestRadius : radii[Math.Min(i, radii.Count - 1)];
                // A wall of exactly 0 skips the check because it means a solid pipe.
                if (walls[i] > 0.0 && walls[i] >= pipeRadius)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Wall Thickness[{i}] ({walls[i]:G4}) phải nhỏ hơn bán kính ({pipeRadius:G4}).");
                    return;
                }
            }

            // The engine lengthens lines past Extension itself when a member needs it; ends that no
            // joint or cope completes are trimmed square at the line's end.
            var result = PipeMiterEngine.Run(
                lines,
                radii,
                walls,
                extension,
                trimFreeEnds: true,
                weldGap: weldGap,
                tolerance: tolerance,
                angleTolerance: angleTolerance);

            WriteTree(dataAccess, result.Pipes);
            dataAccess.SetDataList(1, result.Cutters);
            dataAccess.SetDataList(2, result.Log);
            foreach (string message in result.Log)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            // Null entries are pipes the engine could not build. For example, one failure among
            // five lines shows "4/5 pipes".
            Message = $"{result.Pipes.FindAll(pipe => pipe != null).Count}/{lines.Count} pipes";
        }

        private void WriteTree(IGH_DataAccess dataAccess, IReadOnlyList<Brep?> pipes)
        {
            // If any input carries more than one branch, pipe i goes under input 0's target path
            // with i appended. For example, target {0;2} and pipe 3 give {0;2;3}. Otherwise the
            // path is simply {i}.
            bool isNested = Params.Input.Any(param => param.VolatileData.PathCount > 1);
            GH_Path sourcePath = dataAccess.ParameterTargetPath(0);
            var tree = new Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Brep>();
            for (int i = 0; i < pipes.Count; i++)
            {
                GH_Path path = isNested ? sourcePath.AppendElement(i) : new GH_Path(i);
                // EnsurePath creates the branch even for a null pipe, so branch index always lines
                // up with center-line index.
                tree.EnsurePath(path);
                if (pipes[i] != null)
                    tree.Append(new Grasshopper.Kernel.Types.GH_Brep(pipes[i]!), path);
            }
            dataAccess.SetDataTree(0, tree);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/PipeNotchCutter");

        public override Guid ComponentGuid => new("44F1C707-0DC9-41BF-B706-8FFF6408F3EE");
    }
}
