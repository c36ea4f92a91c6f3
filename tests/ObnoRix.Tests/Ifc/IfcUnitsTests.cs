/*
 * Writes a minimal IFC file with one unit assignment. It checks the factor that
 * IfcUnits.ScaleToDocument returns for a millimetre document (0.001 m per unit) and whether that
 * call also gives a note. Metres give 1000, millimetres give 1 with no note, and a foot defined as
 * 0.3048 m gives 304.8. A file with only an area unit still yields 1000, with a note.
 */
using Xunit;
using ObnoRix.Ifc;

namespace ObnoRix.Tests.Ifc;

public class IfcUnitsTests
{
    [Theory]
    [InlineData("#3=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);", 1000.0, true)]
    [InlineData("#3=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);", 1.0, false)]
    [InlineData("#3=IFCCONVERSIONBASEDUNIT(#4,.LENGTHUNIT.,'FOOT',#5);\n#4=IFCDIMENSIONALEXPONENTS(1,0,0,0,0,0,0);\n#5=IFCMEASUREWITHUNIT(IFCLENGTHMEASURE(0.3048),#6);\n#6=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);", 304.8, true)]
    [InlineData("#3=IFCSIUNIT(*,.AREAUNIT.,$,.SQUARE_METRE.);", 1000.0, true)]
    public void ScalesFileUnitsToMillimetreDocument(string unit, double scale, bool noted)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ifc");
        File.WriteAllText(path, "ISO-10303-21;\nDATA;\n#2=IFCUNITASSIGNMENT((#3));\n" + unit + "\nENDSEC;\n");

        var factor = IfcUnits.ScaleToDocument(path, 0.001, out var note);

        // Compared to 9 decimal places, so 304.8 must come out of 0.3048 / 0.001 to that
        // precision.
        Assert.Equal(scale, factor, 9);
        Assert.Equal(noted, note.Length > 0);
    }
}
