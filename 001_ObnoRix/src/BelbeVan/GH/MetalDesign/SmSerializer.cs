/*
 * Reads and writes materials, flat patterns and parts as key/value items in Grasshopper's archive,
 * so the goo classes can store them without a Rhino document. Each Write method starts with a
 * schema number and uses fixed key names that the matching Read must also use. A part nests its
 * material and pattern in sub-chunks written by WriteMaterial and WritePattern, and ReadPart reads
 * them back with ReadMaterial and ReadPattern. Reads tolerate missing keys through Str and Dbl,
 * which fall back to empty text or a per-field default.
 */
using System;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Codec thuần cho sản phẩm SM — đọc/renvabex không phụ thuộc tài liệu Rhino.
    /// Mỗi sản phẩm mang SchemaVersion; đọc thiếu khóa thì rơi về giá trị mặc định.
    /// </summary>
    internal static class SmSerializer
    {
        /// <summary>
        /// Every Write method stores this as the 'schema' key. Reads in this class do not compare
        /// it, and the goo Read methods only test whether the key exists.
        /// </summary>
        public const int SchemaVersion = 1;

        // ── Material ───────────────────────────────────────────────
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
            // Thicknesses and tolerances are stored as parallel indexed items under one count,
            // which is taken from the thickness list.
            w.SetInt32("stockCount", m.StockThicknessMm.Count);
            for (int i = 0; i < m.StockThicknessMm.Count; i++)
            {
                w.SetDouble("stockT", i, m.StockThicknessMm[i]);
                // A tolerance list shorter than the thickness list is padded with 0.0, and extra
                // tolerances are not written. For example, thicknesses [1.0, 1.5, 2.0] with
                // tolerances [0.1] store tolerances 0.1, 0.0, 0.0, so after a round trip both
                // lists have three entries.
                w.SetDouble("stockTol", i,
                    i < m.StockToleranceMm.Count ? m.StockToleranceMm[i] : 0.0);
            }
        }

        public static SmMaterial ReadMaterial(GH_IReader r)
        {
            // Missing strings read as empty, missing numbers as 0.0 and a missing sample flag as
            // false, so an archive that lacks any of these keys still loads.
            var m = new SmMaterial
            {
                Id = Str(r, "id"),
                Name = Str(r, "name"),
                Aliases = Str(r, "aliases"),
                DensityKgM3 = Dbl(r, "density"),
                TensileMpa = Dbl(r, "tensile"),
                YieldMpa = Dbl(r, "yield"),
                ProfileId = Str(r, "profileId"),
                ProfileRevision = Str(r, "profileRev"),
                FromSample = r.ItemExists("sample") && r.GetBoolean("sample"),
            };
            // Without a count no stock entries are read. Each index reads both a thickness and a
            // tolerance, matching the pairs that WriteMaterial always writes.
            int n = r.ItemExists("stockCount") ? r.GetInt32("stockCount") : 0;
            for (int i = 0; i < n; i++)
            {
                m.StockThicknessMm.Add(r.GetDouble("stockT", i));
                m.StockToleranceMm.Add(r.GetDouble("stockTol", i));
            }
            return m;
        }

        // ── Flat pattern ───────────────────────────────────────────
        public static void WritePattern(GH_IWriter w, SmFlatPattern p)
        {
            w.SetInt32("schema", SchemaVersion);
            // The plane is stored as nine indexed doubles under one key; see WritePlane.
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
            for (int i = 0; i < p.Contours.Count; i++)
            {
                var ct = p.Contours[i];
                w.SetInt32("role", i, (int)ct.Role);
                // Curves are stored as Rhino byte arrays through GH_Convert, next to role, size
                // and length items that share the same index i.
                w.SetByteArray("curve", i, GH_Convert.CommonObjectToByteArray(ct.Curve));
                w.SetDouble("size", i, ct.SizeMm);
                w.SetDouble("length", i, ct.LengthMm);
            }

            w.SetInt32("bendCount", p.Bends.Count);
            for (int i = 0; i < p.Bends.Count; i++)
            {
                var b = p.Bends[i];
                // Each bend gets its own indexed chunk, so its keys can reuse names such as 'rule'
                // that the pattern level also writes, without clashing.
                var cw = w.CreateChunk("bend", i);
                cw.SetString("id", b.Id);
                // Line and region are written only when present; ReadPattern leaves them null when
                // the key is absent.
                if (b.Line != null)
                    cw.SetByteArray("line", GH_Convert.CommonObjectToByteArray(b.Line));
                cw.SetDouble("angle", b.AngleDeg);
                cw.SetDouble("r", b.InsideRadiusMm);
                cw.SetBoolean("sharp", b.Sharp);
                cw.SetDouble("k", b.KFactor);
                cw.SetDouble("kegaki", b.KegakiMm);
                cw.SetDouble("ba", b.AllowanceMm);
                cw.SetDouble("bd", b.DeductionMm);
                cw.SetInt32("dir", b.Direction);
                cw.SetString("rule", b.Rule);
                // Provenance is stored as its integer value, as contour role is above, so
                // renumbering either enum changes what stored data reads back as.
                cw.SetInt32("prov", (int)b.Provenance);
                if (b.Region != null)
                    cw.SetByteArray("region", GH_Convert.CommonObjectToByteArray(b.Region));
                cw.SetBoolean("relief0", b.MissingReliefAtStart);
                cw.SetBoolean("relief1", b.MissingReliefAtEnd);
            }
        }

        public static SmFlatPattern ReadPattern(GH_IReader r)
        {
            // Defaults for absent keys are chosen per field: unit scale 1.0, area and volume NaN,
            // tolerance 0.001 and thickness 0.0, and a missing plane becomes WorldXY.
            var p = new SmFlatPattern
            {
                Plane = ReadPlane(r, "plane"),
                UnitToMm = Dbl(r, "unitToMm", 1.0),
                UnitName = Str(r, "unitName"),
                ThicknessMm = Dbl(r, "t"),
                FlatAreaMm2 = Dbl(r, "area", double.NaN),
                FoldedVolumeMm3 = Dbl(r, "volume", double.NaN),
                DocToleranceMm = Dbl(r, "tol", 0.001),
                Source = Str(r, "source"),
                RuleSummary = Str(r, "rule"),
                ProfileId = Str(r, "profileId"),
                ProfileRevision = Str(r, "profileRev"),
                ProfileIsSample = r.ItemExists("profileSample") && r.GetBoolean("profileSample"),
            };
            {
                int n = r.ItemExists("contourCount") ? r.GetInt32("contourCount") : 0;
                for (int i = 0; i < n; i++)
                {
                    // A contour whose curve bytes do not deserialize is dropped, so later contours
                    // shift down and the list read back can be shorter than contourCount.
                    var curve = GH_Convert.ByteArrayToCommonObject<Curve>(r.GetByteArray("curve", i));
                    if (curve == null) continue;
                    p.Contours.Add(new SmContour
                    {
                        Role = (SmContourRole)r.GetInt32("role", i),
                        Curve = curve,
                        SizeMm = r.GetDouble("size", i),
                        LengthMm = r.GetDouble("length", i),
                    });
                }
            }
            {
                // A missing bend chunk is skipped, which leaves fewer bends than bendCount.
                int n = r.ItemExists("bendCount") ? r.GetInt32("bendCount") : 0;
                for (int i = 0; i < n; i++)
                {
                    var cr = r.FindChunk("bend", i);
                    if (cr == null) continue;
                    // Per-bend fallbacks are NaN for K factor and kegaki, 1 for direction, enum
                    // value 0 for provenance, false for the flags and 0.0 for the other numbers.
                    p.Bends.Add(new SmBendMark
                    {
                        Id = Str(cr, "id"),
                        Line = cr.ItemExists("line")
                            ? GH_Convert.ByteArrayToCommonObject<Curve>(cr.GetByteArray("line")) : null,
                        AngleDeg = Dbl(cr, "angle"),
                        InsideRadiusMm = Dbl(cr, "r"),
                        Sharp = cr.ItemExists("sharp") && cr.GetBoolean("sharp"),
                        KFactor = Dbl(cr, "k", double.NaN),
                        KegakiMm = Dbl(cr, "kegaki", double.NaN),
                        AllowanceMm = Dbl(cr, "ba"),
                        DeductionMm = Dbl(cr, "bd"),
                        Direction = cr.ItemExists("dir") ? cr.GetInt32("dir") : 1,
                        Rule = Str(cr, "rule"),
                        Provenance = (SmProvenance)(cr.ItemExists("prov")
                            ? cr.GetInt32("prov") : 0),
                        Region = cr.ItemExists("region")
                            ? GH_Convert.ByteArrayToCommonObject<Curve>(cr.GetByteArray("region")) : null,
                        MissingReliefAtStart = cr.ItemExists("relief0") && cr.GetBoolean("relief0"),
                        MissingReliefAtEnd = cr.ItemExists("relief1") && cr.GetBoolean("relief1"),
                    });
                }
            }
            return p;
        }

        // ── Part ───────────────────────────────────────────────────
        public static void WritePart(GH_IWriter w, SmPart part)
        {
            w.SetInt32("schema", SchemaVersion);
            w.SetString("partId", part.PartId);
            w.SetString("rev", part.Revision);
            w.SetInt32("qty", part.Quantity);
            w.SetString("finish", part.Finish);
            w.SetString("materialText", part.MaterialText);
            // Grain components are written only for a valid vector; otherwise ReadPart leaves
            // Grain at the SmPart default.
            w.SetBoolean("hasGrain", part.Grain.IsValid);
            if (part.Grain.IsValid)
            {
                w.SetDouble("gx", part.Grain.X);
                w.SetDouble("gy", part.Grain.Y);
                w.SetDouble("gz", part.Grain.Z);
            }
            // Material and pattern go into named sub-chunks, so keys they both use, such as
            // 'schema' and 'profileId', stay apart from the part's own keys.
            if (part.Material != null) WriteMaterial(w.CreateChunk("material"), part.Material);
            WritePattern(w.CreateChunk("pattern"), part.Pattern);
            // Limits are flagged and written as four doubles only when present. ReadPart rebuilds
            // them only when the flag is true, with missing factors defaulting to 1.0, 1.0, 1.0
            // and 2.0.
            w.SetBoolean("hasLimits", part.Limits != null);
            if (part.Limits != null)
            {
                w.SetDouble("limHole", part.Limits.MinHoleFactor);
                w.SetDouble("limEdge", part.Limits.EdgeWebFactor);
                w.SetDouble("limWeb", part.Limits.HoleWebFactor);
                w.SetDouble("limBend", part.Limits.HoleBendFactor);
            }
        }

        public static SmPart ReadPart(GH_IReader r)
        {
            var part = new SmPart
            {
                PartId = Str(r, "partId"),
                Revision = Str(r, "rev"),
                Quantity = r.ItemExists("qty") ? r.GetInt32("qty") : 1,
                Finish = Str(r, "finish"),
                MaterialText = Str(r, "materialText"),
            };
            if (r.ItemExists("hasGrain") && r.GetBoolean("hasGrain"))
                part.Grain = new Vector3d(r.GetDouble("gx"), r.GetDouble("gy"), r.GetDouble("gz"));
            // A missing material or pattern chunk leaves that property at the SmPart default
            // instead of failing the read.
            var mr = r.FindChunk("material");
            if (mr != null) part.Material = ReadMaterial(mr);
            var pr = r.FindChunk("pattern");
            if (pr != null) part.Pattern = ReadPattern(pr);
            if (r.ItemExists("hasLimits") && r.GetBoolean("hasLimits"))
                part.Limits = new SmLimits
                {
                    MinHoleFactor = Dbl(r, "limHole", 1.0),
                    EdgeWebFactor = Dbl(r, "limEdge", 1.0),
                    HoleWebFactor = Dbl(r, "limWeb", 1.0),
                    HoleBendFactor = Dbl(r, "limBend", 2.0),
                };
            return part;
        }

        // ── helpers ────────────────────────────────────────────────
        private static void WritePlane(GH_IWriter w, string name, Plane p)
        {
            // Only origin, X axis and Y axis are stored, as nine doubles at indices 0 to 8; the
            // Plane constructor in ReadPlane derives the Z axis from the two stored axes.
            double[] v = {
                p.OriginX, p.OriginY, p.OriginZ,
                p.XAxis.X, p.XAxis.Y, p.XAxis.Z,
                p.YAxis.X, p.YAxis.Y, p.YAxis.Z,
            };
            for (int i = 0; i < v.Length; i++) w.SetDouble(name, i, v[i]);
        }

        private static Plane ReadPlane(GH_IReader r, string name)
        {
            // Presence is tested at index 0 only, and a plane with nothing there reads as WorldXY.
            if (!r.ItemExists(name, 0)) return Plane.WorldXY;
            var v = Enumerable.Range(0, 9).Select(i => r.GetDouble(name, i)).ToArray();
            return new Plane(new Point3d(v[0], v[1], v[2]),
                             new Vector3d(v[3], v[4], v[5]),
                             new Vector3d(v[6], v[7], v[8]));
        }

        private static string Str(GH_IReader r, string name)
        {
            // A missing key and a stored null both give an empty string, so callers never receive
            // null.
            return r.ItemExists(name) ? (r.GetString(name) ?? "") : "";
        }

        private static double Dbl(GH_IReader r, string name, double fallback = 0.0)
        {
            // The fallback applies only when the key is absent, not when a stored value is NaN or
            // zero.
            return r.ItemExists(name) ? r.GetDouble(name) : fallback;
        }
    }
}
