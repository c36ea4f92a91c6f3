/*
 * Wraps a flat sheet pattern as a Grasshopper value so it can flow between components and be
 * stored in the definition. A pattern converts to a duplicate of its outer curve. It can be built
 * from a raw pattern, or from a part or part goo, in which case it takes the part's pattern.
 * Storage goes through SmSerializer, and SmPatternParam is the hidden parameter that carries these
 * values.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>Holder phôi phẳng tôn.</summary>
    public sealed class SmPatternGoo : GH_Goo<SmFlatPattern>
    {
        public SmPatternGoo() { }

        public SmPatternGoo(SmFlatPattern value) { Value = value; }

        /// <summary>
        /// A pattern is valid only when it has an outer contour; holes or bends alone do not count.
        /// </summary>
        public override bool IsValid => Value?.Outer != null;

        public override string IsValidWhyNot => IsValid ? "" : "Phôi không có biên ngoài.";

        public override string TypeName => "SM Flat Pattern";

        public override string TypeDescription =>
            "Phôi phẳng tôn: biên có vai trò (ngoài/lỗ/rãnh), đường gập kèm góc, chiều, BA, BD, luật.";

        public override IGH_Goo Duplicate() => new SmPatternGoo(Value?.Duplicate());

        public override string ToString() => Value?.ToString() ?? "SM Flat Pattern rỗng";

        public override bool CastTo<Q>(ref Q target)
        {
            if (Value?.Outer != null && typeof(Q).IsAssignableFrom(typeof(GH_Curve)))
            {
                // The outer curve is duplicated, so edits to the resulting GH_Curve do not reach
                // the stored pattern.
                target = (Q)(object)new GH_Curve(Value.Outer.Curve.DuplicateCurve());
                return true;
            }
            return false;
        }

        public override bool CastFrom(object source)
        {
            if (source is SmFlatPattern fp) { Value = fp; return true; }
            // A part source gives up its pattern object directly, not a Duplicate, so the goo and
            // the part share it.
            if (source is SmPart part) { Value = part.Pattern; return true; }
            // A part goo holding null falls through, and the cast fails.
            if (source is SmPartGoo pg && pg.Value != null) { Value = pg.Value.Pattern; return true; }
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            if (Value != null) SmSerializer.WritePattern(writer, Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            // 'schema' serves as the marker because WritePattern always writes it; a null pattern
            // leaves it absent and reads back as null.
            Value = reader.ItemExists("schema") ? SmSerializer.ReadPattern(reader) : null;
            return true;
        }
    }

    public sealed class SmPatternParam : GH_PersistentParam<SmPatternGoo>
    {
        public SmPatternParam()
            : base("SM Flat Pattern", "FP", "Phôi phẳng tôn từ Sheet Metal Unfold.", "ObnoRix", "SheetMetal") { }

        public override Guid ComponentGuid =>
            new Guid("0E7A1F52-7B8C-4C57-A6B4-3D6F2C9E8A20");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override GH_GetterResult Prompt_Singular(ref SmPatternGoo value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<SmPatternGoo> values)
            => GH_GetterResult.cancel;
    }
}
