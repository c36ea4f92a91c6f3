/*
 * Plain data types for a sheet-nesting job expressed in Rhino geometry: a request holding parts,
 * sizes, remnants and solver settings, and a result holding per-part placements, per-sheet details
 * and diagnostic lists. They hold no logic beyond one constructor and the Ok property. The field
 * initialisers here therefore are the values a consumer sees whenever the caller leaves a field
 * unset, and every list starts empty rather than null.
 */
using System.Collections.Generic;

namespace ObnoRix.Utils.Nesting
{
    public sealed class SheetNestPart
    {
        public string Id = "";
        /// <summary>
        /// Defaults to one copy of each part.
        /// </summary>
        public int Quantity = 1;
        public Rhino.Geometry.Curve Outer;
        public List<Rhino.Geometry.Curve> Holes = new List<Rhino.Geometry.Curve>();
        public string Rotation;
        public List<Rhino.Geometry.GeometryBase> Geometry = new List<Rhino.Geometry.GeometryBase>();
    }

    public sealed class SheetStock
    {
        public double Width, Height;
        public int Count = 1;
        public string Label = "";

        public SheetStock() { }
        /// <summary>
        /// A null label becomes empty, so Label is never null after this constructor.
        /// </summary>
        public SheetStock(double width, double height, int count, string label)
        {
            Width = width; Height = height; Count = count; Label = label ?? "";
        }
    }

    public sealed class SheetNestRequest
    {
        public List<SheetNestPart> Parts = new List<SheetNestPart>();
        public List<SheetStock> Remnants = new List<SheetStock>();
        public List<SheetStock> Sizes = new List<SheetStock>();

        public double MinOffcutMm = 50;

        public double SheetWidth = 3000;
        public double SheetHeight = 1500;
        public double Margin = 10;
        public double Kerf = 0.2;
        public double Spacing = 2;
        public string Rotation = "90";
        public string Mode = "fast";
        /// <summary>
        /// NaN is the default, so readers must test it with double.IsNaN, because every ordinary
        /// comparison with NaN is false.
        /// </summary>
        public double TimeBudgetSeconds = double.NaN;
        public bool HoleNesting = true;

        public string RemnantAxis = "y";

        /// <summary>
        /// Defaults to the world XY plane.
        /// </summary>
        public Rhino.Geometry.Plane Target = Rhino.Geometry.Plane.WorldXY;
        /// <summary>
        /// Defaults to NaN like TimeBudgetSeconds, so it needs the same double.IsNaN test.
        /// </summary>
        public double SheetGap = double.NaN;
        public double UnitToMm = 1; public double Tolerance = 0.001;
        public double ChordMm = 0.02;

        public string CacheDir;
    }

    public sealed class SheetNestPlacement
    {
        public int Part, Sheet;
        public double AngleDeg, X, Y;
        /// <summary>
        /// Defaults to the identity, so a placement whose transform is never set leaves geometry
        /// where it is.
        /// </summary>
        public Rhino.Geometry.Transform Xform = Rhino.Geometry.Transform.Identity;
        public int? InHoleOf;
    }

    public sealed class SheetNestSheet
    {
        public double Width, Height;
        public bool Remnant;
        public Rhino.Geometry.Rectangle3d Frame;
        public double PartArea;
        public bool HasOffcut; public Rhino.Geometry.Rectangle3d Offcut;
        public string Label = "";
    }

    public sealed class SheetNestResult
    {
        public int SheetCount;
        public double SheetEquivalents;
        public double Utilization;
        public double Seconds;
        public double StockArea, PartArea;
        public bool Valid;
        public bool Complete;
        /// <summary>
        /// Needs both an empty Error and Valid set to true; because Error starts as "" and Valid
        /// starts false, a fresh result is not Ok.
        /// </summary>
        public bool Ok => Error.Length == 0 && Valid;
        public List<SheetNestPlacement> Placements = new List<SheetNestPlacement>();
        public List<Rhino.Geometry.Rectangle3d> Sheets = new List<Rhino.Geometry.Rectangle3d>();
        public List<SheetNestSheet> SheetList = new List<SheetNestSheet>();
        public List<Rhino.Geometry.Rectangle3d> Offcuts = new List<Rhino.Geometry.Rectangle3d>();
        public List<string> Notes = new List<string>();
        public List<string> Unplaced = new List<string>();
        public List<string> Issues = new List<string>();
        public string Solver = "", Error = "", Report = "";
        /// <summary>
        /// Each entry pairs an outer point ring with its list of hole rings; because the field is
        /// internal, only this assembly fills or reads it.
        /// </summary>
        internal List<(List<Rhino.Geometry.Point2d> Outer, List<List<Rhino.Geometry.Point2d>> Holes)> Rings = new List<(List<Rhino.Geometry.Point2d>, List<List<Rhino.Geometry.Point2d>>)>();
    }
}
