/*
 * Turns each input rectangle plus a wood-panel code into a closed 3D slab, with its area, volume,
 * weight and estimated cost. The component reads the Rectangles, Key and Flip inputs and aligns
 * the keys one-to-one with the rectangles, widening a single key to all of them. It resolves each
 * key through the catalog's `Find`, computes the quantities in metres from the model unit scale,
 * and builds the solid. It first tries an axis-aligned `Box` and falls back to extruding a planar
 * face when that fails. All seven outputs stay index-aligned with the input rectangles, using null
 * or zero placeholders when a key or a solid fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using ObnoRix.Helps;

namespace ObnoRix.GH.Wood
{
    /// <summary>
    /// Fixed in-memory list of panel stock that `WoodPanelFromRect` looks up by key.
    /// </summary>
    internal static class WoodCatalog
    {
        /// <summary>
        /// Thickness, Width and Height are in millimetres, Density in kg/m³ and PriceM2 in VND per
        /// m², going by how `SolveLicensedInstance` uses Thickness, Density and PriceM2.
        /// </summary>
        internal sealed record Panel(string Key, string Name, double Thickness, double Width, double Height,
                                     double Density, double PriceM2, string Note);

        internal static readonly IReadOnlyList<Panel> Panels = new[]
        {
            new Panel("MDF18",  "MDF trơn 18mm",                18, 1220, 2440, 700,  220_000, "Nội thất chung"),
            new Panel("MDFX18", "MDF lõi xanh chống ẩm 18mm",   18, 1220, 2440, 730,  280_000, "Tủ bếp / khu ẩm"),
            new Panel("MFC18W", "MFC trắng 18mm",               18, 1220, 2440, 680,  260_000, "Hộc tủ, đợt, kệ"),
            new Panel("PLY12",  "Plywood 12mm",                 12, 1220, 2440, 650,  240_000, "Đáy tủ, vách mỏng"),
            new Panel("HDF3",   "HDF 3mm",                      3,  1220, 2440, 850,  60_000,  "Hậu tủ"),
        };

        internal const string PriceNote = "Giá tham khảo VND/m² nhập tay (chưa có ngày hiệu lực), cần đối chiếu báo giá thật.";

        // prefix: tiền tố khớp duy nhất thì chọn luôn, còn mơ hồ thì báo lỗi thay vì đoán bừa
        internal static Panel Find(string rawKey, out string problem)
        {
            // Returns null together with a message for an empty key, an unknown key or an
            // ambiguous key, so callers only need to test for null and then show `problem`.
            problem = string.Empty;
            var key = (rawKey ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                problem = "mã trống";
                return null;
            }
            // An exact case-insensitive match wins before prefix matching. Without this step,
            // "MDF18" would also hit the prefix rule, though here it happens to be unique.
            var exact = Panels.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            // Prefix example: "mfc" matches only MFC18W and is accepted, while "mdf" matches both
            // MDF18 and MDFX18 and is rejected as ambiguous.
            var prefix = Panels.Where(p => p.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (prefix.Count == 1) return prefix[0];
            // A count of 0 means no match, and the message lists every valid key; a count of 2 or
            // more lists only the colliding keys.
            problem = prefix.Count == 0
                ? $"không có mã '{key}' (có: {string.Join(", ", Panels.Select(p => p.Key))})"
                : $"mã '{key}' mơ hồ: {string.Join(" / ", prefix.Select(p => p.Key))} — nhập đủ mã";
            return null;
        }
    }
    /// <summary>
    /// Grasshopper component that outputs one Brep and one set of material figures per input
    /// rectangle.
    /// </summary>
    public class WoodPanelFromRect : LicensedGHComponent
    {
        public WoodPanelFromRect()
            : base("WoodPanelFromRect", "WoodRect",
                  "Tạo tấm gỗ 3D từ Rectangle và mã gỗ (MDF/MFC/Plywood...)\n" +
                  "Tự extrude theo độ dày (khối kín), tính diện tích, thể tích, cân nặng và chi phí.\n" +
                  WoodCatalog.PriceNote,
                  "ObnoRix", "Architecture")
        {
        }

        protected override System.Drawing.Bitmap Icon =>
            Helps.Helpers.BitmapFromResource("Icons/WoodPanelFromRect");

        public override Guid ComponentGuid =>
            new Guid("9F4A21B3-7F9A-4F88-94C0-11223344ABCD");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddRectangleParameter("Rectangles", "R", "Các Rectangle3d đại diện cho panel 2D.", GH_ParamAccess.list);
            p.AddTextParameter("Key", "K", "Mã gỗ (MDF18, MDFX18, MFC18W, PLY12, HDF3...). Nếu chỉ nhập 1 mã sẽ dùng cho tất cả rectangles.", GH_ParamAccess.list);
            p.AddBooleanParameter("Flip", "F", "Extrude ngược hướng Z của Rectangle plane.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Panel", "P", "Tấm gỗ 3D (Brep).", GH_ParamAccess.list);
            p.AddTextParameter("Name", "N", "Tên vật liệu.", GH_ParamAccess.list);
            p.AddNumberParameter("Thickness", "T", "Độ dày (mm).", GH_ParamAccess.list);
            p.AddNumberParameter("AreaM2", "A", "Diện tích panel (m²).", GH_ParamAccess.list);
            p.AddNumberParameter("VolumeM3", "V", "Thể tích panel (m³).", GH_ParamAccess.list);
            p.AddNumberParameter("WeightKg", "W", "Khối lượng panel (kg).", GH_ParamAccess.list);
            p.AddNumberParameter("Cost", "C", "Chi phí vật tư ước tính (VND).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var rects = new List<Rectangle3d>();
            var keysIn = new List<string>();
            bool flip = false;

            // With no rectangles or no keys supplied, the component returns without setting any
            // output.
            if (!da.GetDataList(0, rects)) return;
            if (!da.GetDataList(1, keysIn)) return;
            da.GetData(2, ref flip);

            if (rects.Count == 0) return;

            if (keysIn.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có mã gỗ (Key).");
                return;
            }

            // A single key is replicated for every rectangle, so the count check below passes
            // whenever exactly one key is given.
            if (keysIn.Count == 1 && rects.Count > 1)
            {
                var only = keysIn[0];
                keysIn.Clear();
                for (int i = 0; i < rects.Count; i++) keysIn.Add(only);
            }

            // Any other mismatch aborts the whole solve instead of pairing only the leading items.
            if (keysIn.Count != rects.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Số lượng Rectangles và Key không khớp. Hoặc nhập 1 Key cho tất cả, hoặc list Key phải cùng số lượng.");
                return;
            }

            var outPanels     = new List<Brep>();
            var outNames      = new List<string>();
            var outThick      = new List<double>();
            var outAreaM2     = new List<double>();
            var outVolM3      = new List<double>();
            var outWeight     = new List<double>();
            var outCost       = new List<double>();

            var doc = RhinoDoc.ActiveDoc;
            // The model-unit to metre factor falls back to millimetres when there is no active
            // document. In a millimetre model it is 0.001.
            double modelToM = RhinoMath.UnitScale(doc?.ModelUnitSystem ?? UnitSystem.Millimeters, UnitSystem.Meters);

            for (int i = 0; i < rects.Count; i++)
            {
                var rect = rects[i];
                var key = keysIn[i] ?? string.Empty;

                var info = WoodCatalog.Find(key, out string problem);
                if (info == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Rectangle {i}: {problem}.");
                    // The failed index still receives a null Brep and zero figures, so every
                    // output list keeps the same length and order as the rectangles.
                    outPanels.Add(null);
                    outNames.Add("[Unknown: " + key + "]");
                    outThick.Add(0); outAreaM2.Add(0); outVolM3.Add(0); outWeight.Add(0); outCost.Add(0);
                    continue;
                }

                // Tính toán
                double areaM2      = rect.Area * modelToM * modelToM;
                // Worked example for a 600×400 rectangle of MDF18 in a millimetre model: area
                // 240000 × 0.001² = 0.24 m², volume 0.24 × 0.018 = 0.00432 m³, weight 0.00432 ×
                // 700 ≈ 3.02 kg and cost 0.24 × 220000 = 52800.
                double thicknessM  = info.Thickness / 1000.0;
                double volumeM3    = areaM2 * thicknessM;
                double weightKg    = volumeM3 * info.Density;
                double cost        = areaM2 * info.PriceM2;

                // Converts the thickness back to model units for the geometry, so 0.018 m becomes
                // 18 in millimetres. The vector `normal` built from it is only used by the
                // extrusion fallback.
                double thicknessModel = thicknessM / modelToM;
                var normal = rect.Plane.ZAxis;
                if (flip) normal *= -1;
                normal.Unitize();
                normal *= thicknessModel;
                double tol = doc?.ModelAbsoluteTolerance ?? 0.01;

                var lx = rect.X;
                var ly = rect.Y;
                // A rectangle's X or Y interval can run backwards. The code makes both intervals
                // increasing so that the `Box` spans the same area without a negative size.
                lx.MakeIncreasing();
                ly.MakeIncreasing();
                // Flip places the slab on the negative Z side of the rectangle plane instead of
                // the positive side, keeping the rectangle as one face either way.
                var extent = flip ? new Interval(-thicknessModel, 0) : new Interval(0, thicknessModel);
                var outBox = new Box(rect.Plane, lx, ly, extent);
                var outBrep = outBox.IsValid ? outBox.ToBrep() : null;

                // If the box route gives no valid closed solid, the fallback builds a planar face
                // from the rectangle outline and extrudes it along `normal`, with caps. It only
                // accepts exactly one planar face.
                if (outBrep == null || !outBrep.IsValid || !outBrep.IsSolid)
                {
                    var surfaces = Brep.CreatePlanarBreps(rect.ToNurbsCurve(), tol);
                    outBrep = (surfaces != null && surfaces.Length == 1)
                        ? surfaces[0].Faces[0].CreateExtrusion(new LineCurve(Point3d.Origin, Point3d.Origin + normal), capped: true)
                        : null;
                    outBrep?.MergeCoplanarFaces(tol);
                }

                // A missing Brep only nulls the Panel output. Name, thickness, area, volume,
                // weight and cost are still reported because they depend on the rectangle and
                // catalog entry, not on the solid.
                if (outBrep == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Không tạo được Brep cho panel index {i}.");
                    outPanels.Add(null);
                }
                else
                {
                    // Flipping an inward-oriented solid makes the output face normals point
                    // outward.
                    if (outBrep.SolidOrientation == BrepSolidOrientation.Inward)
                        outBrep.Flip();
                    outPanels.Add(outBrep);
                }
                outNames.Add(info.Name);
                outThick.Add(info.Thickness);
                outAreaM2.Add(areaM2);
                outVolM3.Add(volumeM3);
                outWeight.Add(weightKg);
                outCost.Add(cost);
            }

            da.SetDataList(0, outPanels);
            da.SetDataList(1, outNames);
            da.SetDataList(2, outThick);
            da.SetDataList(3, outAreaM2);
            da.SetDataList(4, outVolM3);
            da.SetDataList(5, outWeight);
            da.SetDataList(6, outCost);
        }


    }
}
