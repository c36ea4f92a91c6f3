/*
 * Appends one miter flange that runs along a chain of edges of an incoming part, then regenerates
 * it. Each item in Edges is resolved through Sm2.EdgeTag in list order, and the resulting tag list
 * fixes the order of the chain. Optional Segments text is parsed by MiterSegment.ParseList into
 * further profile segments. Any out-of-range integer, parse error or unresolved edge stops the
 * solve before the feature is added. The part is output after regeneration, and the Brep only when
 * regeneration reports Ok.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Miter Flange tham số — một flange trên cả chuỗi cạnh nối (list), góc chung cắt miter tự động.
    /// Tham số nâng rộng so với dialog (1 cạnh + up/down): Radius/Gap/Cut.
    /// </summary>
    public sealed class Sm2MiterFlangeComponent : Sm2Component
    {
        public Sm2MiterFlangeComponent()
            : base("Miter Flange", "SM2Miter",
                "Flange trên chuỗi cạnh nối nhau (theo thứ tự); góc chung được cắt miter theo mặt phân giác, chừa khe Gap.",
                "ObnoRix", "Sheet Metal") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddGenericParameter("Edges", "E", "Các cạnh theo thứ tự: nhãn, điểm hoặc curve.", GH_ParamAccess.list);
            p.AddNumberParameter("Length", "L", "Chiều dài flange (đơn vị tài liệu).", GH_ParamAccess.item, 20.0);
            p.AddNumberParameter("Angle", "A", "Góc gập (độ).", GH_ParamAccess.item, 90.0);
            // Only the first three FlangePosition values are offered here, fewer than Edge Flange
            // allows.
            p.AddIntegerParameter("Position", "Pos", "0 MaterialInside · 1 MaterialOutside · 2 BendOutside.", GH_ParamAccess.item, 0);
            // The labels map index to name in the order used by the casts to FlangePosition and
            // MiterCut.
            Sm2.Named(p[4], "MaterialInside", "MaterialOutside", "BendOutside");
            p.AddBooleanParameter("Down", "Dn", "Gập xuống.", GH_ParamAccess.item, false);
            p.AddNumberParameter("Radius", "R", "Bán kính (đơn vị tài liệu); ≤ 0 = theo chi tiết.", GH_ParamAccess.item, -1.0);
            // Gap is read through Sm2.GetLen like the other lengths and is stored unclamped.
            p.AddNumberParameter("Gap", "G", "Khe miter (đơn vị tài liệu).", GH_ParamAccess.item, 0.1);
            p.AddIntegerParameter("Cut", "C", "0 Open (không giao vật liệu) · 1 MidPlane.", GH_ParamAccess.item, 0);
            Sm2.Named(p[8], "Open", "MidPlane");
            p.AddTextParameter("Segments", "S", "Đoạn tiếp theo của profile: \"dài,góc,Up|Down; …\" (kích thước ngoài). Trống = một đoạn.",
                GH_ParamAccess.item, "");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var edges = new List<IGH_Goo>();
            double length = 20, angle = 90, radius = -1, gap = 0.1;
            int pos = 0, cut = 0;
            bool down = false;
            string segText = "";
            // A failed list read ends the solve with no outputs.
            if (!da.GetDataList(1, edges)) return;
            Sm2.GetLen(da, 2, ref length);         // Toolkit unit-aware (Sm2.Profile)
            da.GetData(3, ref angle);
            da.GetData(4, ref pos);
            da.GetData(5, ref down);
            Sm2.GetLen(da, 6, ref radius);
            Sm2.GetLen(da, 7, ref gap);
            da.GetData(8, ref cut);
            da.GetData(9, ref segText);
            // Both integers are checked together before being cast to enums. Example: Pos 3 with
            // Cut 0 is rejected here, even though Edge Flange accepts 3.
            if (pos < 0 || pos > 2 || cut < 0 || cut > 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải 0..2, Cut 0..1."); return; }

            List<MiterSegment> segs;
            // Blank or whitespace-only text yields null Segments, meaning a single segment. Only
            // FormatException is turned into an error message; any other exception from parsing is
            // not caught.
            try { segs = string.IsNullOrWhiteSpace(segText) ? null : MiterSegment.ParseList(segText); }
            catch (FormatException fe) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, fe.Message); return; }

            var tags = new List<string>();
            foreach (var e in edges)
            {
                // EdgeTag is called with this component, so it can post its own message when an
                // edge cannot be resolved.
                string tag = Sm2.EdgeTag(this, e, part);
                // One unresolved edge aborts the whole chain, so the tags gathered so far are
                // discarded and nothing is added.
                if (tag == null) return;
                tags.Add(tag);
            }

            // Radius ≤ 0 (default -1) becomes null so the part radius applies; Cut and Position
            // are cast directly from the checked integers.
            part.Features.Add(new MiterFlangeFeature
            {
                EdgeTags = tags,
                Length = length,
                AngleDeg = angle,
                Position = (FlangePosition)pos,
                Direction = down ? BendDirection.Down : BendDirection.Up,
                Radius = radius > 0 ? radius : (double?)null,
                Gap = gap,
                Cut = (MiterCut)cut,
                Segments = segs,
            });

            var result = Sm2.Regen(part);
            Sm2.Report(this, result, 8);
            da.SetData(0, new GH_Sm2Part(part));
            // The Brep output stays empty when regeneration fails; the part itself is still passed
            // on.
            if (result.Ok) da.SetData(1, Sm2.Folded(this, result, part));
        }

        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2MiterFlangeComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100016");
    }
}
