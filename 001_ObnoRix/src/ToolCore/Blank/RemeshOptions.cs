/*
 * Groups the settings for a remesh run as public fields with defaults; the two angle defaults come
 * from SurfaceReference constants.
 */
namespace ToolCore.Blank
{
    public sealed class RemeshOptions
    {
        public int Iterations = 12;
        public double FeatureAngleDeg = SurfaceReference.DefaultFeatureAngleDeg;
        public double CornerAngleDeg = SurfaceReference.DefaultCornerAngleDeg;
        public bool Adaptive = true;
        public double RelaxWeight = 0.6;
        /// <summary>Giới hạn số đỉnh của lưới khi tách cạnh.</summary>
        public int MaximumVertices = 400000;
        public int PolishPasses = 6;
    }
}
