/*
 * Wraps a sheet material record as a Grasshopper value that casts to text as its id. Storage is
 * handed to SmSerializer, whose key names decide how Read recognises a stored material.
 * SmMaterialParam is the hidden parameter that passes these values between components.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>Holder vật liệu tôn.</summary>
    public sealed class SmMaterialGoo : GH_Goo<SmMaterial>
    {
        public SmMaterialGoo() { }

        public SmMaterialGoo(SmMaterial value) { Value = value; }

        /// <summary>
        /// A material counts as valid only when its Id is non-empty.
        /// </summary>
        public override bool IsValid => Value != null && Value.Id.Length > 0;

        public override string TypeName => "SM Material";

        public override string TypeDescription =>
            "Vật liệu tôn tra trong hồ sơ xưởng (mã, khối lượng riêng, bề dày kho).";

        public override IGH_Goo Duplicate() => new SmMaterialGoo(Value?.Duplicate());

        public override string ToString() => Value?.ToString() ?? "SM Material rỗng";

        public override bool CastTo<Q>(ref Q target)
        {
            // Any target type that can hold a GH_String, such as GH_String itself or IGH_Goo,
            // receives the id; every other target fails.
            if (Value != null && typeof(Q).IsAssignableFrom(typeof(GH_String)))
            {
                target = (Q)(object)new GH_String(Value.Id);
                return true;
            }
            return false;
        }

        public override bool CastFrom(object source)
        {
            if (source is SmMaterial m) { Value = m; return true; }
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            // Nothing is written for a null value, so the 'id' key is absent and Read restores
            // null.
            if (Value != null) SmSerializer.WriteMaterial(writer, Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            // The 'id' key serves as the marker because WriteMaterial always sets it for a
            // non-null material.
            Value = reader.ItemExists("id") ? SmSerializer.ReadMaterial(reader) : null;
            return true;
        }
    }

    public sealed class SmMaterialParam : GH_PersistentParam<SmMaterialGoo>
    {
        public SmMaterialParam()
            : base("SM Material", "Mat", "Vật liệu tôn từ SM Material.", "ObnoRix", "SheetMetal") { }

        public override Guid ComponentGuid =>
            new Guid("6C3D0B7E-2E54-4E7B-9F1C-0B6E8A4D2F11");

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override GH_GetterResult Prompt_Singular(ref SmMaterialGoo value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<SmMaterialGoo> values)
            => GH_GetterResult.cancel;
    }
}
