/*
 * Adds a gusset across one bend of an already bent sheet. SmPick.Bends first lists the candidate
 * bends. The bend to use comes from the Bend input through SmPick.Resolve, or from the only
 * candidate when the input is empty. That bend's point, the optional location and the d1, d2 and
 * Width values then go to SmFormEngine.Gusset. Show, inherited from SmPickComponent, is called on
 * every path after the candidates are found, so the numbered bends appear in the viewport even
 * when the pick fails, and the picked index is highlighted when one is chosen.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Gusset — như Sheet Metal Gusset của SolidWorks (Flat gusset):
    /// gân dập ngang chỗ gập, tiết diện tam giác đo từ virtual sharp TRONG (d1 dọc cánh 1, d2 dọc cánh 2),
    /// rộng Width, vách dày t, lòng rỗng mở ra phía ngoài. Bend: số thứ tự chỗ gập (hiện trên viewport
    /// khi chọn component), hướng, điểm hoặc curve. Không trải — phôi dùng khối trước gusset.
    /// </summary>
    public class SmGussetComponent : SmPickComponent
    {
        /// <summary>
        /// Passes the display name, nickname, long description and the ObnoRix / SheetMetal tab
        /// placement to the licensed pick base class.
        /// </summary>
        public SmGussetComponent()
            : base("SM Gusset", "SMGusset",
                   "Như Sheet Metal Gusset của SolidWorks (Flat gusset): gân dập ngang chỗ gập, tiết diện tam giác đo từ virtual sharp TRONG\n" +
                   "(d1 dọc cánh 1, d2 dọc cánh 2), rộng Width, vách dày t, lòng rỗng mở ra phía ngoài. Bend: số thứ tự chỗ gập (hiện trên\n" +
                   "viewport khi chọn component), hướng, điểm hoặc curve. Không trải — phôi dùng khối trước gusset.",
                   "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn đã gập (chỗ gập có bán kính).", GH_ParamAccess.item);
            // A generic parameter lets an index, a vector or text direction, a point or a curve
            // arrive as IGH_Goo. Interpreting it is left to SmPick.Resolve.
            pManager.AddGenericParameter("Bend", "Bd", "Chỗ gập: số thứ tự (0, 1…), hướng (vectơ / \"+X\"…), điểm hoặc curve gần chỗ gập.", GH_ParamAccess.item);
            // Read into dirPt. When empty it stays Point3d.Unset and is passed to the engine in
            // that state.
            pManager.AddPointParameter("Location", "Lc", "Vị trí dọc chỗ gập (hình chiếu lên trục). Trống = giữa.", GH_ParamAccess.item);
            pManager.AddNumberParameter("d1", "d1", "Chân gân dọc cánh 1, từ virtual sharp trong.", GH_ParamAccess.item, 15.0);
            // Forwarded to the engine exactly as read, including zero.
            pManager.AddNumberParameter("d2", "d2", "Chân gân dọc cánh 2 (0 = bằng d1).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Width", "W", "Bề rộng gân (> 2t).", GH_ParamAccess.item, 20.0);
            // Bend and Location are the only inputs without a default value, so both are made
            // optional.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn có gusset.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Marks", "Mk", "Vạch tâm gusset (trên mặt ngoài chỗ gập) — như Show center của SolidWorks.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep b = null;
            IGH_Goo bend = null;
            Point3d dirPt = Point3d.Unset;
            double d1 = 0, d2 = 0, width = 0;
            if (!DA.GetData(0, ref b) || b == null) return;
            // Candidates are computed before the Bend input is read so that they can be displayed
            // on every later branch, including the error branches.
            var cands = SmPick.Bends(b, SmGh.DocTolerance);
            DA.GetData(1, ref bend);
            DA.GetData(2, ref dirPt);
            DA.GetData(3, ref d1);
            DA.GetData(4, ref d2);
            DA.GetData(5, ref width);

            Point3d bendPt = Point3d.Unset;
            // Stays -1 until a bend is chosen. Every branch that reaches the engine call sets it
            // to a real index.
            int picked = -1;
            // An empty Bend input is accepted only when the sheet has exactly one candidate bend.
            // For example, with three bends the warning lists indices 0 to 2 and stops.
            if (bend == null)
            {
                // An empty index set shows all candidate numbers without highlighting any, so the
                // user can read off which index to enter.
                Show(cands, Array.Empty<int>());
                if (cands.Count != 1)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Chọn chỗ gập (Bend): " + cands.Count + " chỗ gập, số 0…" + (cands.Count - 1) + " hiện trên viewport.");
                    return;
                }
                // With a single candidate, its Mid point serves as the bend location given to the
                // engine.
                bendPt = cands[0].Mid;
                picked = 0;
            }
            else if (!SmPick.Resolve(bend, cands, "Bend", out bendPt, out picked, out string err))
            {
                // The candidates stay visible on failure, and the error text comes from Resolve
                // itself.
                Show(cands, Array.Empty<int>());
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                return;
            }
            // Highlights only the resolved bend before the geometry is built.
            Show(cands, new[] { picked });
            SmBuildResult r = SmFormEngine.Gusset(b, bendPt, dirPt, d1, d2, width, SmGh.DocTolerance, out SmFormMarks marks);
            // Report index 2 and the original brep go to Put. The Marks output is written only
            // when Put returns true.
            if (!SmFeatureOutput.Put(this, DA, r, 2, b)) return;
            DA.SetDataList(1, marks.Marks);
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5B9D3E71-8A2C-4F65-9D1B-4E7A0C2F8B93");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmGussetComponent");
    }
}
