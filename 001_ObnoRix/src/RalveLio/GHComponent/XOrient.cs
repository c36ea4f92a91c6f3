/*
 * Sweeps each section curve along one rail after moving the section from a given plane onto the
 * rail start. The rail is copied and optionally reversed, a perpendicular frame is taken at its
 * first parameter and turned about the rail tangent by the given angle. A single plane-to-plane
 * transform built from that frame is then applied to every section. Each section is swept with
 * SweepOneRail, and the first valid brep is kept and capped where possible; failed sections are
 * skipped with a warning, so the output can be shorter than the input. Baking is gated by an
 * ActionLatch in _bakeLatch and adds all breps in one undo record.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using ObnoRix.Helps;
using ObnoRix.Utils;
using RalveLio.Properties;


namespace RalveLio.GHComponent
{
    public class XOrient : LicensedGHComponent
    {
        // Bake đúng 1 lần / lượt bật-tắt.
        private ObnoRix.Utils.ActionLatch _bakeLatch;
        public XOrient()
          : base("XOrient", "XO",
              "Extrude mặt cắt theo đường Curve",
              "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Sections", "Sec", "Nhập mặt cắt cần Extrude", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Original", "PO",
                "Mặt phẳng của mặt cắt: được đặt vuông góc với rail tại điểm đầu.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Rail", "R", "Nhập đường dẫn cần Extrude", GH_ParamAccess.item);

            pManager.AddNumberParameter("Rotate", "A", "Góc quay mặt cắt quanh rail (độ).", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Flip Rail", "FC", "đổi hướng đường rail", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Bake", "b", "chuyển sang geometry", GH_ParamAccess.item, false);

            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps", "B", "breps sau khi extrude", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var sections = new List<Curve>();
            Plane originalPlane = Plane.Unset;
            Curve rail = null;
            double rotationDegrees = 0.0;
            bool flipRail = false;
            bool bake = false;

            // Inputs 4 and 5 are optional with a default of false, so they still supply a value
            // when unwired.
            if (!DA.GetDataList(0, sections)) return;
            if (!DA.GetData(1, ref originalPlane)) return;
            if (!DA.GetData(2, ref rail)) return;
            if (!DA.GetData(3, ref rotationDegrees)) return;
            if (!DA.GetData(4, ref flipRail)) return;
            if (!DA.GetData(5, ref bake)) return;

            // The latch is fired before validation, so it is updated even on iterations that then
            // stop with an error.
            bool doBake = (_bakeLatch ??= CreateLatch()).Fire(DA.Iteration, bake);

            if (!originalPlane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Original plane is invalid.");
                return;
            }
            // A rail whose length is at or below RhinoMath.ZeroTolerance is rejected before a
            // frame is taken from it.
            if (rail == null || !rail.IsValid || rail.GetLength() <= RhinoMath.ZeroTolerance)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Rail must be a valid non-zero curve.");
                return;
            }
            if (!double.IsFinite(rotationDegrees))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Rotate must be finite.");
                return;
            }

            // The rail is duplicated so that reversing it leaves the input curve unchanged. After
            // a flip, the start parameter below is the original curve's end.
            Curve railAxis = rail.DuplicateCurve();
            if (flipRail && !railAxis.Reverse())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Rail direction could not be reversed.");
                return;
            }

            double railStart = railAxis.Domain.T0;
            // The perpendicular frame's Z axis is the rail tangent, so the section plane ends up
            // at right angles to the rail.
            if (!railAxis.PerpendicularFrameAt(railStart, out Plane railFrame) || !railFrame.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "A stable perpendicular frame could not be created at the rail start.");
                return;
            }
            // Plane.Rotate turns about the frame's origin and tangent, spinning the section around
            // the rail at its start; 90 degrees moves the frame's X axis onto its former Y axis.
            railFrame.Rotate(ToRadians(rotationDegrees), railFrame.ZAxis);

            // One transform serves every section. A point at originalPlane's origin lands on the
            // rail start, and originalPlane's X and Y axes map onto the rotated frame's X and Y
            // axes.
            var transform = Transform.PlaneToPlane(originalPlane, railFrame);
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            // Without a document, or with a non-finite or non-positive tolerance, 0.001 is used
            // for capping.
            if (!double.IsFinite(tolerance) || tolerance <= 0.0) tolerance = 0.001;

            var breps = new List<Brep>();
            for (int i = 0; i < sections.Count; i++)
            {
                Curve sectionSource = sections[i];
                if (sectionSource == null || !sectionSource.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Section {i}: invalid curve; section was skipped.");
                    continue;
                }
                Curve section = sectionSource.DuplicateCurve();
                if (!section.Transform(transform) || !section.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Section {i}: orientation failed; section was skipped.");
                    continue;
                }

                try
                {
                    // ClosedSweep follows the rail, so only a closed rail requests a closed sweep.
                    var sweep = new SweepOneRail { ClosedSweep = railAxis.IsClosed };
                    // Only the first valid brep from the sweep is kept; any further pieces are
                    // discarded.
                    Brep body = FirstValid(sweep.PerformSweep(railAxis, section));
                    if (body == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Section {i}: sweep produced no valid Brep.");
                        continue;
                    }

                    // When capping fails, the uncapped sweep is still output. The warning is
                    // raised only for closed sections, because an open section leaves no planar
                    // hole to cap.
                    Brep capped = body.CapPlanarHoles(tolerance);

                    if (capped != null && capped.IsValid) body = capped;
                    else if (section.IsClosed)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Section {i}: planar caps could not be created; the uncapped sweep was returned.");
                    breps.Add(body);
                }
                catch (Exception ex)
                {
                    // An exception from one section becomes a warning, and the loop moves on to
                    // the next section.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Section {i}: sweep failed: {ex.Message}");
                }
            }

            // Bake cả list trong một undo record
            if (doBake && breps.Count > 0) BakeOnce(breps);

            DA.SetDataList(0, breps);
        }

        private static Brep FirstValid(IEnumerable<Brep> breps)
        {
            if (breps == null) return null;
            foreach (Brep brep in breps)
            {
                if (brep != null && brep.IsValid) return brep;
            }
            return null;
        }

        private void BakeOnce(IReadOnlyList<Brep> breps)
        {
            RhinoDoc document = RhinoDoc.ActiveDoc;
            if (document == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No active Rhino document is available for Bake.");
                return;
            }

            // Each brep is added with default attributes inside a single undo record. The finally
            // block closes the record even if adding throws, but the exception itself is not
            // caught here.
            uint undo = document.BeginUndoRecord("ObnoRix XOrient Bake");
            try
            {
                foreach (Brep brep in breps)
                    document.Objects.AddBrep(brep);
            }
            finally
            {
                document.EndUndoRecord(undo);
            }
        }


        static double ToRadians(double angle)
        {
            // Example: 90 gives about 1.5708, and 180 gives Math.PI.
            return (Math.PI / 180) * angle;
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/XOrient");


        public override Guid ComponentGuid
        {
            get { return new Guid("2C3E5920-A908-44A7-9522-F8AD9D583210"); }
        }
    }
}
