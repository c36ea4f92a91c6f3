using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ObnoRix.Helps;

namespace ObnoRix.GH
{
    /// <summary>
    /// Bisector Plane from 2 Curves
    /// ---------------------------
    /// - Inputs accept any RhinoCommon Curve (Line, PolyLine, NurbsCurve, ...).
    /// - Works in 3D. Needs at least one point intersection; with several, the one whose
    ///   normalized parameters match best is used and a warning is raised.
    /// - Sign conventions:
    ///     • X-axis of output Plane = bisector direction (u) — selectable Internal/External.
    ///     • Z-axis of output Plane = normal n = ±(tA × tB), sign chosen so the first
    ///       non-negligible component of (Z, Y, X) is positive.
    ///     • Y-axis = n × u.
    /// - Angle range: [0°, 180°]. 0°/180° (parallel or coincident tangents) → plane undefined.
    /// - Tangents are unitized and oriented towards a point slightly further along each curve.
    /// </summary>
    public class BisectorPlaneByTwoCurves : ObnoRix.Helps.LicensedGHComponent
    {
        /// <summary>Threshold on cross product to decide parallel tangents (sin(θ) of ~ tiny).</summary>
        private const double ParallelSinTolerance = 1e-9;

        public BisectorPlaneByTwoCurves()
            : base(
                name: "Bisector Plane by 2 Curves",
                nickname: "BisectPlane",
                description: "Tạo mặt phẳng phân giác giữa 2 Curve/Line giao nhau tại 1 điểm. "
                           + "X-axis = hướng phân giác, Z-axis = pháp tuyến (t1 × t2).",
                category: "ObnoRix",
                subcategory: "Geometry") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curve A", "A", "Đường thứ nhất (Line/Curve).", GH_ParamAccess.item);
            p.AddCurveParameter("Curve B", "B", "Đường thứ hai (Line/Curve).", GH_ParamAccess.item);
            p.AddBooleanParameter("Internal", "Int",
                "Phân giác bên trong (true) hay bên ngoài (false).", GH_ParamAccess.item, true);
            p.AddNumberParameter("Tolerance", "Tol",
                "Dung sai hình học.", GH_ParamAccess.item, 1e-6);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddPlaneParameter("Bisector Plane",  "P",  "Mặt phẳng phân giác.", GH_ParamAccess.item);
            p.AddPointParameter("Intersection Point", "X", "Điểm giao duy nhất giữa 2 curve.", GH_ParamAccess.item);
            p.AddVectorParameter("Tangent A", "tA",
                "Tiếp tuyến tại điểm giao trên Curve A (đã chuẩn hoá).", GH_ParamAccess.item);
            p.AddVectorParameter("Tangent B", "tB",
                "Tiếp tuyến tại điểm giao trên Curve B (đã chuẩn hoá).", GH_ParamAccess.item);
            p.AddVectorParameter("Bisector Dir", "u",
                "Vector phân giác (đã chuẩn hoá).", GH_ParamAccess.item);
            p.AddVectorParameter("Normal", "n",
                "Pháp tuyến mặt phẳng (tA × tB).", GH_ParamAccess.item);
            p.AddNumberParameter("Angle (deg)", "∠°",
                "Góc giữa 2 tiếp tuyến (0..180°).", GH_ParamAccess.item);
            p.AddTextParameter("Status", "S", "Thông tin chẩn đoán/nhật ký.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            Curve? a = null, b = null;
            bool internalMode = true;
            double tol = 1e-6;

            if (!da.GetData(0, ref a) || a == null || !a.IsValid)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve A không hợp lệ."); return; }
            if (!da.GetData(1, ref b) || b == null || !b.IsValid)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve B không hợp lệ."); return; }
            // Unconnected optional inputs fall back to their registered defaults.
            if (!da.GetData(2, ref internalMode)) internalMode = true;
            if (!da.GetData(3, ref tol)) tol = 1e-6;
            // Zero or negative tolerances are raised to RhinoMath.ZeroTolerance before any
            // geometry call.
            if (tol < RhinoMath.ZeroTolerance) tol = RhinoMath.ZeroTolerance;

            var diag = "";

            // ---- 1. Find intersection --------------------------------------------------------
            var sol = TryGetSingleIntersection(a, b, tol, out var X, out var ta, out var tb, out var msg);
            if (!sol)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                SetEmpty(da, msg);
                return;
            }
            // A non-empty message on success only comes from multiple intersection points.
            if (!string.IsNullOrEmpty(msg))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg);

            diag += $"Intersection at {FormatPt(X)}.\n";

            // ---- 2. Tangents (forward-directed, normalized) ----------------------------------
            if (!TryGetForwardUnitTangent(a, ta, X, out var tA, tol))
            {
                var err = "Không lấy được tiếp tuyến hợp lệ trên Curve A.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                // The status keeps the intersection line already gathered in diag, so the point is
                // still reported in the message.
                SetEmpty(da, diag + err); return;
            }
            if (!TryGetForwardUnitTangent(b, tb, X, out var tB, tol))
            {
                var err = "Không lấy được tiếp tuyến hợp lệ trên Curve B.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                SetEmpty(da, diag + err); return;
            }

            // ---- 3. Normal & bisector --------------------------------------------------------
            var n = Vector3d.CrossProduct(tA, tB);                     // t1 × t2
            // With unit tangents |tA × tB| = sin θ, so this rejects angles within about 1e-9 rad
            // of 0° or 180°.
            if (!(n.Length > ParallelSinTolerance) || !n.Unitize())
            {
                var err = "Hai tiếp tuyến gần như song song/trùng → không xác định được mặt phẳng phân giác.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                SetEmpty(da, diag + err); return;
            }

            // Resolve global sign so the result is deterministic across runs:
            // the first non-negligible component (Z, then Y, then X) must be positive.
            {
                // n is unit length here. For example, n = (0, 0, -1) is flipped to (0, 0, 1), and
                // n = (0, -0.6, 0) is flipped to (0, 0.6, 0). This keeps the plane side stable
                // whichever curve direction the inputs have.
                double axis = Math.Abs(n.Z) > ParallelSinTolerance ? n.Z :
                              Math.Abs(n.Y) > ParallelSinTolerance ? n.Y : n.X;
                if (axis < 0) n = -n;
            }

            // Internal mode uses the sum and external mode the difference. For example, tA = (1,
            // 0, 0) and tB = (0, 1, 0) give internal (1, 1, 0)/√2 and external (1, -1, 0)/√2.
            var u = internalMode ? (tA + tB) : (tA - tB);
            if (u.Length <= ParallelSinTolerance || !u.Unitize())
            {
                // If the chosen combination collapses, the other one is used. It is perpendicular
                // to the collapsed one, because (tA + tB)·(tA − tB) = 0 for unit tangents.
                var alt = internalMode ? (tA - tB) : (tA + tB);
                if (alt.Length <= ParallelSinTolerance || !alt.Unitize())
                {
                    // both gone → fall back to the tangent rotated a quarter turn about n
                    alt = tA; alt.Rotate(Math.PI / 2, n); alt.Unitize();
                }
                u = alt;
            }

            // Ensure u points along the bisector in the chosen mode
            if (internalMode && (Vector3d.Multiply(u, tA) < 0 || Vector3d.Multiply(u, tB) < 0))
                u = -u;

            // ---- 4. Build Plane: X = u, Z = n, Y = n × u ------------------------------------
            var plane = new Plane(X, u, Vector3d.CrossProduct(n, u));
            if (!plane.IsValid)
            {
                var err = "Plane tạo ra không hợp lệ.";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                SetEmpty(da, diag + err); return;
            }

            // VectorAngle returns radians in [0, π]. Converted to degrees this gives the [0°,
            // 180°] range. Values near either end never reach this line.
            var ang = Vector3d.VectorAngle(tA, tB) * 180.0 / Math.PI;
            diag += $"Angle = {ang:0.###} deg. Mode = {(internalMode ? "Internal" : "External")}.\n" +
                    $"u·tA={Vector3d.Multiply(u, tA):0.###}, u·tB={Vector3d.Multiply(u, tB):0.###}.";

            da.SetData(0, plane);
            da.SetData(1, X);
            da.SetData(2, tA);
            da.SetData(3, tB);
            da.SetData(4, u);
            da.SetData(5, n);
            da.SetData(6, ang);
            da.SetData(7, diag);
        }

        // =====================================================================================
        // Helpers
        // =====================================================================================

        private static void SetEmpty(IGH_DataAccess da, string status)
        {
            // Only the Status output is filled on failure. Outputs 0 to 6 stay empty, so
            // downstream components receive nulls.
            da.SetData(7, status);
            // outputs 0..6 left blank intentionally
        }

        /// <summary>
        /// Lấy 1 giao điểm giữa 2 curve bằng API native (CurveCurve).
        /// </summary>
        private static bool TryGetSingleIntersection(
            Curve a, Curve b, double tol,
            out Point3d X, out double ta, out double tb, out string msg)
        {
            X = Point3d.Unset; ta = tb = 0; msg = "";

            // The same tol is used for both the intersection and the overlap tolerance.
            var events = Intersection.CurveCurve(a, b, tol, tol);
            if (events == null || events.Count == 0)
            { msg = "Hai đường không cắt nhau."; return false; }

            // Filter point events only; point = midpoint of the hits on both curves.
            var points = new List<(Point3d P, double pa, double pb)>();
            foreach (var ev in events)
                if (ev.IsPoint)
                    points.Add(((a.PointAt(ev.ParameterA) + b.PointAt(ev.ParameterB)) * 0.5,
                                ev.ParameterA, ev.ParameterB));

            // Only overlap events were found, so there is no single crossing point.
            if (points.Count == 0)
            { msg = "Không có giao điểm đơn (có thể trùng đoạn)."; return false; }
            // This message is the warning the caller raises. The intersection still succeeds.
            if (points.Count > 1)
                msg = $"Hai đường có {points.Count} giao điểm — dùng giao điểm có tham số chuẩn hoá hai bên gần nhau nhất.";

            // Choose the event with the smallest match error between a/b normalized params
            var best = points[0];
            double bestScore = ScoreParamPair(a, b, best.pa, best.pb);
            for (int i = 1; i < points.Count; i++)
            {
                double s = ScoreParamPair(a, b, points[i].pa, points[i].pb);
                // The comparison is strict, so on a tie the earliest event returned by CurveCurve
                // is kept.
                if (s < bestScore) { bestScore = s; best = points[i]; }
            }

            X = best.P; ta = best.pa; tb = best.pb;
            return true;
        }

        /// <summary>Normalized parameter mismatch — used to pick the "cleanest" of multiple events.</summary>
        private static double ScoreParamPair(Curve a, Curve b, double pa, double pb)
        {
            // Param mapped to [0,1] for increasing domains, raw otherwise
            bool aInc = a.Domain.IsIncreasing, bInc = b.Domain.IsIncreasing;
            // For example, a domain [2, 6] with pa = 3 maps to 0.25. A non-increasing domain keeps
            // the raw parameter, so its score mixes scales.
            double pAn = aInc ? (pa - a.Domain.T0) / a.Domain.Length : pa;
            double pBn = bInc ? (pb - b.Domain.T0) / b.Domain.Length : pb;
            return Math.Abs(pAn - pBn);
        }

        /// <summary>
        /// Lấy tiếp tuyến forward-directional: đổi chiều nếu đang đi ngược so với "tiến về phía giao điểm".
        /// </summary>
        private static bool TryGetForwardUnitTangent(Curve c, double t, Point3d X, out Vector3d tan, double tol)
        {
            tan = Vector3d.Unset;

            // Linear curves: direction from start point to end point
            if (c.IsLinear())
            {
                // A linear curve always gets the start-to-end direction, whatever t is, so its
                // orientation comes only from the forward check below.
                var line = new Line(c.PointAtStart, c.PointAtEnd);
                tan = line.Direction;
            }
            else
            {
                if (c.GetLength() < RhinoMath.ZeroTolerance) return false;

                // Native tangent first
                tan = c.TangentAt(t);

                // Fall back to finite-difference if Rhino could not give a valid tangent
                if (!tan.IsValid || tan.IsTiny(tol))
                {
                    // The step is a millionth of the domain length, with a floor of
                    // ParallelSinTolerance. For example, a domain length of 10 gives h = 1e-5.
                    // Both ends are clamped to the domain, so near an end the difference is
                    // one-sided.
                    double h = Math.Max(ParallelSinTolerance, c.Domain.Length * 1e-6);
                    double t0 = Math.Max(c.Domain.T0, t - h);
                    double t1 = Math.Min(c.Domain.T1, t + h);
                    tan = c.PointAt(t1) - c.PointAt(t0);
                }
            }
            // The fallback difference can still be zero, for example on a degenerate span. That
            // case is rejected here instead of returning a zero tangent.
            if (!tan.Unitize() || tan.IsTiny(tol)) return false;

            // Forward-direction relative to the intersection X:
            // sample a point slightly further along the curve from t.
            double sh = Math.Max(ParallelSinTolerance, c.Domain.Length * 1e-6);
            double tf = Math.Min(c.Domain.T1, t + sh);
            // At the end of the domain the forward step clamps back onto t. Sampling then moves
            // backwards, so the tangent ends up oriented towards decreasing parameter.
            if (Math.Abs(tf - t) < 1e-12)
                tf = Math.Max(c.Domain.T0, t - sh);

            var forward = c.PointAt(tf) - X;
            // If the sampled point lies within tol of X, the orientation is left as TangentAt or
            // the finite difference gave it.
            if (!forward.IsTiny(tol))
            {
                forward.Unitize();
                if (Vector3d.Multiply(tan, forward) < 0) tan = -tan;
            }
            return true;
        }

        private static string FormatPt(Point3d p) => $"({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###})";

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/BisectorPlaneByTwoCurves");

        /// <summary>
        /// This GUID identifies the component in saved definitions and must not change.
        /// </summary>
        public override Guid ComponentGuid => new("6081F173-F3F0-41AB-88D9-52FC6BE6B943");
    }
}
