/*
 * Rounds every input number to a fixed count of decimals with a selectable midpoint rule. Both
 * settings are checked first, and an invalid setting gives an error and no output.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using Grasshopper;
using ObnoRix.Helps;

namespace RalveLio.GHComponent;

public class XRounds : LicensedGHComponent
{
    public XRounds()
        : base("XRounds", "RN", "Làm tròn danh sách số tới số chữ số thập phân cho trước.", "ObnoRix", "Fabrication") { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddNumberParameter("Numbers", "N", "Các số cần làm tròn.", GH_ParamAccess.list);
        pManager.AddIntegerParameter("digits", "d", "Số chữ số sau dấu thập phân, 0..15.", GH_ParamAccess.item, 1);
        pManager[1].Optional = true;
        pManager.AddIntegerParameter("Midpoint", "m", "Cách làm tròn số đúng giữa: 0 = về số chẵn (2,5 → 2; như bản cũ), 1 = ra xa số 0 (2,5 → 3; thói quen xưởng).", GH_ParamAccess.item, 0);
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddNumberParameter("RNumbers", "RN", "Các số đã làm tròn, cùng thứ tự.", GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var numbers = new List<double>();
        var rounded = new List<double>();

        int digits = 0;

        // Lấy dữ liệu đầu vào
        if (!DA.GetDataList(0, numbers)) return;
        // The initial 0 never reaches Math.Round: either GetData supplies a value (the default is
        // 1) or the solution ends here.
        if (!DA.GetData(1, ref digits)) return;
        var mode = 0;
        DA.GetData(2, ref mode);

        // Math.Round accepts only 0 to 15 decimals and throws outside that range, so this check
        // turns the case into a readable error.
        if (digits < 0 || digits > 15)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"digits phải trong khoảng 0..15 (đang là {digits}).");
            return;
        }

        if (mode != 0 && mode != 1)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Midpoint chỉ nhận 0 (về số chẵn) hoặc 1 (ra xa số 0).");
            return;
        }
        // Only exact halves are affected. With 1 decimal, 0.25 gives 0.2 under ToEven and 0.3
        // under AwayFromZero, while 0.26 gives 0.3 either way.
        var midpointRounding = mode == 1 ? MidpointRounding.AwayFromZero : MidpointRounding.ToEven;

        // Tính toán
        foreach (var number in numbers)
        {
            // The output keeps the input order and length, with one result per number.
            rounded.Add(Math.Round(number, digits, midpointRounding));
        }

        // Gán đầu ra
        DA.SetDataList(0, rounded);
    }



    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XRounds");

    public override Guid ComponentGuid => new Guid("EB625289-2ABD-459D-B5C1-504496AC1031");
}
