/*
 * Checks per-product triangle meshes and reconciles converted products against their source,
 * throwing InvalidDataException on any failure. PrepareProductRecords runs ValidateMesh on every
 * part. It then returns a lone part with only Status and Detail replaced, keeps parts as separate
 * records when their combined counts exceed the per-record caps, and otherwise joins them into one
 * mesh with rebased indices. EnsureAllProductsAccountedFor matches output keys to source keys by
 * EntityLabel, reports missing and extra labels in one message, and then requires identical
 * GlobalIds.
 */
using System.Collections.Concurrent;
using Xbim.Common;
using Xbim.Common.Geometry;

namespace JaldaTec.IfcWorker;

/// <summary>
/// Vertices holds flat x,y,z triples, so the vertex count is Vertices.Length / 3; Indices holds
/// triangle corners as zero-based vertex numbers.
/// </summary>
internal sealed record ProductMesh(
    double[] Vertices,
    int[] Indices,
    string Status,
    string Detail);

internal sealed record SourceProductKey(
    int EntityLabel,
    string GlobalId);

internal sealed record OutputProductKey(
    int EntityLabel,
    string GlobalId);

internal static class ConversionIntegrity
{
    /// <summary>
    /// The vertex cap counts vertices, not doubles, so a record may hold up to 60,000,000 doubles.
    /// </summary>
    internal const int MaxVerticesPerRecord = 20_000_000;
    internal const int MaxIndicesPerRecord = 60_000_000;

    public static IReadOnlyList<ProductMesh> PrepareProductRecords(
        IEnumerable<ProductMesh> source,
        string status,
        string detail)
    {
        var parts = source.ToList();
        // Empty input is an error rather than an empty result, so a successful call returns at
        // least one record.
        if (parts.Count == 0)
            throw new InvalidDataException("IFC product khong co mesh de renvabex.");
        long totalVertices = 0;
        long totalIndices = 0;
        foreach (var part in parts)
        {
            ValidateMesh(part);
            totalVertices += part.Vertices.Length / 3L;
            totalIndices += part.Indices.Length;
        }

        // Validation has already run, so even a single part has been checked before this shortcut.
        if (parts.Count == 1)
            return [parts[0] with { Status = status, Detail = detail }];

        // Over the caps, the parts stay separate records sharing one status and detail; each part
        // is within the caps on its own because ValidateMesh enforced them.
        if (totalVertices > MaxVerticesPerRecord || totalIndices > MaxIndicesPerRecord)
            return parts
                .Select(part => part with { Status = status, Detail = detail })
                .ToArray();

        // totalVertices is at most 20,000,000 here, so multiplying it by three fits in an int.
        var vertices = new double[checked((int)totalVertices * 3)];
        var indices = new int[checked((int)totalIndices)];
        int vertexOffset = 0, indexOffset = 0, vertexBase = 0;
        foreach (var part in parts)
        {
            Array.Copy(part.Vertices, 0, vertices, vertexOffset, part.Vertices.Length);
            for (int i = 0; i < part.Indices.Length; i++)
                indices[indexOffset + i] = checked(part.Indices[i] + vertexBase);
            vertexOffset += part.Vertices.Length;
            indexOffset += part.Indices.Length;
            vertexBase += part.Vertices.Length / 3;
        }
        return [new ProductMesh(vertices, indices, status, detail)];
    }

    public static void EnsureAllProductsAccountedFor(
        IEnumerable<SourceProductKey> expectedSource,
        IEnumerable<OutputProductKey> actualOutput)
    {
        var expected = expectedSource.ToList();
        var actual = actualOutput.ToList();
        // This runs before ToDictionary, which would otherwise throw ArgumentException without
        // naming the duplicated label.
        var duplicateSource = expected.GroupBy(item => item.EntityLabel).FirstOrDefault(group => group.Count() > 1);
        if (duplicateSource is not null)
            throw new InvalidDataException($"Source IFC co EntityLabel trung lap #{duplicateSource.Key}.");

        var expectedByLabel = expected.ToDictionary(x => x.EntityLabel);
        // A lookup is used instead of a dictionary because the output may repeat a label, for
        // example when PrepareProductRecords returns several records for one product; every copy
        // is checked for its GlobalId below.
        var actualByLabel = actual.ToLookup(x => x.EntityLabel);
        int[] missing = expectedByLabel.Keys.Where(label => !actualByLabel.Contains(label)).OrderBy(label => label).ToArray();
        int[] extra = actualByLabel.Select(group => group.Key)
            .Where(label => !expectedByLabel.ContainsKey(label)).OrderBy(label => label).ToArray();
        // Both lists are sorted and collected before throwing, so one message reports every
        // discrepancy, shortened by Labels.
        if (missing.Length != 0 || extra.Length != 0)
            throw new InvalidDataException(
                "Doi soat IFC that bai. Thieu product: " + Labels(missing) +
                "; product la: " + Labels(extra) + ".");

        foreach (var (label, expectedProduct) in expectedByLabel)
        foreach (var actualProduct in actualByLabel[label])
        {
            if (!string.Equals(expectedProduct.GlobalId, actualProduct.GlobalId, StringComparison.Ordinal))
                throw new InvalidDataException($"IFC #{label}: GlobalId dich '{actualProduct.GlobalId}' khac source '{expectedProduct.GlobalId}'.");
        }
    }

    public static void ValidateMesh(ProductMesh mesh)
    {
        // At least 9 doubles means at least three vertices, enough for one triangle.
        if (mesh.Vertices.Length < 9 || mesh.Vertices.Length % 3 != 0)
            throw new InvalidDataException("Mang dinh IFC khong hop le.");
        if (mesh.Indices.Length < 3 || mesh.Indices.Length % 3 != 0)
            throw new InvalidDataException("Mang index IFC khong hop le.");
        int vertexCount = mesh.Vertices.Length / 3;
        if (vertexCount > MaxVerticesPerRecord || mesh.Indices.Length > MaxIndicesPerRecord)
            throw new InvalidDataException("Mot shape IFC vuot gioi han an toan cua RIFC.");
        if (mesh.Vertices.Any(value => !double.IsFinite(value)))
            throw new InvalidDataException("Toa do IFC chua NaN/Infinity.");
        // Casting to uint turns a negative index into a huge value, so one comparison rejects both
        // negatives and indices past the last vertex.
        if (mesh.Indices.Any(index => (uint)index >= (uint)vertexCount))
            throw new InvalidDataException("Index IFC nam ngoai mang dinh.");
    }

    private static string Labels(IEnumerable<int> labels)
    {
        // Taking 21 shows whether more than 20 labels exist without enumerating the rest; only 20
        // are printed, followed by an ellipsis.
        var sample = labels.Take(21).ToArray();
        if (sample.Length == 0) return "khong";
        string text = string.Join(", ", sample.Take(20).Select(label => "#" + label));
        return sample.Length > 20 ? text + ", ..." : text;
    }
}
