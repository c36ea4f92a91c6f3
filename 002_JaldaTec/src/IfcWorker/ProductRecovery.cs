/*
 * Recovers triangle meshes for single IFC products by calling the xBIM geometry engine directly,
 * item by item, and builds a small cube placeholder when nothing can be recovered. The constructor
 * registers the model with a new engine and Dispose unregisters it, so each instance must be
 * disposed after use. Recover orders a product's representations and passes each item to
 * RecoverItem. RecoverItem unwraps mapped items by composing transforms and, when tessellation
 * fails, falls back to the first operand of a boolean result or the root of a CSG solid.
 * TryTessellate triangulates into memory, reads the result back, applies the placement and checks
 * it with Valid, while error texts collect into one failure string.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xbim.Common;
using Xbim.Common.Configuration;
using Xbim.Common.Geometry;
using Xbim.Common.XbimExtensions;
using Xbim.Geometry.Engine.Interop;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene.Extensions;

namespace JaldaTec.IfcWorker;

internal sealed class ProductRecovery : IDisposable
{
    private readonly IfcStore _model;
    private readonly XbimGeometryEngine _engine;
    private readonly ILogger _logger;

    public ProductRecovery(IfcStore model)
    {
        _model = model;
        // A logger factory is optional and falls back to a no-op one, but a missing geometry
        // services factory throws, because no engine can be built without it.
        var services = XbimServices.Current.ServiceProvider;
        var factory = services.GetService(typeof(ILoggerFactory)) as ILoggerFactory ?? NullLoggerFactory.Instance;
        var geometryFactory = services.GetService(typeof(IXbimGeometryServicesFactory)) as IXbimGeometryServicesFactory
            ?? throw new InvalidOperationException("xBIM chưa đăng ký geometry services factory.");
        _logger = factory.CreateLogger<ProductRecovery>();
        _engine = new XbimGeometryEngine(geometryFactory, factory);
        // Registration must precede every Create and ToMatrix3D call on the engine; Dispose
        // reverses it.
        _engine.RegisterModel(_model);
    }

    /// <summary>
    /// failure holds at most 12 distinct error texts joined by "; ", and is empty when nothing went
    /// wrong.
    /// </summary>
    public IReadOnlyList<ProductMesh> Recover(IIfcProduct product, out string failure)
    {
        var meshes = new List<ProductMesh>();
        var errors = new List<string>();
        var placement = ProductPlacement(product, errors);
        var representations = product.Representation?.Representations;
        // Descending on a bool puts body representations first, and the entity label keeps the
        // order stable between runs.
        foreach (var representation in (representations ?? Enumerable.Empty<IIfcRepresentation>())
            .OrderByDescending(IsBodyRepresentation)
            .ThenBy(r => r.EntityLabel)
            .ToList())
        {
            foreach (var item in representation.Items)
                RecoverItem(item, placement, meshes, errors, [], false);
            // The loop stops at the first body representation that leaves meshes. If no body
            // representation yields anything, every non-body representation is processed and all
            // of their meshes are kept.
            if (meshes.Count > 0 && IsBodyRepresentation(representation))
                break;
        }
        failure = string.Join("; ", errors.Distinct().Take(12));
        return meshes;
    }

    public ProductMesh Placeholder(IIfcProduct product, string reason)
    {
        var errors = new List<string>();
        var placement = ProductPlacement(product, errors);
        // The edge is the larger of 100 mm and 1000 × precision in model units. For example, with
        // OneMilliMeter 0.001 and Precision 1e-5 this gives max(0.1, 0.01) = 0.1.
        var size = Math.Max(_model.ModelFactors.OneMilliMeter * 100, _model.ModelFactors.Precision * 1000);
        if (!double.IsFinite(size) || size <= 0)
            size = 100;
        // h is half the edge, so the cube is centred on the product's placement origin.
        var h = size * 0.5;
        XbimPoint3D[] local =
        [
            new(-h, -h, -h), new(h, -h, -h), new(h, h, -h), new(-h, h, -h),
            new(-h, -h, h), new(h, -h, h), new(h, h, h), new(-h, h, h)
        ];
        var vertices = new double[local.Length * 3];
        for (var i = 0; i < local.Length; i++)
        {
            var world = placement.Transform(local[i]);
            // A vertex whose transformed coordinate is not finite keeps its local coordinate, so
            // the placeholder is always emitted.
            if (!double.IsFinite(world.X) || !double.IsFinite(world.Y) || !double.IsFinite(world.Z))
                world = local[i];
            vertices[i * 3] = world.X;
            vertices[i * 3 + 1] = world.Y;
            vertices[i * 3 + 2] = world.Z;
        }
        // Two triangles per cube face: vertices 0–3 form the bottom at z = -h and 4–7 the top at z
        // = +h.
        int[] indices =
        [
            0,2,1, 0,3,2, 4,5,6, 4,6,7,
            0,1,5, 0,5,4, 1,2,6, 1,6,5,
            2,3,7, 2,7,6, 3,0,4, 3,4,7
        ];
        return new ProductMesh(vertices, indices, "Placeholder", reason);
    }

    private void RecoverItem(
        IIfcRepresentationItem item,
        XbimMatrix3D transform,
        List<ProductMesh> output,
        List<string> errors,
        HashSet<int> path,
        bool approximate)
    {
        // path holds only the labels on the current recursion chain. A label met again on that
        // chain is skipped to break mapping cycles, and the finally block removes it so the same
        // item reached through another branch is still processed.
        if (!path.Add(item.EntityLabel))
            return;
        try
        {
            if (item is IIfcMappedItem mapped)
            {
                var target = mapped.MappingTarget.ToMatrix3D(null);
                var source = mapped.MappingSource.MappingOrigin.ToMatrix3D();
                // Composition order is origin × target × outer transform, so child geometry is
                // placed by the mapping, then by the enclosing placement.
                var nested = XbimMatrix3D.Multiply(XbimMatrix3D.Multiply(source, target), transform);
                foreach (var child in mapped.MappingSource.MappedRepresentation.Items)
                    RecoverItem(child, nested, output, errors, path, approximate);
                return;
            }

            if (item is not IIfcGeometricRepresentationItem geometric)
            {
                errors.Add($"#{item.EntityLabel} {item.GetType().Name}: không phải geometry item");
                return;
            }

            if (TryTessellate(geometric, transform, out var mesh, out var error))
            {
                // The status is overwritten here, so a mesh reached through the boolean or CSG
                // fallback is marked as approximate.
                output.Add(mesh with { Status = approximate ? "BooleanFallback" : "DirectRecovery" });
                return;
            }
            // The tessellation error is recorded even when the fallback below then succeeds.
            errors.Add($"#{item.EntityLabel} {item.GetType().Name}: {error}");

            // Only the first operand is rendered and the second operand is ignored, which is why
            // the result is flagged approximate.
            if (item is IIfcBooleanResult boolean
                && boolean.FirstOperand is IIfcRepresentationItem first)
            {
                RecoverItem(first, transform, output, errors, path, true);
            }
            else if (item is IIfcCsgSolid csg && csg.TreeRootExpression is IIfcRepresentationItem root)
            {
                RecoverItem(root, transform, output, errors, path, true);
            }
        }
        catch (Exception error)
        {
            // Exceptions stay inside this item, so its siblings are still attempted.
            errors.Add($"#{item.EntityLabel} {item.GetType().Name}: {Innermost(error)}");
        }
        finally
        {
            path.Remove(item.EntityLabel);
        }
    }

    private bool TryTessellate(
        IIfcGeometricRepresentationItem item,
        XbimMatrix3D transform,
        out ProductMesh? mesh,
        out string error)
    {
        mesh = null;
        error = string.Empty;
        IXbimGeometryObject? geometry = null;
        try
        {
            geometry = _engine.Create(item, _logger);
            if (geometry is null || !geometry.IsValid)
            {
                error = "geometry rỗng/không hợp lệ";
                return false;
            }

            using var stream = new MemoryStream();
            // leaveOpen keeps the stream usable after the writer is disposed and flushed, so it
            // can be rewound and read back.
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                _engine.WriteTriangulation(
                    writer,
                    geometry,
                    _model.ModelFactors.Precision,
                    _model.ModelFactors.DeflectionTolerance,
                    _model.ModelFactors.DeflectionAngle);
            if (stream.Length == 0)
            {
                error = "không sinh tam giác";
                return false;
            }
            stream.Position = 0;
            using var reader = new BinaryReader(stream);
            var triangulation = reader.ReadShapeTriangulation();
            // The placement is applied only when it is not identity.
            if (!transform.IsIdentity)
                triangulation = triangulation.Transform(transform);
            var points = triangulation.Vertices.ToArray();
            // Each face's index list is cut to a multiple of three; for example, 7 indices become
            // 6, dropping an incomplete trailing triangle.
            var indices = triangulation.Faces
                .SelectMany(face => face.Indices.Take(face.Indices.Count / 3 * 3))
                .ToArray();
            if (!Valid(points, indices, out error))
                return false;
            var flat = new double[points.Length * 3];
            for (var i = 0; i < points.Length; i++)
            {
                flat[i * 3] = points[i].X;
                flat[i * 3 + 1] = points[i].Y;
                flat[i * 3 + 2] = points[i].Z;
            }
            // The caller replaces this status with DirectRecovery or BooleanFallback.
            mesh = new ProductMesh(flat, indices, "DirectRecovery", string.Empty);
            return true;
        }
        catch (Exception exception)
        {
            error = Innermost(exception);
            return false;
        }
        finally
        {
            (geometry as IDisposable)?.Dispose();
        }
    }

    private XbimMatrix3D ProductPlacement(IIfcProduct product, List<string> errors)
    {
        // Without a placement or on a placement error, geometry is still produced, but in the
        // product's local coordinates.
        if (product.ObjectPlacement is null)
            return XbimMatrix3D.Identity;
        try
        {
            return _engine.ToMatrix3D(product.ObjectPlacement, _logger);
        }
        catch (Exception exception)
        {
            errors.Add("ObjectPlacement: " + Innermost(exception));
            return XbimMatrix3D.Identity;
        }
    }

    private static bool Valid(XbimPoint3D[] points, int[] indices, out string error)
    {
        error = string.Empty;
        if (points.Length < 3 || indices.Length < 3)
        {
            error = "ít hơn một tam giác";
            return false;
        }
        if (points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)))
        {
            error = "tọa độ NaN/Infinity";
            return false;
        }
        // The unsigned cast also rejects negative indices, because -1 becomes a value far above
        // any array length.
        if (indices.Any(i => (uint)i >= (uint)points.Length))
        {
            error = "index ngoài mảng đỉnh";
            return false;
        }
        return true;
    }

    internal static bool IsBodyRepresentation(IIfcRepresentation representation)
    {
        var identifier = representation.RepresentationIdentifier?.ToString() ?? string.Empty;
        // An identifier of Body or Model settles it. Otherwise the type is matched by substring,
        // so "SweptSolid" matches Solid and "AdvancedBrep" matches Brep.
        if (identifier.Equals("Body", StringComparison.OrdinalIgnoreCase)
            || identifier.Equals("Model", StringComparison.OrdinalIgnoreCase))
            return true;
        var type = representation.RepresentationType?.ToString() ?? string.Empty;
        return type.Contains("Solid", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Brep", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Tessellation", StringComparison.OrdinalIgnoreCase)
            || type.Contains("SurfaceModel", StringComparison.OrdinalIgnoreCase)
            || type.Contains("Mapped", StringComparison.OrdinalIgnoreCase)
            || type.Contains("CSG", StringComparison.OrdinalIgnoreCase);
    }

    private static string Innermost(Exception error)
    {
        var current = error;
        while (current.InnerException is not null)
            current = current.InnerException;
        // Line breaks become spaces so each message stays on one line inside the joined failure
        // text.
        return (current.Message ?? current.GetType().Name).Replace('\r', ' ').Replace('\n', ' ');
    }

    public void Dispose()
    {
        // Errors while unregistering are swallowed so that disposal of the engine still runs.
        try { _engine.UnregisterModel(_model); } catch { }
        (_engine as IDisposable)?.Dispose();
    }
}
