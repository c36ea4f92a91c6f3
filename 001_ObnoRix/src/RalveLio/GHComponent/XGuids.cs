/*
 * Outputs the Rhino object ID behind each wired geometry item, in input order, and warns with the
 * number of items that carry no reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObnoRix.Helps;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.Geometry;

namespace RalveLio.GHComponent
{
    public class XGuids : LicensedGHComponent
    {
        public XGuids()
          : base("XGuids", "Guids", "Lấy GUID của các đối tượng Rhino được tham chiếu.",
                "ObnoRix", "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Referenced geometry from Rhino", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Guids", "Guids", "The unique identifier (GUID) of the referenced Rhino object", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            List<IGH_GeometricGoo> referenceObjs = new List<IGH_GeometricGoo>();
            if (!DA.GetDataList(0, referenceObjs)) { return; }

            var result = new List<object>(referenceObjs.Count);
            int unreferenced = 0;
            foreach (IGH_GeometricGoo goo in referenceObjs)
            {
                // A null item gives a null entry, so output positions keep matching the inputs.
                if (goo == null) { result.Add(null); continue; }
                // Geometry created inside Grasshopper has an empty ReferenceID; that ID is still
                // output, and the item is only counted for the warning.
                if (goo.ReferenceID == Guid.Empty) unreferenced++;
                result.Add(goo.ReferenceID);
            }
            if (unreferenced > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"{unreferenced} hình không tham chiếu từ đối tượng Rhino (hình tạo trong Grasshopper) — GUID là 00000000-….");
            }

            DA.SetDataList(0, result);
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Helpers.BitmapFromResource("Icons/XGuids");
            }
        }

        public override Guid ComponentGuid => new Guid("C56709BF-EF52-42AE-98D9-339581A0E180");
    }
}
