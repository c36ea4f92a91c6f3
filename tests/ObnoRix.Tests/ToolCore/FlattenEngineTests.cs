/*
 * Tests the surface flattener and the mesh-cut tools on the shared test meshes. A developable
 * cylinder patch must unroll with unchanged edge lengths, a dome must report strain and a closed
 * mesh must be refused. The seam test chains MeshCut calls: it opens a welded tube, feeds the
 * opened mesh back in, and cuts along two generators to split the tube in two.
 */
using ToolCore.Blank;
using Xunit;

namespace ObnoRix.Tests.ToolCore;

public class FlattenEngineTests
{
    [Fact]
    public void Flatten_CylinderPatch_KeepsEdgeLengths()
    {
        TriMesh patch = ToolCoreMeshes.Cylinder();
        SurfaceFlattenResult result = SurfaceFlattener.Run(patch, new SurfaceFlattenOptions());
        Assert.True(result.Trustworthy, result.Blank.FailureReason);
        Assert.True(result.Developable);
        // Run leaves the flat coordinates in patch.Flat, which this loop reads; every triangle
        // edge must keep its 3D length to six decimals.
        foreach (Tri t in patch.Triangles)
            foreach (var (a, b) in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
                Assert.Equal((patch.Final[b] - patch.Final[a]).Length, (patch.Flat[b] - patch.Flat[a]).Length, 6);
        Assert.Single(result.Blank.Boundaries);
    }

    [Fact]
    public void Flatten_Dome_ReportsStrain()
    {
        SurfaceFlattenResult result = SurfaceFlattener.Run(ToolCoreMeshes.Dome(), new SurfaceFlattenOptions());
        Assert.False(result.Developable);
        Assert.True(result.AreaOverLimitPercent > 0 && result.MaxStretchPercent > 1);
    }

    [Fact]
    public void Flatten_ClosedMesh_IsRefused()
    {
        // In this tetrahedron every edge is shared by two faces, so it has no boundary to lay flat
        // from.
        var tetra = new TriMesh(new[] { new V3(0, 0, 0), new V3(10, 0, 0), new V3(0, 10, 0), new V3(0, 0, 10) },
            new[] { new Tri(0, 2, 1), new Tri(0, 1, 3), new Tri(1, 2, 3), new Tri(0, 3, 2) });
        SurfaceFlattenResult result = SurfaceFlattener.Run(tetra, new SurfaceFlattenOptions());
        Assert.False(result.Trustworthy);
    }

    // A shallow dome is over the limit with the user's options but not with the relaxed screening
    // ones: a cut is still searched for, and found.
    [Fact]
    public void CutSuggestion_OnShallowDome_SuggestsACut()
    {
        var options = new SurfaceFlattenOptions { StrainLimit = 0.01, PreserveCorners = true };
        // Dome(60, 15) is a 15° cap of radius 60, much shallower than the 40° default.
        CutSuggestionResult result = CutSuggestion.Run(ToolCoreMeshes.Dome(60, 15), options, 4);
        Assert.True(result.Before.AreaOverLimitPercent > CutSuggestion.GoalAreaPercent);
        Assert.NotEmpty(result.Paths);
        Assert.True(result.Reached);
    }

    [Fact]
    public void SeamCut_OpensATubeAndSplitsAlongACut()
    {
        TriMesh tube = ToolCoreMeshes.Cylinder(sweepDeg: 360, nu: 16, nv: 4);
        var seam = new List<V3> { new V3(0, 0, 0), new V3(0, 40, 0) };
        var report = new MeshCutReport();
        // The tube's column 0 lies at x = 0, z = 0 for y from 0 to 40, exactly on this seam
        // polyline.
        TriMesh open = MeshCut.CutSeamIfNeeded(tube, seam, 1e-3, 1e-2, out SeamDecision decision, report);
        Assert.Equal(SeamDecision.CutConnectsBoundaries, decision);
        // Opening the seam duplicates the nv + 1 = 5 nodes on it, so the node count rises by 5.
        Assert.Equal(tube.NodeCount + 5, open.NodeCount);
        // Coverage 1.0 means the whole first seam polyline was matched to mesh edges.
        Assert.Equal(1.0, report.Coverage(0), 6);
        Assert.True(SurfaceFlattener.Run(open, new SurfaceFlattenOptions()).Developable);

        MeshCut.CutSeamIfNeeded(open, seam, 1e-3, 1e-2, out decision, null);
        Assert.Equal(SeamDecision.NotNeeded, decision);                       // already open there
        // The tube spans x from −50 to 50, so a line at x = 500 finds no edges.
        MeshCut.CutSeamIfNeeded(tube, new List<V3> { new V3(500, 0, 0), new V3(500, 1, 0) }, 1e-3, 1e-2, out decision, null);
        Assert.Equal(SeamDecision.NotFound, decision);

        // A second cut along the opposite generator splits the tube in two halves.
        var both = MeshCut.MarkEdgesAlong(tube, new List<IList<V3>> { seam, new List<V3> { new V3(0, 0, 100), new V3(0, 40, 100) } }, 1e-3, 1e-2, null);
        // The second seam is column 8 of 16 (angle π), where x = 50·sin π ≈ 0 and z = 2r = 100.
        // Cutting both seams leaves two separate components.
        Assert.Equal(2, MeshCut.SplitComponents(MeshCut.Cut(tube, both)).Count);
    }
}
