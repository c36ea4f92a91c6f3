/*
 * Creates a mirrored copy of an SM2 part across a plane, which defaults to the world YZ plane. The
 * input part is regenerated and reported first. MirrorBody.Create then receives that run, the
 * plane origin scaled by Sm2.ToMm and the plane normal, and returns a new part plus the names of
 * items it did not carry over. Each dropped name is raised as a warning and also output, and the
 * new part is regenerated so its Brep can be output.
 */
using System;
using System.Drawing;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;
using Math = System.Math;

namespace ObnoRix.GH.SheetMetalV2
{
  /// <summary>
  /// Mirror Body → <see cref="MirrorBody"/>.
  /// </summary>
  public sealed class Sm2MirrorBodyComponent : Sm2Component
  {
    public Sm2MirrorBodyComponent() : base("Mirror Body", "SM2MirB",
      "Tạo chi tiết đối xứng (tay trái ↔ tay phải) qua mặt phẳng; kết quả là chi tiết dẫn xuất — thêm feature" +
      " tiếp được. Form tool, cross break, gusset, đường hàn không mang sang (Dropped).", "ObnoRix", "Sheet Metal")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
      p.AddPlaneParameter("Plane", "Pl", "Mặt đối xứng.", GH_ParamAccess.item, Plane.WorldYZ);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part đối xứng.", GH_ParamAccess.item);
      p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
      p.AddTextParameter("Dropped", "D", "Thành phần không mang sang.", GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
      if (!Sm2.GetPart(da, 0, out var part)) return;
      var sym = Plane.WorldYZ;
      da.GetData(1, ref sym);
      // The plane has to be valid because its Origin and ZAxis are handed to the engine.
      if (!sym.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plane không hợp lệ."); return; }
      var baseRun = Sm2.Regen(part);
      if (!Sm2.Report(this, baseRun)) return;
      MirrorBody.Result res;
      try
      {
        // Only the origin is scaled with Sm2.ToMm; ZAxis is a direction and is converted without
        // scaling.
        res = MirrorBody.Create(part, baseRun,
          JaldaTec.Parametric.Geometry.RhinoConvert.ToVec3(sym.Origin, Sm2.ToMm),
          JaldaTec.Parametric.Geometry.RhinoConvert.ToVec3(sym.ZAxis), "mb");
      }
      catch (SmFeatureException fex)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, fex.Code + ": " + fex.Message);
        return;
      }
      foreach (var name in res.Dropped)
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "SM-W283: không mang sang chi tiết đối xứng: " + name);
      // The mirrored part is output even if its regeneration fails, while the Brep is set only
      // when run.Ok.
      var run = Sm2.Regen(res.Part);
      Sm2.Report(this, run);
      da.SetData(0, new GH_Sm2Part(res.Part));
      if (run.Ok) da.SetData(1, Sm2.Folded(this, run, res.Part));
      da.SetDataList(2, res.Dropped);
    }

    protected override System.Drawing.Bitmap Icon
      => Helpers.BitmapFromResource("Icons/Sm2MirrorBodyComponent");

    public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100033");
  }
}
