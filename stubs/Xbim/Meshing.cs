// Stand-in for the xBIM toolkit: placements and the one mesher behind both the geometry context and the geometry engine.
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Geometry.Engine.Interop;
using Xbim.Ifc4.Interfaces;

namespace Xbim.Ifc
{
    internal static class Placements
    {
        private const int MaxPlacementDepth = 256;

        public static double[] Point(Entity? point)
        {
            var c = point?.Numbers(0) ?? Array.Empty<double>();
            return new[] { c.Length > 0 ? c[0] : 0, c.Length > 1 ? c[1] : 0, c.Length > 2 ? c[2] : 0 };
        }

        /// <summary>A unit direction from IfcDirection(DirectionRatios), or null when absent.</summary>
        public static double[]? Direction(Entity? direction)
        {
            if (direction == null) return null;
            var r = direction.Numbers(0);
            var v = new[] { r.Length > 0 ? r[0] : 0, r.Length > 1 ? r[1] : 0, r.Length > 2 ? r[2] : 0 };
            var length = Math.Sqrt(Dot(v, v));
            if (!(length > 0)) throw new InvalidDataException($"IFC direction #{direction.EntityLabel} has zero length.");
            return Scale(v, 1 / length);
        }

        public static XbimMatrix3D Axis(Axis2Placement placement)
        {
            var origin = Point(placement.Ref<Entity>(0));
            double[] z, reference;
            if (placement.TypeName == "IFCAXIS2PLACEMENT2D")
            {
                z = new double[] { 0, 0, 1 };
                reference = Direction(placement.Ref<Entity>(1)) ?? new double[] { 1, 0, 0 };
            }
            else
            {
                z = Direction(placement.Ref<Entity>(1)) ?? new double[] { 0, 0, 1 };
                reference = Direction(placement.Ref<Entity>(2)) ?? new double[] { 1, 0, 0 };
            }
            var x = Orthogonal(reference, z) ?? Orthogonal(new double[] { 1, 0, 0 }, z) ?? Orthogonal(new double[] { 0, 1, 0 }, z)!;
            return XbimMatrix3D.FromAxes(x, Cross(z, x), z, origin);
        }

        /// <summary>IfcLocalPlacement: the relative placement, then the placement it is relative to.</summary>
        public static XbimMatrix3D Object(IIfcObjectPlacement placement, int depth = 0)
        {
            if (placement is not LocalPlacement local)
                throw new NotSupportedException(
                    $"IFC placement #{placement.EntityLabel} ({placement.ExpressType.Name}) is not supported by the xBIM stand-in.");
            if (depth > MaxPlacementDepth)
                throw new InvalidDataException($"IFC placement #{placement.EntityLabel} is relative to itself.");
            var relative = local.Ref<Axis2Placement>(1) is { } axis ? Axis(axis) : XbimMatrix3D.Identity;
            var parent = local.Ref<IIfcObjectPlacement>(0);
            return parent == null ? relative : XbimMatrix3D.Multiply(relative, Object(parent, depth + 1));
        }

        /// <summary>IfcCartesianTransformationOperator: the base axes (Axis1, Axis2, Axis3), scaled, and LocalOrigin.</summary>
        public static XbimMatrix3D Operator(TransformationOperator op)
        {
            var is3D = op.TypeName.Contains("3D", StringComparison.Ordinal);
            var scale = op.Number(3) ?? 1;
            var z = (is3D ? Direction(op.Ref<Entity>(4)) : null) ?? new double[] { 0, 0, 1 };
            var x = Orthogonal(Direction(op.Ref<Entity>(0)) ?? new double[] { 1, 0, 0 }, z)
                    ?? throw new InvalidDataException($"IFC operator #{op.EntityLabel}: Axis1 is parallel to Axis3.");
            var axis2 = Direction(op.Ref<Entity>(1));
            var y = axis2 == null ? Cross(z, x) : Orthogonal(Orthogonal(axis2, z) ?? axis2, x) ?? Cross(z, x);
            var nonUniform = op.TypeName.EndsWith("NONUNIFORM", StringComparison.Ordinal);
            var scaleY = nonUniform ? op.Number(is3D ? 5 : 4) ?? scale : scale;
            var scaleZ = nonUniform && is3D ? op.Number(6) ?? scale : scale;
            return XbimMatrix3D.FromAxes(Scale(x, scale), Scale(y, scaleY), Scale(z, scaleZ), Point(op.Ref<Entity>(2)));
        }

        internal static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        internal static double[] Scale(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };

        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        /// <summary>The part of v perpendicular to the unit vector n, normalised; null when v is parallel to n.</summary>
        private static double[]? Orthogonal(double[] v, double[] n)
        {
            var d = Dot(v, n);
            var r = new[] { v[0] - d * n[0], v[1] - d * n[1], v[2] - d * n[2] };
            var length = Math.Sqrt(Dot(r, r));
            return length > 1e-12 ? Scale(r, 1 / length) : null;
        }
    }

    /// <summary>
    /// Meshes the two kinds of geometry the stand-in supports, in the item's own coordinates:
    /// IfcExtrudedAreaSolid of an IfcRectangleProfileDef (a box) and IfcTriangulatedFaceSet. Any
    /// other item throws an exception whose message names the item's #label.
    /// </summary>
    internal static class ShapeMesher
    {
        /// <summary>
        /// Unlike the xBIM geometry engine, which also meshes items such as IfcFacetedBrep,
        /// IfcSweptDiskSolid and IfcBooleanClippingResult, this stub meshes only the two item types
        /// matched here and throws NotSupportedException for every other representation item.
        /// </summary>
        public static TriangleMesh Mesh(IIfcRepresentationItem item) => item switch
        {
            ExtrudedAreaSolid solid => Extrusion(solid),
            TriangulatedFaceSet faceSet => FaceSet(faceSet),
            _ => throw Unsupported(item, "is not meshed by the xBIM stand-in")
        };

        private static Exception Unsupported(IPersistEntity item, string why) =>
            new NotSupportedException($"IFC geometry item #{item.EntityLabel} ({item.ExpressType.Name}) {why}.");

        private static TriangleMesh Extrusion(ExtrudedAreaSolid solid)
        {
            var profile = solid.SweptArea;
            // The xBIM engine extrudes any closed profile, such as circle and arbitrary closed
            // profiles, while this stub refuses every profile except IfcRectangleProfileDef. It
            // also builds the box from eight corner points instead of running a general sweep.
            if (profile?.TypeName != "IFCRECTANGLEPROFILEDEF")
                throw Unsupported(solid, $"has a {profile?.TypeName ?? "missing"} profile; only rectangle profiles are meshed");
            var xDim = profile.Number(3) ?? 0;
            var yDim = profile.Number(4) ?? 0;
            var direction = Placements.Direction(solid.ExtrudedDirection);
            if (!(xDim > 0) || !(yDim > 0) || !(solid.Depth > 0) || direction == null || direction[2] == 0)
                throw Unsupported(solid, "is not a valid rectangle extrusion");

            var profilePlacement = profile.Ref<Axis2Placement>(2) is { } p ? Placements.Axis(p) : XbimMatrix3D.Identity;
            var position = solid.Position is { } pos ? Placements.Axis(pos) : XbimMatrix3D.Identity;
            var offset = Placements.Scale(direction, solid.Depth);
            var mesh = new TriangleMesh();
            var corners = new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }
                .Select(c => profilePlacement.Transform(new XbimPoint3D(c.Item1 * xDim / 2, c.Item2 * yDim / 2, 0)))
                .ToArray();
            foreach (var c in corners)
                mesh.Points.Add(position.Transform(c));
            foreach (var c in corners)
                mesh.Points.Add(position.Transform(new XbimPoint3D(c.X + offset[0], c.Y + offset[1], c.Z + offset[2])));

            // The corners run counter-clockwise seen from +Z; with an upward extrusion the bottom
            // faces down and the sides face out. A downward extrusion turns every triangle over.
            var triangles = new List<int> { 0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7 };
            for (var i = 0; i < 4; i++)
            {
                var j = (i + 1) % 4;
                triangles.AddRange(new[] { i, j, j + 4, i, j + 4, i + 4 });
            }
            if (direction[2] < 0)
                for (var t = 0; t < triangles.Count; t += 3)
                    (triangles[t + 1], triangles[t + 2]) = (triangles[t + 2], triangles[t + 1]);
            mesh.Indices.AddRange(triangles);
            return mesh;
        }

        /// <summary>IfcTriangulatedFaceSet: 1-based CoordIndex triples into IfcCartesianPointList3D (through PnIndex when given).</summary>
        private static TriangleMesh FaceSet(TriangulatedFaceSet faceSet)
        {
            var coordinates = faceSet.Coordinates;
            if (coordinates?.TypeName != "IFCCARTESIANPOINTLIST3D")
                throw Unsupported(faceSet, "has no IfcCartesianPointList3D");
            var mesh = new TriangleMesh();
            foreach (var point in coordinates.Arg(0) as List<object?> ?? new List<object?>())
            {
                var c = (point as List<object?>)?.OfType<double>().ToArray() ?? Array.Empty<double>();
                if (c.Length != 3) throw Unsupported(faceSet, "has a point that is not 3D");
                mesh.Points.Add(new XbimPoint3D(c[0], c[1], c[2]));
            }
            var pnIndex = faceSet.PnIndex;
            foreach (var triangle in faceSet.CoordIndex)
            {
                var t = (triangle as List<object?>)?.OfType<double>().ToArray() ?? Array.Empty<double>();
                if (t.Length != 3) throw Unsupported(faceSet, "has a face that is not a triangle");
                foreach (var oneBased in t)
                {
                    var index = (int)oneBased - 1;
                    if (pnIndex != null)
                        index = index >= 0 && index < pnIndex.Length ? (int)pnIndex[index] - 1 : -1;
                    if (index < 0 || index >= mesh.Points.Count)
                        throw Unsupported(faceSet, "has an index outside its point list");
                    mesh.Indices.Add(index);
                }
            }
            if (!mesh.IsValid) throw Unsupported(faceSet, "has no triangle");
            return mesh;
        }
    }
}
