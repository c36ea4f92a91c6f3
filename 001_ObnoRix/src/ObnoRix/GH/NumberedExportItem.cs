/*
 * Holds an immutable record of one export entry: a text label, the geometry it covers, and the
 * anchor point where the label belongs.
 */
using System.Collections.Generic;
using System.IO.Compression;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using ObnoRix.Utils;
using QRCoder;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Render;
using Rhino.Runtime;

namespace ObnoRix.GH
{
    internal sealed class NumberedExportItem
    {
        /// <summary>
        /// Stores the arguments as given without checking them; null label or geometry is accepted
        /// unchanged.
        /// </summary>
        public NumberedExportItem(string label, IReadOnlyList<GeometryBase> geometry, Point3d anchor)
        {
            Label = label;
            Geometry = geometry;
            Anchor = anchor;
        }

        public string Label { get; }
        public IReadOnlyList<GeometryBase> Geometry { get; }
        public Point3d Anchor { get; }
    }
}
