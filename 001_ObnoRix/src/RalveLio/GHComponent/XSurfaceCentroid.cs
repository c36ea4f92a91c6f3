/*
 * Computes two kinds of position and plane for each input Brep and outputs them as four parallel
 * lists. The first pair evaluates the midpoint of the UV domain of the first face after its
 * surface is shrunk. The second pair takes the area centroid of the whole Brep and builds a plane
 * at the closest point on a face. Every Brep adds exactly one entry, possibly null, to each list.
 * Invalid Breps and failed steps therefore keep all four outputs aligned with the input index.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace RalveLio.GHComponent
{
    public class XSurfaceCentroid : ObnoRix.Helps.LicensedGHComponent
    {
        public XSurfaceCentroid()
          : base("XSurfaceCentroid", "SrfCentroid",
              "Trọng tâm diện tích và plane pháp tuyến trên mặt của từng Brep (output Area Centroid / Surface Plane). Hai output đầu giữ cách tính cũ (điểm giữa miền UV của mặt đầu tiên) cho file .gh cũ.",
              "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("breps", "breps", "Danh sách Surfaces", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            // Hai output 1–2 giữ nguyên cách tính cũ: file .gh đã nối dây vào chúng
            // nên kết quả phải như trước khi sửa.
            pManager.AddPlaneParameter("PlaneNormal", "pn", "Như bản cũ: plane tại điểm giữa MIỀN UV của mặt đầu tiên (không phải trọng tâm), pháp tuyến theo tham số mặt.", GH_ParamAccess.list);
            pManager.AddPointParameter("Centroid", "ct", "Như bản cũ: điểm giữa miền UV của mặt đầu tiên. Trọng tâm thật ở output 'Area Centroid'.", GH_ParamAccess.list);
            // Hai output mới: trọng tâm thật và plane pháp tuyến của chính mặt chứa nó.
            pManager.AddPointParameter("Area Centroid", "AC", "Trọng tâm diện tích thật của cả Brep (AreaMassProperties). Với mặt cong có thể nằm ngoài mặt.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Surface Plane", "SP", "Plane tại điểm trên mặt gần Area Centroid nhất; pháp tuyến theo hướng mặt (đã tính mặt bị lật).", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            var breps = new List<Brep>();
            var planes = new List<GH_Plane>();
            var centroids = new List<GH_Point>();
            var areaCentroids = new List<GH_Point>();
            var surfacePlanes = new List<GH_Plane>();

            // When no Breps arrive, the method returns without setting any output.
            if (!DA.GetDataList(0, breps)) return;

            for (var i = 0; i < breps.Count; i++)
            {
                var brep = breps[i];
                // A null, invalid or faceless Brep adds a null to each of the four lists, so later
                // items keep their index.
                if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Brep {i}: null, không hợp lệ hoặc không có mặt.");
                    planes.Add(null);
                    centroids.Add(null);
                    areaCentroids.Add(null);
                    surfacePlanes.Add(null);
                    continue;
                }

                // ── Cách tính cũ, giữ nguyên từng dòng (file .gh cũ dựa vào nó) ──
                var faceBrep = brep.Faces[0].DuplicateFace(false);
                // Stays null if duplicating the first face yields nothing. In that case the first
                // two outputs get nulls.
                NurbsSurface oldSurface = null;
                if (faceBrep != null && faceBrep.Faces.Count > 0)
                {
                    // ShrinkFaces trims the underlying surface toward the face's trim boundary, so
                    // the domain used below is the shrunk surface's domain.
                    faceBrep.Faces.ShrinkFaces();
                    oldSurface = faceBrep.Faces[0].ToNurbsSurface();
                }

                if (oldSurface != null)
                {
                    var uInterval = oldSurface.Domain(0);
                    var vInterval = oldSurface.Domain(1);
                    // ParameterAt(0.5) is the domain midpoint, so a domain of [0, 10] gives 5.
                    // PointAt evaluates the untrimmed surface there, so the point can lie inside a
                    // trimmed hole.
                    var uCenter = uInterval.ParameterAt(0.5);
                    var vCenter = vInterval.ParameterAt(0.5);
                    var normal = oldSurface.NormalAt(uCenter, vCenter);
                    var point = oldSurface.PointAt(uCenter, vCenter);
                    var plane = new Plane(point, normal);
                    // A zero normal at a degenerate point makes the plane invalid. The plane then
                    // becomes null while the point is still output.
                    planes.Add(plane.IsValid ? new GH_Plane(plane) : null);
                    centroids.Add(new GH_Point(point));
                }
                else
                {
                    planes.Add(null);
                    centroids.Add(null);
                }

                // ── Trọng tâm diện tích thật + plane pháp tuyến của chính mặt ──
                var mass = AreaMassProperties.Compute(brep, true, true, false, false);
                // Only area and first moments are requested, which is enough for the centroid. The
                // legacy entries were already added, so two nulls here keep the lists aligned.
                if (mass == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Brep {i}: không tính được diện tích/trọng tâm.");
                    areaCentroids.Add(null);
                    surfacePlanes.Add(null);
                    continue;
                }
                // This centroid is computed for the whole Brep, so for curved or multi-face Breps
                // it can lie off the surface.
                var ctrl = mass.Centroid;
                areaCentroids.Add(new GH_Point(ctrl));

                // A maximum distance of 0.0 puts no limit on the search. The hit must be on a face
                // interior, because u and v only index a face when the component type is BrepFace.
                // Edge or vertex hits give a null plane.
                if (brep.ClosestPoint(ctrl, out var cp, out var ci, out var u, out var v,
                                      0.0, out _)
                    && ci.ComponentIndexType == ComponentIndexType.BrepFace)
                {
                    var face = brep.Faces[ci.Index];
                    var n = face.NormalAt(u, v);
                    // The normal is flipped when the face is reversed, so the plane follows the
                    // face's orientation rather than the surface parameterization.
                    if (face.OrientationIsReversed) n = -n;
                    // Unitize returns false for a zero vector, which gives a null plane.
                    surfacePlanes.Add(n.Unitize() ? new GH_Plane(new Plane(cp, n)) : null);
                }
                else surfacePlanes.Add(null);
            }

            DA.SetDataList(0, planes);
            DA.SetDataList(1, centroids);
            DA.SetDataList(2, areaCentroids);
            DA.SetDataList(3, surfacePlanes);
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/XSurfaceCentroid");

        /// <summary>
        /// Saved definitions find this component by its GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D8F5978B-7392-44A2-9137-70FA58C95016");
    }
}
