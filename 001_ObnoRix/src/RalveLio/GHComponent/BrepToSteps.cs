/*
 * Exports each valid Brep in the input list to its own STEP or IGES file in a chosen folder, using
 * Rhino's scripted Export command. Export runs only when the Export toggle is true, the directory
 * is not blank and a document is active. For each Brep, the component adds it to that document,
 * selects it alone, exports the selection and then deletes it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rhino.DocObjects;
using Rhino.Geometry;
using Grasshopper.Kernel;
using ObnoRix.Helps;

namespace RalveLio.GHComponent
{
    public class BrepToSteps : LicensedGHComponent
    {
        public BrepToSteps() : base("BepToStps", "btos", "Xuất từng Brep ra file STEP hoặc IGES (1.stp, 2.stp…) trong thư mục. Bấm Export. Legacy.", "ObnoRix", "Fabrication") { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Geometry", "geo", "Chọn geometry cần xuất step", GH_ParamAccess.list);
            pManager.AddTextParameter("Directory", "DIR", "Đường dẫn xuất file", GH_ParamAccess.item);
            pManager.AddTextParameter("Extension", "ext", "Chọn định dạng xuất: stp hoặc igs", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "ex", "True xuất dxf", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            bool ex = false;
            string dir = null;
            var ext = "";
            List<Brep> lst_geo = new List<Brep>();
            if (!DA.GetDataList(0, lst_geo)) return;
            if (!DA.GetData(1, ref dir)) return;
            if (!DA.GetData(3, ref ex)) return;
            if (!DA.GetData(2, ref ext)) return;
            // Lowercasing lets "STP" or "Igs" through. Any other extension stops with an error
            // before the document is touched.
            ext = ext.ToLower();
            if (ext != "stp" && ext != "igs")
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Extension chỉ được chọn 'stp' hoặc 'igs'.");
                return;
            }
            if (!ex || string.IsNullOrWhiteSpace(dir)) return;
            // The path is wrapped in double quotes inside the script, so a quote in it would end
            // the argument early.
            if (dir.IndexOf('"') >= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Đường dẫn không được chứa dấu nháy kép.");
                return;
            }

            // Only Breps that pass the null and validity filter consume a number. Files are
            // therefore named 1, 2, 3… with no gaps for skipped items, and every run reuses those
            // names.
            int index = 1;
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return;
            foreach (var item in lst_geo.Where(b => b != null && b.IsValid))
            {
                // Clearing the selection makes Export see only the Brep added next.
                doc.Objects.UnselectAll();
                var id = doc.Objects.AddBrep(item);

                string path = $"{dir}\\{index}.{ext}";
                doc.Objects.Select(id);
                // The two _Enter tokens accept the command's remaining prompts with their
                // defaults.
                Rhino.RhinoApp.RunScript($"_-Export \"{path}\" _Enter _Enter", false);
                // Removes the temporary object again; the quiet flag suppresses deletion messages.
                doc.Objects.Delete(id, true);
                index++;
            }
        }
        protected override System.Drawing.Bitmap Icon => null;
        public override Guid ComponentGuid => new Guid("ce29ebec-2e3b-4664-9894-81b0c8771415");
    }
}
