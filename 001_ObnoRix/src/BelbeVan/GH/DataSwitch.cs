/*
 * Passes one of two data trees through unchanged according to a boolean: true outputs A, false
 * outputs B, and the switch defaults to true. Either tree input may be left unconnected. A missing
 * tree becomes an empty structure, so selecting it outputs an empty tree rather than nothing.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace BelbeVan.GH
{
    public class DataSwitch : BelbeVan.Helps.LicensedGHComponent
    {
        public DataSwitch()
            : base("DataSwitch", "Switch",
                "Chọn giữa 2 Data dựa theo giá trị Boolean",
                "ObnoRix", "Logic")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("A", "A", "DataTree đầu vào 1", GH_ParamAccess.tree);
            pManager.AddGenericParameter("B", "B", "DataTree đầu vào 2", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Switch", "S", "True → chọn A, False → chọn B", GH_ParamAccess.item, true);

            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Result", "R", "Kết quả DataTree đã chọn", GH_ParamAccess.tree);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> treeA, treeB;
            bool useA = true;

            // A failed read may leave the out variable null, so it is replaced by an empty
            // structure before the selection.
            if (!DA.GetDataTree(0, out treeA))
            {
                treeA = new GH_Structure<IGH_Goo>();
            }
            if (!DA.GetDataTree(1, out treeB))
            {
                treeB = new GH_Structure<IGH_Goo>();
            }

            DA.GetData(2, ref useA);
            // The chosen structure is handed on as is. The other tree is read but not used.
            var tree = useA ? treeA : treeB;
            DA.SetDataTree(0, tree);
        }

        protected override Bitmap Icon => BelbeVan.Helps.Helpers.BitmapFromResource("Icons/DataSwitch");
        public override Guid ComponentGuid => new Guid("AD07E590-1A15-41B5-852D-9B206E3B6A2E");
    }
}
