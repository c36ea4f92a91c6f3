/*
 * Splits a list of curves into three outputs: lines, arcs, and curves that are neither. Each curve
 * is tested in turn. A LineCurve or ArcCurve is taken directly. Any other curve is tested against
 * the Tolerance input. At tolerance 0 only arc recognition at the curve's default tolerance is
 * tried, so straight curves of other types go to Others. At a positive tolerance, straightness is
 * tested before arcs. An invalid tolerance stops the solve with an error and sets no output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    public class ClassifyArcLine : LicensedGHComponent
    {
        public ClassifyArcLine()
          : base("ClassifyArcLine",
                  "ArcLine",
                  "Phân loại Curve thành Line và Arc.",
                  "ObnoRix", "Geometry")
        {
        }

        public override Guid ComponentGuid => new Guid("8AA2DF8E-0C86-4EDC-AF25-0E3DF715186F");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/ClassifyArcLine");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Danh sách curve cần phân loại.", GH_ParamAccess.list);
            p.AddNumberParameter("Tolerance", "T",
                "0 (mặc định, như bản cũ): chỉ LineCurve, ArcCurve và NURBS đúng là cung. " +
                "> 0: curve bất kỳ (NURBS, polyline 2 điểm…) thẳng/tròn trong dung sai này cũng được nhận.",
                GH_ParamAccess.item, 0.0);
            // Making Tolerance optional lets the component run with only Curves connected, using
            // the registered default of 0.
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

            var tol = 0.0;
            da.GetData(1, ref tol);
            // NaN, infinity and negative values are rejected here, before any curve is touched, so
            // all three outputs stay empty.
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
                // Null items are dropped without appearing in any output, so output counts can be
                // smaller than the input count.
                if (crv == null) continue;
                if (crv is LineCurve lc) { lines.Add(lc.Line); continue; }
                if (crv is ArcCurve ac) { arcs.Add(ac.Arc); continue; }

                if (tol > 0)
                {
                    // Linearity is tested before arcs, so a very flat curve that also fits an arc
                    // within tol becomes a line. The line runs from the curve's start point to its
                    // end point.
                    if (crv.IsLinear(tol))
                    {
                        lines.Add(new Line(crv.PointAtStart, crv.PointAtEnd));
                    }
                    else if (crv.TryGetArc(out var arc, tol))
                    {
                        arcs.Add(arc);
                    }
                    else
                    {
                        // Giữ lại thay vì bỏ im lặng.
                        others.Add(crv);
                    }
                }
                else
                {
                    // On this path there is no linearity test, so a straight curve that is not a
                    // LineCurve ends up in Others.
                    if (crv.TryGetArc(out var arc)) arcs.Add(arc);
                    // else dung sai mặc định: KHÔNG bắt line.
                    else others.Add(crv);
                }
            }

            da.SetDataList(0, lines);
            da.SetDataList(1, arcs);
            da.SetDataList(2, others);
        }
    }
}
