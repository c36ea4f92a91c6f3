/*
 * Grasshopper component that removes holes from each input Brep or Mesh and returns filled meshes,
 * optional rebuilt Breps, a log and exact Breps. A mesh is duplicated, hole-filled, optionally
 * re-welded and cleaned, and optionally turned back into a Brep. A Brep takes two paths. The exact
 * path tries Brep.RemoveHoles and falls back to rebuilding planar faces from their outer boundary.
 * The mesh path reuses that fallback result through a per-item PlanarCache, then meshes and fills.
 * Mesh and Brep outputs are not index-aligned with the input, while Exact Brep gets exactly one
 * entry per input item.
 */
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoRix.GH
{
    public class RemoveHoles : LicensedGHComponent
    {
        public RemoveHoles()
          : base("Remove Holes", "RmHoles",
                 "Xóa/lấp lỗ. Mesh: FillHoles(). Brep: bỏ inner loops mặt phẳng, (tùy chọn) Merge coplanar, rồi Mesh → FillHoles → (tùy chọn) dựng lại Brep.",
                 "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // List access lets one solve handle many items; each item is processed independently
            // inside the loop below.
            p.AddGeometryParameter("Geometry", "G", "Brep hoặc Mesh (một hoặc danh sách).", GH_ParamAccess.list);
            p.AddBooleanParameter("Rebuild Brep", "B", "Cố gắng dựng lại Brep từ Mesh đã lấp lỗ.", GH_ParamAccess.item, false);
            // The default of 180 degrees is the upper end of the range enforced after reading.
            p.AddNumberParameter("Weld Angle", "W", "Góc hàn (độ) sau khi lấp lỗ (0–180).", GH_ParamAccess.item, 180.0);
            p.AddBooleanParameter("Clean", "C", "Dọn dẹp: UnifyNormals, Compact, CombineIdentical.", GH_ParamAccess.item, true);
            p.AddBooleanParameter("Merge Coplanar", "MC", "Gộp các mặt đồng phẳng để đơn giản hóa Brep.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Angle Tol", "A", "Ngưỡng góc (độ) coi là đồng phẳng khi gộp.", GH_ParamAccess.item, 1.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddMeshParameter("Mesh", "M", "Mesh sau khi xóa/lấp lỗ.", GH_ParamAccess.list);
            p.AddBrepParameter("Brep (optional)", "Brep", "Brep dựng lại (nếu bật 'Rebuild Brep').", GH_ParamAccess.list);
            p.AddTextParameter("Log", "L", "Nhật ký xử lý.", GH_ParamAccess.list);
            // Alignment with the input list depends on every branch of the loop adding exactly one
            // entry, plus the padding in the catch block.
            p.AddBrepParameter("Exact Brep", "E", "Brep đã bỏ lỗ, giữ nguyên mặt NURBS (không qua lưới), cùng thứ tự input; Mesh hoặc bỏ lỗ thất bại → ô trống.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            List<GeometryBase> geomInputs = new List<GeometryBase>();
            bool rebuildBrep = false;
            double weldAngleDeg = 180.0;
            bool clean = true;
            bool mergeCoplanar = true;
            double angleTolDeg = 1.0;

            // With no geometry the component returns without setting any output; the other inputs
            // keep their defaults when not connected.
            if (!DA.GetDataList(0, geomInputs)) return;
            DA.GetData(1, ref rebuildBrep);
            DA.GetData(2, ref weldAngleDeg);
            DA.GetData(3, ref clean);
            DA.GetData(4, ref mergeCoplanar);
            DA.GetData(5, ref angleTolDeg);

            // Clamps to [0, 180]: 200 becomes 180, -5 becomes 0, and 0 turns off the unweld/weld
            // step in FillAllHoles because it checks for a value above zero.
            weldAngleDeg = Math.Max(0.0, Math.Min(180.0, weldAngleDeg));
            double weldAngleRad = RhinoMath.ToRadians(weldAngleDeg);
            // Only negative values are clamped; for example 1 degree becomes about 0.01745
            // radians.
            double angleRad = RhinoMath.ToRadians(Math.Max(0.0, angleTolDeg));
            // Uses the active document's absolute tolerance, or 0.001 when no document is open.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

            List<Mesh> meshes = new List<Mesh>();
            List<Brep> brepsMesh = new List<Brep>();
            List<string> log = new List<string>();
            List<Brep> exactBreps = new List<Brep>();

            // itemNumber is the 1-based position of the item, used in log lines and to pad exactBreps
            // after an exception.
            int itemNumber = 0;
            // Each item has its own try block, so one failing item only adds a log line and
            // warning and the rest still run.
            foreach (GeometryBase item in geomInputs)
            {
                itemNumber++;
                try
                {
                    if (item is Mesh inputMesh)
                    {
                        // The null placeholder is added first so the Exact Brep slot exists even
                        // if later mesh steps throw.
                        exactBreps.Add(null);

                        // Works on a copy so the incoming mesh is not modified.
                        Mesh filled = inputMesh.DuplicateMesh();
                        FillAllHoles(filled, weldAngleRad, clean);
                        meshes.Add(filled);

                        if (rebuildBrep)
                        {
                            // If rebuilding fails, nothing is added to the Brep output for this
                            // item.
                            Brep rebuilt = TryBrepFromMesh(filled);
                            if (rebuilt != null)
                            {
                                if (mergeCoplanar)
                                {
                                    (Brep merged, int n) tup = MergeAllCoplanarFaces(rebuilt, tol, angleRad);
                                    if (tup.merged != null) rebuilt = tup.merged;
                                    log.Add($"[{itemNumber}] Rebuild Brep: merged coplanar={tup.n}");
                                }
                                brepsMesh.Add(rebuilt);
                            }
                        }

                        log.Add($"[{itemNumber}] Mesh ✓  v={filled.Vertices.Count}, f={filled.Faces.Count}");
                    }
                    else if (item is Brep inputBrep)
                    {
                        // A fresh cache per item ensures a fallback result from one Brep is never
                        // reused for another.
                        PlanarCache cache = new PlanarCache();
                        // Must run before the mesh path, because it may fill the cache read below.
                        Brep erasedBrep = ExactWithoutHoles(inputBrep, tol, mergeCoplanar, angleRad, cache, out string exactInfo);
                        exactBreps.Add(erasedBrep);
                        log.Add($"[{itemNumber}] Exact: {exactInfo}");
                        if (erasedBrep == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Geometry {itemNumber}: không bỏ lỗ chính xác được ({exactInfo}).");
                        }

                        Brep planarFixedForMesh;
                        string planarInfo;
                        // Done is set only when ExactWithoutHoles used the planar fallback;
                        // reusing it avoids a second pass. When RemoveHoles succeeded, the cleanup
                        // is computed here from the original input.
                        if (cache.Done)
                        {
                            planarFixedForMesh = cache.Planar;
                            planarInfo = cache.Info;
                        }
                        else
                        {
                            planarFixedForMesh = RemovePlanarInnerLoops(inputBrep, tol, out planarInfo);
                        }
                        log.Add($"[{itemNumber}] Brep planar cleanup: {planarInfo}");

                        if (mergeCoplanar)
                        {
                            // The face count before merging is logged; a null Brep counts as 0.
                            int before = planarFixedForMesh?.Faces.Count ?? 0;
                            (Brep merged, int n) tup;
                            // MergeDone is set only when the fallback ran with merging on. The
                            // cached merge was then made from the same Brep as cache.Planar, so it
                            // matches what this branch would compute.
                            if (!cache.MergeDone)
                            {
                                tup = MergeAllCoplanarFaces(planarFixedForMesh, tol, angleRad);
                                if (tup.merged != null) planarFixedForMesh = tup.merged;
                            }
                            else
                            {
                                tup = cache.Merged;
                                if (tup.merged != null) planarFixedForMesh = tup.merged;
                            }
                            log.Add($"[{itemNumber}] Merge coplanar: merged={tup.n}, faces {before}→{planarFixedForMesh?.Faces.Count}");
                        }

                        // The mesh is built from the planar-cleanup Brep, not the exact result, so
                        // holes left on non-planar faces are closed by FillHoles instead.
                        Mesh erasedMesh = MeshFromBrep(planarFixedForMesh);
                        FillAllHoles(erasedMesh, weldAngleRad, clean);
                        meshes.Add(erasedMesh);
                        if (rebuildBrep)
                        {
                            Brep rebuilt = TryBrepFromMesh(erasedMesh);
                            if (rebuilt != null)
                            {
                                if (mergeCoplanar)
                                {
                                    (Brep merged, int n) tup = MergeAllCoplanarFaces(rebuilt, tol, angleRad);
                                    if (tup.merged != null) rebuilt = tup.merged;
                                    log.Add($"[{itemNumber}] Rebuild Brep: merged coplanar={tup.n}");
                                }
                                brepsMesh.Add(rebuilt);
                                log.Add($"[{itemNumber}] Brep→Mesh→Brep ✓");
                            }
                            else
                            {
                                log.Add($"[{itemNumber}] Brep→Mesh ✓  (rebuild Brep ✗)");
                            }
                        }
                        else
                        {
                            log.Add($"[{itemNumber}] Brep→Mesh ✓  v={erasedMesh.Vertices.Count}, f={erasedMesh.Faces.Count}");
                        }
                    }
                    else
                    {
                        exactBreps.Add(null);
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Geometry {itemNumber}: kiểu {item?.GetType().Name} không hỗ trợ (chỉ Brep/Mesh).");
                        log.Add($"[{itemNumber}] Unsupported: {item?.GetType().Name}. Bỏ qua.");
                    }
                }
                catch (Exception ex)
                {
                    log.Add($"[{itemNumber}] Error: {ex.Message}");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Geometry {itemNumber}: {ex.Message}");
                    while (exactBreps.Count < itemNumber) exactBreps.Add(null);
                }
            }

            DA.SetDataList(0, meshes);
            DA.SetDataList(1, brepsMesh);
            DA.SetDataList(2, log);
            DA.SetDataList(3, exactBreps);
        }

        /// <summary>
        /// Tries Brep.RemoveHoles first; a null, invalid or throwing result triggers
        /// RemovePlanarInnerLoops and records it in the cache. Null is returned with a failure note
        /// if that is also null or invalid. A merge result replaces the Brep only when it is
        /// non-null and valid.
        /// </summary>
        private static Brep ExactWithoutHoles(Brep brep, double tol, bool mergeCoplanar, double angleRad, PlanarCache cache, out string info)
        {
            Brep result = null;
            try
            {
                result = brep.RemoveHoles(tol);
            }
            catch (Exception ex)
            {
                info = "RemoveHoles: " + ex.Message;
            }
            string how = "RemoveHoles";
            // usedPlanarFallback marks that the fallback ran, so the merge result is only cached
            // when it was made from the same Brep that the mesh path reuses.
            bool usedPlanarFallback = false;
            if (result == null || !result.IsValid)
            {
                result = RemovePlanarInnerLoops(brep, tol, out string planarInfo);
                how = $"planar inner loops ({planarInfo})";
                cache.Done = true;
                cache.Planar = result;
                cache.Info = planarInfo;
                usedPlanarFallback = true;
            }
            if (result == null || !result.IsValid)
            {
                info = "thất bại";
                return null;
            }
            if (mergeCoplanar)
            {
                var (merged, mergedCount) = MergeAllCoplanarFaces(result, tol, angleRad);
                if (usedPlanarFallback)
                {
                    cache.MergeDone = true;
                    cache.Merged = (merged, mergedCount);
                }
                if (merged != null && merged.IsValid) result = merged;
            }
            // Counts every loop beyond the first on each face as a hole; a face with one outer and
            // two inner loops adds 2.
            int remaining = result.Faces.Sum(f => Math.Max(0, f.Loops.Count - 1));
            info = $"{how}; còn {remaining} lỗ; {result.Faces.Count} mặt; solid={result.IsSolid}";
            return result;
        }

        /// <summary>
        /// Meshes the Brep with the document tolerance (minimum a quarter of it) and simple planes,
        /// then appends all returned parts into one mesh.
        /// </summary>
        private static Mesh MeshFromBrep(Brep b)
        {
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
            Mesh[] parts = Mesh.CreateFromBrep(b, mp);
            // Returns an empty mesh instead of null so callers can still fill it and read vertex
            // and face counts.
            if (parts == null || parts.Length == 0) return new Mesh();

            var result = new Mesh();
            foreach (var mi in parts) result.Append(mi);
            return result;
        }

        private static void FillAllHoles(Mesh m, double weldAngleRadians, bool clean)
        {
            if (m == null) return;

            // Holes are filled first so the new patch faces take part in welding and cleanup.
            m.FillHoles();

            if (weldAngleRadians > 0)
            {
                // Unweld with angle 0 splits every shared vertex, then Weld rejoins them by the
                // given angle. Each call has its own try, so a failure in one step does not skip
                // the next.
                try { m.Unweld(0.0, true); } catch { }
                try { m.Weld(weldAngleRadians); } catch { }
            }

            // The cleanup steps each swallow their own exception, so any subset of them may have
            // been applied.
            if (clean)
            {
                try { m.UnifyNormals(); } catch { }
                try { m.Normals.ComputeNormals(); } catch { }
                try { m.Vertices.CombineIdentical(true, true); } catch { }
                try { m.Compact(); } catch { }
            }
        }

        /// <summary>
        /// Tries Brep.CreateFromMesh with trimmed triangles first, then without. It returns the
        /// first valid result, or null for an invalid mesh or when both attempts fail.
        /// </summary>
        private static Brep TryBrepFromMesh(Mesh m)
        {
            if (m == null || !m.IsValid) return null;
            try
            {
                var b = Brep.CreateFromMesh(m, true);
                if (b != null && b.IsValid) return b;
            }
            catch { }
            try
            {
                var b = Brep.CreateFromMesh(m, false);
                if (b != null && b.IsValid) return b;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Each planar face with more than one loop is replaced by a planar Brep made from its
        /// outer loop alone. All other faces are duplicated unchanged, and the pieces are then
        /// joined.
        /// </summary>
        private static Brep RemovePlanarInnerLoops(Brep b, double tol, out string info)
        {
            info = "no change";
            if (b == null) return null;

            var faces = new List<Brep>();
            int removed = 0;

            foreach (BrepFace f in b.Faces)
            {
                // Non-planar faces keep their holes, since only a planar boundary can be refilled
                // with CreatePlanarBreps.
                if (!f.TryGetPlane(out Plane _, tol))
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }
                // Faces with a single loop already have no holes.
                if (f.Loops.Count <= 1)
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }
                BrepLoop outer = f.Loops.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);
                if (outer == null)
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }

                // When the outer loop's edges do not join into a curve, the face is kept as is.
                Curve joined = JoinLoopCurves(outer, tol);
                if (joined == null)
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                    continue;
                }

                Brep[] pieces = Brep.CreatePlanarBreps(joined, tol);
                if (pieces != null && pieces.Length > 0)
                {
                    // Only the first planar piece is kept, and the face's inner-loop count is
                    // added to the removed total.
                    faces.Add(pieces[0]);
                    removed += (f.Loops.Count - 1);
                }
                else
                {
                    faces.Add(f.DuplicateFace(duplicateMeshes: true));
                }
            }

            Brep rebuilt = null;
            // A single face needs no joining.
            if (faces.Count == 1)
            {
                rebuilt = faces[0];
            }
            else
            {
                Brep[] joinedBreps = Brep.JoinBreps(faces, tol);
                if (joinedBreps != null && joinedBreps.Length > 0)
                {
                    rebuilt = joinedBreps[0];
                    // Remaining joined pieces are appended so disjoint parts are not dropped from
                    // the result.
                    for (int k = 1; k < joinedBreps.Length; k++) rebuilt.Append(joinedBreps[k]);
                }
            }

            info = $"removed inner loops={removed}, faces={faces.Count}";
            // Falls back to the input Brep when joining produced nothing.
            return rebuilt ?? b;
        }

        /// <summary>
        /// Collects a copy of each trim's edge curve, reversed to follow the trim direction, and
        /// joins them. It returns the first joined curve, or null when none results.
        /// </summary>
        private static Curve JoinLoopCurves(BrepLoop loop, double tol)
        {
            var segs = new List<Curve>();
            // The join tolerance is at least 1e-6 and grows to the largest finite edge tolerance
            // in the loop.
            double joinTol = Math.Max(tol, 1e-6);

            foreach (BrepTrim tr in loop.Trims)
            {
                BrepEdge e = tr.Edge;
                // Trims without an edge are skipped.
                if (e == null) continue;

                if (double.IsFinite(e.Tolerance))
                    joinTol = Math.Max(joinTol, e.Tolerance);

                Curve c = e.DuplicateCurve();
                if (tr.IsReversed()) c.Reverse();
                segs.Add(c);
            }

            Curve[] joined = Curve.JoinCurves(segs, joinTol);
            if (joined == null || joined.Length == 0) return null;
            return joined[0];
        }

        /// <summary>
        /// Works on a duplicate, so the input is never modified. If the angle overload throws, it
        /// retries the overload without an angle. The count is the drop in face count, reported
        /// only when the merge call returned true; any other exception returns the input with 0.
        /// </summary>
        private static (Brep merged, int mergedCount) MergeAllCoplanarFaces(Brep b, double tol, double angleTolRad)
        {
            if (b == null) return (null, 0);

            try
            {
                Brep merged = b.DuplicateBrep();
                int beforeCount = merged.Faces.Count;

                bool ok = false;
                try { ok = merged.MergeCoplanarFaces(tol, angleTolRad); }
                catch
                {
                    try { ok = merged.MergeCoplanarFaces(tol); }
                    catch { ok = false; }
                }

                int afterCount = merged.Faces.Count;
                // For example, 12 faces before and 7 after gives 5; a negative difference is
                // clamped to 0.
                int mc = Math.Max(0, beforeCount - afterCount);

                return (merged, ok ? mc : 0);
            }
            catch
            {
                return (b, 0);
            }
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/RemoveHoles");
        /// <summary>
        /// This GUID identifies the component in saved Grasshopper definitions, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("88F2A6E3-DAC5-4F9C-8F51-B09AC44A92D9");
        /// <summary>Cache for the planar inner-loop cleanup pass.</summary>
        private sealed class PlanarCache
        {
            /// <summary>
            /// True once ExactWithoutHoles has run the planar fallback and stored its result.
            /// </summary>
            public bool Done;
            /// <summary>
            /// The planar cleanup result, which may be null if the fallback returned null.
            /// </summary>
            public Brep Planar;
            /// <summary>
            /// True only when the merge was computed from Planar.
            /// </summary>
            public bool MergeDone;
            /// <summary>
            /// Merged Brep and merged-face count, as returned by MergeAllCoplanarFaces.
            /// </summary>
            public (Brep merged, int n) Merged;
            /// <summary>
            /// Summary text from RemovePlanarInnerLoops, reused in the log.
            /// </summary>
            public string Info = "";
        }
    }
}
