/*
 * Removes holes from Brep and Mesh inputs and produces meshes, optional rebuilt Breps, exact NURBS
 * Breps and a log. Each mesh is duplicated, filled, optionally welded and cleaned, and can be
 * turned back into a Brep. Each Brep goes down two separate routes from the same original. The
 * exact route keeps NURBS faces by removing holes, with planar inner loops as the fallback. The
 * mesh route strips planar inner loops, optionally merges coplanar faces, meshes the result and
 * fills the remaining holes. The log and runtime warnings number inputs from 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BelbeVan.Helps;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino;

namespace BelbeVan.GH
{
    /// <summary>
    /// A Grasshopper component that gets its inputs and outputs by index, so the parameter order
    /// registered below must match the indices used in SolveLicensedInstance.
    /// </summary>
    public class RemoveHoles : LicensedGHComponent
    {
        public RemoveHoles() : base(
            name: "Remove Holes",
            nickname: "RmHoles",
            description: "Xóa/lấp lỗ. Mesh: FillHoles(). Brep: bỏ inner loops mặt phẳng, (tùy chọn) Merge coplanar, rồi Mesh → FillHoles → (tùy chọn) dựng lại Brep.",
            category: "ObnoRix",
            subcategory: "Repair")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Index 0; if no geometry is supplied the solve returns before setting any output.
            p.AddGeometryParameter("Geometry", "G", "Brep hoặc Mesh (một hoặc danh sách).", GH_ParamAccess.list);
            p.AddBooleanParameter("Rebuild Brep", "B", "Cố gắng dựng lại Brep từ Mesh đã lấp lỗ.", GH_ParamAccess.item, false);
            // Values outside 0–180 are clamped in the solve, and 0 turns welding off.
            p.AddNumberParameter("Weld Angle", "W", "Góc hàn (độ) sau khi lấp lỗ (0–180).", GH_ParamAccess.item, 180.0);
            p.AddBooleanParameter("Clean", "C", "Dọn dẹp: UnifyNormals, Compact, CombineIdentical.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Merge Coplanar", "MC", "Gộp các mặt đồng phẳng để đơn giản hóa Brep.", GH_ParamAccess.item, true);
            // Negative values are raised to 0 before conversion to radians.
            p.AddNumberParameter("Angle Tol", "A", "Ngưỡng góc (độ) coi là đồng phẳng khi gộp.", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Gets one mesh per supported input, in input order, unless that input throws.
            p.AddMeshParameter("Mesh", "M", "Mesh sau khi xóa/lấp lỗ.", GH_ParamAccess.list);
            // Holds only successful rebuilds, so its indices need not match the input indices.
            p.AddBrepParameter("Brep (optional)", "Brep", "Brep dựng lại (nếu bật 'Rebuild Brep').", GH_ParamAccess.list);
            p.AddTextParameter("Log", "L", "Nhật ký xử lý.", GH_ParamAccess.list);
            // Padded with null for meshes, unsupported types and failures so that item k always
            // belongs to input k.
            p.AddBrepParameter("Exact Brep", "E", "Brep đã bỏ lỗ, giữ nguyên mặt NURBS (không qua lưới), cùng thứ tự input; Mesh hoặc bỏ lỗ thất bại → ô trống.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var geos = new List<GeometryBase>();
            bool rebuildBrep = false;
            double weldAngleDeg = 180.0;      // default angle welding
            bool clean = true;                // maintain bool cleaning
            bool mergeCoplanar = true;        // default merging coplanar faces
            double angleTolDeg = 1.0;         // default angle tolerance

            if (!DA.GetDataList(0, geos)) return;
            DA.GetData(1, ref rebuildBrep);
            DA.GetData(2, ref weldAngleDeg);
            DA.GetData(3, ref clean);
            DA.GetData(4, ref mergeCoplanar);
            DA.GetData(5, ref angleTolDeg);

            // Clamping example: 250 becomes 180 and -5 becomes 0. A value of 0 makes FillAllHoles
            // skip the unweld/weld step.
            weldAngleDeg = Math.Max(0.0, Math.Min(180.0, weldAngleDeg));
            double weldRad = RhinoMath.ToRadians(weldAngleDeg);

            // Falls back to 0.001 when there is no active document, so the component can still
            // run.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            double angleTolRad = RhinoMath.ToRadians(Math.Max(0.0, angleTolDeg));

            var outMeshes = new List<Mesh>();
            var outBreps = new List<Brep>();
            var log = new List<string>();
            var outExactBreps = new List<Brep>();
            int idx = 0;

            foreach (var g in geos)
            {
                // Incremented before any work, so the catch block can use idx as the 1-based input
                // count when padding the exact output.
                idx++;
                try
                {
                    if (g is Mesh m)
                    {
                        // A null placeholder keeps the exact output aligned with the inputs,
                        // because meshes have no exact Brep.
                        outExactBreps.Add(null);
                        // Input là Mesh: lấp toàn bộ lỗ như trước
                        var mm = m.DuplicateMesh();
                        // Works on the duplicate made above, so the caller's input mesh is never
                        // modified.
                        FillAllHoles(mm, weldRad, clean);
                        outMeshes.Add(mm);

                        if (rebuildBrep)
                        {
                            var b = TryBrepFromMesh(mm);
                            if (b != null)
                            {
                                // Merge coplanar on the rebuilt Brep
                                if (mergeCoplanar)
                                {
                                    var merged = MergeAllCoplanarFaces(b, tol, angleTolRad);
                                    // If merging fails and returns no Brep, the unmerged rebuild
                                    // is kept.
                                    b = merged.Result ?? b;
                                    log.Add($"[{idx}] Rebuild Brep: merged coplanar={merged.MergedCount}");
                                }
                                outBreps.Add(b);
                            }
                        }

                        log.Add($"[{idx}] Mesh ✓  v={mm.Vertices.Count}, f={mm.Faces.Count}");
                        continue;
                    }

                    if (g is Brep brep)
                    {
                        // Runs on the untouched input Brep, independently of the mesh route below,
                        // so its result is not affected by the mesh route's own
                        // RemovePlanarInnerLoops and merge calls.
                        Brep exact = ExactWithoutHoles(brep, tol, mergeCoplanar, angleTolRad, out string exactInfo);
                        outExactBreps.Add(exact);
                        log.Add($"[{idx}] Exact: {exactInfo}");
                        if (exact == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Geometry {idx}: không bỏ lỗ chính xác được ({exactInfo}).");
                        }

                        // (1) Gỡ inner loops trên từng mặt phẳng (xóa lỗ thủng theo đúng mặt phẳng)
                        var cleanedBrep = RemovePlanarInnerLoops(brep, tol, out string planarInfo);
                        log.Add($"[{idx}] Brep planar cleanup: {planarInfo}");

                        // Merge coplanar ở Brep trước khi mesh
                        if (mergeCoplanar)
                        {
                            // Face count is taken before merging so the log can show the change,
                            // for example "faces 12→6".
                            int before = cleanedBrep?.Faces.Count ?? 0;
                            var merged = MergeAllCoplanarFaces(cleanedBrep, tol, angleTolRad);
                            if (merged.Result != null) cleanedBrep = merged.Result;
                            log.Add($"[{idx}] Merge coplanar: merged={merged.MergedCount}, faces {before}→{cleanedBrep?.Faces.Count}");
                        }

                        // (2) Mesh hóa → (3) fill lấp trong (các hình belt-hole) → (4) clean + weld
                        var mesh = MeshFromBrep(cleanedBrep);
                        FillAllHoles(mesh, weldRad, clean);
                        outMeshes.Add(mesh);

                        if (rebuildBrep)
                        {
                            var b = TryBrepFromMesh(mesh);
                            if (b != null)
                            {
                                // Merge coplanar trên Brep lấy từ mesh
                                if (mergeCoplanar)
                                {
                                    var merged = MergeAllCoplanarFaces(b, tol, angleTolRad);
                                    b = merged.Result ?? b;
                                    log.Add($"[{idx}] Rebuild Brep: merged coplanar={merged.MergedCount}");
                                }
                                outBreps.Add(b);
                                log.Add($"[{idx}] Brep→Mesh→Brep ✓");
                            }
                            else
                            {
                                log.Add($"[{idx}] Brep→Mesh ✓  (rebuild Brep ✗)");
                            }
                        }
                        else
                        {
                            log.Add($"[{idx}] Brep→Mesh ✓  v={mesh.Vertices.Count}, f={mesh.Faces.Count}");
                        }

                        continue;
                    }

                    outExactBreps.Add(null);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Geometry {idx}: kiểu {g?.GetType().Name} không hỗ trợ (chỉ Brep/Mesh).");
                    log.Add($"[{idx}] Unsupported: {g?.GetType().Name}. Bỏ qua.");
                }
                catch (Exception ex)
                {
                    log.Add($"[{idx}] Error: {ex.Message}");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Geometry {idx}: {ex.Message}");
                    while (outExactBreps.Count < idx) outExactBreps.Add(null);
                }
            }

            // Output indices 0–3 match the order registered in RegisterOutputParams.
            DA.SetDataList(0, outMeshes);
            DA.SetDataList(1, outBreps);
            DA.SetDataList(2, log);
            DA.SetDataList(3, outExactBreps);
        }

        /// <summary>
        /// Bỏ lỗ trên Brep mà vẫn giữ nguyên mặt NURBS: ưu tiên RhinoCommon RemoveHoles; nếu không ra
        /// lưới hoàn chỉnh thì bỏ inner loops phẳng. Không tạo mesh.
        /// </summary>
        private static Brep ExactWithoutHoles(Brep brep, double tol, bool mergeCoplanar, double angleRad, out string info)
        {
            // Stays null if RemoveHoles throws, which sends control into the planar fallback.
            Brep result = null;
            string step;

            try
            {
                result = brep.RemoveHoles(tol);
            }
            catch (Exception e)
            {
                // This text is overwritten on every later return path, because each exit assigns
                // info again.
                info = "RemoveHoles: " + e.Message;
            }
            // The label is set even when RemoveHoles threw; the fallback below replaces it when it
            // runs.
            step = "RemoveHoles";

            // An invalid result is treated like a missing one, so only valid Breps continue.
            if (result == null || !result.IsValid)
            {
                result = RemovePlanarInnerLoops(brep, tol, out string planarInfo);
                step = "planar inner loops (" + planarInfo + ")";
            }

            if (result == null || !result.IsValid)
            {
                info = "thất bại";
                return null;
            }

            if (mergeCoplanar)
            {
                var merged = MergeAllCoplanarFaces(result, tol, angleRad);
                // The merged copy is used only if it exists and is valid; otherwise the unmerged
                // result is kept.
                if (merged.Result != null && merged.Result.IsValid) result = merged.Result;
            }

            // Every loop after the first on a face counts as one hole. For example, faces with 1,
            // 3 and 2 loops give 0 + 2 + 1 = 3.
            int remainingHoles = result.Faces.Sum(f => Math.Max(0, f.Loops.Count - 1));
            info = $"{step}; còn {remainingHoles} lỗ; {result.Faces.Count} mặt; solid={result.IsSolid}";
            return result;
        }

        // ---------- Helpers ----------

        private static Mesh MeshFromBrep(Brep b)
        {
            // Uses the same tolerance fallback as the solve, so both routes agree when there is no
            // active document.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            var mp = new MeshingParameters
            {
                JaggedSeams = false,
                SimplePlanes = true,
                RefineGrid = true,
                Tolerance = tol,
                MinimumTolerance = tol * 0.25,
                RelativeTolerance = 0.5
            };

            // Creating a mesh from a Brep can return several pieces, and they are appended below
            // into a single mesh.
            var arr = Mesh.CreateFromBrep(b, mp);
            if (arr == null || arr.Length == 0) return new Mesh();

            var mesh = new Mesh();
            foreach (var part in arr) mesh.Append(part);
            return mesh;
        }

        private static void FillAllHoles(Mesh m, double weldAngleRadians, bool clean)
        {
            // A null mesh is ignored instead of throwing.
            if (m == null) return;

            // 1) Fill everything (interior holes included)
            m.FillHoles();

            // 2) Optional welding to smooth triangle seams
            if (weldAngleRadians > 0.0)
            {
                // Unweld at angle 0 splits shared vertices across every edge. Weld then joins
                // again only the edges whose angle is within the threshold, so the seams follow
                // the chosen weld angle.
                try { m.Unweld(0.0, true); } catch { }
                // Each step is wrapped in its own try, so a failure in one step does not stop the
                // rest.
                try { m.Weld(weldAngleRadians); } catch { }
            }

            // 3) Optional cleanup
            if (clean)
            {
                // Normals are unified before being recomputed, and vertices are combined before
                // compaction. This lets Compact remove whatever the earlier steps left unused.
                try { m.UnifyNormals(); } catch { }
                try { m.Normals.ComputeNormals(); } catch { }
                try { m.Vertices.CombineIdentical(true, true); } catch { }
                try { m.Compact(); } catch { }
            }
        }

        private static Brep TryBrepFromMesh(Mesh m)
        {
            // Invalid meshes are rejected up front because conversion is unlikely to give a valid
            // Brep.
            if (m == null || !m.IsValid) return null;
            try
            {
                // The trimmed-triangle conversion is tried first. If it fails or gives an invalid
                // Brep, the untrimmed form is tried next.
                var b = Brep.CreateFromMesh(m, trimmedTriangles: true);
                if (b != null && b.IsValid) return b;
            }
            catch { }

            try
            {
                var b = Brep.CreateFromMesh(m, trimmedTriangles: false);
                if (b != null && b.IsValid) return b;
            }
            catch { }

            // Null means neither conversion produced a valid Brep; the caller logs this or skips
            // the output.
            return null;
        }

        /// <summary>
        /// Mesh-free hole removal: for each BrepFace that is planar, remove interior loops precisely.
        /// Rebuild a face from its OUTER loop only (when that loop is planar).
        /// </summary>
        private static Brep RemovePlanarInnerLoops(Brep b, double tol, out string info)
        {
            // Assigned first so the out parameter is set even on the early null return.
            info = "no change";
            if (b == null) return null;

            var faces = new List<Brep>();
            int removedLoops = 0;

            foreach (var f in b.Faces)
            {
                // Non-planar faces are copied unchanged; only faces that fit a plane within tol
                // are rebuilt.
                if (!f.TryGetPlane(out Plane pl, tol))
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }

                // Nếu Face không có inner loop nào thì không có lỗ: chép nguyên mặt vào output.
                if (f.Loops.Count <= 1)
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }

                // A face whose loops include no outer loop is left as is, because there is no
                // boundary to rebuild from.
                BrepLoop outer = f.Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
                if (outer == null)
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }

                var outerCurve = JoinLoopCurves(outer);
                if (outerCurve == null)
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }

                // The new face is built from the outer boundary alone, which drops every inner
                // loop. Only the first planar Brep is used.
                var planarArr = Brep.CreatePlanarBreps(outerCurve, tol);
                if (planarArr != null && planarArr.Length > 0)
                {
                    faces.Add(planarArr[0]);
                    // A face with 4 loops adds 3 here. The count only grows when a rebuild
                    // actually succeeds.
                    removedLoops += (f.Loops.Count - 1);
                }
                else
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                }
            }

            // Nếu chỉ có một mảnh thì dùng luôn, không cần Join.
            Brep rebuilt = null;
            if (faces.Count == 1)
            {
                rebuilt = faces[0];
            }
            else
            {
                // If joining returns several pieces they are appended to the first, so disconnected
                // parts stay in the result.
                var joined = Brep.JoinBreps(faces, tol);
                // If joining yields nothing, rebuilt stays null and the original Brep is returned
                // unchanged.
                if (joined != null && joined.Length > 0)
                {
                    rebuilt = joined[0];
                    for (int k = 1; k < joined.Length; k++) rebuilt.Append(joined[k]);
                }
            }

            info = $"removed inner loops={removedLoops}, faces={faces.Count}";
            // The caller never gets null back for a non-null input, though the result may be the
            // original Brep object itself.
            return rebuilt ?? b;
        }

        private static Curve JoinLoopCurves(BrepLoop loop)
        {
            var segs = new List<Curve>();
            foreach (var trim in loop.Trims)
            {
                var edge = trim.Edge;
                // Trims without an edge contribute no curve and are skipped.
                if (edge == null) continue;
                var c = edge.DuplicateCurve();
                // Edge curves are reversed to follow the trim direction, so the segments run in a
                // consistent order around the loop before joining.
                if (trim.IsReversed()) c.Reverse();
                segs.Add(c);
            }

            // Joins at a fixed 1e-6 rather than the model tolerance. If joining gives several
            // pieces, only the first is returned.
            var joined = Curve.JoinCurves(segs, 1e-6);
            if (joined == null || joined.Length == 0) return null;
            return joined[0];
        }

        private static (Brep Result, int MergedCount) MergeAllCoplanarFaces(Brep b, double tol, double angleTolRad)
        {
            if (b == null) return (null, 0);

            try
            {
                // Merging happens on a copy, so the input Brep is left unchanged even when merging
                // succeeds.
                var dup = b.DuplicateBrep();
                int before = dup.Faces.Count;
                bool merged = false;

                // RhinoCommon overload: (double tolerance, double angleToleranceRadians)
                try
                {
                    merged = dup.MergeCoplanarFaces(tol, angleTolRad);
                }
                catch
                {
                    try
                    {
                        // Used only when the two-argument call throws, and it passes just the
                        // angle tolerance.
                        merged = dup.MergeCoplanarFaces(angleTolRad);
                    }
                    catch
                    {
                        merged = false;
                    }
                }

                int after = dup.Faces.Count;
                // The merge count is the drop in face count. For example, 12 faces before and 6
                // after gives 6, and it is clamped at 0.
                int mergedCount = Math.Max(0, before - after);

                // The count is reported only when the merge call returned true; otherwise it is 0
                // even though the copy is still returned.
                return (dup, merged ? mergedCount : 0);
            }
            catch
            {
                // On any failure the original Brep is returned with 0 merges, so callers can keep
                // using it.
                return (b, 0);
            }
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/RemoveHoles");
        /// <summary>
        /// Grasshopper identifies the component type by this fixed GUID, so changing it would stop
        /// saved definitions from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("88F2A6E3-DAC5-4F9C-8F51-B09AC44A92D9");
    }
}
