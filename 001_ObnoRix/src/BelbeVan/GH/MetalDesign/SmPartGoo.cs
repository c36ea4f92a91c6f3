/*
 * Wraps a production sheet part (flat pattern plus id, revision, material, quantity and grain) as
 * a Grasshopper value. CastTo lets a part feed inputs that expect a flat pattern, a curve or text.
 * Write and Read delegate to SmSerializer, and the 'schema' key marks whether a part was stored.
 * SmPartParam is the hidden parameter that carries parts between components.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>Holder chi tiết tôn sản xuất.</summary>
    public sealed class SmPartGoo : GH_Goo<SmPart>
    {
        public SmPartGoo() { }

        public SmPartGoo(SmPart value) { Value = value; }

        /// <summary>
        /// Validity depends only on the pattern having an outer contour; a null part makes the
        /// whole expression null, which reports invalid.
        /// </summary>
        public override bool IsValid => Value?.Pattern.Outer != null;

        public override string IsValidWhyNot => IsValid ? "" : "Chi tiết không có phôi.";

        public override string TypeName => "SM Part";

        public override string TypeDescription =>
            "Chi tiết tôn sản xuất: phôi phẳng + Part ID, revision, vật liệu, số lượng, vân.";

        public override IGH_Goo Duplicate() => new SmPartGoo(Value?.Duplicate());

        public override string ToString() => Value?.ToString() ?? "SM Part rỗng";

        public override bool CastTo<Q>(ref Q target)
        {
            if (Value == null) return false;
            // Targets are checked in the order pattern, curve, text, so a target type such as
            // IGH_Goo or object, which all three fit, gets the SmPatternGoo.
            if (typeof(Q).IsAssignableFrom(typeof(SmPatternGoo)))
            {
                // The pattern goo wraps the part's own pattern object, not a Duplicate, while the
                // curve branch below duplicates the outer curve.
                target = (Q)(object)new SmPatternGoo(Value.Pattern);
                return true;
            }
            // Without an outer contour the curve branch is skipped, but a GH_String target still
            // gets the part id.
            if (Value.Pattern.Outer != null && typeof(Q).IsAssignableFrom(typeof(GH_Curve)))
            {
                target = (Q)(object)new GH_Curve(Value.Pattern.Outer.Curve.DuplicateCurve());
                return true;
            }
            if (typeof(Q).IsAssignableFrom(typeof(GH_String)))
            {
                target = (Q)(object)new GH_String(Value.PartId);
                return true;
            }
            return false;
        }

        public override bool CastFrom(object source)
        {
            if (source is SmPart sp) { Value = sp; return true; }
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            if (Value != null) SmSerializer.WritePart(writer, Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            // WritePart always sets 'schema', so its absence means nothing was stored and the
            // value reads back as null.
            Value = reader.ItemExists("schema") ? SmSerializer.ReadPart(reader) : null;
            return true;
        }
    }

    public sealed class SmPartParam : GH_PersistentParam<SmPartGoo>
    {
        public SmPartParam()
            : base("SM Part", "Part", "Chi tiết tôn sản xuất từ SM Part.", "ObnoRix", "SheetMetal") { }

        public override Guid ComponentGuid =>
            new Guid("A4B19C3D-5E6F-4A7B-8C9D-0E1F2A3B4C51");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override GH_GetterResult Prompt_Singular(ref SmPartGoo value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<SmPartGoo> values)
            => GH_GetterResult.cancel;
    }
}
