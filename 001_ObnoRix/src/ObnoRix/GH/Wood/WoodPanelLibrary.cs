/*
 * Looks up wood panel data for each input key and emits six parallel lists with one entry per key,
 * so the same index lines up across every output. Blank keys yield empty or zero placeholders
 * without any message. Keys that WoodCatalog.Find cannot resolve yield a bracketed placeholder
 * name, zeros, the error text as the note, and a warning. Panel values come straight from the
 * catalog; this component only formats and distributes them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using ObnoRix.Helps;

namespace ObnoRix.GH.Wood
{
    /// <summary>
    /// Tra cứu tham số vật liệu ván gỗ (tên, độ dày, khổ ván, mật độ, giá tham khảo, renvabex chú)
    /// từ <see cref="WoodCatalog"/> theo mã gỗ -> xuất 6 giá trị.
    /// </summary>
    public class WoodPanelLibrary : LicensedGHComponent
    {
        public WoodPanelLibrary()
            : base("WoodPanelLibrary", "WoodLib",
                "Thư viện ván gỗ nội thất (MDF, MFC, Plywood, HDF...).\n" +
                "Nhập mã gỗ → trả về độ dày, khổ ván, mật độ, giá, renvabex chú.\n" +
                "Giá tham khảo VND/m² nhập tay (chưa có ngày hiệu lực), cần đối chiếu báo giá thật.",
                "ObnoRix", "Architecture") { }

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
            // If the Key input yields no data, the method returns before any output is set, so all
            // six outputs stay empty.
            if (!da.GetDataList(0, keys)) return;

            var names = new List<string>();
            var thickness = new List<double>();
            var sheetSize = new List<string>();
            var density = new List<double>();
            var price = new List<double>();
            var notes = new List<string>();

            // Every branch appends exactly one item to each of the six lists; dropping an Add from
            // any branch would shift later entries out of step across outputs.
            foreach (string rawKey in keys)
            {
                if (string.IsNullOrWhiteSpace(rawKey))
                {
                    names.Add(string.Empty);
                    thickness.Add(0.0);
                    sheetSize.Add(string.Empty);
                    density.Add(0.0);
                    price.Add(0.0);
                    notes.Add(string.Empty);
                    continue;
                }

                // Find returns null on failure and reports the reason through error, which feeds
                // both the warning and the Note output.
                WoodCatalog.Panel panel = WoodCatalog.Find(rawKey, out string error);
                if (panel == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Key {rawKey}: {error}.");
                    names.Add("[Unknown: " + rawKey + "]");
                    thickness.Add(0.0);
                    sheetSize.Add(string.Empty);
                    density.Add(0.0);
                    price.Add(0.0);
                    notes.Add(error);
                    continue;
                }

                names.Add(panel.Name);
                thickness.Add(panel.Thickness);
                // Invariant formatting keeps number output independent of the machine culture,
                // e.g. width 1220 and height 2440 give "1220 x 2440".
                sheetSize.Add(FormattableString.Invariant($"{panel.Width} x {panel.Height}"));
                density.Add(panel.Density);
                price.Add(panel.PriceM2);
                notes.Add(panel.Note);
            }

            // Output indexes 0 to 5 must match the registration order in RegisterOutputParams.
            da.SetDataList(0, names);
            da.SetDataList(1, thickness);
            da.SetDataList(2, sheetSize);
            da.SetDataList(3, density);
            da.SetDataList(4, price);
            da.SetDataList(5, notes);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/WoodPanelLibrary");
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6089F8BB-12D2-465A-85CB-DB9AADA566EC");
    }
}
