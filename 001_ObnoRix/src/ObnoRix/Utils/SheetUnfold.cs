/*
 * Plain data holders for a sheet-metal unfold: a request with the part, thickness, bend rules and
 * options, one record per bend, and an outcome with the flat result and its messages. Apart from
 * field defaults, the only logic is the bend label text and the outcome's success check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObnoRix.Utils.MetalDesign;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    // ---------------------------------------------------------------- request / result
    public sealed class SheetUnfoldRequest
    {
        public Brep Part;
        public double Thickness;
        /// <summary>
        /// The default K-factor of 0.5 puts the neutral axis at mid-thickness.
        /// </summary>
        public double KFactor = 0.5;
        public SheetBendRule Rule;
        public int Material;
        /// <summary>
        /// Point3d.Unset rather than the origin keeps an unset value apart from a real pick at
        /// (0,0,0).
        /// </summary>
        public Point3d FixedPoint = Point3d.Unset;
        public string ProfileMaterial = "";
        public MetalDesign.SmProfileHandle Profile;
        public List<Curve> MapCurves = new();
        public bool SimplifyBends;
        public bool CornerTreatment;
        public SheetPlacement Placement;
        public Plane Target = Plane.WorldXY;

        /// <summary>Source-unit→mm factor of the source Rhino document.</summary>
        public double UnitToMm = 1.0;
        /// <summary>Tolerance of the source document in its original unit.</summary>
        public double ModelTolerance = 0.001;
        public string UnitName = "mm";

        /// <summary>Bend allowance pinned to ONE value for EVERY bend (mm). NaN = per-bend rule.</summary>
        public double BendValue = double.NaN;
        public bool ExcludeForms = true;
        /// <summary>Extra user picks to exclude.</summary>
        public List<Point3d> ExcludeFaces = new();
        public List<Curve> CutCurves = new();
        /// <summary>Grain direction in MODEL coordinates. Vector3d.Unset = not given.</summary>
        public Vector3d Grain = Vector3d.Unset;
    }

    public sealed class SheetBend
    {
        public int Index;
        public string RuleNote = "";
        public bool Sharp;
        public double AngleDeg;
        public double InsideRadiusMm;
        public double KFactor = double.NaN;
        public double KegakiMm = double.NaN;
        public string RuleId = "";
        public double AllowanceMm;
        public double DeductionMm;
        public bool Up;
        public Curve Line;                // the picked bend axis in MODEL space

        public SmProvenance Provenance;

        /// <summary>
        /// Both radii start as NaN, and Conical checks only the start radius, so setting
        /// InsideRadiusStartMm alone is enough to mark a bend conical.
        /// </summary>
        public double InsideRadiusStartMm = double.NaN, InsideRadiusEndMm = double.NaN;
        public double WidthStartMm = double.NaN, WidthEndMm = double.NaN;
        public bool MissingReliefAtStart, MissingReliefAtEnd;
        public bool Conical => double.IsFinite(InsideRadiusStartMm);

        public Curve Region;
        internal List<Point3d> ReliefProbesStart, ReliefProbesEnd;

        /// <summary>
        /// The number is Index + 1, so Index 0 shows as B1. Sharp replaces the radius text, conical
        /// bends show a start…end range, and the trailing part shows kegaki when KegakiMm is a
        /// number and the K-factor otherwise. A NaN DeductionMm is rewritten by matching the text
        /// "BD NaN", which works only when the culture formats NaN that way.
        /// </summary>
        public string Label(CultureInfo ci) =>
            string.Format(ci, "B{0}: {1} {2:0.##}° · {3} · BA {4:0.###} · BD {5:0.###}",
                Index + 1,
                Up ? "LÊN" : "XUỐNG",
                AngleDeg,
                Sharp ? "góc sắc"
                      : (Conical
                        ? string.Format(ci, "NÓN R trong {0:0.###}…{1:0.###}", InsideRadiusStartMm, InsideRadiusEndMm)
                        : string.Format(ci, "R trong {0:0.###}", InsideRadiusMm)),
                AllowanceMm, DeductionMm).Replace("BD NaN", "BD — (mép gấp)") +
            $"{(double.IsNaN(KegakiMm) ? string.Format(ci, " · K {0:0.###}", KFactor) : string.Format(ci, " · kegaki {0:0.##}", KegakiMm))}{(RuleId.Length > 0 ? " · luật " + RuleId : "")}";
    }

    public sealed class SheetUnfoldOutcome
    {
        public double ThicknessMm;
        public double MeasuredThicknessMm;
        public double FlatAreaMm2;
        public int SkinFaceCount;
        public int CutsApplied;
        public int CornersTreated;
        public double CornerAddedAreaMm2;
        public string ProfileMaterialId = "";
        public List<Curve> Forms = new(); public List<string> FormNotes = new();
        public Brep Flat;
        public List<Curve> Outline = new();
        public List<SheetBend> Bends = new();
        public Plane FlatPlane = Plane.WorldXY;
        public Vector3d GrainFlat = Vector3d.Unset;
        public List<List<Curve>> MappedCurves = new();
        public string Report = "";
        public List<(SheetMessageLevel Level, string Text)> Messages = new();
        /// <summary>
        /// Ok needs a Flat brep and no Error-level message, so warnings alone do not make an
        /// outcome fail.
        /// </summary>
        public bool Ok => Flat != null && !Messages.Any(m => m.Level == SheetMessageLevel.Error);
    }
}
