/*
 * Holds the settings for a blank job as public and internal fields with defaults, and derives
 * variants through With methods. Each With method shallow-copies the whole object with
 * MemberwiseClone and overwrites one or two fields on the copy. The receiver is left unchanged, so
 * chained calls build a new set of options step by step while earlier instances stay valid.
 */
using System;

namespace ToolCore.Blank;

public sealed class BlankJobOptions
{
    /// <summary>
    /// With no initializer, thickness starts at 0 until a caller sets it; every other field without
    /// an initializer likewise starts at its type's default.
    /// </summary>
    public double ThicknessMm;
    public double DevelopableStrainThreshold = 0.001;
    public V3? FormingDirection = null;
    public double StallResidualRatio;
    public int MaxIterations = 60;
    public int StallCheckIteration = 25;
    public double StallThinning = 0.5;
    public double StrainRegularization = 0.001;
    public bool AnchorPunchContact = false;
    public int SmoothingSteps;
    public double SmoothingStart = 0.1;
    public double BlankHolderTensionNPerMm = 0.0;
    public double HolderForceN = 0;
    public double HolderFriction;
    /// <summary>
    /// These defaults are read from values on the check and outline types, so changing those values
    /// changes the defaults here.
    /// </summary>
    public double MaximumBoundaryLogStrain = BoundaryDeformationCheck.DefaultMaximumAbsLogStrain;
    public double DrawbeadNPerMm = 0.0;
    public double OutlineToleranceMm = FlatOutline.DefaultToleranceMm;
    public double OutlineCornerAngleDeg = FlatOutline.DefaultCornerAngleDeg;
    public bool UseLargeSystemExactTangent = true;
    public bool UseProvidedInitialGuess = false;
    public HardeningLaw Hardening;
    public FlcEstimate FlcEstimate = default;
    public bool UseEnergyNewton = true;
    public bool BendingInEnergy = false;
    public bool CheckFlatOverlap = true;
    public Func<TriMesh, V3[]>? CornerNormals = null;
    internal ThroughThickness? Bending = null;
    public V3? RollingDirection = null;
    internal PlanarAnisotropy? Planar = null;
    internal RollingFrame? Frame = null;
    public StampingFace SheetFace;
    public bool CurvedGeometry = true;
    public int BendingPointsPerSegment = 3;
    public bool FreeEdgeCorrection = true;
    internal TriMesh? Reference = null;
    internal ReferenceSurfaceReport? ReferenceReport = null;
    public MultiStepMode MultiStep;
    public double DieRadiusMm = 0.0;

    /// <summary>
    /// The copy is shallow: reference-typed fields such as CornerNormals point to the same objects
    /// as in the original, so mutating those objects affects both copies.
    /// </summary>
    internal BlankJobOptions WithReference(TriMesh reference, ReferenceSurfaceReport report)
    {
        var copy = (BlankJobOptions)MemberwiseClone(); copy.Reference = reference; copy.ReferenceReport = report; return copy;
    }
    internal BlankJobOptions WithPlanar(PlanarAnisotropy planar, RollingFrame frame)
    {
        var copy = (BlankJobOptions)MemberwiseClone(); copy.Planar = planar; copy.Frame = frame; return copy;
    }

    /// <summary>
    /// Passing false on a copy clears a flag set earlier in a chain.
    /// </summary>
    public BlankJobOptions WithProvidedInitialGuess(bool value)
    {
        var copy = (BlankJobOptions)MemberwiseClone(); copy.UseProvidedInitialGuess = value; return copy;
    }

    internal BlankJobOptions WithBending(ThroughThickness bending)
    {
        var copy = (BlankJobOptions)MemberwiseClone(); copy.Bending = bending; return copy;
    }
    public BlankJobOptions WithHardening(HardeningLaw hardening)
    {
        var copy = (BlankJobOptions)MemberwiseClone(); copy.Hardening = hardening; return copy;
    }
    internal BlankJobOptions WithMultiStep(MultiStepMode mode)
    {
        var copy = (BlankJobOptions)MemberwiseClone(); copy.MultiStep = mode; return copy;
    }
}
