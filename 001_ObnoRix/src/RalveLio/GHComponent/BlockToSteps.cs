/*
 * Grasshopper component that reads a list of block instance references, collects the Breps inside
 * each instance's block definition along with the definition's name, and can export each instance
 * to a STEP file through Rhino's command line. Items that are not block instances are skipped with
 * a warning. All Breps go into one flat list, so the Breps and Name outputs do not line up index
 * by index. Export selects one instance in the active document, runs _-Export to
 * directory\name.stp, then clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ObnoRix.Helps;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros;
using Grasshopper.Rhinoceros.Model;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalveLio.Properties;

namespace RalveLio.GHComponent
{
    // Lấy Brep trong từng block instance; khi Export bật, mỗi instance được chọn
    // và xuất ra file STEP bằng lệnh _-Export của Rhino (tên file = tên định nghĩa block).
    public class BlockToSteps : LicensedGHComponent
    {
        public BlockToSteps()
          : base("BlockToSteps", "B2Stp",
              "Lấy Brep trong từng block instance; Export = xuất mỗi instance ra file STEP (tên định nghĩa block). Legacy.",
              "ObnoRix", "Fabrication")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Geometry", "geo", "Chọn geometry cần xuất step", GH_ParamAccess.list);
            pManager.AddTextParameter("Directory", "DIR", "Đường dẫn xuất file", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "ex", "True xuất dxf", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "b", "Brep trong các block.", GH_ParamAccess.list);
            pManager.AddTextParameter("Name", "n", "Tên định nghĩa block.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            bool export = false;
            string directory = null;
            string path = null;
            List<object> objGeoms = new List<object>();
            List<Brep> breps = new List<Brep>();
            List<string> Names = new List<string>();

            // If any input is missing, the method returns before setting either output.
            if (!DA.GetDataList(0, objGeoms))
                return;
            if (!DA.GetData(1, ref directory))
                return;
            if (!DA.GetData(2, ref export))
                return;

            for (int i = 0; i < objGeoms.Count; i++)
            {
                //判断是否为长度>0的list是不是都是block
                Guid guids = Guid.Empty;
                GH_InstanceReference ghIns = objGeoms[i] as GH_InstanceReference;
                // The null-conditional check covers both items that are not instance references
                // and references without a definition.
                if (ghIns?.InstanceDefinition == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bỏ qua phần tử không phải block instance.");
                    continue;
                }
                ModelInstanceDefinition iDef = ghIns.InstanceDefinition;
                guids = ghIns.ReferenceID;
                ModelContentName vName = iDef.Name;

                System.Collections.Generic.IReadOnlyList<ModelObject> childs = iDef.Objects;
                // The name is added before any Breps are collected, so a block that contains no
                // Brep still adds a name.
                Names.Add((string)vName);
                //遍历block中的每个物件
                foreach (ModelObject child in childs)
                {
                    Brep brep;
                    // Child objects that yield no Brep are left out.
                    child.CastTo(out brep);
                    if (brep != null)
                    {
                        breps.Add(brep);
                    }
                }
                //如果export为true导出选中的block到dir目录下
                if (export)
                {
                    try
                    {
                        // The file name comes only from the definition name, so two instances of
                        // the same block write to the same path.
                        path = directory + "\\" + (string)vName + ".stp";
                        // Clearing the selection first makes _-Export act on this one instance
                        // only.
                        RhinoDoc.ActiveDoc.Objects.UnselectAll();
                        RhinoDoc.ActiveDoc.Objects.Select(guids);
                        // Quotes are stripped from the path so it can be wrapped in quotes, and
                        // each _Enter answers a follow-up prompt of the export command.
                        RhinoApp.RunScript("_-Export \"" + path.Replace("\"", "") + "\" _Enter _Enter", false);
                        RhinoDoc.ActiveDoc.Objects.UnselectAll();
                    }
                    catch { }
                }
            }
            DA.SetDataList(0, breps);
            DA.SetDataList(1, Names);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Resources.STEP;
            }
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("911fecef-0361-49e5-bad2-45b16c52b645"); }
        }
    }
}
