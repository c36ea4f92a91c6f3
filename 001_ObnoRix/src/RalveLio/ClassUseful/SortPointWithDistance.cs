/*
 * Wraps a point, an index and a distance key so that a list of them can be sorted.
 */
using System;
using Grasshopper.GUI;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalveLio.ClassUseful
{
    /// <summary>
    /// 创建点距离插入点的关键信息
    /// </summary>
    internal class SortPointWithDistance : IComparable<SortPointWithDistance>
    {
        /// <summary>
        /// 距离插入点的距离
        /// </summary>
        public double Key { get; set; }

        /// <summary>
        /// 插入点的下标
        /// </summary>
        public int index { get; set; }

        /// <summary>
        /// 点本体
        /// </summary>
        public Point3d point3d { get; set; }
        /// <summary>
        /// Only Key is compared, so entries sort by ascending distance and the nearest comes first;
        /// equal keys compare as zero.
        /// </summary>
        public int CompareTo(SortPointWithDistance other) =>
            Key.CompareTo(other.Key);
    }
}
