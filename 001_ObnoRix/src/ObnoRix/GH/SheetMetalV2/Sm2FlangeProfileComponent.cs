/*
 * Reshapes one edge flange from closed planar curves drawn on its folded face, or sets it back to
 * a rectangle when only Reset points are given. Each curve is matched to a face on the regenerated
 * part with FaceLocator.ForPlanarCurve. The face's PanelId is then matched to the
 * EdgeFlangeFeature with the same NewPanelId. The curve becomes a Loop2 in the face plane and is
 * mapped into profile space with PanelToProfile, using an offset built from thickness and default
 * inner radius. Every curve or point must hit the same flange object. The part is changed only in
 * the final assignment, so each early return leaves it untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Features;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Đổi hình một edge flange: đưa curve (kín, phẳng) vút trên mặt flange về mặt phẳng flat, re-roll. Không nối curve = về hình chữ nhật.</summary>
    public sealed class Sm2FlangeProfileComponent : Sm2CornerComponent
    {
        public Sm2FlangeProfileComponent() : base("Flange Profile", "SM2FPro",
            "Đổi hình một Edge Flange bằng curve kín nằm trên mặt flange (tai, lỗ, vát). Không nối Curves mà nối Reset = điểm trên mặt flange → về hình chữ nhật.") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddCurveParameter("Curves", "C", "Curve kín phẳng trên mặt MỘT Edge Flange (trạng thái gập).", GH_ParamAccess.list);
            p.Param(1).Optional = true;
            p.AddPointParameter("Reset", "Rs", "Điểm trên mặt flange cần trả về chữ nhật (khi không nối Curves).", GH_ParamAccess.list);
            p.Param(2).Optional = true;
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var curves = new List<Rhino.Geometry.Curve>();
            var rp = new List<Rhino.Geometry.Point3d>();
            da.GetDataList(1, curves);
            da.GetDataList(2, rp);

            var res = Sm2.Regen(part);
            EdgeFlangeFeature owner = null;          // toàn bộ curve/điểm phải cùng một flange
            var profiles = new List<Loop2>();
            // Null curves are skipped without a message, but a single open curve stops the whole
            // solve.
            foreach (var rc in curves.Where(x => x != null))
            {
                if (!rc.IsClosed) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve phải kín."); return; }
                var hit = FaceLocator.ForPlanarCurve(res, false, rc, Sm2.ToMm, Sm2.Tol);
                // The first edge flange whose NewPanelId equals the hit face's PanelId owns the
                // curve.
                var e = hit == null ? null : part.Features.OfType<EdgeFlangeFeature>().FirstOrDefault(x => x.NewPanelId == hit.PanelId);
                if (hit == null || e == null)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve không nằm trên mặt một Edge Flange."); return; }
                // ReferenceEquals requires the same feature instance, not just an equal one.
                if (owner != null &&!ReferenceEquals(owner, e))
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Các curve phải nằm trên cùng một flange."); return; }
                owner = e;
                var loop = RhinoConvert.ToLoop(rc, hit.Plane, Sm2.ToMm, Sm2.Tol);
                // Loops that fail to convert or have an area of 1e-9 or less are dropped without
                // stopping the solve. If every loop is dropped, the degenerate-curve warning below
                // fires.
                if (loop != null && loop.Area > 1e-9) profiles.Add(EdgeFlangeFeature.PanelToProfile(loop, e.ProfileBaseOffset(part.Settings.Thickness, part.Settings.DefaultInnerRadius)));
            }
            // Owner is still null only when no non-null curve was supplied, so the Reset points
            // decide which flange to reset.
            if (owner == null)
            {
                if (!rp.Any(x => x.IsValid)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Nối Curves (hình mới) hoặc Reset (điểm trên flange)."); return; }
                foreach (var p0 in rp.Where(x => x.IsValid))
                {
                    // The search distance is max(0.05, TolMm × 10). A TolMm of 0.001 gives 0.05,
                    // and a TolMm of 0.02 gives 0.2.
                    var hit = FaceLocator.AtPoint(res, false, p0, Sm2.ToMm, part.Settings.Thickness, Math.Max(0.05, Sm2.TolMm * 10.0));
                    var e = hit == null ? null : part.Features.OfType<EdgeFlangeFeature>().FirstOrDefault(x => x.NewPanelId == hit.Value.PanelId);
                    if (e == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Điểm Reset không nằm trên mặt một Edge Flange."); return; }
                    if (owner != null && !ReferenceEquals(owner, e))
                    { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Các điểm Reset phải nằm trên cùng một flange."); return; }
                    owner = e;
                }
            }
            else if (profiles.Count == 0)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve suy biến (diện tích 0)."); return; }

            // When the owner came from curves, profiles is known to be non-empty at this point.
            // When it came from Reset points, profiles is empty, so Profile becomes null.
            owner.Profile = profiles.Count > 0 ? profiles : null;
            Message = owner.Profile == null ? "chữ nhật" : profiles.Count + " vùng";
            Output(da, part);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2FlangeProfileComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100029");
    }
}
