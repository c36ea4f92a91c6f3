using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Properties;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// XDot Component.
    /// </summary>
    public class XDot : LicensedGHComponent
    {
        /// <summary>
        /// Initializes a new instance of the XDot class.
        /// </summary>
        public XDot()
            : base(
            "XDots",
            "XDot",
            "Đọc số từ chữ của TextDot (vd. cao độ) và vị trí của nó, độc lập ngôn ngữ Windows.",
            "ObnoRix",
            "Geometry")
        { }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access, so the whole selection arrives in one solve and the warning below
            // counts across all dots.
            pManager.AddGeometryParameter("TextDots", "TD", "Chọn Text Dots", GH_ParamAccess.list);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Numbers", "N", "Số đọc từ chữ của từng TextDot, cùng thứ tự input. Lấy số ĐẦU TIÊN trong chữ ('EL +3.600' → 3.6); chỉ một dấu '.' hoặc ',' là dấu thập phân, nhiều dấu là phân nhóm — đọc như nhau trên mọi ngôn ngữ Windows. Không đọc được → NaN.", GH_ParamAccess.list);
            pManager.AddPointParameter("Points", "P", "Vị trí từng TextDot, cùng thứ tự input.", GH_ParamAccess.list);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var textDots = new List<TextDot>();
            if (!DA.GetDataList(0, textDots)) return;

            var numbers = new List<double>();
            var points = new List<GH_Point>();
            var unparsable = new List<int>();

            for (int i = 0; i < textDots.Count; i++)
            {
                var td = textDots[i];
                if (td == null)
                {
                    numbers.Add(double.NaN);
                    // A null dot yields a null point so that both outputs stay index-aligned with
                    // the input.
                    points.Add(null);
                    unparsable.Add(i);
                    continue;
                }

                // The text is parsed through a shared height parser rather than double.Parse, so
                // the result does not depend on the Windows culture.
                if (!PolygonPanelEngine.TryParseHeight(td.Text, out double number))
                {
                    // A failed parse still outputs the dot's position; only the number becomes
                    // NaN.
                    number = double.NaN;
                    unparsable.Add(i);
                }
                numbers.Add(number);
                points.Add(new GH_Point(td.Point));
            }

            // Reports the count of unparsable dots and lists at most the first 20 indices, ending
            // with an ellipsis when more were found.
            if (unparsable.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{unparsable.Count} TextDot không đọc được số (ra NaN), chỉ số: {string.Join(", ", unparsable.Take(20))}{(unparsable.Count > 20 ? "…" : ".")}");

            DA.SetDataList(0, numbers);
            DA.SetDataList(1, points);
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override Bitmap Icon
        { get { return Helpers.BitmapFromResource("Icons/XDot"); } }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        { get { return new Guid("70B8F193-5C10-47C6-8103-227060F7515E"); } }
    }
}
