using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using System;
using System.Drawing;

namespace ObnoRix.GH
{
    /// <summary>
    /// Component Grasshopper: chọn giữa 2 DataTree dựa theo giá trị Boolean
    /// </summary>
    public class DataSwitch : LicensedGHComponent
    {
        /// <summary>
        /// The chosen tree is passed through unchanged; the other input is ignored.
        /// </summary>
        public DataSwitch() : base("DataSwitch", "Switch",
            "Chọn giữa 2 Data dựa theo giá trị Boolean",
            "ObnoRix", "Utilities")
        { }

        /// <summary>
        /// Đăng ký các input parameters
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("A", "A", "DataTree đầu vào 1", GH_ParamAccess.tree);
            pManager.AddGenericParameter("B", "B", "DataTree đầu vào 2", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Switch", "S", "True → chọn A, False → chọn B", GH_ParamAccess.item, true);


            // Đặt A và B là optional
            pManager[0].Optional = true;
            // Both trees are optional; an unconnected side becomes an empty tree, so selecting it
            // outputs nothing.
            pManager[1].Optional = true;
        }

        /// <summary>
        /// Đăng ký các output parameters
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Result", "R", "Kết quả DataTree đã chọn", GH_ParamAccess.tree);
        }

        /// <summary>
        /// Xử lý dữ liệu chính
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Khi Switch nhận nhiều giá trị, chỉ lấy giá trị đầu tiên.
            int switchCount = Params.Input[2].VolatileData.DataCount;
            // Several Switch values would rerun the solve per value and output the whole tree
            // repeatedly; only the first iteration runs.
            if (switchCount > 1)
            {
                if (DA.Iteration > 0) return;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Switch nhận {switchCount} giá trị — chỉ dùng giá trị đầu tiên (mỗi giá trị sẽ lặp lại cả cây A/B).");
            }

            GH_Structure<IGH_Goo> treeA, treeB;
            bool sw = true;

            // Lấy giá trị an toàn
            if (!DA.GetDataTree(0, out treeA)) treeA = new GH_Structure<IGH_Goo>();
            if (!DA.GetDataTree(1, out treeB)) treeB = new GH_Structure<IGH_Goo>();
            // If Switch has no data, sw stays true and A is chosen.
            DA.GetData(2, ref sw);

            // Chọn tree dựa theo Boolean
            GH_Structure<IGH_Goo> result = sw ? treeA : treeB;

            DA.SetDataTree(0, result);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/DataSwitch");

        public override Guid ComponentGuid => new Guid("AD07E590-1A15-41B5-852D-9B206E3B6A2E");
    }
}
