// Stand-in for the Rhino SDK (RhinoCommon): File3dm, a .3dm model held in memory (the openNURBS file format is not written here).
using System.Collections;
using Rhino.Geometry;

namespace Rhino.FileIO;

/// <summary>
/// A model with its objects and settings. Write keeps a copy of the model in this process under the
/// file's full path and writes a short marker file; Read gives that copy back, or null for a file
/// this process did not write (there is no .3dm reader here).
/// </summary>
public class File3dm : IDisposable
{
    private static readonly Dictionary<string, File3dm> written = new Dictionary<string, File3dm>(StringComparer.Ordinal);

    public File3dmObjectTable Objects { get; private set; } = new File3dmObjectTable();
    public File3dmSettings Settings { get; private set; } = new File3dmSettings();

    public bool Write(string path, int version)
    {
        try
        {
            string full = Path.GetFullPath(path);
            File.WriteAllText(full, $"Rhino stand-in model ({Objects.Count} objects), kept in memory by the process that wrote it.\n");
            lock (written) written[full] = Copy();
            return true;
        }
        catch (Exception) { return false; }
    }

    public static File3dm Read(string path)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full)) return null;
        lock (written) return written.TryGetValue(full, out var model) ? model.Copy() : null;
    }

    private File3dm Copy()
    {
        var copy = new File3dm { Settings = new File3dmSettings { ModelUnitSystem = Settings.ModelUnitSystem } };
        foreach (var obj in Objects) copy.Objects.Add(obj.Geometry);
        return copy;
    }

    public void Dispose() { }
}

public class File3dmSettings
{
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
}

public class File3dmObject
{
    internal File3dmObject(GeometryBase geometry) { Geometry = geometry; }
    public GeometryBase Geometry { get; }
}

public class File3dmObjectTable : IEnumerable<File3dmObject>
{
    private readonly List<File3dmObject> objects = new List<File3dmObject>();

    public int Count => objects.Count;

    public Guid AddBrep(Brep brep) => Add(brep);

    internal Guid Add(GeometryBase geometry)
    {
        if (geometry == null || !geometry.IsValid) return Guid.Empty;
        objects.Add(new File3dmObject(geometry.Duplicate()));
        return Guid.NewGuid();
    }

    public IEnumerator<File3dmObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
