/*
 * Holds a solver run's outcome as public mutable fields: convergence, iteration and step counters,
 * residual norms, direct and energy-Newton statistics, free-edge results, a message and a trace.
 */
using System.Collections.Generic;

namespace ToolCore.Blank;

public sealed class SolveReport
{
    public bool Converged;
    public int Iterations;
    public int FullDofCount;
    public int FreeDofCount;
    public double ResidualNorm;
    public double InitialResidualNorm;
    public int DampingRaises;
    public int ResidualDescentSteps;
    public int GaussNewtonSteps;
    public bool StalledEarly;
    public int BlockPreconditionerRestarts;
    public int NormalDirectRestarts;
    public int NormalDirectApplications;
    public int NormalDirectBandedApplications;
    public double NormalDirectMaxShift;
    public int NormalDirectMaxBandwidth;
    public bool UsedLargeSystemExactTangent;
    public bool UsedEnergyNewton;
    public int EnergyNewtonIterations;
    public int EnergyNewtonShifts;
    public bool EnergyNewtonFellBack;
    public bool EnergyNewtonPositiveDefinite;
    public int EnergyNewtonFullOperatorSteps;
    public bool FreeEdgeApplied;
    public int FreeEdgeIterations;
    public int FreeEdgeEdges;
    public double FreeEdgeAreaChange;
    /// <summary>
    /// Starts empty, as Message does, so formatting needs no null check.
    /// </summary>
    public string FreeEdge = "";
    public double RelativeTolerance;
    public string Message = "";
    /// <summary>
    /// Created empty with each report so lines can be appended at once.
    /// </summary>
    public List<string> Trace = new();
}
