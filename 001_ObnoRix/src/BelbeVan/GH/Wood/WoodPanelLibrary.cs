/*
 * Grasshopper component that looks up a list of wood codes in the shared catalog. For each code it
 * returns the entry's name, thickness, sheet size, density, unit price and usage note, as six
 * parallel lists. Each input code adds exactly one item to every output list, so results stay
 * aligned with the inputs even when a code is blank or cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using BelbeVan.Helps;

namespace BelbeVan.GH.Wood
{
    public class WoodPanelLibrary : LicensedGHComponent
    {
        public WoodPanelLibrary()
          : base("WoodPanelLibrary",
                 "WoodLib",
                 "Thư viện ván gỗ nội thất (MDF, MFC, Plywood, HDF...).\nNhập mã gỗ → trả về độ dày, khổ ván, mật độ, giá, renvabex chú.\n" + WoodCatalog.PriceNote,
                 "ObnoRix",
                 "Interior")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Key", "K", "Mã gỗ (MDF18, MDFX18, MFC18W, PLY12, HDF3...). Có thể nhập list để tra nhiều loại cùng lúc.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Name", "N", "Tên vật liệu đầy đủ.", GH_ParamAccess.list);
            p.AddNumberParameter("Thickness", "T", "Độ dày (mm).", GH_ParamAccess.list);
            p.AddTextParameter("SheetSize", "S", "Khổ ván (W x H, mm).", GH_ParamAccess.list);
            p.AddNumberParameter("Density", "D", "Mật độ (kg/m³).", GH_ParamAccess.list);
            p.AddNumberParameter("PriceM2", "P", "Đơn giá ước tính (VND/m²).", GH_ParamAccess.list);
            p.AddTextParameter("Note", "Note", "Renvabex chú sử dụng.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var keys = new List<string>();
            // Without any input data, the component stops before setting any outputs.
            if (!da.GetDataList(0, keys)) return;

            var names = new List<string>();
            var thicknesses = new List<double>();
            var sizes = new List<string>();
            var densities = new List<double>();
            var prices = new List<double>();
            var notes = new List<string>();

            foreach (string key in keys)
            {
                // Blank or whitespace codes are filled with empty values here and raise no
                // warning. The catalog lookup, by contrast, would reject them with an empty-code
                // message.
                if (string.IsNullOrWhiteSpace(key))
                {
                    names.Add(string.Empty);
                    thicknesses.Add(0);
                    sizes.Add(string.Empty);
                    densities.Add(0);
                    prices.Add(0);
                    notes.Add(string.Empty);
                    continue;
                }

                var panel = WoodCatalog.Find(key, out string problem);
                // For an unknown or ambiguous code, the reason from the lookup goes into the Note
                // list as well as the warning, so it is visible downstream for that item.
                if (panel == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Key {key}: {problem}.");
                    names.Add("[Unknown: " + key + "]");
                    thicknesses.Add(0);
                    sizes.Add(string.Empty);
                    densities.Add(0);
                    prices.Add(0);
                    notes.Add(problem);
                }
                else
                {
                    names.Add(panel.Name);
                    thicknesses.Add(panel.Thickness);
                    // Sheet size is written as width then height in millimetres, e.g. "1220 x
                    // 2440" for every entry in the current table.
                    sizes.Add($"{panel.Width} x {panel.Height}");
                    densities.Add(panel.Density);
                    prices.Add(panel.PriceM2);
                    notes.Add(panel.Note);
                }
            }

            da.SetDataList(0, names);
            da.SetDataList(1, thicknesses);
            da.SetDataList(2, sizes);
            da.SetDataList(3, densities);
            da.SetDataList(4, prices);
            da.SetDataList(5, notes);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/WoodPanelLibrary");
        public override Guid ComponentGuid => new Guid("6089F8BB-12D2-465A-85CB-DB9AADA566EC");
    }
}
