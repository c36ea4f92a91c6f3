/*
 * Turns a closed solid into a form tool definition and saves it to the form tool library. The face
 * nearest the Stop point must be planar. Its plane is turned toward the solid and moved to the
 * insert point, and it becomes the local frame for the footprint profile, the pierce loops and a
 * copy of the body scaled to millimetres. The footprint curve and depth are output on every valid
 * solve. The library save runs only when the latch fires for the Save toggle and the name is not
 * blank. Pierce points that do not land on a usable face are reported and skipped.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Rhino.Geometry;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Features;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Lưu một khối kín thành form tool thư viện dùng được từ lệnh RIMakeFormTool (cùng thư viện).
    /// Mặt dừng: bước dừng Nose (profile). Mặt đục: các mặt punch (đục miệng) — tên/PunchID tuỳ chọn.
    /// Nút bấm = Boolean Save (không lưu thường trực).
    /// </summary>
    public sealed class Sm2MakeFormToolComponent : Sm2Component
    {
        /// <summary>
        /// Created on first use and kept across solves; its Fire result gates the library save.
        /// </summary>
        private ActionLatch _latch;

        public Sm2MakeFormToolComponent()
            : base("Make Form Tool", "SM2MkFT",
                "Lưu khối kín thành form tool thư viện (cùng thư viện với RIMakeFormTool): Stop = điểm trên mặt phẳng dừng (mặt nằm trên tấm), Pierce = điểm trên các mặt đục thủng. Bấm Save.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Body", "B", "Khối tool kín.", GH_ParamAccess.item);
            p.AddPointParameter("Stop", "St", "Điểm trên mặt phẳng dừng.", GH_ParamAccess.item);
            p.AddPointParameter("Insert", "In", "Điểm chèn (trống = tâm mặt dừng).", GH_ParamAccess.item);
            p[2].Optional = true;
            p.AddPointParameter("Pierce", "Pc", "Điểm trên các mặt punch (đục vào tấm).", GH_ParamAccess.list);
            p[3].Optional = true;
            p.AddTextParameter("Name", "N", "Tên tool.", GH_ParamAccess.item, "MyTool");
            p.AddTextParameter("Punch ID", "Id", "PunchID (trống = tên viết hoa).", GH_ParamAccess.item, "");
            p.AddBooleanParameter("Save", "S", "Bấm (false → true) để lưu vào thư viện.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Footprint", "F", "Biên chân tool trên mặt dừng.", GH_ParamAccess.item);
            p.AddNumberParameter("Depth", "D", "Chiều cao tool (đơn vị tài liệu).", GH_ParamAccess.item);
            p.AddTextParameter("Status", "S", "Kết quả lưu.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            Brep body = null;
            Point3d stop = Point3d.Unset, insert = Point3d.Unset;
            var punches = new List<Point3d>();
            string name = "MyTool", punchId = "";
            bool save = false;

            // Body and Stop are required; the other inputs keep their defaults when left empty.
            if (!da.GetData(0, ref body) || body == null || !da.GetData(1, ref stop)) return;
            da.GetData(2, ref insert);
            da.GetDataList(3, punches);
            da.GetData(4, ref name); da.GetData(5, ref punchId); da.GetData(6, ref save);
            bool fired = (_latch ?? (_latch = CreateLatch())).Fire(da.Iteration, save);

            if (!body.IsSolid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Body phải là khối kín."); return; }
            double tol = Sm2.Tol;
            double toMm = Sm2.ToMm;

            // Mặt dừng: mặt phẳng chứa điểm Stop.
            var baseFace = NearestFace(body, stop, tol);
            // TryGetPlane fails on curved faces, and NearestFace returns null when the point lands
            // on an edge or vertex, so both cases end here.
            if (baseFace == null || !baseFace.TryGetPlane(out var plane, tol))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Điểm Stop phải nằm trên một mặt PHẲNG của khối."); return; }

            // Hướng quét: thân tool nằm dưới mặt dừng.
            var vmp = VolumeMassProperties.Compute(body);
            // Falls back to the bounding box centre when the volume centroid cannot be computed.
            Point3d faceC = vmp != null ? vmp.Centroid : body.GetBoundingBox(true).Center;
            // Flips the plane so its Z axis points toward the body centre; the body then lies on
            // the positive Z side, which the depth measurement below relies on.
            if ((faceC - plane.Origin) * plane.ZAxis < 0) plane.Flip();

            // The insert origin is projected onto the stop plane. When Insert is unset, the base
            // face's area centroid is used, or the plane origin if that cannot be computed.
            var iPt = insert.IsValid ? plane.ClosestPoint(insert)
                : (plane.ClosestPoint(AreaMassProperties.Compute(baseFace)?.Centroid ?? plane.Origin));
            var ins = new Plane(iPt, plane.XAxis, plane.YAxis);

            // Biên chân trên mặt dừng (điểm Nose = tham chiếu chèn của library).
            var baseCrv = baseFace.OuterLoop.To3dCurve();
            // Converts the outer loop into 2D coordinates of the insert plane, scaled by toMm.
            var profile = baseCrv == null ? null : RhinoConvert.ToLoop(baseCrv, ins, toMm, tol);
            if (profile == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không đọc được biên mặt dừng."); return; }

            // Các mặt punch (đục): mỗi điểm Pierce → biên mặt plane (chiếu lên plane chèn để hoàn hảo).
            var pierce = new List<Loop2>();
            foreach (var p in punches)
            {
                // Each pierce face's outer boundary is flattened onto the insert plane first, so a
                // tilted face still gives a planar loop.
                var f = NearestFace(body, p, tol); var bC = f?.OuterLoop.To3dCurve();
                var proj = bC == null ? null : Curve.ProjectToPlane(bC, ins);
                var loop = proj == null ? null : RhinoConvert.ToLoop(proj, ins, toMm, tol);
                // Loops with an area of 1e-6 or less are dropped; kept loops are stored
                // counter-clockwise.
                if (loop != null && loop.Area > 1e-6) pierce.Add(loop.Oriented(ccw: true));
                else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Điểm Pierce " + p.ToString() + " không cho vùng đục hợp lệ — bỏ qua.");
            }

            // Chiều cao tool: hướng từ mặt dừng xuống.
            var body2 = body.DuplicateBrep();
            // Works on a copy so the input Brep is not changed. Mapping the insert plane to
            // WorldXY before scaling keeps the insert point at the origin.
            body2.Transform(Transform.PlaneToPlane(ins, Plane.WorldXY));
            body2.Transform(Transform.Scale(Point3d.Origin, toMm));
            var bb = body2.GetBoundingBox(true);
            // With the body above XY after the earlier flip, the top of the bounding box is the
            // tool height in millimetres; e.g. toMm 25.4 and a body 2 units tall give 50.8.
            double depth = bb.Max.Z;

            // Set before the name and Save checks so footprint and depth show even when nothing is
            // saved.
            da.SetData(0, baseCrv);
            da.SetData(1, Sm2.ToDocLen(depth));

            name = (name ?? "").Trim();
            // An empty name stops here and leaves the status output unset.
            if (name.Length == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Name trống."); return; }
            if (!fired)
                base.Message = "chờ Save";
            if (!fired) { da.SetData(2, $"Bấm Save để lưu '{name}' vào {FormToolLibraryService.Folder}"); return; }

            // PunchId defaults to the upper-cased name, so MyTool gives MYTOOL; profile and depth
            // are in millimetres.
            var def = new FormToolDef
            {
                Name = name,
                PunchId = string.IsNullOrWhiteSpace(punchId) ? name.ToUpperInvariant() : punchId.Trim(),
                Kind = FormToolKind.Custom,
                Profile = profile.Oriented(ccw: true),
                Depth = depth,
                Pierce = pierce,
                Description = $"Custom {name}",
            };
            // Only I/O and access errors are caught, and the status output stays unset in that
            // case.
            try { FormToolLibraryService.Save(def, body2); }
            catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không lưu được: {e.Message}"); return; }
            da.SetData(2, string.Format(CultureInfo.InvariantCulture, "Đã lưu '{0}' (cao {1:0.##} mm, {2} vùng đục) vào {3}.",
                def.Name, depth, pierce.Count, FormToolLibraryService.Folder));
            base.Message = "đã lưu";
        }

        private static BrepFace NearestFace(Brep b, Point3d p, double tol)
        {
            // The search radius is 100 times the tolerance but at least 1e-6, e.g. tol 0.01 gives
            // 1.0; hits on edges or vertices return null.
            if (!b.ClosestPoint(p, out _, out ComponentIndex ci, out _, out _, System.Math.Max(tol * 100, 1e-6), out _)) return null;
            return ci.ComponentIndexType == ComponentIndexType.BrepFace ? b.Faces[ci.Index] : null;
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2MakeFormToolComponent");

        public override System.Guid ComponentGuid => new System.Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100038");
    }
}
