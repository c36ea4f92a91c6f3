/*
 * Returns the perpendicular frame of a curve at parameter t, using Curve.PerpendicularFrameAt. The
 * curve must be valid and t finite. A t slightly outside the domain, within a tolerance
 * proportional to the domain length, is clamped onto it. Every failed check raises an error and
 * returns without setting the output.
 */
using System;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino.Geometry;
using Rhino.Runtime;
using RGPlane = Rhino.Geometry.Plane;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Khung vuông góc tại tham số t của curve: gốc trên curve tại t, trục Z là
    /// tiếp tuyến. t phải nằm trong miền tham số của curve; giá trị lệch ra ngoài
    /// biên trong một dung sai nhỏ được kẹp về miền trước khi dựng khung.
    /// </summary>
    public class XPerpFrameCurve : LicensedGHComponent
    {
        public XPerpFrameCurve()
          : base("XPerpFrameCurve", "PerpFrameCurve",
              "Khung vuông góc (không xoắn) tại tham số t của curve: trục Z theo tiếp tuyến.",
              "ObnoRix", "Geometry") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "crv", "Curve cần lấy khung.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Parameter", "t",
                "Tham số trên curve (trong miền tham số; bật Reparameterize để dùng 0..1).",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("PerpFrame", "Frame", "Khung vuông góc tại t: gốc trên curve, trục Z theo tiếp tuyến.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Curve c = null;
            // GetData can succeed while delivering a null curve, so both cases end the iteration
            // silently.
            if (!DA.GetData(0, ref c) || c == null) { return; }
            double t = 0.0;
            if (!DA.GetData(1, ref t)) { return; }

            if (c == null || !c.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve null hoặc không hợp lệ.");
                return;
            }

            Interval dom = c.Domain;
            // Tolerance is one billionth of the domain length. For the domain [0, 10] it is 1e-8,
            // so t = 10.000000005 passes and t = 10.1 is rejected. A zero-length domain gives a
            // tolerance of 0.
            double tol = Math.Abs(dom.Length) * 1e-9;
            if (!double.IsFinite(t) || t < dom.Min - tol || t > dom.Max + tol)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"t = {t:G6} nằm ngoài miền tham số của curve [{dom.Min:G6}, {dom.Max:G6}]. " +
                    "Bật Reparameterize ở input Curve để dùng t trong [0, 1].");
                return;
            }

            // Pulls a t accepted within tolerance back onto the domain boundary before evaluation;
            // for example 10.000000005 becomes 10.
            t = Math.Min(dom.Max, Math.Max(dom.Min, t));

            // The call can fail or return an invalid plane; both cases are reported as one error.
            if (!c.PerpendicularFrameAt(t, out RGPlane frame) || !frame.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không dựng được khung vuông góc tại t = {t:G6}.");
                return;
            }

            DA.SetData(0, frame);
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XPerpFrameCurve");
        public override Guid ComponentGuid => new("D38F7387-7DFE-4213-9A6E-8AD50569DE2A");
    }
}
