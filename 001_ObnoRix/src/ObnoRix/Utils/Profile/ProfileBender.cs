/*
 * Plain data holders for bending a profile section along a curve. A request carries the path, the
 * section and the bend settings. A result gathers the straight blank, the folded parts, the
 * per-notch and per-bend records, warnings and an error text. Beyond two derived properties, the
 * types hold no logic.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils.Profile;

public sealed class ProfileBendRequest
{
    public Curve Path;
    public ProfileSection Section;
    public ProfileReference Reference;
    public ProfileArcMode ArcMode;
    public double HingeRadius;
    public double WeldGap;
    public double ReliefDiameter;
    public double NeutralOffset;
    public double SpringbackPercent;
    public double RadiusGrowthPercent;
    /// <summary>
    /// Up defaults to Vector3d.Unset and HingeDepth to NaN, so a value left unsupplied stays
    /// distinguishable from zero.
    /// </summary>
    public Vector3d Up = Vector3d.Unset;
    public double MaxNotchAngleDeg = 10.0;
    public double HingeDepth = double.NaN;
    /// <summary>
    /// K in the allowance formula on ProfileNotch; with the default 0.5, θ = π/2, R = 2 and T = 1
    /// give BA ≈ 1.571·2.5 ≈ 3.93.
    /// </summary>
    public double KFactor = 0.5;
    public bool BuildFolded = true;
    public List<Brep> Cutters = new();        // additional cutters
    public bool BuildEnvelope = true;
    public double Tolerance = 1e-3;
    public double UnitToMm = 1.0;
}

public sealed class ProfileNotch
{
    public int Index;
    public double S1,S2;          // stations of the slot edges
    /// <summary>
    /// Midpoint of the two slot edges, e.g. S1 = 100 and S2 = 110 give 105.
    /// </summary>
    public double Station => 0.5*(S1+S2);
    public double AngleDeg;
    public string Side = "";
    public double Allowance;      // bend allowance BA = θ·(R + KT)
    public double Deduction;      // BD = 2·(R+T)·tan(θ/2) − BA
    public double Opening;
    public Curve Outline;         // the notch blank's own outline
}

public sealed class ProfileBenderBend
{
    public double StartStation;
    public double EndStation;
    public double AngleDeg;
    public double CentreRadius;
    public double FormedRadius;
}

public sealed class ProfileBendResult
{
    public Brep? Straight;
    public List<Brep> FoldedParts = new();
    public double FoldOverlap = double.NaN;
    public int FoldSamples;
    public double CutLength;
    public int CuttersApplied;
    public double MaxArcDeviation;
    public ProfileSection Section;
    /// <summary>
    /// True only when a straight blank exists and Error is empty; warnings alone leave it true.
    /// </summary>
    public bool Ok => Straight != null && Error.Length == 0;
    public List<ProfileNotch> Notches = new();
    public List<ProfileBenderBend> Bends = new();
    public List<Curve> Marks = new();
    public List<(double,double,double)> Lra = new();
    public List<double> SetAngles = new();
    public List<Brep> Envelope = new();
    public double MaxFoldDeviation = double.NaN;
    public List<string> Warnings = new();
    public string Error = "";
    public string Report = "";
    public Transform StraightToDesign = Transform.Identity;
}
