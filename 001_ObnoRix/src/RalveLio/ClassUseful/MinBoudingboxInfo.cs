/*
 * Holds a brep with its plane, center, outline and two sizes, ordered by a numeric key.
 */
using System;
using Grasshopper.GUI;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;



namespace RalveLio.ClassUseful
{
    /// <summary>
    /// 获取最小外接块的信息
    /// </summary>
    internal class MinBoudingboxInfo : IComparable<MinBoudingboxInfo>
    {
        public double Key { get; set; }
        public int index { get; set; }
        public Brep brep { get; set; }
        public Polyline polyline { get; set; }
        public Plane plane { get; set; }
        public Point3d center { get; set; }
        public double W { get; set; }
        public double L { get; set; }

        /// <summary>
        /// Only Key is compared, so sorting orders entries by ascending Key; a null other is not
        /// handled.
        /// </summary>
        public int CompareTo(MinBoudingboxInfo other) => Key.CompareTo(other.Key);
    }
}
