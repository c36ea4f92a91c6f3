using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino;
using System.Linq;

namespace BelbeVan.GH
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
