/*
 * Builds one Rhino TextEntity per text and point pair through UsefulFunctions.TxtDotToTxtEntity,
 * using a shared height, font and orientation plane. The lists pair up index by index, or a list
 * with one item is reused for every index of the other. Inputs are validated before any entity is
 * built. An unknown font falls back to Arial, checked against a font-name set that is loaded once
 * and cached. Bad single items become null entries, so the output stays aligned with the inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    public class XTextEntity : ObnoRix.Helps.LicensedGHComponent
    {
        public XTextEntity()
          : base("XTextEntity", "XTextEntity", "Tạo TextEntity (chữ Rhino) tại từng điểm, xoay theo Plane. Texts và Points cùng số lượng, hoặc một bên 1 giá trị dùng chung.",
              "ObnoRix", "Fabrication")
        {
        }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Texts", "T", "Nội dung chữ.", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "p", "Điểm đặt chữ (canh giữa).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Text H", "h", "Chiều cao chữ (đơn vị tài liệu).", GH_ParamAccess.item, 10.0);
            pManager.AddTextParameter("Font", "f", "Tên font; máy không có thì dùng Arial.", GH_ParamAccess.item, "MecSoft_Font-1");
            pManager.AddPlaneParameter("Plane", "P", "Mặt phẳng hướng chữ; gốc được dời tới từng điểm.", GH_ParamAccess.item, Plane.WorldXY);
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("TxtEntity", "TE", "TextEntity tương ứng từng chữ; phần tử lỗi ra ô trống.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var texts = new List<string>();
            var points = new List<Point3d>();
            var fontName = "MecSoft_Font-1";
            double height = 10;
            var plane = new Plane();

            var textEntity = new List<TextEntity>();

            // Texts and Points are required. A failed read ends the solve with no output, and the
            // optional inputs fall back to their registered defaults.
            if (!DA.GetDataList(0, texts)) return;
            if (!DA.GetDataList(1, points)) return;
            if (!DA.GetData(2, ref height)) return;
            if (!DA.GetData(3, ref fontName)) return;
            if (!DA.GetData(4, ref plane)) return;

            // Counts pass when they are equal or when either side has exactly one item. Texts 3
            // with Points 1 passes, while Texts 3 with Points 2 is an error.
            if (texts.Count != points.Count && texts.Count != 1 && points.Count != 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Texts ({texts.Count}) và Points ({points.Count}) phải cùng số lượng, hoặc một bên chỉ có 1 giá trị.");
                return;
            }
            if (!double.IsFinite(height) || height <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Text H phải là số dương."); return; }
            if (!plane.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plane không hợp lệ."); return; }
            // The lookup ignores letter case. A blank name or one not installed on this machine is
            // replaced with Arial and raises a warning.
            if (string.IsNullOrWhiteSpace(fontName) || !FontNames.Value.Contains(fontName))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Máy này không có font «" + fontName + "» — dùng Arial.");
                fontName = "Arial";
            }

            // Single-item lists are broadcast. With Texts 1 and Points 4, n is 4 and texts[0] is
            // used at every index.
            var n = Math.Max(texts.Count, points.Count);
            for (var i = 0; i < n; i++)
            {
                var text = texts[texts.Count == 1 ? 0 : i];
                var point = points[points.Count == 1 ? 0 : i];
                // A null text or invalid point adds a null instead of stopping, so entity i still
                // corresponds to input i.
                if (text == null || !point.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Phần tử {i}: chữ null hoặc điểm không hợp lệ — ô trống.");
                    textEntity.Add(null);
                    continue;
                }
                textEntity.Add(UsefulFunctions.TxtDotToTxtEntity(text, point, height, fontName, plane));
            }

            DA.SetDataList(0, textEntity);
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/XTextEntity");

        public override Guid ComponentGuid => new Guid("AAF0BCE3-F22A-41CD-BCB7-732CC9570790");

        /// <summary>
        /// Lazy defers the font query to first use and shares the result across all instances. A
        /// null result becomes an empty set, which sends every font to Arial.
        /// </summary>
        private static readonly Lazy<System.Collections.Generic.HashSet<string>> FontNames =
            new(() => new System.Collections.Generic.HashSet<string>(
                Rhino.DocObjects.Font.AvailableFontFaceNames() ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase));
    }
}
