/*
 * Builds pressed forming features on a solid sheet. It reads the sheet, a list of placement points
 * and the tool settings, then hands them in one call to SmFormEngine.Form, which fills an
 * SmFormMarks through its out parameter. The formed brep and the report go out through
 * SmFeatureOutput.Put, which is also given the input brep. The cut curves, marks and centres from
 * SmFormMarks are written only when Put returns true. SolveLicensedInstance reads inputs by index
 * 0 to 10, so the order of registration in RegisterInputParams must not change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Forming Tool — như Forming Tools của SolidWorks, bộ dụng cụ dựng sẵn có tham số:
    /// 0 Dimple · 1 Rib (gân dập) · 2 Extruded hole (lỗ cổ bẻ, tính lỗ mồi theo bảo toàn diện tích)
    /// · 3 Lance tab (xẻ chữ U, gập lưỡi — trải được) · 4 Bridge lance (cầu dập).
    /// Vách dập dày đúng t. Đặt nhiều vị trí một lần. Cuts = đường cắt trên phôi (đưa vào Map curves của
    /// Sheet Metal Unfold).
    /// </summary>
    public class SmFormingToolComponent : LicensedGHComponent
    {
        /// <summary>
        /// Passes the display name, nickname, long description and the ObnoRix / SheetMetal tab
        /// placement to the licensed base class.
        /// </summary>
        public SmFormingToolComponent()
            : base("SM Forming Tool", "SMForm",
                   "Như Forming Tool của SolidWorks, bộ dụng cụ dựng sẵn có tham số: 0 Dimple · 1 Rib (gân dập) · 2 Extruded hole (lỗ cổ bẻ,\n" +
                   "tính lỗ mồi theo bảo toàn diện tích) · 3 Lance tab (xẻ chữ U, gập lưỡi — trải được) · 4 Bridge lance (cầu dập).\n" +
                   "Vách dập dày đúng t. Đặt nhiều vị trí một lần. Cuts = đường cắt trên phôi (đưa vào Map curves của Sheet Metal Unfold).",
                   "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddPointParameter("Locations", "Lc", "Điểm đặt trên MẶT tấm phẳng (mặt chọn là phía lồi của hình dập). Nhiều điểm = nhiều hình dập.", GH_ParamAccess.list);
            // Later the integer is cast to SmFormType by numeric value, so the 0 to 4 numbering
            // here has to stay in step with that enum. SolveLicensedInstance rejects values
            // outside that range.
            pManager.AddIntegerParameter("Type", "Ty", "0 Dimple · 1 Rib · 2 Extruded hole · 3 Lance tab · 4 Bridge lance.", GH_ParamAccess.item, 0);
            // Size, Length, Angle and Gap mean different things for each tool type. This component
            // forwards them unchanged and leaves their meaning to the engine.
            pManager.AddNumberParameter("Size", "S", "Dimple/Rib: bề rộng ĐÁY · Extruded hole: đường kính LỖ · Lance tab: chiều dài lưỡi (bản lề → mép) · Bridge lance: bề rộng cầu.", GH_ParamAccess.item, 20);
            pManager.AddNumberParameter("Length", "L", "Rib: khoảng cách hai tâm đầu · Lance tab: bề rộng lưỡi · Bridge lance: chiều dài giữa hai chân dốc.", GH_ParamAccess.item, 30);
            pManager.AddNumberParameter("Height", "H", "Chiều cao mặt ngoài so với mặt tấm (Lance tab không dùng).", GH_ParamAccess.item, 4);
            pManager.AddNumberParameter("Angle", "A", "Dimple/Rib: góc vách so với phương đứng · Lance tab: góc gập lưỡi · Bridge lance: góc dốc.", GH_ParamAccess.item, 30);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG ở mọi góc dập.", GH_ParamAccess.item, 1.0);
            // Direction is the only input without a default value. When it is left empty, dir
            // keeps Vector3d.Unset and the engine receives that value.
            pManager.AddVectorParameter("Direction", "D", "Hướng dọc dụng cụ (Rib, Lance tab, Bridge lance), chiếu lên mặt tấm. Trống = X.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Flip", "F", "Dập về phía mặt tấm bên kia.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Gap", "G", "Bề rộng khe xẻ (Lance tab, Bridge lance).", GH_ParamAccess.item, 0.2);
            ((IGH_Param)pManager[8]).Optional = true;
            // Labels the Type input with the five tool names, in the same 0 to 4 order that the
            // range check accepts.
            SmGh.Named(pManager[2], "Dimple", "Rib", "Extruded hole", "Lance tab", "Bridge lance");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã tạo hình.", GH_ParamAccess.item);
            // Output indices 1, 2 and 3 are filled from the SmFormMarks lists. Index 0 and index 4
            // are written by SmFeatureOutput.Put.
            pManager.AddCurveParameter("Cuts", "Cu", "Đường CẮT trên phôi (khe xẻ, lỗ mồi) — trên mặt tấm chưa dập.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Marks", "Mk", "Vạch đánh dấu vị trí/biên dụng cụ trên phôi.", GH_ParamAccess.list);
            pManager.AddPointParameter("Centers", "C", "Tâm từng hình dập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep b = null;
            var pts = new List<Point3d>();
            int type = 0;
            double size = 0, length = 0, height = 0, angle = 0, radius = 0, gap = 0;
            // The Unset value stands for "no direction given", because GetData on an empty
            // optional input leaves the variable as it was.
            Vector3d dir = Vector3d.Unset;
            bool flip = false;
            // Without a brep there is nothing to form, so the solve ends quietly with no message.
            if (!DA.GetData(0, ref b) || b == null) return;
            // An empty or missing point list raises only a remark and stops before the engine is
            // called.
            if (!DA.GetDataList(1, pts) || pts.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Chưa có điểm đặt."); return; }
            // Every remaining input has a default, so these return values are ignored; a failed
            // read keeps the local initial value.
            DA.GetData(2, ref type);
            DA.GetData(3, ref size);
            DA.GetData(4, ref length);
            DA.GetData(5, ref height);
            DA.GetData(6, ref angle);
            DA.GetData(7, ref radius);
            DA.GetData(8, ref dir);
            DA.GetData(9, ref flip);
            DA.GetData(10, ref gap);
            // Checked before the enum cast, so an out-of-range integer never reaches the engine as
            // an undefined SmFormType.
            if (type < 0 || type > 4) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0..4."); return; }

            // Invalid points are filtered out first, so the engine can receive fewer points than
            // were supplied; for example, three inputs with one Unset point reach it as two.
            SmBuildResult r = SmFormEngine.Form(b, pts.Where(p => p.IsValid).ToList(), dir, (SmFormType)type, size, length,
                height, angle, radius, flip, gap, SmGh.DocTolerance, out SmFormMarks marks);
            // Report index 4 and the original brep go to Put. On false, the three marks outputs
            // stay unset.
            if (!SmFeatureOutput.Put(this, DA, r, 4, b)) return;
            DA.SetDataList(1, marks.Cuts);
            DA.SetDataList(2, marks.Marks);
            DA.SetDataList(3, marks.Centers);
            // Shows the SmFormType name of the chosen type, then a multiplication sign and the
            // number of supplied points.
            Message = ((SmFormType)type) + " × " + pts.Count;
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C1F5A937-6E2D-4B84-8F0A-2D9B7E4C1A56");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmFormingToolComponent");
    }
}
