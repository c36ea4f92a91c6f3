/*
 * Adds a 180° hem to one edge of an SM2 part. The solve reads the inputs, range-checks Type and
 * Position, resolves the edge input to an edge tag, and appends a single HemFeature. The part is
 * then regenerated, reported and output, and the folded brep is set only when regeneration
 * succeeds.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JaldaTec.SheetMetal.Model;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using Rhino;
using Rhino.Geometry;
using RhinoBrep = Rhino.Geometry.Brep;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Hem 180° trên một cạnh. Closed: chân dồn và gập lại; Open: tách chân, chừa khe.
    /// </summary>
    public sealed class Sm2HemComponent : Sm2Component
    {
        public Sm2HemComponent()
            : base("Hem", "SM2Hem", "Mép gấp 180° (kín/mở) trên một cạnh của chi tiết tham số.", "ObnoRix", "Sheet Metal") { }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2HemComponent");
        public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100004");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddGenericParameter("Edge", "E", "Nhãn cạnh, điểm hoặc curve chỉ cạnh.", GH_ParamAccess.item);
            p.AddIntegerParameter("Type", "Ty", "0 Closed · 1 Open.", GH_ParamAccess.item, 0);
            Sm2.Named(p[2], "Closed", "Open");
            p.AddNumberParameter("Length", "L", "Chiều dài hem (đơn vị tài liệu).", GH_ParamAccess.item, 10);
            p.AddNumberParameter("Gap", "G", "Khe hem mở (đơn vị tài liệu).", GH_ParamAccess.item, 1.0);
            p.AddIntegerParameter("Position", "Pos", "0 MaterialInside · 1 BendOutside.", GH_ParamAccess.item, 0);
            Sm2.Named(p[5], "MaterialInside", "BendOutside");
            p.AddBooleanParameter("Down", "Dn", "Gập về phía dưới.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            IGH_Goo? raw = null; int ty = 0, pos = 0;
            var len = 10.0; var gap = 1.0; bool down = false;
            da.GetData(1, ref raw); da.GetData(2, ref ty);
            Sm2.GetLen(da, 3, ref len); Sm2.GetLen(da, 4, ref gap);
            da.GetData(5, ref pos); da.GetData(6, ref down);
            // Both values are checked before the edge is resolved; an out-of-range value stops the
            // solve without touching the part.
            if (ty is < 0 or > 1 || pos is < 0 or > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type/Position ngoài miền.");
                return;
            }
            // A null edge tag from Sm2.EdgeTag ends the solve before any feature is added.
            var edge = Sm2.EdgeTag(this, raw, part);
            if (edge == null) return;
            // Type 1 maps to Open, and 0 maps to Closed. Position is cast straight to HemPosition,
            // so 0 and 1 depend on that enum's values matching the names on the input. Length and
            // Gap are both stored for either type. Down true gives BendDirection.Down, and false
            // gives Up.
            part.Features.Add(new HemFeature
            {
                EdgeTag = edge,
                Type = ty == 1 ? HemType.Open : HemType.Closed,
                Length = len, Gap = gap,
                Position = (HemPosition)pos,
                Direction = down ? BendDirection.Down : BendDirection.Up
            });
            var result = Sm2.Regen(part);
            Sm2.Report(this, result, 8);
            // The part is output even when regeneration fails; only the brep depends on result.Ok.
            da.SetData(0, new GH_Sm2Part(part));
            if (result.Ok) da.SetData(1, Sm2.Folded(this, result, part));
        }
    }
}
