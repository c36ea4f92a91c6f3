// Stand-in for the xBIM toolkit: Xbim.Common.Geometry (points, matrices, triangulations, shape instances) and the triangulation encoding.
using Xbim.Common.Geometry;

namespace Xbim.Common.Geometry
{
    public readonly struct XbimPoint3D
    {
        public XbimPoint3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// A 4x4 matrix in xBIM's row-vector convention: a point is transformed as [x y z 1] * M, so
    /// Multiply(a, b) applies a first and b second; the translation is the fourth row.
    /// </summary>
    public readonly struct XbimMatrix3D
    {
        private readonly double[]? _m;

        internal XbimMatrix3D(double[] m) { _m = m; }

        public static XbimMatrix3D Identity => new(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        private double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];

        public bool IsIdentity
        {
            get
            {
                for (var r = 0; r < 4; r++)
                    for (var c = 0; c < 4; c++)
                        if (this[r, c] != (r == c ? 1 : 0)) return false;
                return true;
            }
        }

        public static XbimMatrix3D Multiply(XbimMatrix3D a, XbimMatrix3D b)
        {
            var m = new double[16];
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    m[r * 4 + c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return new XbimMatrix3D(m);
        }

        public XbimPoint3D Transform(XbimPoint3D p)
        {
            var x = p.X * this[0, 0] + p.Y * this[1, 0] + p.Z * this[2, 0] + this[3, 0];
            var y = p.X * this[0, 1] + p.Y * this[1, 1] + p.Z * this[2, 1] + this[3, 1];
            var z = p.X * this[0, 2] + p.Y * this[1, 2] + p.Z * this[2, 2] + this[3, 2];
            var w = p.X * this[0, 3] + p.Y * this[1, 3] + p.Z * this[2, 3] + this[3, 3];
            return w == 1 ? new XbimPoint3D(x, y, z) : new XbimPoint3D(x / w, y / w, z / w);
        }

        /// <summary>Rows are the placed x, y and z axes (already scaled) and the origin.</summary>
        internal static XbimMatrix3D FromAxes(double[] x, double[] y, double[] z, double[] origin) =>
            new(new[] { x[0], x[1], x[2], 0, y[0], y[1], y[2], 0, z[0], z[1], z[2], 0, origin[0], origin[1], origin[2], 1 });
    }

    public interface IXbimGeometryObject
    {
        bool IsValid { get; }
    }

    public sealed class XbimFaceTriangulation
    {
        internal XbimFaceTriangulation(List<int> indices) { Indices = indices; }
        public IList<int> Indices { get; }
    }

    public sealed class XbimShapeTriangulation
    {
        internal XbimShapeTriangulation(List<XbimPoint3D> vertices, List<XbimFaceTriangulation> faces)
        {
            Vertices = vertices;
            Faces = faces;
        }

        public IEnumerable<XbimPoint3D> Vertices { get; }
        public IList<XbimFaceTriangulation> Faces { get; }

        public XbimShapeTriangulation Transform(XbimMatrix3D matrix) =>
            new(Vertices.Select(matrix.Transform).ToList(), Faces.ToList());
    }

    public sealed class XbimShapeInstance
    {
        public int InstanceLabel { get; internal init; }
        public int IfcProductLabel { get; internal init; }
        internal int ShapeGeometryLabel { get; init; }
        public XbimMatrix3D Transformation { get; internal init; }
    }

    public sealed class XbimShapeGeometry
    {
        internal int ShapeLabel { get; init; }
        /// <summary>Label of the IFC representation item the shape was made from.</summary>
        public int IfcShapeLabel { get; internal init; }
        public byte[] ShapeData { get; internal init; } = Array.Empty<byte>();
    }
}

namespace Xbim.Common.XbimExtensions
{
    public static class BinaryReaderExtensions
    {
        /// <summary>Reads what TriangulationCodec wrote: vertex count and x,y,z doubles, face count, and per face its index count and indices.</summary>
        public static XbimShapeTriangulation ReadShapeTriangulation(this BinaryReader reader)
        {
            var vertexCount = reader.ReadInt32();
            var vertices = new List<XbimPoint3D>(vertexCount);
            for (var i = 0; i < vertexCount; i++)
                vertices.Add(new XbimPoint3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
            var faceCount = reader.ReadInt32();
            var faces = new List<XbimFaceTriangulation>(faceCount);
            for (var f = 0; f < faceCount; f++)
            {
                var count = reader.ReadInt32();
                var indices = new List<int>(count);
                for (var i = 0; i < count; i++) indices.Add(reader.ReadInt32());
                faces.Add(new XbimFaceTriangulation(indices));
            }
            return new XbimShapeTriangulation(vertices, faces);
        }
    }
}

namespace Xbim.Geometry.Engine.Interop
{
    /// <summary>A triangle mesh in the item's own coordinates, as the mesher makes it.</summary>
    internal sealed class TriangleMesh : IXbimGeometryObject
    {
        public List<XbimPoint3D> Points { get; } = new();
        public List<int> Indices { get; } = new();
        public bool IsValid => Points.Count >= 3 && Indices.Count >= 3;
    }

    /// <summary>The one encoding shared by the context's ShapeData and the engine's WriteTriangulation (one face).</summary>
    internal static class TriangulationCodec
    {
        public static void Write(BinaryWriter writer, TriangleMesh mesh)
        {
            writer.Write(mesh.Points.Count);
            foreach (var p in mesh.Points)
            {
                writer.Write(p.X);
                writer.Write(p.Y);
                writer.Write(p.Z);
            }
            writer.Write(1);
            writer.Write(mesh.Indices.Count);
            foreach (var i in mesh.Indices) writer.Write(i);
        }

        public static byte[] ToBytes(TriangleMesh mesh)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) Write(writer, mesh);
            return stream.ToArray();
        }
    }
}
