/*
 * Pairs a base brep with a nested list of BrepInfo entries.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace RalveLio.ClassUseful
{

    internal class BrepFlattens
    {
        public Brep BaseBrep { get; set; }

        public List<List<BrepInfo>> brepInfos { get; set; }
    }
}
