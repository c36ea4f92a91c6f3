/*
 * Reports the shop profile in use: its id, revision, short signature, source, material ids,
 * enabled stock thicknesses and load diagnostics. The Reload input reloads the profile file only
 * when it changes from false to true. After that step the profile is read and every output is
 * filled. Any diagnostics also raise a warning that quotes the first one.
 */
using System.Globalization;
using System.Linq;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using JaldaTec.Kernel.Profiles;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Xem profile xưởng đang dùng: Id, revision, chữ ký (chi tiết lưu chữ ký —
    /// lệch → SM-W027), nguồn, vật liệu và bề dày kho. Nút Reload nạp lại file.
    /// </summary>
    public sealed class Sm2ShopProfileComponent : Sm2Component
    {
        /// <summary>
        /// Reload value from the previous solve, used to detect a rising edge; it starts false, so
        /// a first solve with Reload true reloads once.
        /// </summary>
        private bool _lastReload;

        public Sm2ShopProfileComponent()
            : base("Shop Profile", "SM2Prof",
                "Profile xưởng đang dùng (cùng file với lệnh JaldaTec): Id, revision, chữ ký, nguồn, vật liệu, bề dày kho. Reload = đọc lại file.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Reload", "R",
                "Bấm (false → true) để đọc lại file profile của xưởng.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Profile", "Id", "Id profile.", GH_ParamAccess.item);
            p.AddTextParameter("Revision", "Rev", "Revision khai trong profile.", GH_ParamAccess.item);
            p.AddTextParameter("Signature", "Sig",
                "Chữ ký nội dung (12 ký tự) — chi tiết mang dấu này; lệch → SM-W027.", GH_ParamAccess.item);
            p.AddTextParameter("Source", "Src",
                "File đã nạp, hoặc built-in (Soltavan có sẵn).", GH_ParamAccess.item);
            p.AddTextParameter("Materials", "M", "Id vật liệu trong profile.", GH_ParamAccess.list);
            p.AddTextParameter("Stock", "T",
                "Bề dày kho: vật liệu t (± dung sai) mm.", GH_ParamAccess.list);
            p.AddTextParameter("Diagnostics", "D",
                "Chẩn đoán lần nạp (file hỏng / bộ mẫu → rơi về Soltavan).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            bool reload = false;
            da.GetData(0, ref reload);
            if (reload && !_lastReload)
                ShopProfile.Reload();     // boolean chuyển false→true = bấm nút, không phải mỗi giải
            _lastReload = reload;

            // Read after the optional reload, so this solve reports the profile as it stands after
            // that step.
            var doc = Sm2.Profile;
            string sig = ShopProfile.ShortSignature(doc);

            da.SetData(0, doc.ProfileId);
            da.SetData(1, doc.Revision);
            da.SetData(2, sig);
            da.SetData(3, ShopProfile.Source);
            // Null material entries are skipped.
            da.SetDataList(4, doc.Materials.Where(m => m != null).Select(m => m.Id));
            // Null or disabled rows are skipped; e.g. material AL, 1.5 mm, tolerance 0.1 gives "AL
            // 1.5 ±0.1 mm", and a zero tolerance drops the ± part.
            da.SetDataList(5, doc.Thicknesses.Where(r => r != null && r.Enabled).Select(r =>
                r.MaterialId + " " + r.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture)
                + (r.ToleranceMm > 0 ? " ±" + r.ToleranceMm.ToString("0.###", CultureInfo.InvariantCulture) : "")
                + " mm"));
            var diag = ShopProfile.Diagnostics;
            da.SetDataList(6, diag);
            // Only the first diagnostic goes into the warning; the full list is on the Diagnostics
            // output.
            if (diag.Count > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "File profile có lỗi — đang dùng Soltavan có sẵn: " + diag[0]);

            // The label shows the profile id followed by the signature in brackets.
            base.Message = doc.ProfileId + " [" + sig + "]";
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2ShopProfileComponent");

        public override System.Guid ComponentGuid => new System.Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100039");
    }
}
