/*
 * A Grasshopper component that keeps the list items at odd or even indices, depending on a boolean
 * input. Index 0 counts as even.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using ObnoRix.Helps;

namespace ObnoRix.GH
{
    /// <summary>
    /// Lọc danh sách theo chẵn/lẻ bằng cờ boolean.
    /// </summary>
    public class PickEvenOdd : LicensedGHComponent
    {
        public PickEvenOdd()
            : base("PickEvenOdd", "EvenOdd", "Lấy phần tử chẵn hoặc lẻ theo index trong list.", "ObnoRix", "Utilities") { }

        public override Guid ComponentGuid => new Guid("9F8FD3C3-81C2-4E70-A49F-55A1E87A81B3");

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/PickEvenOdd");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("List", "L", "Danh sách đầu vào.", GH_ParamAccess.list);
            // Defaults to false, so the component picks even indices unless told otherwise.
            p.AddBooleanParameter("Odd?", "O", "True = lấy phần tử index lẻ. False = index chẵn.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Result", "R", "Danh sách đã lọc.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var input = new List<object>();
            var pickOdd = false;
            // If the list cannot be read, the method returns without setting the output.
            if (!da.GetDataList(0, input)) return;
            da.GetData(1, ref pickOdd);

            var result = new List<object>();
            for (int i = 0; i < input.Count; i++)
            {
                // For the list a, b, c, d, e, a false flag gives a, c, e and a true flag gives b,
                // d.
                var isOddIndex = i % 2 != 0;
                if (pickOdd && isOddIndex) result.Add(input[i]);
                if (!pickOdd && !isOddIndex) result.Add(input[i]);
            }
            da.SetDataList(0, result);
        }
    }
}
