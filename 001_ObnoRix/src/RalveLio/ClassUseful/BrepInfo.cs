/*
 * Holds a brep together with an angle and three numeric dimensions, as plain settable properties
 * with no logic.
 */
using Grasshopper.GUI;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalveLio.ClassUseful
{
    internal class BrepInfo
    {
        public Brep BendBrep { get; set; }
        public double Angle { get; set; }
        public double BendLine { get; set; }
        public double KegakiDim { get; set; }
        public double SectionDim { get; set; }


    }
}
