/*
 * Bundles a point, its geometry and an index with a numeric key, and compares instances by that
 * key alone.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using System;

namespace RalveLio.ClassUseful
{
    internal class SortPointWithRef : IComparable<SortPointWithRef>
    {
        public int index { get; set; }
        public double key { get; set; }

        public double X { get; set; }
        public double Y { get; set; }

        public Point3d Point { get; set; }

        public GeometryBase geo {  get; set; }

        public int CompareTo(SortPointWithRef other)
        {
            // NaN keys rank below every number under double.CompareTo, so they sort first.
            return key.CompareTo(other.key);
        }
    }
}
