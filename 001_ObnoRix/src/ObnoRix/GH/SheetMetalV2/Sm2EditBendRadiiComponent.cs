/*
 * Writes one inner radius onto selected bends of a recognized part and passes the changed part on
 * through Output. The part's first feature must be an ImportedSheetFeature, otherwise the
 * component warns and stops. Bends are chosen by Id strings or by points on a bend zone, which
 * Sm2Tree.BendIds resolves against a regenerated result; an empty list selects every bend. The
 * Bend objects of that feature are changed in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Chi tiết nhận dạng: chỉnh bán kính trong từng bend chỉ bằng điểm trên vùng uốn; kích thước ngoài giữ nguyên, flat tính lại.</summary>
    public sealed class Sm2EditBendRadiiComponent : Sm2CornerComponent
    {
        public Sm2EditBendRadiiComponent() : base("Edit Bend Radii", "SM2BRad",
            "Chi tiết nhận dạng (Recognize / Insert Bends): đổi bán kính trong các bend chỉ bằng điểm trên vùng uốn; kích thước ngoài giữ nguyên, flat tính lại. Radius âm = trả về bán kính đo.") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part đã nhận dạng.", GH_ParamAccess.item);
            p.AddGenericParameter("Bends", "Bd", "Điểm trên vùng uốn hoặc Id bend (trống = mọi bend).", GH_ParamAccess.list);
            // The list is optional so that leaving it empty can mean every bend of the feature.
            p.Param(1).Optional = true;
            p.AddNumberParameter("Radius", "R", "Bán kính trong mới (đơn vị tài liệu); âm = bán kính đo được.", GH_ParamAccess.item, 1.0);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var items = new List<IGH_Goo>();
            // Starts at 1.0, which matches the Radius input's default.
            var r = 1.0;
            da.GetDataList(1, items);
            Sm2.GetLen(da, 2, ref r);

            // Only the first feature is checked, so a part with any other feature in that slot
            // gets a warning and no output.
            if (!(part.Features.FirstOrDefault() is ImportedSheetFeature feat))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chi tiết không phải chi tiết nhận dạng — đổi bán kính bằng Edit Feature."); return; }
            // The part is regenerated here because BendIds locates bends from points on the
            // regenerated geometry.
            var res = Sm2.Regen(part);
            // An empty list maps each index through feat.BendId; with three bends this yields the
            // Ids for indices 0, 1 and 2.
            var ids = items.Count == 0
                ? Enumerable.Range(0, feat.Bends.Count).Select(feat.BendId).ToList()
                : Sm2Tree.BendIds(this, part, res, items);
            // Null means BendIds has already posted a warning.
            if (ids == null) return;

            int n = 0;
            for (int i = 0; i < feat.Bends.Count; i++)
                if (ids.Contains(feat.BendId(i))) { feat.Bends[i].EditedRadius = r < 0 ? (double?)null : r; n++; }
            // This is reached when every selected Id belongs to a bend outside the imported
            // feature.
            if (n == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Không bend nào thuộc phần nhận dạng."); return; }
            Message = n + " bend";
            Output(da, part);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2EditBendRadiiComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100031");
    }
}
