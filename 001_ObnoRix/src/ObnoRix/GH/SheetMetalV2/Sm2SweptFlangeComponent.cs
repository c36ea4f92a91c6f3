/*
 * Grasshopper component that adds a swept flange to a sheet-metal part: a bent cross-section
 * profile run along an ordered chain of edges. The solve checks the integer options and turns the
 * profile, given as text points or an open polyline, into scaled 2D points. It then resolves each
 * edge input to an edge tag and builds the feature. Before adding the feature it tries to split
 * the profile into equivalent flange segments for the Segments output, and finally it regenerates
 * the part to report and output it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using ObnoRix.Helps;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Quét flange theo tiết diện gấp khúc dọc chuỗi cạnh nối nhau geometry-first.</summary>
    public sealed class Sm2SweptFlangeComponent : Sm2Component
    {
        public Sm2SweptFlangeComponent()
            : base("Swept Flange", "SM2Swept",
                "Quét tiết diện gấp khúc dọc chuỗi cạnh nối nhau: mỗi đoạn một nếp gập, góc chung cắt miter. Đường tiết diện là mặt ngoài nếp đầu.",
                "ObnoRix", "Sheet Metal") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddGenericParameter("Edges", "E", "Các cạnh theo thứ tự: nhãn, điểm hoặc curve.", GH_ParamAccess.list);
            p.AddGenericParameter("Profile", "Pr",
                "Tiết diện: polyline hở trên mặt XY (X ra ngoài, Y lên, điểm đầu = đỉnh ảo ngoài nếp đầu) hoặc chữ \"x,y; x,y; …\" (đơn vị tài liệu).",
                GH_ParamAccess.item);
            p.AddIntegerParameter("Position", "Pos", "0 MaterialInside · 1 MaterialOutside · 2 BendOutside.", GH_ParamAccess.item, 0);
            Sm2.Named(p.GetParam(3), new[] { "MaterialInside", "MaterialOutside", "BendOutside" });
            p.AddNumberParameter("Radius", "R", "Bán kính (đơn vị tài liệu); ≤ 0 = theo chi tiết.", GH_ParamAccess.item, -1.0);
            p.AddNumberParameter("Gap", "G", "Khe miter (đơn vị tài liệu).", GH_ParamAccess.item, 0.1);
            p.AddIntegerParameter("Cut", "C", "0 Open (không giao vật liệu) · 1 MidPlane.", GH_ParamAccess.item, 0);
            Sm2.Named(p.GetParam(6), new[] { "Open", "MidPlane" });
        }

        /// <summary>
        /// Part and Brep use indices 0 and 1 as in the corner components; Segments at index 2 is
        /// filled only when the profile can be split.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
            p.AddTextParameter("Segments", "S", "Các tầng flange quy đổi: \"dài,góc,Up|Down\" (mm, đo từ đỉnh ảo ngoài từng nếp).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out SmPart part)) return;
            var goos = new List<IGH_Goo>();
            IGH_Goo profile = null;
            double radius = -1;
            double gap = 0.1;
            int position = 0, cut = 0;
            // Edges and Profile are required, and a missing or null profile ends the solve with no
            // output and no message from this method.
            if (!da.GetDataList(1, goos) || !da.GetData(2, ref profile) || profile == null) return;
            da.GetData(3, ref position);
            // Radius defaults to -1, and any value ≤ 0 later becomes null in the feature: an input
            // of 0 stores no radius, while 2.5 is stored as the value GetLen returns.
            Sm2.GetLen(da, 4, ref radius);
            Sm2.GetLen(da, 5, ref gap);
            da.GetData(6, ref cut);
            if (position < 0 || position > 2 || cut < 0 || cut > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải 0..2, Cut 0..1.");
                return;
            }
            List<Vec2> pts;
            // Only a FormatException from parsing the text becomes an error message; other
            // exceptions propagate.
            try { pts = ProfilePoints(profile); }
            catch (FormatException ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); return; }
            // The check for fewer than two points also catches the empty list that ProfilePoints
            // returns for closed or non-polyline curves and for inputs that are neither text nor
            // curve.
            if (pts.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tiết diện phải là polyline hở hoặc chữ \"x,y; x,y; …\".");
                return;
            }
            var edges = new List<string>();
            foreach (var goo in goos)
            {
                // Sm2.EdgeTag resolves a label, point or curve to an edge tag of this part. A null
                // stops the whole solve at the first edge that fails to resolve, before any
                // feature is added.
                var tag = Sm2.EdgeTag(this, goo, part);
                if (tag == null) return;
                edges.Add(tag);
            }
            // The profile is stored as text formatted from the already scaled points, so the
            // feature holds the same values whichever input form was used.
            var feature = new SweptFlangeFeature
            {
                EdgeTags = edges,
                Profile = SweptFlangeFeature.FormatProfile(pts),
                Position = (FlangePosition)position,
                Radius = radius > 0 ? radius : (double?)null,
                Gap = gap,
                Cut = (MiterCut)cut
            };
            try
            {
                // The segment breakdown only feeds the Segments output. ToSegments returns the
                // first segment's length, angle and direction separately and the rest as a list;
                // these are joined here and formatted as one segment per output item. An
                // ArgumentException leaves Segments empty, but the feature is still added below.
                var seg = SweptFlangeFeature.ToSegments(pts, part.Settings.Thickness);
                var segs = new List<MiterSegment>
                {
                    new MiterSegment { Length = seg.Item1, AngleDeg = seg.Item2, Direction = seg.Item3 }
                };
                segs.AddRange(seg.Item4);
                da.SetDataList(2, segs.Select(s => MiterSegment.FormatList(new[] { s })));
            }
            catch (ArgumentException) { }
            // The feature is appended only after every check above has passed, and the part is
            // then regenerated with it.
            part.Features.Add(feature);
            var res = Sm2.Regen(part);
            Sm2.Report(this, res, 8);
            da.SetData(0, new GH_Sm2Part(part));
            if (res.Ok) da.SetData(1, Sm2.Folded(this, res, part));
        }

        /// <summary>Đỉnh profile: chữ Text hoặc polyline hở gốc toạ độ — mm (theo đơn vị tài liệu).</summary>
        private static List<Vec2> ProfilePoints(IGH_Goo goo)
        {
            // Text input is parsed by SweptFlangeFeature.ParseProfile, and each coordinate is
            // multiplied by Sm2.ToMm.
            if (goo is GH_String g)
                return SweptFlangeFeature.ParseProfile(g.Value)
                    .Select(q => new Vec2(q.X * Sm2.ToMm, q.Y * Sm2.ToMm)).ToList();
            Curve c = null;
            // A curve is accepted only if it converts, is open and is exactly a polyline;
            // otherwise the method falls through to an empty list.
            if (GH_Convert.ToCurve(goo, ref c, GH_Conversion.Both) && c != null
                && !c.IsClosed && c.TryGetPolyline(out Polyline pl))
            {
                // The polyline is shifted so its first vertex lands at (0, 0), and only X and Y
                // are kept, so Z is ignored. For example, vertices (5, 2), (15, 2), (15, 12) with
                // a ToMm of 1 become (0, 0), (10, 0), (10, 10).
                var o = pl[0];
                return pl.Select(q => new Vec2((q.X - o.X) * Sm2.ToMm, (q.Y - o.Y) * Sm2.ToMm)).ToList();
            }
            return new List<Vec2>();
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2SweptFlangeComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D10003C");
    }
}
