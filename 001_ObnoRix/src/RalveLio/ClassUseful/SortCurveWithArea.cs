/*
 * Pairs a curve and an index with a numeric key used for sorting.
 */
using System;
using Grasshopper.GUI;
using Rhino.Geometry.Intersect;

namespace RalveLio.ClassUseful
{
    internal class SortCurveWithArea : IComparable<SortCurveWithArea>
    {
        public int index { get; set; }
        /// <summary>
        /// 关键词
        /// </summary>
        public double Key { get; set; }

        public Rhino.Geometry.Curve curve { get; set; }

        /// <summary>
        /// Only Key is compared, so sorting orders entries by ascending Key.
        /// </summary>
        public int CompareTo(SortCurveWithArea other) =>
            Key.CompareTo(other.Key);
    }
}
