/*
 * Grasshopper component that turns each input rectangle into a closed solid sheet. It extrudes the
 * rectangle along its plane normal by the thickness of the paired wood code, then reports area,
 * volume, weight and material cost for each rectangle. Codes are resolved through the catalog
 * lookup. A single code is applied to all rectangles; otherwise the code list must match the
 * rectangle count. Lengths are converted from the active document's model units to metres before
 * any quantity is computed. All seven output lists stay index-aligned with the rectangles, holding
 * nulls or zeros where a rectangle fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using BelbeVan.Helps;

namespace BelbeVan.GH.Wood
{
    public class WoodPanelFromRect : LicensedGHComponent
    {
        public WoodPanelFromRect()
          : base("WoodPanelFromRect",
                 "WoodRect",
                 "Tạo tấm gỗ 3D từ Rectangle và mã gỗ (MDF/MFC/Plywood...)\nTự extrude theo độ dày (khối kín), tính diện tích, thể tích, cân nặng và chi phí.\n" + WoodCatalog.PriceNote,
                 "ObnoRix",
                 "Interior")
        { }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/WoodPanelFromRect");
        public override Guid ComponentGuid => new Guid("9F4A21B3-7F9A-4F88-94C0-11223344ABCD");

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
            var keys = new List<string>();
            bool flip = false;

            if (!da.GetDataList(0, rects)) return;
            if (!da.GetDataList(1, keys)) return;
            da.GetData(2, ref flip);

            if (rects.Count == 0) return;
            if (keys.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có mã gỗ (Key).");
                return;
            }

            // 1 mã -> dùng cho tất cả
            if (keys.Count == 1 && rects.Count > 1)
            {
                string only = keys[0];
                keys.Clear();
                for (int n = 0; n < rects.Count; n++) keys.Add(only);
            }

            if (keys.Count != rects.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Số lượng Rectangles và Key không khớp. Hoặc nhập 1 Key cho tất cả, hoặc list Key phải cùng số lượng.");
                return;
            }

            var panels = new List<Brep>();
            var names = new List<string>();
            var thicknesses = new List<double>();
            var areas = new List<double>();
            var volumes = new List<double>();
            var weights = new List<double>();
            var costs = new List<double>();

            var doc = RhinoDoc.ActiveDoc;
            // hệ số đổi đơn vị model -> mét
            double toMeters = RhinoMath.UnitScale(doc != null ? doc.ModelUnitSystem : UnitSystem.Millimeters, UnitSystem.Meters);

            for (int i = 0; i < rects.Count; i++)
            {
                Rectangle3d rect = rects[i];
                string key = keys[i] ?? string.Empty;

                var panel = WoodCatalog.Find(key, out string problem);
                // An unresolved code still adds one entry to every list, so later indices keep
                // pointing at the right rectangle.
                if (panel == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Rectangle {i}: {problem}.");
                    panels.Add(null);
                    names.Add("[Unknown: " + key + "]");
                    thicknesses.Add(0);
                    areas.Add(0);
                    volumes.Add(0);
                    weights.Add(0);
                    costs.Add(0);
                    continue;
                }

                // For MDF18 on that 0.24 m² panel, thickness 0.018 m gives 0.00432 m³. Times 700
                // kg/m³ that is 3.024 kg, and cost is 0.24 * 220000 = 52800. Cost depends only on
                // area, not on thickness.
                double areaM2 = rect.Area * toMeters * toMeters;
                double thickM = panel.Thickness / 1000.0;
                double volumeM3 = areaM2 * thickM;
                double weightKg = volumeM3 * panel.Density;
                double cost = areaM2 * panel.PriceM2;
                // Dividing by the scale turns metres back into model units, e.g. 0.018 m / 0.001 =
                // 18 model millimetres.
                double extrudeLen = thickM / toMeters; // độ dày theo đơn vị model

                Vector3d dir = rect.Plane.ZAxis;
                if (flip) dir *= -1.0;
                // The direction is unitized before scaling so the extrusion length equals the
                // thickness, whatever the length of the plane's Z axis.
                dir.Unitize();
                dir *= extrudeLen;

                NurbsCurve outline = rect.ToNurbsCurve();
                double tol = doc?.ModelAbsoluteTolerance ?? 0.01;
                // The outline is filled to a planar face, and that face is extruded with caps. Any
                // result other than exactly one planar brep leaves the solid null.
                Brep[] planar = Brep.CreatePlanarBreps(outline, tol);
                Brep solid = planar != null && planar.Length == 1
                    ? planar[0].Faces[0].CreateExtrusion(new LineCurve(Point3d.Origin, Point3d.Origin + dir), true)
                    : null;

                if (solid == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Không tạo được Brep cho panel index {i}.");
                    panels.Add(null);
                }
                else
                {
                    // Coplanar faces of the extrusion are merged. A solid whose orientation is
                    // inward is flipped so its normals point outward.
                    solid.MergeCoplanarFaces(tol);
                    if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
                    panels.Add(solid);
                }

                // Quantities are still reported when only the geometry failed, because they come
                // from the rectangle and the catalog rather than from the brep.
                names.Add(panel.Name);
                thicknesses.Add(panel.Thickness);
                areas.Add(areaM2);
                volumes.Add(volumeM3);
                weights.Add(weightKg);
                costs.Add(cost);
            }

            da.SetDataList(0, panels);
            da.SetDataList(1, names);
            da.SetDataList(2, thicknesses);
            da.SetDataList(3, areas);
            da.SetDataList(4, volumes);
            da.SetDataList(5, weights);
            da.SetDataList(6, costs);
        }
    }
}
