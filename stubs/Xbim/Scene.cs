// Stand-in for the xBIM toolkit: the geometry context (Xbim3DModelContext), the geometry engine and the placement extensions.
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Geometry.Engine.Interop;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;

namespace Xbim.ModelGeometry.Scene
{
    /// <summary>
    /// Meshes every product's Body representation: one shape instance per Body item, whose geometry
    /// is in the product's own coordinates (IfcShapeLabel = the item's label) and whose
    /// Transformation is the product placement. Openings are not cut. An item the mesher does not
    /// support makes CreateContext throw with that item's #label.
    /// </summary>
    public sealed class Xbim3DModelContext
    {
        public enum MeshingBehaviourResult
        {
            Default,
            Skip,
            BypassOpeningsButIncludeSpaces,
        }

        public delegate MeshingBehaviourResult MeshingBehaviourSetter(int elementId, int typeId,
            ref double linearDeflection, ref double angularDeflection);

        private readonly IModel _model;
        private readonly List<XbimShapeInstance> _instances = new();
        private readonly Dictionary<int, XbimShapeGeometry> _geometries = new();

        public Xbim3DModelContext(IModel model) { _model = model; }

        public int MaxThreads { get; set; } = Environment.ProcessorCount;

        public MeshingBehaviourSetter? CustomMeshingBehaviour { get; set; }

        public bool CreateContext(ReportProgressDelegate? progDelegate = null, bool adjustWcs = true)
        {
            var products = _model.Instances.OfType<IIfcProduct>().OrderBy(p => p.EntityLabel).ToList();
            var shapes = new List<(int Item, byte[] Data, XbimMatrix3D Placement)>?[products.Count];
            var done = 0;
            Parallel.For(0, products.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, MaxThreads) }, i =>
            {
                shapes[i] = MeshProduct(products[i]);
                var count = Interlocked.Increment(ref done);
                progDelegate?.Invoke(count * 100 / products.Count, $"{count}/{products.Count} products");
            });
            _instances.Clear();
            _geometries.Clear();
            for (var i = 0; i < products.Count; i++)
            {
                foreach (var shape in shapes[i] ?? new())
                {
                    var geometry = new XbimShapeGeometry
                    {
                        ShapeLabel = _geometries.Count + 1,
                        IfcShapeLabel = shape.Item,
                        ShapeData = shape.Data
                    };
                    _geometries.Add(geometry.ShapeLabel, geometry);
                    _instances.Add(new XbimShapeInstance
                    {
                        InstanceLabel = _instances.Count + 1,
                        IfcProductLabel = products[i].EntityLabel,
                        ShapeGeometryLabel = geometry.ShapeLabel,
                        Transformation = shape.Placement
                    });
                }
            }
            return true;
        }

        private List<(int, byte[], XbimMatrix3D)>? MeshProduct(IIfcProduct product)
        {
            var linear = _model.ModelFactors.DeflectionTolerance;
            var angular = _model.ModelFactors.DeflectionAngle;
            // The callback may change the linear and angular deflections, but the new values are
            // never passed to the mesher, and Skip is the only result that has any effect here;
            // xBIM meshes each element with the tolerances the callback sets.
            var behaviour = CustomMeshingBehaviour?.Invoke(product.EntityLabel, product.ExpressType.TypeId,
                ref linear, ref angular) ?? MeshingBehaviourResult.Default;
            if (behaviour == MeshingBehaviourResult.Skip) return null;
            var result = new List<(int, byte[], XbimMatrix3D)>();
            var bodies = product.Representation?.Representations
                .Where(r => string.Equals(r.RepresentationIdentifier?.ToString(), "Body", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (bodies == null || bodies.Count == 0) return result;
            XbimMatrix3D placement;
            try
            {
                placement = product.ObjectPlacement == null ? XbimMatrix3D.Identity : Placements.Object(product.ObjectPlacement);
            }
            catch (Exception error)
            {
                throw new InvalidOperationException($"Placement of IFC product #{product.EntityLabel} failed.", error);
            }
            foreach (var item in bodies.SelectMany(r => r.Items))
                result.Add((item.EntityLabel, TriangulationCodec.ToBytes(ShapeMesher.Mesh(item)), placement));
            return result;
        }

        public IEnumerable<XbimShapeInstance> ShapeInstances() => _instances;

        public XbimShapeGeometry ShapeGeometry(XbimShapeInstance instance) => _geometries[instance.ShapeGeometryLabel];
    }
}

namespace Xbim.ModelGeometry.Scene.Extensions
{
    public static class XbimPlacementExtensions
    {
        /// <summary>
        /// The maps argument is ignored here and nothing is cached between calls, while xBIM uses
        /// that dictionary to reuse matrices it has already built.
        /// </summary>
        public static XbimMatrix3D ToMatrix3D(this IIfcCartesianTransformationOperator transformation,
            ConcurrentDictionary<int, object>? maps = null) =>
            Placements.Operator((TransformationOperator)transformation);

        public static XbimMatrix3D ToMatrix3D(this IIfcAxis2Placement placement) =>
            Placements.Axis((Axis2Placement)placement);
    }
}

namespace Xbim.Geometry.Engine.Interop
{
    public interface IXbimGeometryServicesFactory
    {
    }

    internal sealed class GeometryServicesFactory : IXbimGeometryServicesFactory
    {
    }

    /// <summary>Meshes single items with the same mesher as the context; it keeps no per-model state.</summary>
    public class XbimGeometryEngine
    {
        public XbimGeometryEngine(IXbimGeometryServicesFactory factory, ILoggerFactory loggerFactory)
        {
            ArgumentNullException.ThrowIfNull(factory);
        }

        public void RegisterModel(IModel model) { }

        public void UnregisterModel(IModel model) { }

        /// <summary>
        /// This returns a finished triangle mesh, not the solid that xBIM's engine builds, so its
        /// only use in this stub is to be passed to WriteTriangulation on this engine.
        /// </summary>
        public IXbimGeometryObject Create(IIfcGeometricRepresentationItem item, ILogger? logger = null) =>
            ShapeMesher.Mesh(item);

        /// <summary>
        /// Tolerance, deflection and angle are ignored, and the mesh is written just as Create made
        /// it; xBIM triangulates the shape with these values.
        /// </summary>
        public void WriteTriangulation(BinaryWriter writer, IXbimGeometryObject shape, double tolerance,
            double deflection, double angle) =>
            TriangulationCodec.Write(writer, shape as TriangleMesh
                ?? throw new ArgumentException("Not a shape made by this engine.", nameof(shape)));

        public XbimMatrix3D ToMatrix3D(IIfcObjectPlacement placement, ILogger? logger = null) =>
            Placements.Object(placement);
    }
}
