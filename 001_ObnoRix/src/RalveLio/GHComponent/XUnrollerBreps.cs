/*
 * Flattens one developable brep with Rhino's Unroller, carrying optional points and curves along.
 * The following geometry is moved with the surface, so it lands on the matching spots of the flat
 * result. If the unroll throws, the message goes to the Rhino command line and all three outputs
 * are empty lists.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino;

namespace RalveLio.GHComponent
{

    public class XUnrollerBreps : ObnoRix.Helps.LicensedGHComponent
    {
        public XUnrollerBreps()
          : base("XUnrollerBreps", "Unroller",
            "Trải phẳng (Unroll) một Brep kèm điểm và đường cong nằm trên nó.",
          "ObnoRix", "Geometry")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "b", "Brep khai triển được cần trải phẳng.", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "p", "Danh sách Breps", GH_ParamAccess.list);
            pManager.AddCurveParameter("Curves", "c", "Danh sách Breps", GH_ParamAccess.list);
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("UnrolledBreps", "UB", "Danh sách Breps", GH_ParamAccess.item);
            pManager.AddPointParameter("UnrolledPoints", "UP", "Danh sách Breps", GH_ParamAccess.list);
            pManager.AddCurveParameter("UnrolledCurves", "UC", "Danh sách Breps", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // The empty brep is only a placeholder that GetData overwrites. With no input brep,
            // the solve returns without setting outputs.
            Brep brep = new Rhino.Geometry.Brep();
            List<Point3d> points = new List<Point3d>();
            List<Curve> curves = new List<Curve>();

            if (!DA.GetData(0, ref brep)) return;
            DA.GetDataList(1, points);
            DA.GetDataList(2, curves);

            //Create an instance/model for the Unroller Object
            //and handle Unroller Options
            var unroller = new Unroller(brep);
            // With ExplodeOutput off, connected faces come back joined rather than as one brep per
            // face.
            unroller.ExplodeOutput = false;

            // Following geometry is registered only when present, so an unroll with no points or
            // curves still runs.
            if (points != null && points.Count > 0)
                unroller.AddFollowingGeometry(points);
            if (curves != null && curves.Count > 0)
                unroller.AddFollowingGeometry(curves);

            // Execute the unroll process
            List<Brep> unrolledBreps = new List<Brep>();
            List<Curve> unrolledCurves = new List<Curve>();
            List<Point3d> unrolledPoints = new List<Point3d>();
            try
            {
                // The text dots from the out parameter are discarded. The returned point and curve
                // arrays are the transformed following geometry.
                unrolledBreps = unroller.PerformUnroll(out var lines,out var pts, out Rhino.Geometry.TextDot[]dots ).ToList();
                unrolledPoints = pts.ToList();
                unrolledCurves = lines.ToList();
            }
            catch(Exception e){
                // The failure goes only to the command line, not to a component message, so the
                // component shows no warning while its outputs stay empty.
                RhinoApp.WriteLine("Unroll failed: " + e.Message);
            }
           
            DA.SetDataList(0, unrolledBreps);
            DA.SetDataList(1, unrolledPoints);
            DA.SetDataList(2, unrolledCurves);
        }
            
        protected override System.Drawing.Bitmap Icon => RalveLio.Properties.Resources.Unroller;

        public override Guid ComponentGuid => new Guid("3fbb17e5-f22d-4009-93c7-7bd73bc1a81a");
    }
}
