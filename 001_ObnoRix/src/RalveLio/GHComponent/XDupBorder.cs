/*
 * Duplicates the edge curves of each input Brep, either every edge or only naked ones, and joins
 * them using the document's absolute tolerance. Each Brep index gets its own branch under the
 * iteration's base path. That branch is created even when the Brep is null, invalid or yields no
 * edges, so branch i always corresponds to input Brep i.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ObnoRix.Helps;
using ObnoRix.Properties;
using ObnoRix.Utils;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Lấy biên của từng Brep.
    /// DataTree output: mỗi Brep input i ra một branch {i, j...}.
    /// Nối cạnh bằng dung sai tài liệu để curve không bị vụn.
    /// </summary>
    public class XDupBorder : LicensedGHComponent
    {

        public XDupBorder()
            : base(
            "XDupBorder",
            "DB",
            "Nhân bản cạnh của Brep và nối lại theo dung sai tài liệu. Bật 'Naked only' để chỉ lấy biên hở.",
            "ObnoRix",
            "Geometry")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter(
                ObnoRix.Properties.Resources.XDupBorder_Input_Breps_Name,
                ObnoRix.Properties.Resources.XDupBorder_Input_Breps_Nick,
                ObnoRix.Properties.Resources.XDupBorder_Input_Breps_Description,
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("Naked only", "N",
                "true = chỉ cạnh hở (biên thật của mặt/polysurface hở); false = mọi cạnh như bản cũ.",
                GH_ParamAccess.item, false);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(
                "Curves",
                "crv",
                "Curve",
                GH_ParamAccess.tree);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var breps = new List<Brep>();
            var outputs = new DataTree<Curve>();
            if (!DA.GetDataList(0, breps)) return;
            bool nakedOnly = false;
            // The return value is ignored, so nakedOnly stays false when nothing is supplied.
            DA.GetData(1, ref nakedOnly);
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // The negated comparison also rejects NaN, falling back to 0.01, the same value used
            // when there is no active document.
            if (!(tol > 0)) tol = 0.01;
            var basePath = this.IterationBasePath(DA, 0);

            for (int i = 0; i < breps.Count; i++)
            {
                var path = basePath.BranchPath(i);
                // The path is ensured before any checks, so skipped Breps still leave an empty
                // branch in place.
                outputs.EnsurePath(path);
                var brep = breps[i];
                if (brep == null || !brep.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Brep {i}: null hoặc không hợp lệ — nhánh {path} rỗng.");
                    continue;
                }
                // With both flags true, naked edges on outer and inner loops are taken.
                var curves = nakedOnly ? brep.DuplicateNakedEdgeCurves(true, true)
                                       : brep.DuplicateEdgeCurves();
                if (curves == null || curves.Length == 0) continue;
                // A null join result is treated as no curves. All joined pieces from one Brep go
                // into the same branch.
                var joined = Curve.JoinCurves(curves, tol) ?? Array.Empty<Curve>();
                foreach (var curve in joined) outputs.Add(curve, path);
            }

            DA.SetDataTree(0, outputs);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XDupBorder");

        public override Guid ComponentGuid => new Guid("9C851D68-AC0C-4FBF-AD35-28DE244E599F");
    }
}
