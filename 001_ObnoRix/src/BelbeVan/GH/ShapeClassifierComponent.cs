/*
 * Groups a list of geometry items into branches of similar shape. Each item's geometry is read
 * from its goo, and CanonicalizeByPCA rotates a copy of it onto its principal inertia axes. A
 * signature is filled from that copy: volume, area or length, sorted principal moments, topology
 * counts, bounding-box ratios, an optional mirror flag and a vertex histogram from
 * ComputeVoxelHistogram. Signatures become feature vectors, which are sorted and grouped greedily:
 * each vector joins the nearest group whose first vector lies within the tolerance, or starts a
 * new group. Groups are reordered by their smallest input index and written to two aligned trees,
 * one of input goo and one of indices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Collections;
using Rhino.Geometry;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// Phân loại hình học theo hình dạng: bất biến xoay (PCA), chịu lệch optional cho scale và ảnh gương.
    /// Đặc trưng: voxel 3D histogram, bounding box aspect, diện tích/khối lượng (hoặc chiều dài), moment quán tính.
    /// </summary>
    public class ShapeClassifierComponent : LicensedGHComponent
    {
        public ShapeClassifierComponent()
            : base("ShapeClassifier", "ShapeClass",
                "Phân loại hình giống nhau: bất biến xoay bằng PCA + voxel histogram + các đặc trưng khối lượng/diện tích/chiều dài.",
                "ObnoRix", "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are read by position in SolveLicensedInstance (0 list, 1 to 3 items), so
            // reordering these calls must be matched there.
            pManager.AddGeometryParameter("Geometry", "G", "Danh sách hình học cần phân loại", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Scale Invariant", "SI", "Nếu True: bỏ qua khác biệt về tỷ lệ kích thước (chuẩn hoá scale cho các đặc trưng).", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Distinguish Mirror", "DM", "Nếu True: phân biệt hình dạng với ảnh gương thành nhóm khác (dựa trên hướng trục PCA).", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Tolerance", "Tol", "Ngưỡng khoảng cách trong không gian feature.\nGợi ý: 0.02–0.1 tuỳ dữ liệu.", GH_ParamAccess.item, 0.05);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Both outputs share one branch path per group, {0}, {1} and so on, so a maintainer
            // can zip them branch by branch.
            pManager.AddGeometryParameter("Grouped Geometry", "Gr", "Các đối tượng đã được nhóm theo hình dạng (mỗi nhánh là một nhóm).", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Indices", "I", "Chỉ số trong list Geometry của từng phần tử, cùng vị trí với Grouped Geometry. Nhóm xếp theo chỉ số nhỏ nhất.", GH_ParamAccess.tree);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var list = new List<IGH_GeometricGoo>();
            var scaleInvariant = false;
            var distinguishMirror = false;
            var tolerance = 0.05;
            // Without a Geometry list the method returns before setting any output, and an empty
            // list likewise returns at the next check.
            if (!DA.GetDataList(0, list)) return;
            DA.GetData(1, ref scaleInvariant);
            DA.GetData(2, ref distinguishMirror);
            DA.GetData(3, ref tolerance);

            int n = list.Count;
            if (n == 0) return;

            // A null entry marks an item that gets no signature; it is left out of grouping and
            // counted in the warning below.
            var signatures = new ShapeSignature[n];
            for (int i = 0; i < n; i++)
            {
                var goo = list[i];
                // A null goo gives a null geometry here, which is why every signed item later has
                // a non-null goo for the output tree.
                var geom = GooToGeometryBase(goo);
                if (geom == null) { signatures[i] = null; continue; }

                bool mirrored;
                var canonical = CanonicalizeByPCA(geom, out mirrored);
                if (canonical == null) { signatures[i] = null; continue; }

                var sig = new ShapeSignature();
                // Every measure starts at zero, so a branch below that cannot compute one leaves
                // it at zero rather than at a stale value.
                sig.faceCount = sig.edgeCount = sig.vertCount = 0;
                sig.volume = sig.area = sig.length = 0;
                sig.I1 = sig.I2 = sig.I3 = 0;
                sig.mirrored = mirrored;
                sig.bbX = sig.bbY = sig.bbZ = 0;
                sig.primaryMeasure = 0;
                sig.voxelHist = null;
                Vector3d centroid = Vector3d.Zero;

                var brep = canonical as Brep;
                if (brep != null)
                {
                    // Volume is taken only for solid breps; the true/true/false/false flags ask
                    // for volume and first moments (centroid) but not second moments.
                    if (brep.IsSolid)
                    {
                        var vmp = VolumeMassProperties.Compute(brep, true, true, false, false);
                        if (vmp != null) { centroid = (Vector3d)vmp.Centroid; sig.volume = vmp.Volume; }
                    }
                    var ampB = AreaMassProperties.Compute(brep);
                    if (ampB != null)
                    {
                        // An open brep has no volume centroid, so the area centroid is used
                        // instead.
                        if (!brep.IsSolid) centroid = (Vector3d)ampB.Centroid;
                        sig.area = ampB.Area;
                        double Ix, Iy, Iz;
                        Vector3d ax0, ax1, ax2;
                        ampB.CentroidCoordinatesPrincipalMomentsOfInertia(out Ix, out ax0, out Iy, out ax1, out Iz, out ax2);
                        // The moments are sorted ascending so I1 ≤ I2 ≤ I3 whatever order the
                        // mass-property call reports them in; the axes are dropped.
                        var moments = new[] { (I: Ix, A: ax0), (I: Iy, A: ax1), (I: Iz, A: ax2) }.OrderBy(x => x.I).ToArray();
                        sig.I1 = moments[0].I; sig.I2 = moments[1].I; sig.I3 = moments[2].I;
                    }
                    sig.faceCount = brep.Faces.Count;
                    sig.edgeCount = brep.Edges.Count;
                    sig.vertCount = brep.Vertices.Count;
                }
                else if (canonical is Mesh mesh)
                {
                    // Only a closed mesh encloses a volume; an open one keeps volume 0 and is
                    // measured by area below.
                    if (mesh.IsClosed)
                    {
                        var vmpMesh = VolumeMassProperties.Compute(mesh);
                        if (vmpMesh != null) { centroid = (Vector3d)vmpMesh.Centroid; sig.volume = vmpMesh.Volume; }
                    }
                    var ampM = AreaMassProperties.Compute(mesh);
                    if (ampM != null)
                    {
                        if (!mesh.IsClosed) centroid = (Vector3d)ampM.Centroid;
                        sig.area = ampM.Area;
                        double Ix, Iy, Iz;
                        Vector3d ax0, ax1, ax2;
                        ampM.CentroidCoordinatesPrincipalMomentsOfInertia(out Ix, out ax0, out Iy, out ax1, out Iz, out ax2);
                        var moments = new[] { (I: Ix, A: ax0), (I: Iy, A: ax1), (I: Iz, A: ax2) }.OrderBy(x => x.I).ToArray();
                        sig.I1 = moments[0].I; sig.I2 = moments[1].I; sig.I3 = moments[2].I;
                    }
                    sig.faceCount = mesh.Faces.Count;
                    // TopologyEdges counts each shared edge once, unlike per-face edge counts.
                    sig.edgeCount = mesh.TopologyEdges.Count;
                    sig.vertCount = mesh.Vertices.Count;
                }
                else if (canonical is Surface surf)
                {
                    var ampS = AreaMassProperties.Compute(surf);
                    if (ampS != null)
                    {
                        centroid = (Vector3d)ampS.Centroid;
                        sig.area = ampS.Area;
                        double Ix, Iy, Iz;
                        Vector3d ax0, ax1, ax2;
                        ampS.CentroidCoordinatesPrincipalMomentsOfInertia(out Ix, out ax0, out Iy, out ax1, out Iz, out ax2);
                        var moments = new[] { (I: Ix, A: ax0), (I: Iy, A: ax1), (I: Iz, A: ax2) }.OrderBy(x => x.I).ToArray();
                        sig.I1 = moments[0].I; sig.I2 = moments[1].I; sig.I3 = moments[2].I;
                    }
                    sig.faceCount = 1;
                    // If the conversion returns null, the Edges access throws and the count falls
                    // back to 0.
                    try { sig.edgeCount = surf.ToBrep().Edges.Count; } catch { sig.edgeCount = 0; }
                    sig.vertCount = 0;
                }
                else if (canonical is Curve curve)
                {
                    var len = curve.GetLength();
                    sig.length = len;
                    // A closed planar curve also gets an area, which later makes area, not length,
                    // its primary measure and its scale reference.
                    if (curve.IsClosed && curve.IsPlanar())
                    {
                        var ampC = AreaMassProperties.Compute(curve);
                        if (ampC != null) { sig.area = ampC.Area; centroid = (Vector3d)ampC.Centroid; }
                    }
                    // The midpoint by arc length stands in when no area centroid was found, such
                    // as for an open curve.
                    if (centroid == Vector3d.Zero) centroid = (Vector3d)curve.PointAtNormalizedLength(0.5);
                    // A curve's moments are set as length squared and two zeros; a straight curve
                    // of length 3 gives I1 = 9.
                    sig.I1 = len * len; sig.I2 = 0.0; sig.I3 = 0.0;
                    sig.faceCount = 0; sig.edgeCount = 1; sig.vertCount = 0;
                }
                else
                {
                    // Other geometry keeps every measure at zero, so among the fields set here
                    // only the bounding-box ratios can tell such items apart.
                    var bboxG = canonical.GetBoundingBox(true);
                    centroid = (Vector3d)bboxG.Center;
                    sig.faceCount = sig.edgeCount = sig.vertCount = 0;
                }

                // The box is taken on the rotated copy, so its ratios follow the principal axes
                // rather than the world axes.
                var bbox = canonical.GetBoundingBox(true);
                if (bbox.IsValid)
                {
                    double dx = bbox.Max.X - bbox.Min.X, dy = bbox.Max.Y - bbox.Min.Y, dz = bbox.Max.Z - bbox.Min.Z;
                    double maxD = Math.Max(dx, Math.Max(dy, dz));
                    // The extents are divided by the largest one, so a 4 × 2 × 1 box gives 1, 0.5
                    // and 0.25 at any size; a box with all extents at or below 1e-9 keeps zeros.
                    if (maxD > 1e-9)
                    {
                        sig.bbX = dx / maxD; sig.bbY = dy / maxD; sig.bbZ = dz / maxD;
                    }
                }

                // Rescales by the reference length L = volume^(1/3), else sqrt(area), else length,
                // so the chosen measure becomes 1. Example: a cube of side 2 has volume 8, so L =
                // 2 and scaleRef = 0.5. Its area 24 becomes 6, and moments scale by 0.5^4, since
                // area inertia grows with length^4 (the curve stand-in length² scales by 0.5^2).
                if (scaleInvariant)
                {
                    double scaleRef = 1.0;
                    if (sig.volume > 1e-12) scaleRef = 1.0 / Math.Pow(sig.volume, 1.0 / 3.0);
                    else if (sig.area > 1e-12) scaleRef = 1.0 / Math.Sqrt(sig.area);
                    else if (sig.length > 1e-12) scaleRef = 1.0 / (sig.length + 1e-12);
                    sig.volume *= scaleRef * scaleRef * scaleRef;
                    sig.area *= scaleRef * scaleRef;
                    sig.length *= scaleRef;
                    // The square is used whenever length is positive, so a closed planar curve,
                    // scaled by 1/sqrt(area), also has its moments scaled by scaleRef², not the
                    // fourth power.
                    double sI = sig.length > 0 ? scaleRef * scaleRef : Math.Pow(scaleRef, 4);
                    sig.I1 *= sI; sig.I2 *= sI; sig.I3 *= sI;
                }

                // This runs after scaling, so with Scale Invariant on, any item whose measure
                // exceeds the threshold gets a primary measure of about 1, since the measure
                // chosen here is the one the reference length was taken from.
                if (sig.volume > 1e-12) sig.primaryMeasure = sig.volume;
                else if (sig.area > 1e-12) sig.primaryMeasure = sig.area;
                else sig.primaryMeasure = sig.length;

                // Clearing the flag makes a shape and its mirror image equal on this field when
                // mirrors are not to be told apart.
                if (!distinguishMirror) sig.mirrored = false;
                // A resolution of 6 gives 6³ = 216 bins.
                sig.voxelHist = ComputeVoxelHistogram(canonical, 6);
                signatures[i] = sig;
            }

            // The greedy pass below depends on the order it visits items, so the feature vectors
            // are sorted first, with the input index breaking ties.
            var validIndices = Enumerable.Range(0, n).Where(k => signatures[k] != null)
                .Select(k => (I: k, F: signatures[k].ToFeatureVector()))
                .OrderBy(t => t.F, FeatureOrder.Instance)  // sắp xếp feature theo thứ tự tham chiếu để ổn định
                .ThenBy(t => t.I)
                .ToList();

            // reps holds each group's first feature vector; it is never updated as members join.
            var reps = new List<double[]>();
            var groups = new List<List<int>>();
            foreach (var (idx, fv) in validIndices)
            {
                int bestGroup = -1;
                double bestDist = double.MaxValue;
                for (int g = 0; g < reps.Count; g++)
                {
                    var dist = ShapeSignature.Distance(fv, reps[g]);
                    // The strict comparison keeps the earliest group when two groups are equally
                    // near.
                    if (dist < bestDist) { bestDist = dist; bestGroup = g; }
                }
                // An item joins only its single nearest group and only if that distance is within
                // the tolerance. With tolerance 0 only a distance of exactly 0 joins, and a
                // negative tolerance puts every item in its own group.
                if (bestGroup >= 0 && bestDist <= tolerance) groups[bestGroup].Add(idx);
                else { reps.Add(fv); groups.Add(new List<int> { idx }); }
            }

            // Each group has at least its founding member, so m[0] exists; groups are ordered by
            // their smallest index, as the Indices description states.
            var groupedOut = groups.Select(m => m.OrderBy(k => k).ToList()).OrderBy(m => m[0]).ToList();

            // Only items whose signature is null are counted, which here means a null goo or a goo
            // whose geometry could not be read.
            int unclassified = n - validIndices.Count;
            if (unclassified > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{unclassified} phần tử null hoặc không phải Brep/Mesh/Surface/Curve — không được phân loại.");

            var treeGeom = new GH_Structure<IGH_Goo>();
            var treeIdx = new GH_Structure<GH_Integer>();
            for (int g = 0; g < groupedOut.Count; g++)
            {
                var path = new GH_Path(g);
                foreach (int i in groupedOut[g])
                {
                    treeIdx.Append(new GH_Integer(i), path);
                    var goo = list[i];
                    // The input goo is output, not the rotated copy, so grouped items stay where
                    // they were. Signed items never have a null goo, so both trees get the same
                    // count per branch.
                    if (goo != null) treeGeom.Append(goo, path);
                }
            }
            DA.SetDataTree(0, treeGeom);
            DA.SetDataTree(1, treeIdx);
        }

        /// <summary>
        /// Lấy GeometryBase từ Goo qua reflection (giữ tham chiếu gốc).
        /// </summary>
        private GeometryBase GooToGeometryBase(IGH_GeometricGoo goo)
        {
            // A goo that has no public Value property, whose Value is not a GeometryBase, or whose
            // property read throws yields null, and that item gets no signature.
            if (goo == null) return null;
            try
            {
                var prop = goo.GetType().GetProperty("Value");
                if (prop != null)
                {
                    var val = prop.GetValue(goo) as GeometryBase;
                    if (val != null) return val;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rotates a copy of the geometry so its principal inertia axes (smallest moment first) lie
        /// on world X, Y, Z, with the centroid at the origin; a curve's axes are those of a fan of
        /// triangles over it. The input is never transformed. Any meshing or mass-property failure
        /// returns an untransformed duplicate, so such an object is still classified, only without
        /// rotation invariance.
        /// </summary>
        private GeometryBase CanonicalizeByPCA(GeometryBase geom, out bool mirrored)
        {
            mirrored = false;
            if (geom == null) return null;

            Mesh mesh = null;
            // All meshing here works on a duplicate or a new mesh, so the input geometry is not
            // touched.
            if (geom is Mesh m) mesh = m.DuplicateMesh();
            else if (geom is Brep brep)
            {
                // A brep may mesh into several parts; they are appended into one mesh so the
                // moments are taken over the whole object.
                var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes != null && meshes.Length > 0)
                {
                    mesh = new Mesh();
                    foreach (var mm in meshes) mesh.Append(mm);
                    mesh.Normals.ComputeNormals();
                    mesh.Compact();
                }
            }
            else if (geom is Surface srf)
            {
                var b = srf.ToBrep();
                if (b != null)
                {
                    var meshes = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
                    if (meshes != null && meshes.Length > 0)
                    {
                        mesh = new Mesh();
                        foreach (var mm in meshes) mesh.Append(mm);
                        mesh.Normals.ComputeNormals();
                        mesh.Compact();
                    }
                }
            }
            else if (geom is Curve crv)
            {
                // A straight curve spans no area, so it is only laid along X, its midpoint at the origin.
                if (crv.IsLinear())
                {
                    GeometryBase laid = geom.Duplicate();
                    // A plane from a point and a normal takes the chord as its normal, and
                    // WorldYZ's normal is world X, so the chord is mapped onto X; mirrored stays
                    // false.
                    laid.Transform(Transform.PlaneToPlane(new Plane(crv.PointAtNormalizedLength(0.5), crv.PointAtEnd - crv.PointAtStart), Plane.WorldYZ));
                    return laid;
                }
                // Any other curve gets a fan of triangles from the mean of 64 points spaced evenly
                // along it to each neighbouring pair of them (and from the last to the first on a
                // closed curve), so it has area axes that turn with it.
                if (crv.DivideByCount(64, true, out Point3d[] pts) != null)
                {
                    mesh = new Mesh();
                    mesh.Vertices.Add(new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z)));
                    foreach (var p in pts) mesh.Vertices.Add(p);
                    // Vertex 0 is the mean point and the curve points sit at 1 to pts.Length. With
                    // three points, faces are (0,1,2) and (0,2,3).
                    for (int i = 1; i < pts.Length; i++) mesh.Faces.AddFace(0, i, i + 1);
                    // The closing face joins the last point back to the first, so a closed curve's
                    // fan has no gap.
                    if (crv.IsClosed) mesh.Faces.AddFace(0, pts.Length, 1);
                }
            }
            else
            {
                return geom.Duplicate();
            }

            // A curve that cannot be divided, or an empty mesh, falls back to an unrotated copy.
            if (mesh == null || mesh.Vertices.Count == 0)
                return geom.Duplicate();

            AreaMassProperties amp;
            try
            {
                amp = AreaMassProperties.Compute(mesh);
                if (amp == null) return geom.Duplicate();
                double I1, I2, I3;
                Vector3d ax1, ax2, ax3;
                amp.CentroidCoordinatesPrincipalMomentsOfInertia(out I1, out ax1, out I2, out ax2, out I3, out ax3);

                var pairs = new[] { (I: I1, A: ax1), (I: I2, A: ax2), (I: I3, A: ax3) };
                var ordered = pairs.OrderBy(p => p.I).ToArray();
                var axis0 = ordered[0].A;
                var axis1 = ordered[1].A;
                var axis2 = ordered[2].A;
                axis0.Unitize();
                axis1.Unitize();
                axis2.Unitize();
                // Flipping the middle axis makes the triple right-handed before the sign fixes
                // below, which then decide mirroring on their own.
                if (Vector3d.CrossProduct(axis0, axis1) * axis2 < 0)
                    axis1 = -axis1;

                var center = amp.Centroid;
                // Principal axes have no natural sign; each is pointed toward the side where
                // vertices reach farther, so equal shapes in any rotation get the same axes.
                FixAxisSignByVertices(mesh, center, ref axis0);
                FixAxisSignByVertices(mesh, center, ref axis1);
                FixAxisSignByVertices(mesh, center, ref axis2);

                // After the sign fixes, a left-handed triple means the shape's skew has the
                // opposite handedness, which is what a mirror image produces. Only the flag
                // records this, because the plane below is built from axis0 and axis1 alone and so
                // stays a proper rotation.
                var cross = Vector3d.CrossProduct(axis0, axis1);
                var dot = cross * axis2;
                if (dot < 0) { axis2 = -axis2; mirrored = true; }

                // PlaneToPlane moves the centroid to the origin, axis0 (smallest moment) onto X
                // and axis1 onto Y.
                var plane = new Plane(center, axis0, axis1);
                var worldPlane = Plane.WorldXY;
                var xform = Transform.PlaneToPlane(plane, worldPlane);

                // The transform is applied to a copy of the original geometry, not to the helper
                // mesh, so measures are taken on the real shape.
                GeometryBase result = geom.Duplicate();
                result.Transform(xform);
                return result;
            }
            catch
            {
                return geom.Duplicate();
            }
        }

        /// <summary>
        /// Sums the squared projections of the vertices on the axis, each with its sign, so distant
        /// vertices weigh more. Projections −1, 0.5 and 0.5 sum to −1 + 0.25 + 0.25 = −0.5, so the
        /// axis is flipped. A sum of exactly 0 leaves the axis as it is.
        /// </summary>
        private static void FixAxisSignByVertices(Mesh mesh, Point3d center, ref Vector3d axis)
        {
            if (mesh == null || mesh.Vertices.Count == 0) return;
            double sumSigned = 0;
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                var v = (Point3d)mesh.Vertices[i] - center;
                var proj = v * axis;
                sumSigned += proj * proj * Math.Sign(proj);
            }
            if (sumSigned < 0) axis = -axis;
        }

        /// <summary>
        /// Counts mesh vertices in a res × res × res grid stretched over the mesh's own bounding
        /// box and returns the share of vertices in each cell. Curves and other geometry get an
        /// all-zero array of the same length.
        /// </summary>
        private static double[] ComputeVoxelHistogram(GeometryBase geom, int res)
        {
            int total = res * res * res;
            var hist = new double[total];
            if (geom == null) return hist;

            Mesh mesh = null;
            // The geometry is meshed again the same way as in CanonicalizeByPCA, so the histogram
            // follows the rotated copy.
            if (geom is Mesh m) mesh = m.DuplicateMesh();
            else if (geom is Brep brep)
            {
                var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes != null && meshes.Length > 0)
                {
                    mesh = new Mesh();
                    foreach (var mm in meshes) mesh.Append(mm);
                    mesh.Normals.ComputeNormals();
                    mesh.Compact();
                }
            }
            else if (geom is Surface srf)
            {
                var b = srf.ToBrep();
                if (b != null)
                {
                    var meshes = Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh);
                    if (meshes != null && meshes.Length > 0)
                    {
                        mesh = new Mesh();
                        foreach (var mm in meshes) mesh.Append(mm);
                        mesh.Normals.ComputeNormals();
                        mesh.Compact();
                    }
                }
            }
            else return hist;

            if (mesh == null || mesh.Vertices.Count == 0) return hist;

            // Stretching to the box maps each axis onto 0 to 1, so the histogram reflects how
            // vertices are spread, while proportions are left to the bounding-box ratios.
            var bbox = mesh.GetBoundingBox(true);
            if (!bbox.IsValid) return hist;

            double sx = bbox.Max.X - bbox.Min.X;
            double sy = bbox.Max.Y - bbox.Min.Y;
            double sz = bbox.Max.Z - bbox.Min.Z;
            double eps = 1e-9;
            // A flat axis gets a tiny extent instead of zero, so the division stays finite and
            // every vertex on that axis lands in bin 0.
            if (sx < eps) sx = eps;
            if (sy < eps) sy = eps;
            if (sz < eps) sz = eps;
            double invX = 1.0 / sx, invY = 1.0 / sy, invZ = 1.0 / sz;

            int nVerts = mesh.Vertices.Count;
            if (nVerts == 0) return hist;

            int binCount = 0;
            for (int i = 0; i < nVerts; i++)
            {
                var p = (Point3d)mesh.Vertices[i];
                double px = (p.X - bbox.Min.X) * invX;
                double py = (p.Y - bbox.Min.Y) * invY;
                double pz = (p.Z - bbox.Min.Z) * invZ;
                
                // Capping just below 1 puts a vertex on the box maximum in the last bin: 0.999999
                // × 6 = 5.999994 gives bin 5, not 6.
                px = Math.Max(0, Math.Min(0.999999, px));
                py = Math.Max(0, Math.Min(0.999999, py));
                pz = Math.Max(0, Math.Min(0.999999, pz));

                int ix = (int)(px * res);
                int iy = (int)(py * res);
                int iz = (int)(pz * res);
                if (ix < 0) ix = 0;
                if (ix >= res) ix = res - 1;
                if (iy < 0) iy = 0;
                if (iy >= res) iy = res - 1;
                if (iz < 0) iz = 0;
                if (iz >= res) iz = res - 1;

                // X varies fastest: with res 6, cell (1, 2, 3) is 1 + 6 × (2 + 6 × 3) = 121.
                int idx = ix + res * (iy + res * iz);
                if (idx >= 0 && idx < total)
                {
                    hist[idx] += 1;
                    binCount++;
                }
            }

            // Dividing by the vertex count makes the bins sum to 1, so meshes with different
            // vertex counts compare by share rather than by count.
            if (binCount > 0)
            {
                double scale = 1.0 / binCount;
                for (int i = 0; i < total; i++) hist[i] *= scale;
            }
            return hist;
        }

        /// <summary>
        /// The icon is loaded from an embedded resource through the project's helper.
        /// </summary>
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/ShapeClassifierComponent");
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("FBEBB7A8-36E4-4801-983D-721559C0FACD");
    }
}
