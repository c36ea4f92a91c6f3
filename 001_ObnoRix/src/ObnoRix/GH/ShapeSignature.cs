using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino;
using System.Linq;

namespace ObnoRix.GH
{
    /// <summary>Shape descriptor used to recognise "the same part".</summary>
    class ShapeSignature
    {
        // Coarse volumetric signature grid resolution.
        public const int VoxelResolution = 6;

        public bool mirrored;
        public int faceCount, edgeCount, vertCount;
        public double volume, area, length, primaryMeasure;
        public double I1, I2, I3;
        public double bbX, bbY, bbZ;
        public double[] voxelHist;
        /// <summary>Bounding-box diagonal of the canonical pose: the one size feature.</summary>
        public double diagonal;

        /// <summary>
        /// Primary key: geometry kind and face/edge/vertex counts, which must match exactly (plus
        /// the mirror flag when mirrors are told apart).
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Signature of one geometry in its PCA pose (centroid at the origin, smallest inertia axis
        /// on X). The mirror flag is kept only when <paramref name="distinguishMirror"/> is set.
        /// </summary>
        public static ShapeSignature Compute(GeometryBase geom, bool distinguishMirror)
        {
            if (geom == null) return null;
            var canonical = CanonicalizeByPCA(geom, out bool mirrored);
            if (canonical == null) return null;

            var sig = new ShapeSignature { mirrored = distinguishMirror && mirrored };
            string kind;
            if (canonical is Brep brep)
            {
                kind = "B";
                if (brep.IsSolid)
                {
                    var vmp = VolumeMassProperties.Compute(brep, true, true, false, false);
                    if (vmp != null) sig.volume = vmp.Volume;
                }
                sig.SetArea(AreaMassProperties.Compute(brep));
                sig.faceCount = brep.Faces.Count;
                sig.edgeCount = brep.Edges.Count;
                sig.vertCount = brep.Vertices.Count;
            }
            else if (canonical is Mesh mesh)
            {
                kind = "M";
                if (mesh.IsClosed)
                {
                    var vmp = VolumeMassProperties.Compute(mesh);
                    if (vmp != null) sig.volume = vmp.Volume;
                }
                sig.SetArea(AreaMassProperties.Compute(mesh));
                sig.faceCount = mesh.Faces.Count;
                sig.edgeCount = mesh.TopologyEdges.Count;
                sig.vertCount = mesh.Vertices.Count;
            }
            else if (canonical is Surface surf)
            {
                kind = "S";
                sig.SetArea(AreaMassProperties.Compute(surf));
                sig.faceCount = 1;
                try { sig.edgeCount = surf.ToBrep().Edges.Count; } catch { sig.edgeCount = 0; }
            }
            else if (canonical is Curve curve)
            {
                kind = "C";
                sig.length = curve.GetLength();
                if (curve.IsClosed && curve.IsPlanar())
                {
                    var amp = AreaMassProperties.Compute(curve);
                    if (amp != null) sig.area = amp.Area;
                }
                // A curve has no area inertia: I1 stands in as length².
                sig.I1 = sig.length * sig.length;
                sig.edgeCount = 1;
            }
            else kind = canonical.ObjectType.ToString();

            var bbox = canonical.GetBoundingBox(true);
            if (bbox.IsValid)
            {
                double dx = bbox.Max.X - bbox.Min.X, dy = bbox.Max.Y - bbox.Min.Y, dz = bbox.Max.Z - bbox.Min.Z;
                double maxD = Math.Max(dx, Math.Max(dy, dz));
                if (maxD > 1e-9) { sig.bbX = dx / maxD; sig.bbY = dy / maxD; sig.bbZ = dz / maxD; }
                sig.diagonal = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            if (sig.volume > 1e-12) sig.primaryMeasure = sig.volume;
            else if (sig.area > 1e-12) sig.primaryMeasure = sig.area;
            else sig.primaryMeasure = sig.length;
            sig.voxelHist = ComputeVoxelHistogram(canonical, VoxelResolution);
            sig.Key = $"{kind}|F{sig.faceCount}|E{sig.edgeCount}|V{sig.vertCount}" + (sig.mirrored ? "|M" : "");
            return sig;
        }

        private void SetArea(AreaMassProperties amp)
        {
            if (amp == null) return;
            area = amp.Area;
            amp.CentroidCoordinatesPrincipalMomentsOfInertia(out double ix, out Vector3d _, out double iy, out Vector3d _, out double iz, out Vector3d _);
            var moments = new[] { ix, iy, iz }.OrderBy(x => x).ToArray();
            I1 = moments[0]; I2 = moments[1]; I3 = moments[2];
        }

        /// <summary>
        /// Dimensionless features (area/diagonal², volume/diagonal³, length/diagonal, inertia over
        /// area·diagonal², a curve's length² over diagonal², box proportions), then the diagonal
        /// itself unless scale is ignored.
        /// </summary>
        private double[] Features(bool scaleInvariant)
        {
            double d = diagonal > 1e-12 ? diagonal : 1.0;
            double inertiaRef = (area > 1e-12 && length <= 0 ? area : 1.0) * d * d;
            var f = new List<double>
            {
                area / (d * d), volume / (d * d * d), length / d,
                I1 / inertiaRef, I2 / inertiaRef, I3 / inertiaRef,
                bbX, bbY, bbZ,
            };
            if (!scaleInvariant) f.Add(diagonal);
            return f.ToArray();
        }

        /// <summary>Sort vector: the features followed by the voxel histogram.</summary>
        public double[] OrderVector(bool scaleInvariant)
        {
            var f = Features(scaleInvariant);
            return voxelHist == null ? f : f.Concat(voxelHist).ToArray();
        }

        /// <summary>
        /// Largest relative difference of any feature (|a − b| / max(|a|, |b|), 0 when both are
        /// nil), and of the voxel histograms (half their L1 distance, itself in 0..1).
        /// </summary>
        public static double Distance(ShapeSignature s1, ShapeSignature s2, bool scaleInvariant)
        {
            var a = s1.Features(scaleInvariant);
            var b = s2.Features(scaleInvariant);
            double worst = 0;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                double m = Math.Max(Math.Abs(a[i]), Math.Abs(b[i]));
                if (m > 1e-12) worst = Math.Max(worst, Math.Abs(a[i] - b[i]) / m);
            }
            if (s1.voxelHist != null && s2.voxelHist != null)
            {
                double l1 = 0;
                for (int i = 0; i < Math.Min(s1.voxelHist.Length, s2.voxelHist.Length); i++)
                    l1 += Math.Abs(s1.voxelHist[i] - s2.voxelHist[i]);
                worst = Math.Max(worst, 0.5 * l1);
            }
            return worst;
        }
        /// <summary>
        /// Builds a vector whose element order is fixed, so Distance and FeatureOrder stay
        /// comparable across signatures. Sizes and inertia moments go through log10(1+|x|), so a
        /// volume of 999 becomes 3 and 9999 becomes about 4.
        /// </summary>
        public double[] ToFeatureVector()
        {
            double lv = Math.Log10(1 + Math.Abs(volume));
            double la = Math.Log10(1 + Math.Abs(area));
            double ll = Math.Log10(1 + Math.Abs(length));
            double _I1 = Math.Log10(1 + Math.Abs(I1));
            double _I2 = Math.Log10(1 + Math.Abs(I2));
            double _I3 = Math.Log10(1 + Math.Abs(I3));

            // The fixed part holds 14 entries, and the voxel histogram is appended after it. With
            // VoxelResolution 6, a flattened grid would add 216 entries.
            var vec = new List<double>(32 + (voxelHist?.Length ?? 0))
            {
                // counts (scale invariant)
                faceCount, edgeCount, vertCount,
                // log sizes (dominant discriminator)
                lv, la, ll,
                // inertia moments (shape signature)
                _I1, _I2, _I3,
                // normalised bbox proportions
                bbX, bbY, bbZ,
                // structural flags
                mirrored ? 1.0 : 0.0,
                // primary measure
                primaryMeasure
            };
            
            // A null or empty histogram leaves only the 14 fixed features in the vector.
            if (voxelHist != null && voxelHist.Length > 0)
            {
                vec.AddRange(voxelHist);
            }
            
            return vec.ToArray();
        }

        /// <summary>
        /// Euclidean distance taken over the common prefix only. If one vector is longer, its extra
        /// entries, such as a voxel histogram the other lacks, add nothing.
        /// </summary>
        public static double Distance(double[] a, double[] b)
        {
            double d = 0;
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++) { var t = a[i] - b[i]; d += t * t; }
            return Math.Sqrt(d);
        }

        /// <summary>Distance-based comparison between two shape signatures.</summary>
        public static double Distance(ShapeSignature s1, ShapeSignature s2)
        {
            var v1 = s1.ToFeatureVector();
            var v2 = s2.ToFeatureVector();

            return Distance(v1, v2);
        }

        /// <summary>
        /// Rotates a copy of the geometry so its principal inertia axes (smallest moment first) lie
        /// on world X, Y, Z, with the centroid at the origin; a curve's axes are those of its fan
        /// (<see cref="FanOf"/>). The input is never transformed. Any meshing or mass-property
        /// failure returns an untransformed duplicate, so such an object is still classified, only
        /// without rotation invariance.
        /// </summary>
        private static GeometryBase CanonicalizeByPCA(GeometryBase geom, out bool mirrored)
        {
            mirrored = false;
            if (geom == null) return null;

            // A straight curve spans no area, so it is only laid along X, its midpoint at the origin.
            if (geom is Curve line && line.IsLinear())
            {
                GeometryBase laid = geom.Duplicate();
                laid.Transform(Transform.PlaneToPlane(new Plane(line.PointAtNormalizedLength(0.5), line.PointAtEnd - line.PointAtStart), Plane.WorldYZ));
                return laid;
            }

            var mesh = MeshOf(geom) ?? FanOf(geom as Curve);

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
                // Flipping axis1 here makes the frame right-handed before the sign fixes. The
                // later handedness check then only reports a flip those sign fixes cause.
                if (Vector3d.CrossProduct(axis0, axis1) * axis2 < 0)
                    axis1 = -axis1;

                var center = amp.Centroid;
                // PCA axes have no inherent sign. Orienting each axis so the vertex distribution
                // is skewed toward its positive side makes two rotated copies of one shape land in
                // the same pose.
                FixAxisSignByVertices(mesh, center, ref axis0);
                FixAxisSignByVertices(mesh, center, ref axis1);
                FixAxisSignByVertices(mesh, center, ref axis2);

                var cross = Vector3d.CrossProduct(axis0, axis1);
                var dot = cross * axis2;
                // If the sign fixes leave a left-handed frame, the vertex skew points the other
                // way, which is what a mirror image does. Negating axis2 keeps the transform a
                // rotation, and the flag records the mirror.
                if (dot < 0) { axis2 = -axis2; mirrored = true; }

                var plane = new Plane(center, axis0, axis1);
                var worldPlane = Plane.WorldXY;
                var xform = Transform.PlaneToPlane(plane, worldPlane);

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
        /// A mesh of a mesh, brep or surface (breps and surfaces meshed with the fast render
        /// settings); null for any other geometry or when meshing fails.
        /// </summary>
        private static Mesh MeshOf(GeometryBase geom)
        {
            if (geom is Mesh m) return m.DuplicateMesh();
            var brep = geom as Brep ?? (geom as Surface)?.ToBrep();
            var meshes = brep == null ? null : Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
            if (meshes == null || meshes.Length == 0) return null;
            var mesh = new Mesh();
            foreach (var mm in meshes) mesh.Append(mm);
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// A fan of triangles from the mean of 64 points spaced evenly along a curve to each
        /// neighbouring pair of them (and from the last to the first on a closed curve), so a curve
        /// has area axes that turn with it; null for no curve.
        /// </summary>
        private static Mesh FanOf(Curve curve)
        {
            if (curve == null || curve.DivideByCount(64, true, out Point3d[] pts) == null) return null;
            var fan = new Mesh();
            fan.Vertices.Add(new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z)));
            foreach (var p in pts) fan.Vertices.Add(p);
            for (int i = 1; i < pts.Length; i++) fan.Faces.AddFace(0, i, i + 1);
            if (curve.IsClosed) fan.Faces.AddFace(0, pts.Length, 1);
            return fan;
        }

        /// <summary>
        /// Uses a signed square (proj² · sign(proj)) so distant vertices dominate the vote. A
        /// symmetric shape gives a sum near zero, so its orientation can flip with small numerical
        /// noise.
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
        /// Bins vertices (not surface area) into a res³ grid spanning the mesh bounding box,
        /// normalised to sum to 1. Dense tessellation in a region therefore weights it more. Curves
        /// and other types get an all-zero histogram.
        /// </summary>
        private static double[] ComputeVoxelHistogram(GeometryBase geom, int res)
        {
            int total = res * res * res;
            var hist = new double[total];
            if (geom == null) return hist;

            var mesh = MeshOf(geom);

            if (mesh == null || mesh.Vertices.Count == 0) return hist;

            var bbox = mesh.GetBoundingBox(true);
            if (!bbox.IsValid) return hist;

            double sx = bbox.Max.X - bbox.Min.X;
            double sy = bbox.Max.Y - bbox.Min.Y;
            double sz = bbox.Max.Z - bbox.Min.Z;
            // A flat axis is widened to eps so the division stays finite. All vertices then fall
            // into bin 0 along that axis.
            double eps = 1e-9;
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
                
                // Clamping below 1 keeps a vertex on the Max face in the last bin. Example: with
                // res 6, 0.999999·6 gives index 5, not 6.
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

                // The flat index runs x fastest, then y, then z.
                int idx = ix + res * (iy + res * iz);
                if (idx >= 0 && idx < total)
                {
                    hist[idx] += 1;
                    binCount++;
                }
            }

            if (binCount > 0)
            {
                double scale = 1.0 / binCount;
                for (int i = 0; i < total; i++) hist[i] *= scale;
            }
            return hist;
        }
    }

    /// <summary>Lexicographic order over feature vectors (shorter first on a common prefix).</summary>
    sealed class FeatureOrder : IComparer<double[]>
    {
        public static readonly FeatureOrder Instance = new FeatureOrder();

        /// <summary>
        /// A null vector sorts before any non-null vector. When one vector is a prefix of the
        /// other, the shorter one sorts first.
        /// </summary>
        public int Compare(double[] a, double[] b)
        {
            if (a == b) return 0;
            if (a == null) return -1;
            if (b == null) return 1;

            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                // double.CompareTo treats NaN as smaller than every number, so a NaN feature still
                // gives a consistent order.
                int c = a[i].CompareTo(b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }
    }
}
