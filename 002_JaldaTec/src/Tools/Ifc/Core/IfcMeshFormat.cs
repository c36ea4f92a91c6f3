/*
 * Defines a binary mesh stream and reads it back one record at a time. The stream starts with an
 * 8-byte ASCII header, which WriteHeader writes and ReadAndValidateHeader checks. Records follow,
 * each beginning with a type byte: MeshRecord carries one mesh, and EndRecord closes the stream.
 * ReadNext is called after the header check and then repeatedly until it returns null. Each mesh
 * record holds a product label, four length-prefixed strings, the vertex and index counts, and
 * then the doubles and int indices.
 */
using System.Text;

namespace JaldaTec.Tools.Ifc.Core;

internal static class IfcMeshFormat
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RIFC0002");
    public const byte MeshRecord = 1;
    public const byte EndRecord = 0;

    public static void WriteHeader(BinaryWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Write(Magic);
    }

    public static void ReadAndValidateHeader(BinaryReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // file is caught by the length test.
        var actual = reader.ReadBytes(Magic.Length);
        if (actual.Length != Magic.Length || !actual.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("File mesh IFC không đúng định dạng RIFC0002.");
    }

    /// <summary>
    /// BinaryWriter.Write(string) rejects null, so null is written as an empty string, and the
    /// reader cannot tell the two apart.
    /// </summary>
    public static void WriteString(BinaryWriter writer, string value) => writer.Write(value ?? string.Empty);

    /// <summary>
    /// The limit counts chars after decoding; the status field uses a tighter limit of 128.
    /// </summary>
    public static string ReadStringLimited(BinaryReader reader, int maxChars = 4096)
    {
        string value = reader.ReadString();
        if (value.Length > maxChars) throw new InvalidDataException("Metadata IFC dài bất thường.");
        return value;
    }
}

internal sealed class IfcMeshRecord
{
    public string IfcType { get; init; } = "IFC";
    public int ProductLabel { get; init; }
    public string Name { get; init; } = string.Empty;
    public string GlobalId { get; init; } = string.Empty;
    public string ImportStatus { get; init; } = "Exact";
    public double[] Vertices { get; init; } = [];
    public int[] Indices { get; init; } = [];
}

internal static class IfcMeshReader
{
    internal const int MaxVerticesPerRecord = 20_000_000;
    internal const int MaxIndicesPerRecord = 60_000_000;

    public static IfcMeshRecord? ReadNext(BinaryReader reader)
    {
        byte recordType;
        // End of stream before a type byte means the stream stopped without an end record;
        // truncation later inside a record surfaces as the reader's own EndOfStreamException.
        try { recordType = reader.ReadByte(); }
        catch (EndOfStreamException) { throw new InvalidDataException("Worker dừng giữa file mesh IFC."); }
        if (recordType == IfcMeshFormat.EndRecord) return null;
        if (recordType != IfcMeshFormat.MeshRecord) throw new InvalidDataException("Record IFC không được hỗ trợ: " + recordType);
        int productLabel = reader.ReadInt32();
        string ifcType = IfcMeshFormat.ReadStringLimited(reader);
        string name = IfcMeshFormat.ReadStringLimited(reader);
        string globalId = IfcMeshFormat.ReadStringLimited(reader);
        string status = IfcMeshFormat.ReadStringLimited(reader, 128);
        // Field order must match the writer exactly: the counts follow the four strings, and
        // vertexCount counts vertices, each read as three doubles.
        int vertexCount = reader.ReadInt32();
        int indexCount = reader.ReadInt32();
        if (vertexCount <= 0 || vertexCount > MaxVerticesPerRecord)
            throw new InvalidDataException("Số đỉnh IFC không hợp lệ: " + vertexCount);
        if (indexCount <= 0 || indexCount > MaxIndicesPerRecord || indexCount % 3 != 0)
            throw new InvalidDataException("Số chỉ mục IFC không hợp lệ: " + indexCount);
        var vertices = new double[checked(vertexCount * 3)];
        for (int i = 0; i < vertices.Length; i++)
        {
            double value = reader.ReadDouble();
            if (!double.IsFinite(value)) throw new InvalidDataException("Tọa độ IFC chứa NaN/Infinity.");
            vertices[i] = value;
        }
        var indices = new int[indexCount];
        for (int i = 0; i < indices.Length; i++)
        {
            int index = reader.ReadInt32();
            // This uses the same uint cast as ValidateMesh, so negative and out-of-range indices
            // both fail.
            if ((uint)index >= (uint)vertexCount) throw new InvalidDataException("Chỉ mục mặt IFC nằm ngoài mảng đỉnh.");
            indices[i] = index;
        }
        return new IfcMeshRecord
        {
            ProductLabel = productLabel,
            IfcType = ifcType,
            Name = name,
            GlobalId = globalId,
            ImportStatus = status,
            Vertices = vertices,
            Indices = indices
        };
    }
}
