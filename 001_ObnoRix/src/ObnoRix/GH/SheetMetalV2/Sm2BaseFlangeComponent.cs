/*
 * Builds the first feature of a sheet-metal part from a list of curves. If any closed curve is
 * present, the closed curve with the largest area becomes the outline of a flat plate and every
 * other closed curve becomes a hole on the outline's plane; otherwise the first curve is read as
 * an open profile that is extruded by Depth. Settings come from Sm2SettingsComponent.Read, which
 * returns a Clone() of wrapped settings or a new SmSettings when the input is empty. The single
 * feature gets the id "bf", the part is regenerated with Sm2.Regen, and the part is output whether
 * or not regeneration succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using JaldaTec.Parametric.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;
using Rhino.Geometry;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Base đầu tiên — tham số tương đương Base Flange của giao diện đồ họa:
    /// một mặt phẳng (curve kín khác = lỗ), hoặc profile polyline hở + Depth.
    /// </summary>
    public sealed class Sm2BaseFlangeComponent : Sm2Component
    {
        public Sm2BaseFlangeComponent()
            : base("Base Flange", "SM2Base",
                "Tạo chi tiết tham số: curve kín phẳng → tấm phẳng (curve kín khác = lỗ); polyline hở → profile gập, kéo dài Depth.",
                "ObnoRix", "Sheet Metal") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "C", "Curve kín (biên + lỗ) hoặc MỘT polyline hở (profile).", GH_ParamAccess.list);
            p.AddGenericParameter("Settings", "S", "Sheet Settings (trống = t 1.5, r 1.5, K 0.5).", GH_ParamAccess.item);
            // Only Settings is optional here; when it is unplugged, Read falls back to a default
            // SmSettings.
            p[1].Optional = true;
            // Depth is read through Sm2.GetLen and is used only in the open-profile branch; a
            // plate ignores it.
            p.AddNumberParameter("Depth", "D", "Chiều sâu kéo profile hở (đơn vị tài liệu).", GH_ParamAccess.item, 100.0);
            p.AddTextParameter("Name", "N", "Tên chi tiết.", GH_ParamAccess.item, "SheetMetal");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var curves = new List<Curve>();
            double depth = 100;
            string name = "SheetMetal";
            // A failed read or an empty list stops the solve before any output is set.
            if (!da.GetDataList(0, curves) || curves.Count == 0) return;
            Sm2.GetLen(da, 2, ref depth);         // Toolkit unit-aware
            da.GetData(3, ref name);
            // toMm converts document units to millimetres for the model; tol is used for the
            // planarity and loop conversion checks.
            double toMm = Sm2.ToMm, tol = Sm2.Tol;

            var part = new SmPart { Name = name, Settings = Sm2SettingsComponent.Read(da, 1) };
            BaseFlangeFeature feat;

            var closed = curves.Where(c => c != null && c.IsClosed).ToList();
            if (closed.Count > 0)
            {
                // Phẳng: biên = curve kín diện tích lớn nhất, còn lại = lỗ.
                var outer = closed.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).First();
                // The outline is chosen by area, and curves whose area cannot be computed rank as
                // 0. Example: a 100×50 rectangle (area 5000) and a Ø10 circle (area ≈78.5) make
                // the rectangle the outline and the circle a hole. Only the outline is tested for
                // planarity, within tol.
                if (!outer.TryGetPlane(out Plane plane, tol)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve biên không phẳng."); return; }
                // Holes are converted onto this same plane, so every loop shares one sketch frame
                // in millimetres.
                var outlineLoop = RhinoConvert.ToLoop(outer, plane, toMm, tol);
                if (outlineLoop == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không đọc được curve biên."); return; }
                feat = new BaseFlangeFeature
                {
                    Mode = BaseFlangeMode.Plate,
                    SketchPlane = RhinoConvert.ToFrame(plane, toMm),
                    Outline = outlineLoop,
                };
                // Exclusion is by reference, so a second curve object identical to the outline is
                // still added as a hole.
                foreach (var c in closed.Where(c => !ReferenceEquals(c, outer)))
                {
                    var hole = RhinoConvert.ToLoop(c, plane, toMm, tol);
                    // A hole that ToLoop cannot convert is skipped without any runtime message.
                    if (hole != null) feat.Holes.Add(hole);
                }
            }
            else
            {
                // Profile hở: lấy curve đầu (polyline hoặc polycurve đơn).
                var c = curves[0];
                // A non-planar open curve gets a fallback plane through its start point with the
                // world Z axis as normal.
                if (!c.TryGetPlane(out Plane plane, tol)) plane = new Plane(c.PointAtStart, Vector3d.ZAxis);
                // ToProfile returns null on failure; otherwise Item1 holds the profile points and
                // Item2 one bulge value per segment.
                var prof = RhinoConvert.ToProfile(c, plane, toMm, tol);
                if (prof == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Profile hở phải gồm đoạn thẳng và cung tiếp tuyến."); return; }
                feat = new BaseFlangeFeature
                {
                    Mode = BaseFlangeMode.Profile,
                    SketchPlane = RhinoConvert.ToFrame(plane, toMm),
                    Depth = depth,
                    ProfilePoints = prof.Value.Item1,
                };
                // Bulges are assigned only when some segment is curved, so an all-straight profile
                // leaves ProfileBulges at its default.
                if (prof.Value.Item2.Any(b => b != 0)) feat.ProfileBulges = prof.Value.Item2;
            }
            feat.Id = "bf";
            part.Features.Add(feat);

            var result = Sm2.Regen(part);
            Sm2.Report(this, result, 8);
            da.SetData(0, new GH_Sm2Part(part));
            // The folded Brep is set only when regeneration reports Ok; Sm2.Report has already
            // posted its messages.
            if (result.Ok) da.SetData(1, Sm2.Folded(this, result, part));
        }

        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2BaseFlangeComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100002");
    }
}
