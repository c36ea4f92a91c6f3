/*
 * Appends one edge flange to an incoming part and regenerates it. The edge input may be a text
 * tag, a point or a curve; Sm2.EdgeTag turns it into a tag, and that tag is what the feature
 * stores. Lengths go through Sm2.GetLen, while the angle, position and direction are read as
 * given. The part is output after regeneration, the Brep only when it succeeds, and the resolved
 * tag is always returned.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Edge Flange tham số — bám cạnh bằng nhãn cạnh (hoặc điểm/curve). Tham số tương đương dialog.</summary>
    public sealed class Sm2EdgeFlangeComponent : Sm2Component
    {
        public Sm2EdgeFlangeComponent()
            : base("Edge Flange", "SM2Edge",
                "Thêm Edge Flange vào chi tiết tham số. Edge: nhãn cạnh (chữ), điểm hoặc curve gần cạnh thẳng của một mặt.",
                "ObnoRix", "Sheet Metal") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddGenericParameter("Edge", "E", "Nhãn cạnh, điểm hoặc curve chỉ cạnh.", GH_ParamAccess.item);
            p.AddNumberParameter("Length", "L", "Chiều dài flange (đơn vị tài liệu).", GH_ParamAccess.item, 20.0);
            p.AddNumberParameter("Angle", "A", "Góc gập (độ, 0 < α < 180).", GH_ParamAccess.item, 90.0);
            p.AddIntegerParameter("Position", "Pos", "0 MaterialInside · 1 MaterialOutside · 2 BendOutside · 3 BendFromVirtualSharp · 4 TangentToBend (≥ 90°).",
                GH_ParamAccess.item, 0);
            // The labels follow index order, and that order must match the FlangePosition cast
            // below.
            Sm2.Named(p[4], "MaterialInside", "MaterialOutside", "BendOutside", "BendFromVirtualSharp", "TangentToBend");
            p.AddBooleanParameter("Down", "Dn", "Gập xuống (phía ngược mặt tham chiếu).", GH_ParamAccess.item, false);
            // The default of -1 means "use the part radius", because any value ≤ 0 becomes null
            // when the feature is built.
            p.AddNumberParameter("Radius", "R", "Bán kính (đơn vị tài liệu); ≤ 0 = theo chi tiết.", GH_ParamAccess.item, -1.0);
            p.AddNumberParameter("Start offset", "S0", "Lùi đầu flange (đơn vị tài liệu) — > 0 thì cắt relief.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("End offset", "S1", "Lùi cuối flange (đơn vị tài liệu).", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
            p.AddTextParameter("Edge tag", "Tag", "Nhãn cạnh đã dùng.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // If no part can be read, the solve stops with no outputs.
            if (!Sm2.GetPart(da, 0, out var part)) return;
            IGH_Goo edge = null;
            double length = 20, angle = 90, radius = -1, so = 0, se = 0;
            int pos = 0;
            bool down = false;
            da.GetData(1, ref edge);
            Sm2.GetLen(da, 2, ref length);         // Toolkit unit-aware (Sm2.Profile)
            // The angle is read in degrees without unit conversion, unlike the length inputs.
            da.GetData(3, ref angle);
            da.GetData(4, ref pos);
            da.GetData(5, ref down);
            Sm2.GetLen(da, 6, ref radius);
            Sm2.GetLen(da, 7, ref so);
            Sm2.GetLen(da, 8, ref se);
            // Position is checked before the cast, because FlangePosition is built directly from
            // this integer.
            if (pos < 0 || pos > 4) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải 0..4."); return; }

            string tag = Sm2.EdgeTag(this, edge, part);
            // A null tag from EdgeTag ends the solve before the part gains a feature.
            if (tag == null) return;

            // A Radius of 0 also becomes null, so a sharp bend for this flange alone cannot be
            // requested here; the part radius applies instead.
            part.Features.Add(new EdgeFlangeFeature
            {
                EdgeTag = tag,
                Length = length,
                AngleDeg = angle,
                Position = (FlangePosition)pos,
                Direction = down ? BendDirection.Down : BendDirection.Up,
                Radius = radius > 0 ? radius : (double?)null,
                StartOffset = so,
                EndOffset = se,
            });

            var result = Sm2.Regen(part);
            Sm2.Report(this, result, 8);
            da.SetData(0, new GH_Sm2Part(part));
            if (result.Ok) da.SetData(1, Sm2.Folded(this, result, part));
            // The tag is set even when regeneration failed, so the chosen edge can still be
            // inspected.
            da.SetData(2, tag);
        }

        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2EdgeFlangeComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100003");
    }
}
