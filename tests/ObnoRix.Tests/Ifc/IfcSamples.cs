using System.Diagnostics;

namespace ObnoRix.Tests.Ifc;

/// <summary>Small IFC files written by the tests, and the worker program run as the plug-in runs it.</summary>
internal static class IfcSamples
{
    // A wall as an extruded 4000 x 200 rectangle (3000 high) placed at x = 1000, and a proxy as a
    // triangulated face set (a tetrahedron); millimetres.
    const string Head = """
        ISO-10303-21;
        HEADER;
        FILE_DESCRIPTION(('ViewDefinition [ReferenceView]'),'2;1');
        FILE_NAME('sample.ifc','2026-01-01T00:00:00',(''),(''),'','','');
        FILE_SCHEMA(('IFC4'));
        ENDSEC;
        DATA;
        #1=IFCPROJECT('0YvctVUKr0kugbFTf53O9L',$,'Project',$,$,$,$,(#10),#2);
        #2=IFCUNITASSIGNMENT((#3));
        #3=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);
        #10=IFCGEOMETRICREPRESENTATIONCONTEXT($,'Model',3,1.E-05,#11,$);
        #11=IFCAXIS2PLACEMENT3D(#12,$,$);
        #12=IFCCARTESIANPOINT((0.,0.,0.));
        #20=IFCWALL('2O2Fr$t4X7Zf8NOew3FLOH',$,'Wall A',$,$,#21,#23,$,$);
        #21=IFCLOCALPLACEMENT($,#22);
        #22=IFCAXIS2PLACEMENT3D(#24,$,$);
        #24=IFCCARTESIANPOINT((1000.,0.,0.));
        #23=IFCPRODUCTDEFINITIONSHAPE($,$,(#25));
        #25=IFCSHAPEREPRESENTATION(#10,'Body','SweptSolid',(#26));
        #26=IFCEXTRUDEDAREASOLID(#27,$,#28,3000.);
        #27=IFCRECTANGLEPROFILEDEF(.AREA.,$,$,4000.,200.);
        #28=IFCDIRECTION((0.,0.,1.));
        #30=IFCBUILDINGELEMENTPROXY('1kTvXnbbzCWw8lcMd1dR4o',$,'Proxy',$,$,$,#31,$,$);
        #31=IFCPRODUCTDEFINITIONSHAPE($,$,(#32));
        #32=IFCSHAPEREPRESENTATION(#10,'Body','Tessellation',(#33));
        #33=IFCTRIANGULATEDFACESET(#34,$,.T.,((1,3,2),(1,2,4),(1,4,3),(2,3,4)),$);
        #34=IFCCARTESIANPOINTLIST3D(((0.,0.,0.),(100.,0.,0.),(0.,100.,0.),(0.,0.,100.)));

        """;

    // A proxy whose body is a faceted brep, which the xBIM stand-in does not mesh.
    const string Brep = """
        #40=IFCBUILDINGELEMENTPROXY('3kTvXnbbzCWw8lcMd1dR4o',$,'Brep',$,$,$,#41,$,$);
        #41=IFCPRODUCTDEFINITIONSHAPE($,$,(#42));
        #42=IFCSHAPEREPRESENTATION(#10,'Body','Brep',(#43));
        #43=IFCFACETEDBREP(#44);
        #44=IFCCLOSEDSHELL(());

        """;

    // A proxy whose body maps the tetrahedron's representation: the map origin turns it 90° about
    // z, then the mapping target moves it to x = 1000. The xBIM stand-in does not mesh mapped items.
    const string Mapped = """
        #50=IFCBUILDINGELEMENTPROXY('4kTvXnbbzCWw8lcMd1dR4o',$,'Mapped',$,$,$,#51,$,$);
        #51=IFCPRODUCTDEFINITIONSHAPE($,$,(#52));
        #52=IFCSHAPEREPRESENTATION(#10,'Body','MappedRepresentation',(#53));
        #53=IFCMAPPEDITEM(#54,#57);
        #54=IFCREPRESENTATIONMAP(#55,#32);
        #55=IFCAXIS2PLACEMENT3D(#12,$,#56);
        #56=IFCDIRECTION((0.,1.,0.));
        #57=IFCCARTESIANTRANSFORMATIONOPERATOR3D($,$,#58,$,$);
        #58=IFCCARTESIANPOINT((1000.,0.,0.));

        """;

    const string Tail = """
        ENDSEC;
        END-ISO-10303-21;

        """;

    public static string Write(bool withBrep = false, bool withMapped = false)
    {
        var directory = Path.Combine(Path.GetTempPath(), "obnorix-ifc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "sample.ifc");
        File.WriteAllText(path, Head + (withBrep ? Brep : "") + (withMapped ? Mapped : "") + Tail);
        return path;
    }

    /// <summary>Runs the worker program (dotnet IfcWorker.dll) and returns its exit code and output.</summary>
    public static (int ExitCode, string Output, string Error) RunWorker(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IfcWorker.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// Puts the worker where IfcWorkerBundle looks first, the shared payload folder
    /// (LocalApplicationData/JaldaTec/payloads/ifc-worker/1.1.0), under the name it looks for:
    /// the worker's apphost as jaldatec-ifc-worker.exe beside IfcWorker.dll and its libraries.
    /// </summary>
    public static void InstallWorkerPayload()
    {
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JaldaTec", "payloads", "ifc-worker", "1.1.0");
        Directory.CreateDirectory(target);
        var source = AppContext.BaseDirectory;
        foreach (var name in new[] { "IfcWorker.dll", "IfcWorker.runtimeconfig.json", "Xbim.dll" }
                     .Concat(Directory.EnumerateFiles(source, "Microsoft.Extensions.*.dll").Select(Path.GetFileName)))
            File.Copy(Path.Combine(source, name!), Path.Combine(target, name!), overwrite: true);
        File.Copy(Path.Combine(source, OperatingSystem.IsWindows() ? "IfcWorker.exe" : "IfcWorker"),
            Path.Combine(target, "jaldatec-ifc-worker.exe"), overwrite: true);
    }
}
