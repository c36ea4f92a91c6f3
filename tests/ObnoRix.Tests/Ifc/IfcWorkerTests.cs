/*
 * Runs the IFC worker as a separate process on sample files and reads back the binary mesh file it
 * writes. The tests check the STATS and RESULT lines on stdout and the labels, statuses and
 * coordinates of the records. They also cover a placeholder record for an item the worker does not
 * mesh and the order of transforms for a mapped item. Bad arguments must exit with 1 and leave no
 * output file.
 */
using Xunit;
using System.Text;
using JaldaTec.Tools.Ifc.Core;

namespace ObnoRix.Tests.Ifc;

public class IfcWorkerTests
{
    /// <summary>
    /// Reads the header, then records until ReadNext returns null, keeping the order they have in
    /// the file.
    /// </summary>
    static List<IfcMeshRecord> ReadAll(string rifc)
    {
        using var reader = new BinaryReader(File.OpenRead(rifc), Encoding.UTF8);
        IfcMeshFormat.ReadAndValidateHeader(reader);
        var records = new List<IfcMeshRecord>();
        while (IfcMeshReader.ReadNext(reader) is { } record) records.Add(record);
        return records;
    }

    [Fact]
    public void WallAndProxy_BecomeTwoExactRecords()
    {
        var ifc = IfcSamples.Write();
        var rifc = Path.ChangeExtension(ifc, ".rifc");

        var (exit, output, error) = IfcSamples.RunWorker("--input", ifc, "--output", rifc, "--threads", "2");

        Assert.True(exit == 0, error);
        Assert.Contains("STATS|2|2|0|0|0", output);
        Assert.Contains("RESULT|2|0|OK", output);
        // Once the worker has finished, no .part file may remain beside the output.
        Assert.False(File.Exists(rifc + ".part"));
        var records = ReadAll(rifc);
        // Records come out as #20 (the wall) and then #30 (the proxy).
        Assert.Equal(new[] { 20, 30 }, records.Select(r => r.ProductLabel));
        Assert.All(records, r => Assert.Equal("Exact", r.ImportStatus));
        Assert.Equal(("IfcWall", "Wall A", "2O2Fr$t4X7Zf8NOew3FLOH"), (records[0].IfcType, records[0].Name, records[0].GlobalId));
        // The wall's box: 4000 x 200 centred on the placement at x = 1000, 3000 high, 12 triangles.
        var xs = records[0].Vertices.Where((_, i) => i % 3 == 0).ToArray();
        var zs = records[0].Vertices.Where((_, i) => i % 3 == 2).ToArray();
        // 4000 long and centred on x = 1000 gives 1000 ± 2000, that is −1000 to 3000.
        Assert.Equal((-1000.0, 3000.0, 0.0, 3000.0), (xs.Min(), xs.Max(), zs.Min(), zs.Max()));
        // 36 indices are 12 triangles, two for each face of the box; 12 indices are the
        // tetrahedron's 4 faces.
        Assert.Equal(36, records[0].Indices.Length);
        Assert.Equal(12, records[1].Indices.Length);
    }

    [Fact]
    public void UnsupportedItem_BecomesPlaceholderRecord()
    {
        var ifc = IfcSamples.Write(withBrep: true);
        var rifc = Path.ChangeExtension(ifc, ".rifc");

        var (exit, output, error) = IfcSamples.RunWorker("--input", ifc, "--output", rifc);

        Assert.True(exit == 0, error);
        Assert.Contains("STATS|3|2|0|1|0", output);
        // The brep item's label #43 must be named on stderr.
        Assert.Contains("#43", error);
        var brep = Assert.Single(ReadAll(rifc), r => r.ProductLabel == 40);
        Assert.Equal("Placeholder", brep.ImportStatus);
        // The number of doubles divided by 3 is the vertex count, and 8 are expected.
        Assert.Equal(8, brep.Vertices.Length / 3);
    }

    // The map origin applies first, then the mapping target: the tetrahedron turned 90° about z
    // spans x from -100 to 0, moved to x = 1000 it spans 900 to 1000.
    [Fact]
    public void MappedItem_IsPlacedByOriginThenTarget()
    {
        var ifc = IfcSamples.Write(withMapped: true);
        var rifc = Path.ChangeExtension(ifc, ".rifc");

        var (exit, _, error) = IfcSamples.RunWorker("--input", ifc, "--output", rifc);

        Assert.True(exit == 0, error);
        var mapped = Assert.Single(ReadAll(rifc), r => r.ProductLabel == 50);
        var xs = mapped.Vertices.Where((_, i) => i % 3 == 0).ToArray();
        var ys = mapped.Vertices.Where((_, i) => i % 3 == 1).ToArray();
        // The quarter turn maps (x, y) to (−y, x), so the 0..100 y span becomes x −100..0 and the
        // 0..100 x span becomes y 0..100; the target then adds 1000 to x.
        Assert.Equal((900.0, 1000.0, 0.0, 100.0), (xs.Min(), xs.Max(), ys.Min(), ys.Max()));
    }

    [Theory]
    [InlineData("--input", "missing.ifc", "--output", "x.rifc")]
    [InlineData("--input", "SAMPLE")]
    [InlineData("--input", "SAMPLE", "--output", "x.rifc", "--threads", "two")]
    [InlineData("--input", "SAMPLE", "--output", "x.rifc", "--verbose", "1")]
    [InlineData("--input", "SAMPLE", "--output")]
    [InlineData("--input", "SAMPLE", "--output", "SAMPLE")]
    public void BadArguments_ExitWithOne(params string[] args)
    {
        var ifc = IfcSamples.Write();
        // SAMPLE becomes the written sample path and x.rifc becomes its .rifc path, so the last
        // case names the input as the output.
        var argv = args.Select(a => a == "SAMPLE" ? ifc : a == "x.rifc" ? Path.ChangeExtension(ifc, ".rifc") : a).ToArray();

        var (exit, output, _) = IfcSamples.RunWorker(argv);

        Assert.Equal(1, exit);
        Assert.DoesNotContain("RESULT|", output);
        // None of these argument lists may leave a .rifc file behind.
        Assert.False(File.Exists(Path.ChangeExtension(ifc, ".rifc")));
    }
}
