/*
 * Wraps a set of flattened bends as a Grasshopper value and stores it in the definition file.
 * Write turns each bend into its own indexed chunk. Each chunk holds a twelve-double frame, the
 * angle, radius, K factor and thickness, and optional end values. Read rebuilds the set from the
 * same keys, so key names and the order of frame values must match in both methods. SmFoldParam
 * carries these values between components and offers no way to set them by prompting.
 */
using System;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Holder gói gập. Renvabex dạng 12 double phẳng mỗi gập.
    /// </summary>
    public sealed class SmFoldGoo : GH_Goo<SmFoldSet>
    {
        public SmFoldGoo() { }

        public SmFoldGoo(SmFoldSet value) { Value = value; }

        /// <summary>
        /// Valid only when the set holds at least one bend; an empty set and a null value both
        /// report invalid.
        /// </summary>
        public override bool IsValid => Value != null && Value.Bends.Count > 0;

        public override string IsValidWhyNot => IsValid ? "" : "Fold data rỗng.";

        public override string TypeName => "SM Fold data";

        public override string TypeDescription =>
            "Các chỗ gập đã trải (khung phẳng, góc, bán kính, K, bề dày) — để SM Fold gập lại.";

        /// <summary>
        /// Passes the result of SmFoldSet.Duplicate to a new goo, and a null value yields a new goo
        /// that still holds null.
        /// </summary>
        public override IGH_Goo Duplicate() => new SmFoldGoo(Value?.Duplicate());

        public override string ToString() => Value?.ToString() ?? "SM Fold data rỗng";

        public override bool CastFrom(object source)
        {
            // Only a raw SmFoldSet is accepted; any other source, including another goo, makes the
            // cast fail.
            if (source is SmFoldSet fs) { Value = fs; return true; }
            return false;
        }

        public override bool Write(GH_IWriter writer)
        {
            // A null value writes no keys at all, which Read later detects through the missing
            // count and restores as null.
            if (Value == null) return true;
            writer.SetInt32("schema", 1);
            writer.SetInt32("count", Value.Bends.Count);
            for (int i = 0; i < Value.Bends.Count; i++)
            {
                var b = Value.Bends[i];
                var cw = writer.CreateChunk("bend", i);
                // The frame is flattened in the fixed order O, U, V, E, each as X, Y, Z, so
                // indices 0 to 2 are the origin and 9 to 11 are E; Read unpacks the same indices.
                double[] frame = {
                    b.O.X, b.O.Y, b.O.Z,
                    b.U.X, b.U.Y, b.U.Z,
                    b.V.X, b.V.Y, b.V.Z,
                    b.E.X, b.E.Y, b.E.Z,
                };
                for (int k = 0; k < frame.Length; k++) cw.SetDouble("f", k, frame[k]);
                cw.SetDouble("angle", b.AngleDeg);
                cw.SetDouble("r", b.Radius);
                cw.SetDouble("k", b.KFactor);
                cw.SetDouble("t", b.Thickness);
                // An infinite end value is stored as a false flag with no number. Read then
                // substitutes negative infinity for E0 and positive infinity for E1.
                cw.SetBoolean("hasE0", !double.IsInfinity(b.E0));
                if (!double.IsInfinity(b.E0)) cw.SetDouble("e0", b.E0);
                cw.SetBoolean("hasE1", !double.IsInfinity(b.E1));
                if (!double.IsInfinity(b.E1)) cw.SetDouble("e1", b.E1);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            if (!reader.ItemExists("count")) { Value = null; return true; }
            var set = new SmFoldSet();
            int n = reader.GetInt32("count");
            for (int i = 0; i < n; i++)
            {
                var cr = reader.FindChunk("bend", i);
                // A missing chunk is skipped instead of failing the read, so the set can end up
                // with fewer bends than count says.
                if (cr == null) continue;
                double f(int k) => cr.GetDouble("f", k);
                set.Bends.Add(new SmFlatBend
                {
                    O = new Point3d(f(0), f(1), f(2)),
                    U = new Vector3d(f(3), f(4), f(5)),
                    V = new Vector3d(f(6), f(7), f(8)),
                    E = new Vector3d(f(9), f(10), f(11)),
                    AngleDeg = cr.GetDouble("angle"),
                    Radius = cr.GetDouble("r"),
                    KFactor = cr.GetDouble("k"),
                    Thickness = cr.GetDouble("t"),
                    E0 = cr.GetBoolean("hasE0") ? cr.GetDouble("e0") : double.NegativeInfinity,
                    E1 = cr.GetBoolean("hasE1") ? cr.GetDouble("e1") : double.PositiveInfinity,
                });
            }
            Value = set;
            return true;
        }
    }

    public sealed class SmFoldParam : GH_PersistentParam<SmFoldGoo>
    {
        public SmFoldParam()
            : base("SM Fold data", "FD", "Các chỗ gập đã trải từ SM Unfold.", "ObnoRix", "SheetMetal") { }

        public override Guid ComponentGuid =>
            new Guid("7B2E9D41-5A3C-4F18-8E6D-2C9A0B4F1D73");

        /// <summary>
        /// Hidden from the toolbar, and both prompts cancel, so picking values in the viewport is
        /// not offered; values come from upstream components or stored data.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override GH_GetterResult Prompt_Singular(ref SmFoldGoo value) => GH_GetterResult.cancel;

        protected override GH_GetterResult Prompt_Plural(ref System.Collections.Generic.List<SmFoldGoo> values)
            => GH_GetterResult.cancel;
    }
}
