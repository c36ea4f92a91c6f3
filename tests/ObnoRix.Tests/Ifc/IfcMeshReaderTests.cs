/*
 * Checks the binary mesh record format. Record writes a header and one mesh record field by field,
 * and lets a test spoil the vertex count, the vertex values, the indices, the status text or the
 * end marker. The tests read it back through header validation and IfcMeshReader.ReadNext. A good
 * record reads back with its fields and then null. Every spoiled variant must make reading throw
 * InvalidDataException, at the header or at a record.
 */
using Xunit;
using System.Text;
using JaldaTec.Tools.Ifc.Core;

namespace ObnoRix.Tests.Ifc;

public class IfcMeshReaderTests
{
    /// <summary>One record as the worker writes it, with the fields a test may spoil.</summary>
    static MemoryStream Record(int vertexCount = 3, double[] vertices = null, int[] indices = null,
        string status = "Exact", bool end = true)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            IfcMeshFormat.WriteHeader(writer);
            vertices ??= new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 };
            indices ??= new[] { 0, 1, 2 };
            // Field order here is the layout the reader expects: record tag, product label 7,
            // type, name, global id, status, vertex count, index count, then the doubles and the
            // ints.
            writer.Write(IfcMeshFormat.MeshRecord);
            writer.Write(7);
            IfcMeshFormat.WriteString(writer, "IfcWall");
            // A null name is written; ReadsRecordThenEnd expects it back as an empty string.
            IfcMeshFormat.WriteString(writer, null);
            IfcMeshFormat.WriteString(writer, "gid");
            IfcMeshFormat.WriteString(writer, status);
            // The vertex count is written apart from the vertices array, so a test can claim 0
            // vertices while 9 doubles still follow.
            writer.Write(vertexCount);
            writer.Write(indices.Length);
            foreach (var v in vertices) writer.Write(v);
            foreach (var i in indices) writer.Write(i);
            if (end) writer.Write(IfcMeshFormat.EndRecord);
        }
        stream.Position = 0;
        return stream;
    }

    static IfcMeshRecord ReadFirst(Stream stream)
    {
        using var reader = new BinaryReader(stream);
        IfcMeshFormat.ReadAndValidateHeader(reader);
        return IfcMeshReader.ReadNext(reader);
    }

    [Fact]
    public void ReadsRecordThenEnd()
    {
        using var stream = Record();
        using var reader = new BinaryReader(stream);
        IfcMeshFormat.ReadAndValidateHeader(reader);
        var record = IfcMeshReader.ReadNext(reader);
        // 9 doubles are three xyz vertices and 3 indices are one triangle.
        Assert.Equal((7, "IfcWall", "", "Exact", 9, 3), (record.ProductLabel, record.IfcType, record.Name, record.ImportStatus, record.Vertices.Length, record.Indices.Length));
        Assert.Null(IfcMeshReader.ReadNext(reader));
    }

    public static TheoryData<string> Spoiled => new() { "magic", "no vertices", "index count", "index range", "NaN", "status length", "no end" };

    [Theory]
    [MemberData(nameof(Spoiled))]
    public void RejectsWhatBreaksItsLimits(string fault)
    {
        var stream = fault switch
        {
            "magic" => new MemoryStream(Encoding.ASCII.GetBytes("RIFC0001")),
            "no vertices" => Record(vertexCount: 0),
            "index count" => Record(indices: new[] { 0, 1, 2, 0 }),
            "index range" => Record(indices: new[] { 0, 1, 3 }),
            "NaN" => Record(vertices: new double[] { 0, 0, 0, 1, 0, 0, 0, double.NaN, 0 }),
            "status length" => Record(status: new string('x', 129)),
            _ => Record(end: false),
        };
        using var reader = new BinaryReader(stream);
        Assert.Throws<InvalidDataException>(() =>
        {
            IfcMeshFormat.ReadAndValidateHeader(reader);
            // Reading on until null puts a fault anywhere in the record, or a missing end marker,
            // inside the asserted call.
            while (IfcMeshReader.ReadNext(reader) != null) { }
        });
    }
}
