
namespace ToolCore.Blank;

/// <summary>
/// Outcome of one conjugate-gradient solve.
/// </summary>
public struct CgResult
{
    public bool Converged;
    public int Iterations;
    public double Residual;
    /// <summary>
    /// When set, the iteration met a direction the operator does not treat as positive definite, so
    /// the residual may not mean convergence.
    /// </summary>
    public bool NegativeCurvature; // a negative or near-zero p.A p was met
    public bool NormalDirectUsed;
    public bool NormalDirectBanded;
    /// <summary>
    /// Shift added for the direct solve; zero means none was applied.
    /// </summary>
    public double NormalDirectShift;
    public int NormalDirectBandwidth;
}
