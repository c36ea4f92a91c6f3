/*
 * Regenerates one part and sorts its regeneration messages into errors, warnings and info notes. A
 * fourth DFM list is chosen by code prefix. Each message is formatted with localized text and an
 * optional hint. Ok is passed through from the regeneration result, and the runtime message and
 * label put errors ahead of warnings.
 */
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Báo lỗi/cảnh báo chi tiết của lần dựng (theo ngôn ngữ JaldaTec): lỗi, cảnh báo, renvabex chú.
    /// </summary>
    public sealed class Sm2ValidateComponent : Sm2Component
    {
        public Sm2ValidateComponent()
            : base("Validate", "SM2Val",
                "Kiểm chi tiết: lỗi, cảnh báo, renvabex chú của lần dựng và kiểm gia công (cánh ngắn cho cối V, gập sát, lỗ gần gập, bán kính nhỏ) — kèm cách sửa.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBooleanParameter("Ok", "Ok", "Dựng được và không có lỗi.", GH_ParamAccess.item);
            p.AddTextParameter("Errors", "E", "Lỗi (mã: câu — cách sửa).", GH_ParamAccess.list);
            p.AddTextParameter("Warnings", "W", "Cảnh báo (kể cả DFM).", GH_ParamAccess.list);
            p.AddTextParameter("Notes", "N", "Renvabex chú.", GH_ParamAccess.list);
            p.AddTextParameter("DFM", "DFM", "Chỉ các cảnh báo khả năng gia công (SM-W401…W404).", GH_ParamAccess.list);
        }

        /// <summary>
        /// Returns 0, the index of the Part input.
        /// </summary>
        protected override int PrewarmInput => 0;

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            // Nothing is output when no part can be read from input 0.
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var r = Sm2.Regen(part);
            string lang = Sm2.Lang;
            // Formats as code, colon and localized text, then adds " — hint" only when the
            // catalogue gives a non-empty hint for the chosen language.
            string Fmt(RegenMessage m) => m.Code + ": " + SmMessageCatalog.Display(m.Code, m.Text, lang)
                + (SmMessageCatalog.Hint(m.Code, lang) is { Length: > 0 } h ? " — " + h : "");

            var errs = r.Messages.Where(m => m.Level == MessageLevel.Error).Select(Fmt).ToList();
            var warns = r.Messages.Where(m => m.Level == MessageLevel.Warning).Select(Fmt).ToList();
            var notes = r.Messages.Where(m => m.Level == MessageLevel.Info).Select(Fmt).ToList();
            // Selected by code prefix regardless of level, so a DFM item also appears in the list
            // for its own level; SM-W401 and SM-W404 both match.
            var dfm = r.Messages.Where(m => m.Code.StartsWith("SM-W40", System.StringComparison.Ordinal)).Select(Fmt).ToList();

            da.SetData(0, r.Ok);
            da.SetDataList(1, errs);
            da.SetDataList(2, warns);
            da.SetDataList(3, notes);
            da.SetDataList(4, dfm);

            // Errors take precedence, so at most one of the two runtime messages is added.
            if (errs.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{errs.Count} lỗi.");
            else if (dfm.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{dfm.Count} cảnh báo gia công (DFM).");
            // The label counts all warnings, not only DFM ones, and shows errors ahead of
            // warnings.
            Message = errs.Count > 0 ? "lỗi" : (warns.Count > 0 ? $"{warns.Count} cảnh báo" : "OK");
        }

        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2ValidateComponent");

        public override System.Guid ComponentGuid => new System.Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D10003A");
    }
}
