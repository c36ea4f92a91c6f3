/*
 * Saves and restores sheet-metal materials, flat patterns, parts and fold sets inside Grasshopper
 * documents, and wraps each as a Goo value carried by a hidden parameter. SmSerializer writes
 * scalars as named GH_IO items, lists as indexed items and nested objects as chunks. Each reader
 * mirrors its writer key by key and substitutes a default when an item is absent, so partial data
 * still loads. Part serialization nests the material and pattern writers and readers. Each Goo
 * Read probes a marker key and sets Value to null when it is missing, matching Write, which writes
 * nothing for a null Value.
 */
using GH_IO.Serialization;
using ObnoRix.Utils.MetalDesign;
using Grasshopper;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoRix.GH.MetalDesign
{
    // Quy ước tuần tự hóa dùng chung cho các Goo (SM Material, Flat Pattern, Part).
    internal static class SmSerializer
    {
        /// <summary>
        /// Written as "schema" at the top of every material, pattern, part and fold write. No
        /// reader here compares the number; the pattern and part Goo readers only test that the key
        /// exists.
        /// </summary>
        public const int SchemaVersion = 1;

        /// <summary>
        /// Stock thicknesses and tolerances are written as parallel indexed items sized by the
        /// thickness list. A shorter tolerance list is padded with 0, and extra tolerances are
        /// dropped: thicknesses [1.0, 1.5, 2.0] with tolerances [0.05] store stockTol 0.05, 0, 0.
        /// </summary>
        public static void WriteMaterial(GH_IWriter w, SmMaterial m)
        {
            w.SetInt32("schema", SchemaVersion);
            w.SetString("id", m.Id);
            w.SetString("name", m.Name);
            w.SetString("aliases", m.Aliases);
            w.SetDouble("density", m.DensityKgM3);
            w.SetDouble("tensile", m.TensileMpa);
            w.SetDouble("yield", m.YieldMpa);
            w.SetString("profileId", m.ProfileId);
            w.SetString("profileRev", m.ProfileRevision);
            w.SetBoolean("sample", m.FromSample);
            w.SetInt32("stockCount", m.StockThicknessMm.Count);
            for (var i = 0; i < m.StockThicknessMm.Count; i++)
            {
                w.SetDouble("stockT", i, m.StockThicknessMm[i]);
                w.SetDouble("stockTol", i, i < m.StockToleranceMm.Count ? m.StockToleranceMm[i] : 0);
            }
        }

        /// <summary>
        /// Missing scalar items become "" or 0 through Str and Dbl, and a missing "sample" flag
        /// reads as false. The stock loop reads stockT and stockTol at every index without checking
        /// either, so it depends on WriteMaterial always writing both together.
        /// </summary>
        public static SmMaterial ReadMaterial(GH_IReader r)
        {
            var m = new SmMaterial
            {
                Id = Str(r, "id"), Name = Str(r, "name"), Aliases = Str(r, "aliases"),
                DensityKgM3 = Dbl(r, "density"), TensileMpa = Dbl(r, "tensile"), YieldMpa = Dbl(r, "yield"),
                ProfileId = Str(r, "profileId"), ProfileRevision = Str(r, "profileRev"),
                FromSample = r.ItemExists("sample") && r.GetBoolean("sample")
            };
            // With no stockCount item the loop runs zero times and both stock lists keep whatever
            // the new SmMaterial starts with.
            var n = r.ItemExists("stockCount") ? r.GetInt32("stockCount") : 0;
            for (var i = 0; i < n; i++)
            {
                m.StockThicknessMm.Add(r.GetDouble("stockT", i));
                m.StockToleranceMm.Add(r.GetDouble("stockTol", i));
            }

            return m;
        }

        /// <summary>
        /// The plane is stored as nine doubles, contours as parallel indexed items, and each bend
        /// as its own chunk, because a bend carries optional line and region geometry that is left
        /// out when null.
        /// </summary>
        public static void WritePattern(GH_IWriter w, SmFlatPattern p)
        {
            w.SetInt32("schema", SchemaVersion);
            WritePlane(w, "plane", p.Plane);
            w.SetDouble("unitToMm", p.UnitToMm);
            w.SetString("unitName", p.UnitName);
            w.SetDouble("t", p.ThicknessMm);
            w.SetDouble("area", p.FlatAreaMm2);
            w.SetDouble("volume", p.FoldedVolumeMm3);
            w.SetDouble("tol", p.DocToleranceMm);
            w.SetString("source", p.Source);
            w.SetString("rule", p.RuleSummary);
            w.SetString("profileId", p.ProfileId);
            w.SetString("profileRev", p.ProfileRevision);
            w.SetBoolean("profileSample", p.ProfileIsSample);

            w.SetInt32("contourCount", p.Contours.Count);
            for (var i = 0; i < p.Contours.Count; i++)
            {
                var c = p.Contours[i];
                // The role enum is stored as its integer value, so reordering SmContourRole
                // members changes how saved files read back.
                w.SetInt32("role", i, (int)c.Role);
                // Geometry goes through GH_Convert byte arrays; ReadPattern reverses this with
                // ByteArrayToCommonObject<Curve>.
                w.SetByteArray("curve", i, GH_Convert.CommonObjectToByteArray(c.Curve));
                w.SetDouble("size", i, c.SizeMm);
                w.SetDouble("length", i, c.LengthMm);
            }

            w.SetInt32("bendCount", p.Bends.Count);
            for (var i = 0; i < p.Bends.Count; i++)
            {
                var b = p.Bends[i];
                // A separate chunk per bend lets optional items be skipped for one bend without
                // shifting the indexed items of other bends.
                var bw = w.CreateChunk("bend", i);
                bw.SetString("id", b.Id);
                if (b.Line != null) bw.SetByteArray("line", GH_Convert.CommonObjectToByteArray(b.Line));
                bw.SetDouble("angle", b.AngleDeg);
                bw.SetDouble("r", b.InsideRadiusMm);
                bw.SetBoolean("sharp", b.Sharp);
                bw.SetDouble("k", b.KFactor);
                bw.SetDouble("kegaki", b.KegakiMm);
                bw.SetDouble("ba", b.AllowanceMm);
                bw.SetDouble("bd", b.DeductionMm);
                bw.SetInt32("dir", b.Direction);
                bw.SetString("rule", b.Rule);
                // Provenance is stored as an integer; ReadPattern treats a missing value as 0.
                bw.SetInt32("prov", (int)b.Provenance);
                if (b.Region != null) bw.SetByteArray("region", GH_Convert.CommonObjectToByteArray(b.Region));
                bw.SetBoolean("relief0", b.MissingReliefAtStart);
                bw.SetBoolean("relief1", b.MissingReliefAtEnd);
            }
        }

        /// <summary>
        /// Defaults for absent items: WorldXY plane, UnitToMm 1 so lengths are left unscaled, area
        /// and volume NaN to mark them unknown rather than zero, and a document tolerance of 1e-3.
        /// </summary>
        public static SmFlatPattern ReadPattern(GH_IReader r)
        {
            var p = new SmFlatPattern
            {
                Plane = ReadPlane(r, "plane"),
                UnitToMm = Dbl(r, "unitToMm", 1),
                UnitName = Str(r, "unitName"),
                ThicknessMm = Dbl(r, "t"),
                FlatAreaMm2 = Dbl(r, "area", double.NaN),
                FoldedVolumeMm3 = Dbl(r, "volume", double.NaN),
                DocToleranceMm = Dbl(r, "tol", 1e-3),
                Source = Str(r, "source"),
                RuleSummary = Str(r, "rule"),
                ProfileId = Str(r, "profileId"), ProfileRevision = Str(r, "profileRev"),
                ProfileIsSample = r.ItemExists("profileSample") && r.GetBoolean("profileSample")
            };
            var cn = r.ItemExists("contourCount") ? r.GetInt32("contourCount") : 0;
            for (var i = 0; i < cn; i++)
            {
                var curve = GH_Convert.ByteArrayToCommonObject<Rhino.Geometry.Curve>(r.GetByteArray("curve", i));
                // A contour whose bytes do not decode to a Curve is dropped, so the loaded list
                // can be shorter than contourCount and later contours move down an index.
                if (curve == null) continue;
                p.Contours.Add(new SmContour
                {
                    Role = (SmContourRole)r.GetInt32("role", i),
                    Curve = curve,
                    SizeMm = r.GetDouble("size", i),
                    LengthMm = r.GetDouble("length", i)
                });
            }

            var n = r.ItemExists("bendCount") ? r.GetInt32("bendCount") : 0;
            for (var i = 0; i < n; i++)
            {
                var br = r.FindChunk("bend", i);
                // A missing bend chunk is skipped rather than stopping the read.
                if (br == null) continue;
                // Absent bend items fall back to: Line and Region null, Sharp false, KFactor and
                // KegakiMm NaN, Direction +1, Provenance 0, and 0 for angle, radius, allowance and
                // deduction.
                p.Bends.Add(new SmBendMark
                {
                    Id = Str(br, "id"),
                    Line = br.ItemExists("line") ? GH_Convert.ByteArrayToCommonObject<Rhino.Geometry.Curve>(br.GetByteArray("line")) : null,
                    AngleDeg = Dbl(br, "angle"),
                    InsideRadiusMm = Dbl(br, "r"),
                    Sharp = br.ItemExists("sharp") && br.GetBoolean("sharp"),
                    KFactor = Dbl(br, "k", double.NaN),
                    KegakiMm = Dbl(br, "kegaki", double.NaN),
                    AllowanceMm = Dbl(br, "ba"),
                    DeductionMm = Dbl(br, "bd"),
                    Direction = br.ItemExists("dir") ? br.GetInt32("dir") : +1,
                    Rule = Str(br, "rule"),
                    Provenance = (SmProvenance)(br.ItemExists("prov") ? br.GetInt32("prov") : 0),
                    Region = br.ItemExists("region") ? GH_Convert.ByteArrayToCommonObject<Rhino.Geometry.Curve>(br.GetByteArray("region")) : null,
                    MissingReliefAtStart = br.ItemExists("relief0") && br.GetBoolean("relief0"),
                    MissingReliefAtEnd = br.ItemExists("relief1") && br.GetBoolean("relief1")
                });
            }

            return p;
        }

        /// <summary>
        /// Grain is written only when valid, behind a hasGrain flag; the material chunk only when a
        /// material is set; the pattern chunk always; the four limit factors behind a hasLimits
        /// flag. Each nested chunk carries its own "schema" item from the nested writer.
        /// </summary>
        public static void WritePart(GH_IWriter w, SmPart part)
        {
            w.SetInt32("schema", SchemaVersion);
            w.SetString("partId", part.PartId);
            w.SetString("rev", part.Revision);
            w.SetInt32("qty", part.Quantity);
            w.SetString("finish", part.Finish);
            w.SetString("materialText", part.MaterialText);
            w.SetBoolean("hasGrain", part.Grain.IsValid);
            // The gx, gy, gz items exist only when hasGrain is true, and ReadPart reads them only
            // under that flag.
            if (part.Grain.IsValid)
            {
                w.SetDouble("gx", part.Grain.X);
                w.SetDouble("gy", part.Grain.Y);
                w.SetDouble("gz", part.Grain.Z);
            }

            if (part.Material != null) WriteMaterial(w.CreateChunk("material"), part.Material);
            WritePattern(w.CreateChunk("pattern"), part.Pattern);

            w.SetBoolean("hasLimits", part.Limits != null);
            if (part.Limits != null)
            {
                w.SetDouble("limHole", part.Limits.MinHoleFactor);
                w.SetDouble("limEdge", part.Limits.EdgeWebFactor);
                w.SetDouble("limWeb", part.Limits.HoleWebFactor);
                w.SetDouble("limBend", part.Limits.HoleBendFactor);
            }
        }

        /// <summary>
        /// Quantity defaults to 1 when absent. Grain, Material and Pattern keep the values SmPart
        /// is constructed with when their flag or chunk is missing. With hasLimits true, each
        /// absent factor defaults to 1.0, except HoleBendFactor, which defaults to 2.0.
        /// </summary>
        public static SmPart ReadPart(GH_IReader r)
        {
            var part = new SmPart
            {
                PartId = Str(r, "partId"), Revision = Str(r, "rev"),
                Quantity = r.ItemExists("qty") ? r.GetInt32("qty") : 1,
                Finish = Str(r, "finish"), MaterialText = Str(r, "materialText")
            };
            // gx, gy and gz are read without existence checks, relying on WritePart writing all
            // three whenever hasGrain is true.
            if (r.ItemExists("hasGrain") && r.GetBoolean("hasGrain"))
                part.Grain = new Rhino.Geometry.Vector3d(r.GetDouble("gx"), r.GetDouble("gy"), r.GetDouble("gz"));
            var mr = r.FindChunk("material");
            if (mr != null) part.Material = ReadMaterial(mr);
            var pr = r.FindChunk("pattern");
            if (pr != null) part.Pattern = ReadPattern(pr);
            if (r.ItemExists("hasLimits") && r.GetBoolean("hasLimits"))
                part.Limits = new SmLimits
                {
                    MinHoleFactor = Dbl(r, "limHole", 1.0), EdgeWebFactor = Dbl(r, "limEdge", 1.0),
                    HoleWebFactor = Dbl(r, "limWeb", 1.0), HoleBendFactor = Dbl(r, "limBend", 2.0)
                };
            return part;
        }

        // ---- nguyên tử ----
        private static void WritePlane(GH_IWriter w, string name, Rhino.Geometry.Plane p)
        {
            // Only the origin and the X and Y axes are stored; ReadPlane rebuilds the plane from
            // origin, X direction and Y direction, which derives the normal. The nine-value order
            // here must match the indices used in ReadPlane.
            var vals = new[] { p.OriginX, p.OriginY, p.OriginZ, p.XAxis.X, p.XAxis.Y, p.XAxis.Z, p.YAxis.X, p.YAxis.Y, p.YAxis.Z };
            for (var i = 0; i < vals.Length; i++) w.SetDouble(name, i, vals[i]);
        }

        private static Rhino.Geometry.Plane ReadPlane(GH_IReader r, string name)
        {
            // Only index 0 is probed; if it exists, all nine values are assumed present.
            if (!r.ItemExists(name, 0)) return Rhino.Geometry.Plane.WorldXY;
            var vals = Enumerable.Range(0, 9).Select(i => r.GetDouble(name, i)).ToArray();
            return new Rhino.Geometry.Plane(new Rhino.Geometry.Point3d(vals[0], vals[1], vals[2]), new Rhino.Geometry.Vector3d(vals[3], vals[4], vals[5]), new Rhino.Geometry.Vector3d(vals[6], vals[7], vals[8]));
        }

        /// <summary>
        /// A missing item and a null string both become "", so the readers above never put null
        /// into string properties.
        /// </summary>
        private static string Str(GH_IReader r, string name) => r.ItemExists(name) ? r.GetString(name) ?? "" : "";
        /// <summary>
        /// The fallback lets each caller choose what "absent" means, such as NaN for an unknown
        /// area or 1 for a unit scale.
        /// </summary>
        private static double Dbl(GH_IReader r, string name, double fallback = 0.0) => r.ItemExists(name) ? r.GetDouble(name) : fallback;
    }

    // ---------------- Goo ----------------
    public sealed class SmMaterialGoo : GH_Goo<SmMaterial>
    {
        public SmMaterialGoo() { }
        public SmMaterialGoo(SmMaterial value) { Value = value; }

        /// <summary>
        /// An empty Id counts as invalid, and ReadMaterial turns a missing id into "", which lands
        /// here as invalid.
        /// </summary>
        public override bool IsValid => Value != null && Value.Id.Length > 0;
        public override string TypeName => "SM Material";
        public override string TypeDescription => "Vật liệu tôn tra trong hồ sơ xưởng (mã, khối lượng riêng, bề dày kho).";

        /// <summary>
        /// Null stays null; otherwise the copy comes from SmMaterial.Duplicate.
        /// </summary>
        public override IGH_Goo Duplicate() => new SmMaterialGoo(Value == null ? null : Value.Duplicate());
        public override string ToString() => Value == null ? "SM Material rỗng" : Value.ToString();

        public override bool CastTo<Q>(ref Q target)
        {
            // The only outgoing cast yields the material Id as a GH_String, for any Q that
            // GH_String can be assigned to.
            if (Value != null && typeof(Q).IsAssignableFrom(typeof(GH_String)))
            {
                target = (Q)(object)new GH_String(Value.Id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only a raw SmMaterial is accepted; any other source, strings included, returns false.
        /// </summary>
        public override bool CastFrom(object source)
        {
            if (source is SmMaterial m)
            {
                Value = m;
                return true;
            }
            return false;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // A null Value writes nothing, so on load Read finds no "id" and restores null; both
            // paths report success.
            if (Value != null) SmSerializer.WriteMaterial(writer, Value);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // "id" serves as the marker because WriteMaterial always writes it.
            Value = reader.ItemExists("id") ? SmSerializer.ReadMaterial(reader) : null;
            return true;
        }
    }

    public sealed class SmPatternGoo : GH_Goo<SmFlatPattern>
    {
        public SmPatternGoo() { }
        public SmPatternGoo(SmFlatPattern value) { Value = value; }

        /// <summary>
        /// A pattern is usable only when it has an outer contour, which both the validity check and
        /// the curve cast depend on.
        /// </summary>
        public override bool IsValid => Value != null && Value.Outer != null;
        public override string IsValidWhyNot => IsValid ? "" : "Phôi không có biên ngoài.";
        public override string TypeName => "SM Flat Pattern";
        public override string TypeDescription => "Phôi phẳng tôn: biên có vai trò (ngoài/lỗ/rãnh), đường gập kèm góc, chiều, BA, BD, luật.";

        public override IGH_Goo Duplicate() => new SmPatternGoo(Value == null ? null : Value.Duplicate());
        public override string ToString() => Value == null ? "SM Flat Pattern rỗng" : Value.ToString();

        public override bool CastTo<Q>(ref Q target)
        {
            if (Value != null && Value.Outer != null && typeof(Q).IsAssignableFrom(typeof(GH_Curve)))
            {
                // DuplicateCurve hands out a copy, so edits made downstream to the curve do not
                // alter the pattern's own outer curve.
                target = (Q)(object)new GH_Curve(Value.Outer.Curve.DuplicateCurve());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a pattern, a raw part or a part Goo; for parts the Goo takes the part's Pattern
        /// reference itself rather than a copy.
        /// </summary>
        public override bool CastFrom(object source)
        {
            if (source is SmFlatPattern p) { Value = p; return true; }

            if (source is SmPart sp) { Value = sp.Pattern; return true; }

            if (source is SmPartGoo sg && sg.Value != null) { Value = sg.Value.Pattern; return true; }

            return false;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (Value != null) SmSerializer.WritePattern(writer, Value);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Presence of "schema" marks stored data, since WritePattern always writes it first.
            Value = reader.ItemExists("schema") ? SmSerializer.ReadPattern(reader) : null;
            return true;
        }
    }

    public sealed class SmPartGoo : GH_Goo<SmPart>
    {
        public SmPartGoo() { }
        public SmPartGoo(SmPart value) { Value = value; }

        /// <summary>
        /// Validity follows the embedded pattern's outer contour, so a part without an outer
        /// boundary is invalid even when its other fields are filled.
        /// </summary>
        public override bool IsValid => Value != null && Value.Pattern.Outer != null;
        public override string IsValidWhyNot => IsValid ? "" : "Chi tiết không có phôi.";
        public override string TypeName => "SM Part";
        public override string TypeDescription => "Chi tiết tôn sản xuất: phôi phẳng + Part ID, revision, vật liệu, số lượng, vân.";

        public override IGH_Goo Duplicate() => new SmPartGoo(Value == null ? null : Value.Duplicate());
        public override string ToString() => Value == null ? "SM Part rỗng" : Value.ToString();

        /// <summary>
        /// Branch order matters: a Q such as IGH_Goo is assignable from SmPatternGoo, so it gets a
        /// pattern Goo, which shares the part's Pattern object. Curve and string targets follow;
        /// the curve branch runs only when an outer contour exists.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            if (Value == null) return false;
            if (typeof(Q).IsAssignableFrom(typeof(SmPatternGoo)))
            {
                target = (Q)(object)new SmPatternGoo(Value.Pattern);
                return true;
            }

            if (Value.Pattern.Outer != null && typeof(Q).IsAssignableFrom(typeof(GH_Curve)))
            {
                target = (Q)(object)new GH_Curve(Value.Pattern.Outer.Curve.DuplicateCurve());
                return true;
            }

            if (typeof(Q).IsAssignableFrom(typeof(GH_String)))
            {
                // The string form of a part is its PartId, the counterpart of a material casting
                // to its Id.
                target = (Q)(object)new GH_String(Value.PartId);
                return true;
            }

            return false;
        }

        public override bool CastFrom(object source)
        {
            if (source is SmPart p)
            {
                Value = p;
                return true;
            }

            return false;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // A null Value writes nothing, and Read then finds no "schema" and restores null.
            if (Value != null) SmSerializer.WritePart(writer, Value);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // ReadPart runs only when "schema" was written, which WritePart always does first.
            Value = reader.ItemExists("schema") ? SmSerializer.ReadPart(reader) : null;
            return true;
        }
    }

    public sealed class SmFoldGoo : GH_Goo<SmFoldSet>
    {
        public SmFoldGoo() { }
        public SmFoldGoo(SmFoldSet value) { Value = value; }

        /// <summary>
        /// A fold set with no bends counts as invalid.
        /// </summary>
        public override bool IsValid => Value != null && Value.Bends.Count > 0;
        public override string IsValidWhyNot => IsValid ? "" : "Fold data rỗng.";
        public override string TypeName => "SM Fold data";
        public override string TypeDescription => "Các chỗ gập đã trải (khung phẳng, góc, bán kính, K, bề dày) — để SM Fold gập lại.";

        public override IGH_Goo Duplicate() => new SmFoldGoo(Value == null ? null : Value.Duplicate());
        public override string ToString() => Value == null ? "SM Fold data rỗng" : Value.ToString();

        public override bool CastFrom(object source)
        {
            if (source is SmFoldSet f)
            {
                Value = f;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each bend is a chunk holding twelve frame doubles under "f" in the order O, U, V, E,
        /// then angle, radius, K factor and thickness. Read's F(0) to F(11) rely on exactly this
        /// order.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (Value == null) return true;
            writer.SetInt32("schema", SmSerializer.SchemaVersion);
            writer.SetInt32("count", Value.Bends.Count);
            for (var i = 0; i < Value.Bends.Count; i++)
            {
                var b = Value.Bends[i];
                var bw = writer.CreateChunk("bend", i);
                var vals = new[] { b.O.X, b.O.Y, b.O.Z, b.U.X, b.U.Y, b.U.Z, b.V.X, b.V.Y, b.V.Z, b.E.X, b.E.Y, b.E.Z };
                for (var j = 0; j < vals.Length; j++) bw.SetDouble("f", j, vals[j]);
                bw.SetDouble("angle", b.AngleDeg);
                bw.SetDouble("r", b.Radius);
                bw.SetDouble("k", b.KFactor);
                bw.SetDouble("t", b.Thickness);
                // E0/E1 may be ±∞ ("toàn miền"); an explicit flag is stored instead of the infinite value.
                bw.SetBoolean("hasE0", !double.IsInfinity(b.E0));
                if (!double.IsInfinity(b.E0)) bw.SetDouble("e0", b.E0);

                bw.SetBoolean("hasE1", !double.IsInfinity(b.E1));
                if (!double.IsInfinity(b.E1)) bw.SetDouble("e1", b.E1);
            }

            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Unlike the pattern and part Goo, the marker here is "count", not "schema".
            if (!reader.ItemExists("count"))
            {
                Value = null;
                return true;
            }

            var set = new SmFoldSet();
            var n = reader.GetInt32("count");
            // Bend chunks are read by index up to count; a missing chunk is skipped, so the set
            // can hold fewer bends than count.
            for (var i = 0; i < n; i++)
            {
                var br = reader.FindChunk("bend", i);
                if (br == null) continue;
                // Reads frame value k from the chunk of the current bend.
                double F(int k) => br.GetDouble("f", k);
                set.Bends.Add(new SmFlatBend
                {
                    O = new Rhino.Geometry.Point3d(F(0), F(1), F(2)),
                    U = new Rhino.Geometry.Vector3d(F(3), F(4), F(5)),
                    V = new Rhino.Geometry.Vector3d(F(6), F(7), F(8)),
                    E = new Rhino.Geometry.Vector3d(F(9), F(10), F(11)),
                    AngleDeg = br.GetDouble("angle"), Radius = br.GetDouble("r"),
                    KFactor = br.GetDouble("k"), Thickness = br.GetDouble("t"),
                    E0 = br.GetBoolean("hasE0") ? br.GetDouble("e0") : double.NegativeInfinity,
                    E1 = br.GetBoolean("hasE1") ? br.GetDouble("e1") : double.PositiveInfinity
                });
            }

            Value = set;
            return true;
        }
    }

    // ---------------- Params ----------------
    public sealed class SmMaterialParam : GH_PersistentParam<SmMaterialGoo>
    {
        /// <summary>
        /// Category "ObnoRix", subcategory "Legacy", hidden exposure, so the parameter stays off
        /// the toolbar but still loads in documents that use it. The Guid identifies the parameter
        /// in saved files, so changing it breaks that match.
        /// </summary>
        public SmMaterialParam() : base("SM Material", "Mat", "Vật liệu tôn từ SM Material.", "ObnoRix", "Legacy") { }
        public override Guid ComponentGuid => new Guid("6C3D0B7E-2E54-4E7B-9F1C-0B6E8A4D2F11");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Both prompts return cancel, so the set-one and set-multiple menu items yield no value,
        /// and data comes from wires or stored data.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref SmMaterialGoo value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<SmMaterialGoo> values) => GH_GetterResult.cancel;
    }

    /// <summary>
    /// Same arrangement as SmMaterialParam, carrying flat pattern Goo.
    /// </summary>
    public sealed class SmPatternParam : GH_PersistentParam<SmPatternGoo>
    {
        public SmPatternParam() : base("SM Flat Pattern", "FP", "Phôi phẳng tôn từ Sheet Metal Unfold.", "ObnoRix", "Legacy") { }
        public override Guid ComponentGuid => new Guid("0E7A1F52-7B8C-4C57-A6B4-3D6F2C9E8A20");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override GH_GetterResult Prompt_Singular(ref SmPatternGoo value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<SmPatternGoo> values) => GH_GetterResult.cancel;
    }

    /// <summary>
    /// Same arrangement, carrying part Goo.
    /// </summary>
    public sealed class SmPartParam : GH_PersistentParam<SmPartGoo>
    {
        public SmPartParam() : base("SM Part", "Part", "Chi tiết tôn sản xuất từ SM Part.", "ObnoRix", "Legacy") { }
        public override Guid ComponentGuid => new Guid("A4B19C3D-5E6F-4A7B-8C9D-0E1F2A3B4C51");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override GH_GetterResult Prompt_Singular(ref SmPartGoo value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<SmPartGoo> values) => GH_GetterResult.cancel;
    }

    /// <summary>
    /// Same arrangement, carrying fold-set Goo.
    /// </summary>
    public sealed class SmFoldParam : GH_PersistentParam<SmFoldGoo>
    {
        public SmFoldParam() : base("SM Fold data", "FD", "Các chỗ gập đã trải từ SM Unfold.", "ObnoRix", "Legacy") { }
        public override Guid ComponentGuid => new Guid("7B2E9D41-5A3C-4F18-8E6D-2C9A0B4F1D73");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        protected override GH_GetterResult Prompt_Singular(ref SmFoldGoo value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<SmFoldGoo> values) => GH_GetterResult.cancel;
    }
}
