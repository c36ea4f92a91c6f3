using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>The solver-ready mesh made from a CAD mesh, with what was done to it.</summary>
    public sealed class MeshPipelineResult
    {
        public bool Ok;
        public string Failure = "";
        /// <summary>The CAD mesh the pipeline started from.</summary>
        public TriMesh CadMesh;
        /// <summary>The remeshed (and, with an exact surface, snapped) mesh for the solver.</summary>
        public TriMesh Mesh;
        public bool GoodForSolver;
        public MeshQualityReport Quality = new MeshQualityReport();
        public SurfaceSnapReport SurfaceSnap = new SurfaceSnapReport();
    }

    /// <summary>
    /// Prepares a CAD mesh for the solvers: isotropic remesh to the policy, snap of the new nodes
    /// back onto the exact CAD surface, topology check and quality verdict.
    /// </summary>
    public static class MeshPipeline
    {
        /// <summary>The reference (CAD) mesh is tessellated four times tighter than the solve mesh.</summary>
        public const double ReferenceChordFactor = 0.25;

        public static double ReferenceChordTolerance(MeshPolicy policy)
        {
            return policy.ChordToleranceMm * ReferenceChordFactor;
        }

        public static MeshPipelineResult Prepare(TriMesh cadMesh, MeshPolicy policy, RemeshOptions options,
            IReadOnlyList<IFeatureCurveReference> exactFeatureCurves, IExactSurfaceReference exactSurface)
        {
            var result = new MeshPipelineResult { CadMesh = cadMesh };
            if (cadMesh == null || cadMesh.TriangleCount == 0)
            {
                result.Failure = "Lưới rỗng.";
                return result;
            }
            if (!policy.IsValid)
            {
                result.Failure = "Chính sách chia lưới không hợp lệ.";
                return result;
            }

            RemeshResult remesh;
            try
            {
                remesh = IsotropicRemesher.Run(cadMesh, policy, options, exactFeatureCurves);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                result.Failure = "Không chia lại được lưới: " + ex.Message;
                return result;
            }
            if (remesh.Mesh == null || remesh.Mesh.TriangleCount == 0)
            {
                result.Failure = "Chia lại lưới không còn tam giác nào.";
                return result;
            }

            TriMesh mesh = SurfaceSnap.Apply(remesh.Mesh, exactSurface, policy, out SurfaceSnapReport snap);
            result.SurfaceSnap = snap;

            MeshCheck check = MeshValidation.Check(mesh);
            if (!check.CanUnfold)
            {
                result.Failure = check.Message;
                result.Mesh = mesh;
                return result;
            }

            result.Mesh = mesh;
            result.Quality = MeshQuality.Measure(mesh);
            result.GoodForSolver = result.Quality.GoodForSolver;
            result.Ok = true;
            return result;
        }
    }
}
