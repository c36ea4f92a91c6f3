/*
 * Grasshopper components that edit an SM2 sheet-metal part in place: Unfold and Fold append an
 * UnfoldFeature or FoldFeature for chosen bends, Edit Tree renames, suppresses, unsuppresses,
 * deletes, reorders and rolls back features, and Edit Feature reads and sets one feature's named
 * parameters. Inputs given as points, ids, names or 1-based numbers are resolved through Sm2Tree
 * before anything changes, and a null result from those lookups ends the solve. Unfold and Fold
 * regenerate the part before the lookup so bends and faces are matched against current geometry.
 * Edit Tree and Edit Feature regenerate after their edits and output the part, the folded Brep
 * when regeneration succeeds, and a text listing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
  /// <summary>
  /// Unfold = <see cref="UnfoldFeature"/>. Bend parse qua <see cref="Sm2Tree.BendIds"/>, điểm trên mặt cố định qua
  /// <see cref="FaceLocator.AtPoint"/>.
  /// </summary>
  public sealed class Sm2UnfoldComponent : Sm2CornerComponent
  {
    public Sm2UnfoldComponent() : base("Unfold", "SM2Unf",
      "Tạm mở phẳng các bend (vùng uốn thành dải phẳng rộng BA) để đặt Cut/Hole qua vùng uốn như trên flat;" +
      " nối Fold để gập lại. Fixed = điểm trên mặt đứng yên.")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
      p.AddGenericParameter("Bends", "Bd", "Điểm trên vùng uốn hoặc Id bend (trống = mọi bend).",
        GH_ParamAccess.list);
      // Bends and Fixed are optional; when Fixed is not connected it stays Point3d.Unset, and no
      // fixed panel id is passed on.
      p[1].Optional = true;
      p.AddPointParameter("Fixed", "Fx", "Điểm trên mặt cố định (trống = mặt gốc).",
        GH_ParamAccess.item);
      p[2].Optional = true;
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
      // If Sm2.GetPart fails the solve ends with no feature added and no outputs set.
      if (!Sm2.GetPart(da, 0, out SmPart part)) return;
      var spec = new List<IGH_Goo>();
      var fixedPoint = Point3d.Unset;
      da.GetDataList(1, spec);
      da.GetData(2, ref fixedPoint);
      // The part is regenerated first so that Bends points or ids and the Fixed point are resolved
      // against its current bends and faces; a failed report stops the solve before any feature is
      // added.
      var baseRun = Sm2.Regen(part);
      if (!Sm2.Report(this, baseRun)) return;
      var ids = Sm2Tree.BendIds(this, part, baseRun, spec);
      // A null list means the Bends input could not be resolved. An empty list is kept, and the
      // status label below shows it as every bend.
      if (ids == null) return;
      string fixedId = null;
      if (fixedPoint.IsValid)
      {
        // The face lookup uses a tolerance of ten times Sm2.TolMm with a floor of 0.05. For
        // example, 0.002 gives 0.02, so 0.05 is used, while 0.01 gives 0.1. Item1 of the result is
        // the face id, and null means no face was found.
        fixedId = FaceLocator.AtPoint(baseRun, false, fixedPoint, Sm2.ToMm,
          part.Settings.Thickness, Math.Max(0.05, Sm2.TolMm * 10))?.Item1;
        if (fixedId == null)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Điểm Fixed không nằm trên mặt phẳng nào.");
          return;
        }
      }
      // The feature is appended at the end of the part's feature list. FixedPanelId stays null
      // when no Fixed point was given.
      part.Features.Add(new UnfoldFeature { BendIds = ids, FixedPanelId = fixedId });
      Message = ids.Count == 0 ? "mọi bend" : ids.Count + " bend";
      Output(da, part);
    }

    protected override System.Drawing.Bitmap Icon
      => Helpers.BitmapFromResource("Icons/Sm2UnfoldComponent");

    public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100034");
  }

  /// <summary>
  /// Fold = <see cref="FoldFeature"/>.
  /// </summary>
  public sealed class Sm2FoldComponent : Sm2CornerComponent
  {
    public Sm2FoldComponent() : base("Fold", "SM2Fold",
      "Gập lại các bend đang mở bằng Unfold (trống = tất cả).")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part có bend đang unfold.", GH_ParamAccess.item);
      p.AddGenericParameter("Bends", "Bd", "Điểm trên vùng uốn hoặc Id bend (trống = tất cả).",
        GH_ParamAccess.list);
      p[1].Optional = true;
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
      if (!Sm2.GetPart(da, 0, out SmPart part)) return;
      var spec = new List<IGH_Goo>();
      da.GetDataList(1, spec);
      var baseRun = Sm2.Regen(part);
      // If the regenerated part has no unfolded bends, the solve warns and stops without adding a
      // FoldFeature or setting outputs.
      if (baseRun.UnfoldedBends.Count == 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chi tiết không có bend nào đang unfold.");
        return;
      }
      // The same resolution as in Unfold is used: null stops the solve, and an empty list is
      // labelled as all bends.
      var ids = Sm2Tree.BendIds(this, part, baseRun, spec);
      if (ids == null) return;
      part.Features.Add(new FoldFeature { BendIds = ids });
      Message = ids.Count == 0 ? "tất cả" : ids.Count + " bend";
      Output(da, part);
    }

    protected override System.Drawing.Bitmap Icon
      => Helpers.BitmapFromResource("Icons/Sm2FoldComponent");

    public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100035");
  }

  /// <summary>
  /// Sửa cây feature như RISuppress / RIUnsuppress / RIDeleteFeature / RIRenameFeature / RIMoveFeature /
  /// RIRollback, gom vào một instance: Feature = Id, tên hoặc số thứ tự 1…n; thứ tự áp đổi tên → suppress →
  /// bỏ suppress → xoá → đổi thứ tự → rollback.
  /// </summary>
  public sealed class Sm2EditTreeComponent : Sm2Component
  {
    public Sm2EditTreeComponent() : base("Edit Tree", "SM2Tree",
      "Sửa cây feature như RISuppress / RIUnsuppress / RIDeleteFeature / RIRenameFeature / RIMoveFeature /" +
      " RIRollback. Feature = Id, tên hoặc số thứ tự 1…n. Thứ tự áp: đổi tên → suppress → bỏ suppress → xoá" +
      " → đổi thứ tự → rollback.", "ObnoRix", "Sheet Metal")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
      p.AddTextParameter("Suppress", "Sp", "Feature cần suppress (feature con suppress theo).", GH_ParamAccess.list);
      p.AddTextParameter("Unsuppress", "Us", "Feature cần bỏ suppress (kèm feature con).", GH_ParamAccess.list);
      p.AddTextParameter("Delete", "Del", "Feature cần xoá (kèm feature con).", GH_ParamAccess.list);
      p.AddTextParameter("Rename", "Rn", "\"feature=tên mới\" mỗi dòng.", GH_ParamAccess.list);
      p.AddTextParameter("Move", "Mv", "\"feature=vị trí mới (2…n)\" mỗi dòng.", GH_ParamAccess.list);
      p.AddIntegerParameter("Rollback", "Rb", "Đặt rollback TRƯỚC feature số này (0 = cuối cây).",
        GH_ParamAccess.item, 0);
      // Inputs 1 to 5 are marked optional; Rollback (input 6) has a default of 0.
      for (int i = 1; i <= 5; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
      p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
      p.AddTextParameter("Tree", "T", "Cây feature sau khi sửa (số, loại, tên, trạng thái, cha).",
        GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
      if (!Sm2.GetPart(da, 0, out SmPart part)) return;
      var suppress = new List<string>();
      var unsuppress = new List<string>();
      var delete = new List<string>();
      var rename = new List<string>();
      var move = new List<string>();
      int rollback = 0;
      da.GetDataList(1, suppress);
      da.GetDataList(2, unsuppress);
      da.GetDataList(3, delete);
      da.GetDataList(4, rename);
      da.GetDataList(5, move);
      da.GetData(6, ref rollback);
      // This is the id of the first feature, which the suppress and delete steps refuse to act on.
      string baseId = part.Features.Count > 0 ? part.Features[0].Id : "";
      // Each list is applied in turn in the stated order. An early return after a failed lookup or
      // check sets no outputs and does not undo edits already made on the part.
      try
      {
        foreach (string line in rename)
          if (Split(line, out string spec, out string nm))
          {
            // FeatureId returns null when the text matches no feature, and the whole solve then
            // stops.
            string id = Sm2Tree.FeatureId(this, part, spec);
            if (id == null) return;
            FeatureTree.Rename(part, id, nm);
          }
        foreach (string spec in suppress)
        {
          string id = Sm2Tree.FeatureId(this, part, spec);
          if (id == null) return;
          if (id == baseId) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không suppress được feature gốc."); return; }
          FeatureTree.Suppress(part, id);
        }
        foreach (string spec in unsuppress)
        {
          string id = Sm2Tree.FeatureId(this, part, spec);
          if (id == null) return;
          FeatureTree.Unsuppress(part, id);
        }
        // All delete targets are resolved before any deletion, so the numbers 1…n refer to
        // positions in the list as it stood after the rename, suppress and unsuppress steps.
        var deletedIds = new List<string>();
        foreach (string spec in delete)
        {
          string id = Sm2Tree.FeatureId(this, part, spec);
          if (id == null) return;
          if (id == baseId) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không xoá được feature gốc."); return; }
          deletedIds.Add(id);
        }
        foreach (string id in deletedIds)
          if (part.Features.Any(f => f.Id == id)) FeatureTree.Delete(part, id, true);
        foreach (string line in move)
          if (Split(line, out string spec, out string idx))
          {
            string id = Sm2Tree.FeatureId(this, part, spec);
            if (id == null) return;
            // The target is a 1-based position from 2 up to the current count, so position 1 stays
            // with the base feature. It is converted to 0-based with to - 1; for example,
            // "Flange=3" passes index 2.
            if (!int.TryParse(idx, System.Globalization.NumberStyles.Integer,
                  System.Globalization.CultureInfo.InvariantCulture, out int to)
                || to < 2 || to > part.Features.Count)
            {
              AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Vị trí mới của '" + spec + "' phải 2…" + part.Features.Count + ".");
              return;
            }
            FeatureTree.Move(part, id, to - 1);
          }
        // Rollback is checked against the count left after deletions and moves. Values 0 and 1
        // both pass null, and larger values pass rollback - 1, so 4 becomes 3.
        if (rollback < 0 || rollback > part.Features.Count)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
            "Rollback phải 0…" + part.Features.Count + ".");
          return;
        }
        FeatureTree.Rollback(part, rollback > 1 ? rollback - 1 : (int?)null);
      }
      catch (SmFeatureException fex)
      {
        // Engine errors from any step are reported with their code, and edits made before the
        // throw stay on the part.
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, fex.Code + ": " + fex.Message);
        return;
      }
      catch (InvalidOperationException iex)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, iex.Message);
        return;
      }
      // The part is regenerated once after all edits. The part and the tree listing are output
      // even when regeneration fails, but the Brep is set only when run.Ok.
      var run = Sm2.Regen(part);
      Sm2.Report(this, run);
      da.SetData(0, new GH_Sm2Part(part));
      if (run.Ok) da.SetData(1, Sm2.Folded(this, run, part));
      da.SetDataList(2, FeatureTree.Describe(part, run));
    }

    /// <summary>
    /// The line is split at the first '=' and both sides are trimmed, so " Lip 2 = Side " gives key
    /// "Lip 2" and value "Side", and a value may itself contain '='. Blank lines are skipped
    /// silently, while a line with no '=' or with '=' first is skipped with a warning.
    /// </summary>
    private bool Split(string line, out string key, out string value)
    {
      if (string.IsNullOrWhiteSpace(line)) { key = value = ""; return false; }
      int sep = line.IndexOf('=');
      if (sep <= 0) { key = value = ""; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bỏ qua '" + line + "' — cần dạng \"feature=giá trị\"."); return false; }
      key = line.Substring(0, sep).Trim();
      value = line.Substring(sep + 1).Trim();
      return true;
    }

    protected override System.Drawing.Bitmap Icon
      => Helpers.BitmapFromResource("Icons/Sm2EditTreeComponent");

    public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100036");
  }

  /// <summary>
  /// Đọc/Renvabex tham số feature như RIEditFeature: Names/Values cùng độ dài (Names rỗng = chỉ liệt kê tham số);
  /// độ dài mm, góc độ, "Default" = theo chi tiết.
  /// </summary>
  public sealed class Sm2EditFeatureComponent : Sm2Component
  {
    public Sm2EditFeatureComponent() : base("Edit Feature", "SM2EdF",
      "Đọc và sửa tham số của một feature (như RIEditFeature): Names/Values cùng độ dài; độ dài theo mm, góc" +
      " theo độ; \"Default\" = theo chi tiết. Không nối Names = chỉ liệt kê tham số.", "ObnoRix", "Sheet Metal")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
      p.AddTextParameter("Feature", "F", "Id, tên hoặc số thứ tự 1…n.", GH_ParamAccess.item);
      p.AddTextParameter("Names", "N", "Tên tham số (xem đầu ra Parameters).", GH_ParamAccess.list);
      p.AddTextParameter("Values", "V", "Giá trị mới (văn hoá bất biến: dấu chấm thập phân).",
        GH_ParamAccess.list);
      p[2].Optional = true;
      p[3].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
      p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
      p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
      p.AddTextParameter("Parameters", "Prm", "\"tên = giá trị\" của feature sau khi sửa.",
        GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
      if (!Sm2.GetPart(da, 0, out SmPart part)) return;
      string spec = "";
      var names = new List<string>();
      var values = new List<string>();
      // Feature is required; without it the solve returns before touching the part.
      if (!da.GetData(1, ref spec)) return;
      da.GetDataList(2, names);
      da.GetDataList(3, values);
      string id = Sm2Tree.FeatureId(this, part, spec);
      if (id == null) return;
      SmFeature feature = part.Features.First(x => x.Id == id);
      // The parameter list is taken once, so the same objects are edited in the loop and then
      // listed as the output.
      var parameters = FeatureTree.Parameters(feature);
      // Mismatched lengths stop the solve. With no Names and no Values the loop is skipped, and
      // the feature is only regenerated and its parameters listed.
      if (names.Count != values.Count)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Names và Values phải cùng số phần tử.");
        return;
      }
      for (int i = 0; i < names.Count; i++)
      {
        // Names are trimmed and matched case-insensitively; a null entry is treated as an empty
        // name.
        var param = parameters.FirstOrDefault(x =>
          string.Equals(x.Name, (names[i] ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (param == null)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
            "Feature " + FeatureTree.Label(feature) + " không có tham số '" + names[i] + "'. Có: "
            + string.Join(", ", parameters.Select(x => x.Name)) + ".");
          return;
        }
        try
        {
          // SetText parses the text into the parameter's type. Parameters set earlier in this loop
          // keep their new values if a later one fails.
          param.SetText(values[i]);
        }
        catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
        {
          AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
            param.Name + ": giá trị '" + values[i] + "' không hợp lệ (" + param.Type.Name + ").");
          return;
        }
      }
      var run = Sm2.Regen(part);
      Sm2.Report(this, run);
      da.SetData(0, new GH_Sm2Part(part));
      if (run.Ok) da.SetData(1, Sm2.Folded(this, run, part));
      // The listing reads each parameter's Text after the edits.
      da.SetDataList(2, parameters.Select(x => x.Name + " = " + x.Text));
      Message = FeatureTree.Label(feature);
    }

    protected override System.Drawing.Bitmap Icon
      => Helpers.BitmapFromResource("Icons/Sm2EditFeatureComponent");

    public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100037");
  }
}
