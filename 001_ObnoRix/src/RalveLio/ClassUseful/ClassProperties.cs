/*
 * Small records that pair a geometry value (a Brep, Curve, Polyline or Line) with a double key, so
 * that a List of them can be put in order with Sort. Each class implements IComparable on its key
 * alone, so Sort is ascending. Callers that want the largest first call Reverse afterwards, as the
 * area helpers in LegacyFlattenHelpers do with SortBrepWithArea.
 */
using Rhino.Geometry;
using System;

namespace RalveLio.ClassUseful
{
    /// <summary>
    /// Ordered only by sortkey; the other members are carried along unchanged and take no part in
    /// the comparison.
    /// </summary>
    class Bend_LShapeInfomation : IComparable<Bend_LShapeInfomation>
    {
        public double sortkey
        {
            get;
            set;
        }
        public Brep brepFlatten
        {
            get;
            set;
        }
        public int partnumber
        {
            get;
            set;
        }
        public double Dimension_A
        {
            get;
            set;
        }
        public double Dimension_B
        {
            get;
            set;
        }
        public double W
        {
            get;
            set;
        }
        public double L
        {
            get;
            set;
        }
        public double DimensionKegaki_A
        {
            get;
            set;
        }
        public double DimensionKegaki_B
        {
            get;
            set;
        }
        public double BendAngle
        {
            get;
            set;
        }
        public string BendDirect
        {
            get;
            set;
        }

        /// <summary>
        /// double.CompareTo places NaN before every number, so a NaN key sorts first. other must
        /// not be null, because its key is read directly.
        /// </summary>
        public int CompareTo(Bend_LShapeInfomation other)
        {
            return this.sortkey.CompareTo(other.sortkey);
        }
    }
    class Minbbox : IComparable<Minbbox>
    {
        public double sortkey
        {
            get;
            set;
        }
        public Polyline bbox
        {
            get;
            set;
        }
        public Curve geometry
        {
            get;
            set;
        }

        public int CompareTo(Minbbox other)
        {
            return this.sortkey.CompareTo(other.sortkey);
        }
    }
    /// <summary>
    /// Compares by Key only, so two records with equal Key but different X, Y, Z or line count as
    /// equal, and their relative order after Sort is not fixed.
    /// </summary>
    class PointLevelsDimesion : IComparable<PointLevelsDimesion>
    {
        public double Key
        {
            get;
            set;
        }
        public double X
        {
            get;
            set;
        }
        public double Y
        {
            get;
            set;
        }

        public double Z
        {
            get;
            set;
        }

        public Line line
        {
            get;
            set;
        }

        public int CompareTo(PointLevelsDimesion other)
        {
            return this.Key.CompareTo(other.Key);
        }
    }
    /// <summary>
    /// LegacyFlattenHelpers fills Key with an area from GetArea and brep with the matching face or
    /// brep; index is never set there and stays zero.
    /// </summary>
    class SortBrepWithArea : IComparable<SortBrepWithArea>
    {
        public int index
        {
            get;
            set;
        }
        public double Key
        {
            get;
            set;
        }
        public Brep brep
        {
            get;
            set;
        }

        public int CompareTo(SortBrepWithArea other)
        {
            return this.Key.CompareTo(other.Key);
        }
    }
    class SortCurveWithLen : IComparable<SortCurveWithLen>
    {
        public double Key
        {
            get;
            set;
        }

        public Curve curve
        {
            get;
            set;
        }

        public int index
        {
            get;
            set;
        }

        public int CompareTo(SortCurveWithLen other)
        {
            return this.Key.CompareTo(other.Key);
        }
    }
}
