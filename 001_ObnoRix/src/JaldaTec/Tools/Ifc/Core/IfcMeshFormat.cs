/*
 * Defines the binary framing of a mesh stream: an eight-byte ASCII header, then records that each
 * start with a tag byte, 1 for a mesh and 0 for the end. Strings use BinaryWriter's
 * length-prefixed form, and reads reject overlong metadata.
 */
using System;
using System.IO;
using System.Text;

namespace JaldaTec.Tools.Ifc.Core;

internal static class IfcMeshFormat
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RIFC0002");
    public const byte MeshRecord = 1;
    public const byte EndRecord = 0;

    public static void WriteHeader(BinaryWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.Write(Magic);
    }

    public static void ReadAndValidateHeader(BinaryReader reader)
    {
        if (reader is null) throw new ArgumentNullException(nameof(reader));
        var header = reader.ReadBytes(Magic.Length);
        if (header.Length != Magic.Length || !header.AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("File mesh IFC không đúng định dạng RIFC0002.");
    }

    public static void WriteString(BinaryWriter writer, string? value)
    {
        // Null is written as an empty string, so a reader always gets a string back.
        writer.Write(value ?? string.Empty);
    }

    /// <summary>
    /// The limit is counted in characters after decoding; for example, maxChars 128 rejects a
    /// 129-character import status.
    /// </summary>
    public static string ReadStringLimited(BinaryReader reader, int maxChars = 4096)
    {
        var value = reader.ReadString();
        if (value.Length > maxChars)
            throw new InvalidDataException("Metadata IFC dài bất thường.");
        return value;
    }
}
