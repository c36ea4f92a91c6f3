using Xunit;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using ObnoRix.GH;

namespace ObnoRix.Tests.Ifc;

public class IfcMeshComponentTests
{
    [Fact]
    public void IfcMesh_ReadsTheModelThroughTheWorker()
    {
        var ifc = IfcSamples.Write();
        IfcSamples.InstallWorkerPayload();

        var gated = Host.Solve<IfcMeshComponent>(ifc);
        Assert.NotEmpty(gated.Errors());
        Assert.Empty(gated.Out(0));

        // Behind the licence: the component starts the worker in the background and shows the
        // result on a later solution. It is kept out of a document, so no solution is scheduled
        // by the component's own refreshes while this test solves it.
        var component = new IfcMeshComponent();
        component.Params.Input[0].AddVolatileData(new GH_Path(0), 0, ifc);
        var solve = typeof(IfcMeshComponent).GetMethod("SolveLicensedInstance", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var deadline = DateTime.UtcNow.AddSeconds(60);
        string status;
        do
        {
            Thread.Sleep(100);
            component.SolveWith(access => solve.Invoke(component, new object[] { access }));
            status = ((GH_String)component.Out(2).Single()).Value;
        } while (component.Out(0).Count == 0 && !status.StartsWith("Lỗi") && DateTime.UtcNow < deadline);

        var meshes = component.Out(0).Cast<GH_Mesh>().Select(m => m.Value).ToList();
        Assert.True(meshes.Count == 2, status);
        Assert.Equal(new[] { "IfcWall | Wall A | 2O2Fr$t4X7Zf8NOew3FLOH | Exact", "IfcBuildingElementProxy | Proxy | 1kTvXnbbzCWw8lcMd1dR4o | Exact" },
            component.Out(1).Select(g => ((GH_String)g).Value));
        // The file is in millimetres, as the document: the wall box keeps its size (welded to 8 corners).
        var box = meshes[0].GetBoundingBox(true);
        Assert.Equal((-1000.0, 3000.0, 3000.0), (box.Min.X, box.Max.X, box.Max.Z));
        Assert.Equal(8, meshes[0].Vertices.Count);
        Assert.StartsWith("Hoàn tất 2 mesh/2 product", status);
    }
}
