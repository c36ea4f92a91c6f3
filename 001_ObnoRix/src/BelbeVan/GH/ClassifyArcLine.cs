/*
 * Sorts input curves into three output lists (lines, arcs and everything else), keeping input
 * order within each list. LineCurve and ArcCurve objects are taken directly. Other curves go
 * through Rhino's arc detection, and when the tolerance input is positive they are also tested for
 * straightness at that tolerance. Null entries are dropped and reach no output.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// Phân loại các Curve đầu vào thành Line và Arc.
    /// </summary>
    public class ClassifyArcLine : LicensedGHComponent
    {
        public ClassifyArcLine()
            : base("ClassifyArcLine", "ArcLine", "Phân loại Curve thành Line và Arc.", "ObnoRix", "Curves")
        {
        }

        public override Guid ComponentGuid => new Guid("8AA2DF8E-0C86-4EDC-AF25-0E3DF715186F");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/ClassifyArcLine");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Danh sách curve cần phân loại.", GH_ParamAccess.list);
            // The default of 0 keeps the strict path: only exact line and arc curve types, and
            // curves that the tolerance-free TryGetArc overload accepts, are classified. Positive
            // values loosen both tests.
            p.AddNumberParameter("Tolerance", "T", "0 (mặc định, như bản cũ): chỉ LineCurve, ArcCurve và NURBS đúng là cung. " +
                "> 0: curve bất kỳ (NURBS, polyline 2 điểm…) thẳng/tròn trong dung sai này cũng được nhận.", GH_ParamAccess.item, 0.0);
            // Optional, so an unconnected tolerance falls back to the registered default of 0.0.
            p[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddLineParameter("Lines", "L", "Các đường thẳng.", GH_ParamAccess.list);
            p.AddArcParameter("Arcs", "A", "Các cung tròn.", GH_ParamAccess.list);
            p.AddCurveParameter("Others", "O", "Curve không phải line hay cung (bản cũ bỏ im lặng).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var input = new List<Curve>();
            da.GetDataList(0, input);
            double tol = 0.0;
            da.GetData(1, ref tol);
            // NaN, infinity or a negative tolerance ends the solve before any curve is classified,
            // so none of the three outputs is set.
            if (!double.IsFinite(tol) || tol < 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance phải là số không âm.");
                return;
            }

            var lines = new List<Line>();
            var arcs = new List<Arc>();
            var others = new List<Curve>();
            foreach (var crv in input)
            {
                if (crv == null) continue;
                switch (crv)
                {
                    // Exact curve types are matched before the tolerance tests, so a LineCurve
                    // always becomes a line, even when tol is 0.
                    case LineCurve lineCurve:
                        lines.Add(lineCurve.Line);
                        continue;
                    case ArcCurve arcCurve:
                        arcs.Add(arcCurve.Arc);
                        continue;
                    default:
                        // Straightness is tested only when tol > 0 and before the arc test, so a
                        // nearly straight NURBS becomes a line rather than a very large arc. The
                        // line is rebuilt from the curve's end points, which drops any deviation
                        // within tol.
                        if (tol > 0 && crv.IsLinear(tol))
                        {
                            lines.Add(new Line(crv.PointAtStart, crv.PointAtEnd));
                            continue;
                        }
                        // The out variable arc is declared in the first branch of the conditional
                        // and reused by the second. With tol 0 the overload without a tolerance
                        // argument is used.
                        if (tol > 0 ? crv.TryGetArc(out Arc arc, tol) : crv.TryGetArc(out arc))
                        {
                            arcs.Add(arc);
                            continue;
                        }
                        break;
                }
                // Only reached through the break above, because every successful classification
                // ends with continue.
                others.Add(crv);
            }

            da.SetDataList(0, lines);
            da.SetDataList(1, arcs);
            da.SetDataList(2, others);
        }
    }
}
