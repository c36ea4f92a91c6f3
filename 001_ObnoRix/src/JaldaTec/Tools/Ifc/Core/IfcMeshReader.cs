/*
 * Reads one tagged record at a time from a stream in the IfcMeshFormat layout, checking counts,
 * coordinate values and index ranges before returning it. ReadNext returns null at the end tag,
 * and throws InvalidDataException or EndOfStreamException on truncated or inconsistent data.
 * Arrays are filled in bulk by ReadBlock, which reinterprets them as bytes on little-endian
 * machines.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace JaldaTec.Tools.Ifc.Core;

internal static class IfcMeshReader
{
    /// <summary>
    /// The caps keep a corrupt count from allocating huge arrays; 20 million vertices times 3
    /// coordinates is 60 million doubles, which the checked multiply below holds without overflow.
    /// </summary>
    internal const int MaxVerticesPerRecord = 20_000_000;
    internal const int MaxIndicesPerRecord = 60_000_000;

    public static IfcMeshRecord? ReadNext(BinaryReader reader)
    {
        byte tag;
        // A stream ending where a tag is expected means the writer stopped before its end record.
        try { tag = reader.ReadByte(); }
        catch (EndOfStreamException) { throw new InvalidDataException("Worker dừng giữa file mesh IFC."); }
        if (tag == IfcMeshFormat.EndRecord) return null;
        if (tag != IfcMeshFormat.MeshRecord) throw new InvalidDataException("Record IFC không được hỗ trợ: " + tag);
        var productLabel = reader.ReadInt32();
        var ifcType = IfcMeshFormat.ReadStringLimited(reader, 4096);
        var name = IfcMeshFormat.ReadStringLimited(reader, 4096);
        var globalId = IfcMeshFormat.ReadStringLimited(reader, 4096);
        // Fields follow the tag in this order: an int32 label, four strings, then int32 vertex and
        // index counts, then the two arrays.
        var importStatus = IfcMeshFormat.ReadStringLimited(reader, 128);
        var vertexCount = reader.ReadInt32();
        var indexCount = reader.ReadInt32();
        if (vertexCount <= 0 || vertexCount > MaxVerticesPerRecord) throw new InvalidDataException("Số đỉnh IFC không hợp lệ: " + vertexCount);
        // The index count must be a whole number of triangles, so 9 passes and 10 fails.
        if (indexCount <= 0 || indexCount > MaxIndicesPerRecord || indexCount % 3 != 0) throw new InvalidDataException("Số chỉ mục IFC không hợp lệ: " + indexCount);
        var vertices = new double[checked(vertexCount * 3)];
        var readVertices = ReadBlock(reader, vertices);
        // Only elements actually read are checked, so bad values in a truncated block are reported
        // before the EndOfStreamException below.
        for (var i = 0; i < readVertices; i++)
            if (!double.IsFinite(vertices[i]))
                throw new InvalidDataException("Tọa độ IFC chứa NaN/Infinity.");
        if (readVertices < vertices.Length) throw new EndOfStreamException();
        var indices = new int[indexCount];
        var readIndices = ReadBlock(reader, indices);
        for (var i = 0; i < readIndices; i++)
            if ((uint)indices[i] >= (uint)vertexCount) throw new InvalidDataException("Chỉ mục mặt IFC nằm ngoài mảng đỉnh.");
        if (readIndices < indices.Length) throw new EndOfStreamException();
        return new IfcMeshRecord
        {
            ProductLabel = productLabel,
            IfcType = ifcType,
            Name = name,
            GlobalId = globalId,
            ImportStatus = importStatus,
            Vertices = vertices,
            Indices = indices
        };
    }

    /// <summary>
    /// Returns how many whole elements were filled, dropping a trailing partial one: 20 bytes read
    /// into a double array gives 2. On big-endian hosts it reads element by element through
    /// BinaryReader, which decodes little-endian, so the stream is read as little-endian either
    /// way.
    /// </summary>
    private static int ReadBlock<T>(BinaryReader reader, T[] target) where T : unmanaged
    {
        var size = Marshal.SizeOf<T>();
        if (!BitConverter.IsLittleEndian)
        {
            for (var i = 0; i < target.Length; i++)
            {
                try { target[i] = ReadOne<T>(reader); }
                catch (EndOfStreamException) { return i; }
            }
            return target.Length;
        }
        var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(target.AsSpan());
        var totalRead = 0;
        while (totalRead < bytes.Length)
        {
            var read = reader.Read(bytes.Slice(totalRead));
            if (read <= 0) break;
            totalRead += read;
        }
        return totalRead / size;
    }

    /// <summary>
    /// Supports only double and int, matching the two arrays ReadNext loads.
    /// </summary>
    private static T ReadOne<T>(BinaryReader reader) where T : unmanaged
    {
        if (typeof(T) == typeof(double)) return (T)(object)reader.ReadDouble();
        if (typeof(T) == typeof(int)) return (T)(object)reader.ReadInt32();
        throw new NotSupportedException(typeof(T).Name);
    }
}
