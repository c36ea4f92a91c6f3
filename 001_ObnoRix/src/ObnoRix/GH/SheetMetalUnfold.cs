/*
 * Gathers a thick closed brep and the unfolding settings, combines them with the document's unit
 * scale and tolerance in a SheetUnfoldRequest, and hands the work to SheetMetalUnfoldEngine.Run.
 * For Rule 3 a workshop profile is loaded first, and a failed load stops the solve. Messages from
 * the outcome are relayed at matching levels, and the report is written whenever the engine
 * returns. The geometry outputs, and a pattern built from the same outcome and request, are
 * written only when the outcome is Ok. The component message shows the bend count and thickness on
 * success, or a short error word otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.GH.MetalDesign;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;
using ObnoRix.Utils;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH
{
    /// <summary>
    /// Sheet Metal Unfold — trải tôn gập (khối Brep kín có bề dày) thành phôi
    /// phẳng, bù gập đúng chuẩn, ánh xạ curve lên phôi.
    /// </summary>
    public class SheetMetalUnfold : LicensedGHComponent
    {
        public SheetMetalUnfold()
            : base("Sheet Metal Unfold", "SMUnfold",
                "Trải tôn gập (khối Brep kín có bề dày) thành phôi phẳng, bù gập đúng chuẩn.\n" +
                "Nhận gập góc SẮC và gập có BÁN KÍNH. Bù gập: DIN 6935 · K-factor · bảng kegaki xưởng.\n" +
                "Ra mặt phôi có lỗ, đường gập kèm góc/hướng/BA/BD, và ánh xạ curve lên phôi.\n" +
                "Mặt cong (tôn cuốn, nón, mặt tự do) dùng Flatten Surface.",
                "ObnoRix", "Flattens")
        { }

        /// <summary>
        /// SolveLicensedInstance reads the inputs by these indices, so changing the registration
        /// order also means changing every GetData index.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B",
                "Chi tiết tôn gập: KHỐI KÍN có bề dày (không phải mặt đơn).",
                GH_ParamAccess.item);                                               // 0
            pManager.AddNumberParameter("Thickness", "t",
                "Bề dày tấm (đơn vị tài liệu). 0 = tự đo trên khối; khai số khác số đo thì báo lỗi.",
                GH_ParamAccess.item, 0);                                            // 1

            // The chosen integer is cast straight to SheetBendRule when the request is built, so
            // the named values must stay equal to the enum members.
            pManager.AddIntegerParameter("Rule", "Rule",
                "Luật bù gập: 0 = DIN 6935 (K suy từ r/t, cần bán kính gập) · " +
                "1 = K-factor cố định · 2 = bảng kegaki xưởng (gập góc sắc) · " +
                "3 = hồ sơ xưởng (luật theo vật liệu/bề dày/bán kính/góc — cần Profile material) · " +
                "4 = Bend Allowance nhập tay · 5 = Bend Deduction nhập tay (cả hai: Bend value, mọi chỗ gập).",
                GH_ParamAccess.item, (int)SheetBendRule.Din6935);                   // 2
            (pManager[2] as Param_Integer)?.AddNamedValue("DIN 6935", (int)SheetBendRule.Din6935);
            (pManager[2] as Param_Integer)?.AddNamedValue("K-factor", (int)SheetBendRule.KFactor);
            (pManager[2] as Param_Integer)?.AddNamedValue("Bảng kegaki", (int)SheetBendRule.Kegaki);
            (pManager[2] as Param_Integer)?.AddNamedValue("Hồ sơ xưởng", (int)SheetBendRule.Profile);
            (pManager[2] as Param_Integer)?.AddNamedValue("Bend Allowance", (int)SheetBendRule.Allowance);
            (pManager[2] as Param_Integer)?.AddNamedValue("Bend Deduction", (int)SheetBendRule.Deduction);

            pManager.AddNumberParameter("K-factor", "K",
                "Vị trí lớp trung hoà tính từ mặt TRONG theo phần bề dày, dùng khi Rule = 1.",
                GH_ParamAccess.item, 0.5);                                          // 3
            pManager.AddIntegerParameter("Material", "M",
                "Vật liệu cho bảng kegaki (Rule = 2): 1 = AL · 2 = SUS · 3 = ST · 4 = CU.",
                GH_ParamAccess.item, (int)SheetMaterial.None);                      // 4
            (pManager[4] as Param_Integer)?.AddNamedValue("AL", (int)SheetMaterial.Aluminum);
            (pManager[4] as Param_Integer)?.AddNamedValue("SUS", (int)SheetMaterial.SUS);
            (pManager[4] as Param_Integer)?.AddNamedValue("ST", (int)SheetMaterial.ST);
            (pManager[4] as Param_Integer)?.AddNamedValue("CU", (int)SheetMaterial.Copper);

            pManager.AddPointParameter("Fixed point", "P",
                "Điểm gần mặt tấm giữ cố định khi trải. Bỏ trống = mặt phẳng lớn nhất.",
                GH_ParamAccess.item);                                               // 5
            pManager.AddCurveParameter("Map curves", "C",
                "Curve nằm trên tấm (lỗ, vạch dấu, chữ khắc…) — mang sang phôi phẳng.",
                GH_ParamAccess.list);                                               // 6
            pManager.AddPlaneParameter("Plane", "Pl",
                "Mặt phẳng đặt phôi; phôi nằm góc dưới-trái tại gốc, nhìn từ phía mặt tấm giữ cố định.",
                GH_ParamAccess.item, Plane.WorldXY);                                // 7
            pManager.AddTextParameter("Profile", "Prof",
                "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). " +
                "Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → " +
                "cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo). Dùng khi Rule = 3.",
                GH_ParamAccess.item);                                               // 8
            pManager.AddTextParameter("Profile material", "PM",
                "Mã/tên vật liệu trong hồ sơ xưởng (SUS304, 'inox 304', SPCC…) — bắt buộc khi Rule = 3.",
                GH_ParamAccess.item);                                               // 9
            pManager.AddNumberParameter("Bend value", "BV",
                "BA (Rule = 4) hoặc BD theo mốc giao hai mặt ngoài (Rule = 5), đơn vị tài liệu — " +
                "một giá trị cho mọi chỗ gập.",
                GH_ParamAccess.item);                                               // 10

            // Every input except the brep at index 0 may be left empty and then keeps its local
            // default.
            for (int i = 1; i <= 10; i++)
                pManager[i].Optional = true;
        }

        /// <summary>
        /// Output indices 0 to 6 here match the SetData calls, and the report at 5 is the only one
        /// written when unfolding fails.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Flat", "F", "MẶT phôi phẳng đã khoét lỗ.", GH_ParamAccess.item);      // 0
            pManager.AddCurveParameter("Outline", "O", "Biên phôi (vòng ngoài và lỗ).", GH_ParamAccess.list);// 1
            pManager.AddCurveParameter("Bend Lines", "BL",
                "Đường gập trên phôi (tâm dải gập), cùng thứ tự Bend Info.", GH_ParamAccess.list);            // 2
            pManager.AddTextParameter("Bend Info", "BI",
                "Từng chỗ gập: hướng LÊN/XUỐNG (nhìn từ phía mặt giữ cố định), góc, bán kính trong, BA, BD, K/kegaki.",
                GH_ParamAccess.list);                                                                          // 3
            pManager.AddCurveParameter("Mapped Curves", "MC",
                "Map curves trên phôi — mỗi curve một nhánh.", GH_ParamAccess.tree);                          // 4
            pManager.AddTextParameter("Report", "R",
                "Bề dày, luật bù gập, kích thước phôi, bảng gập và kiểm tra.", GH_ParamAccess.item);          // 5
            pManager.AddParameter(new SmPatternParam(), "Pattern", "FP",
                "Phôi phẳng có kiểu (biên ngoài/lỗ/rãnh, đường gập kèm góc, chiều UP/DOWN, BA, BD, " +
                "luật, nguồn gốc) — nối vào SM Part để kiểm, xuất DXF, BOM.", GH_ParamAccess.item); // 6
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Clearing the message first keeps an old status from showing after an early return.
            Message = null;

            Brep part = null;
            // Defaults for empty inputs: a thickness of 0 asks for the thickness to be measured on
            // the solid, and K is 0.5.
            double thickness = 0, kFactor = 0.5;
            int ruleIndex = 0, material = 0;
            Point3d fixedPoint = Point3d.Unset;
            var maps = new List<Curve>();
            Plane target = Plane.WorldXY;
            string profilePath = "", profileMaterial = "";
            // NaN stands for no bend value when BV is left empty.
            double bendValue = double.NaN;

            // The brep is the only required input; without it the solve ends with no outputs and
            // no message.
            if (!DA.GetData(0, ref part) || part == null) return;
            DA.GetData(1, ref thickness);
            DA.GetData(2, ref ruleIndex);
            DA.GetData(3, ref kFactor);
            DA.GetData(4, ref material);
            DA.GetData(5, ref fixedPoint);
            DA.GetDataList(6, maps);
            DA.GetData(7, ref target);
            DA.GetData(8, ref profilePath);
            DA.GetData(9, ref profileMaterial);
            DA.GetData(10, ref bendValue);

            // Hồ sơ xưởng (Rule = 3): lỗi nạp → SMUnfold dừng
            // (không bao giờ trải bằng luật mặc định im lặng).
            SmProfileHandle profile = null;
            // The profile is loaded only for the profile rule; the other rules pass a null
            // profile.
            if (ruleIndex == (int)SheetBendRule.Profile)
            {
                profile = SmGh.Profile(this, profilePath);
                // A null handle stops the solve with the message "lỗi", so nothing is unfolded
                // with another rule.
                if (profile == null) { Message = "lỗi"; return; }
            }

            // With no active document, the request uses a unit scale of 1, a tolerance of 0.001
            // and the unit name "mm".
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            // Null map curves are removed and a null profile material becomes an empty string
            // before the engine sees them.
            var request = new SheetUnfoldRequest
            {
                Part = part,
                Thickness = thickness,
                Rule = (SheetBendRule)ruleIndex,
                KFactor = kFactor,
                Material = material,
                FixedPoint = fixedPoint,
                Profile = profile,
                ProfileMaterial = profileMaterial ?? "",
                MapCurves = maps.Where(c => c != null).ToList(),
                BendValue = bendValue,
                Target = target,
                // Model unit → mm (×1 trên model mm, ×1000 trên model m, ×25.4 trên model inch):
                // toàn bộ BEND table xưởng đi trong mm.
                UnitToMm = doc != null ? RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters) : 1.0,
                ModelTolerance = doc?.ModelAbsoluteTolerance ?? 0.001,
                UnitName = doc?.GetUnitSystemName(true, false, false, true) ?? "mm",
            };

            SheetUnfoldOutcome outcome;
            // Any exception from the engine becomes an error message and a "lỗi" status, with no
            // output set.
            try
            {
                outcome = SheetMetalUnfoldEngine.Run(request);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi khi trải tôn: " + ex.Message);
                Message = "lỗi";
                return;
            }

            foreach (var m in outcome.Messages)
            {
                // Levels other than Error and Warning are all shown as remarks.
                var level = m.Level == SheetMessageLevel.Error ? GH_RuntimeMessageLevel.Error
                          : m.Level == SheetMessageLevel.Warning ? GH_RuntimeMessageLevel.Warning
                          : GH_RuntimeMessageLevel.Remark;
                AddRuntimeMessage(level, m.Text);
            }

            // The report is set before the Ok check so a failed unfold still explains itself on
            // output 5.
            DA.SetData(5, outcome.Report);

            if (!outcome.Ok)
            {
                Message = "không trải được";
                return;
            }

            // The current culture formats both the bend labels and the thickness in the status
            // message.
            var ci = CultureInfo.CurrentCulture;
            var mapped = new DataTree<Curve>();
            // Each mapped curve list gets its own branch {iteration, i}, with i matching its index
            // in outcome.MappedCurves; the iteration number keeps branches from repeated solves
            // apart.
            for (int i = 0; i < outcome.MappedCurves.Count; i++)
                mapped.AddRange(outcome.MappedCurves[i], new GH_Path(DA.Iteration, i));

            DA.SetData(0, outcome.Flat);
            DA.SetDataList(1, outcome.Outline);
            // Lines and labels come from the same Bends list, so item k of Bend Lines matches item
            // k of Bend Info.
            DA.SetDataList(2, outcome.Bends.Select(b => b.Line));
            DA.SetDataList(3, outcome.Bends.Select(b => b.Label(ci)));
            DA.SetDataTree(4, mapped);

            // Pattern đầu ra (FP): dùng lại đúng kết quả trải đã tính, không trải lại.
            var fp = SmPatternBuilder.FromUnfold(outcome, request);
            // When no pattern is built, output 6 is left empty while the other outputs stay set.
            if (fp != null)
                DA.SetData(6, new SmPatternGoo(fp));

            // For example, 3 bends with a thickness of 1.5 show "3 gập · t 1.5". The "0.##" format
            // drops trailing zeros, so 2.000 shows as 2 and 1.234 as 1.23.
            Message = outcome.Bends.Count.ToString() + " gập · t " +
                      outcome.ThicknessMm.ToString("0.##", ci);
        }

        public override Guid ComponentGuid => new Guid("9FB33F00-8F10-47FE-A0E0-2A47195EA5CA");
        /// <summary>
        /// Places the component in the secondary section of its Grasshopper panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SheetMetalUnfold");
    }
}
