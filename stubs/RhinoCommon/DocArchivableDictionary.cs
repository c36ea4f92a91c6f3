// Stand-in for the Rhino SDK (RhinoCommon): ArchivableDictionary, the user-data dictionary (a real dictionary).
namespace Rhino.Collections;

public class ArchivableDictionary
{
    private readonly Dictionary<string, object> items = new Dictionary<string, object>();

    public int Count => items.Count;

    public bool Set(string key, int val) { items[key] = val; return true; }
    public bool Set(string key, double val) { items[key] = val; return true; }
    public bool Set(string key, string val) { items[key] = val; return true; }
    public bool Set(string key, ArchivableDictionary val) { items[key] = val; return true; }

    public bool TryGetDouble(string key, out double value)
    {
        // Rhino reads a stored double only (an int entry is not a double).
        if (items.TryGetValue(key, out var o) && o is double d) { value = d; return true; }
        value = 0;
        return false;
    }

    public bool TryGetString(string key, out string value)
    {
        if (items.TryGetValue(key, out var o) && o is string s) { value = s; return true; }
        value = null;
        return false;
    }

    public bool TryGetDictionary(string key, out ArchivableDictionary value)
    {
        if (items.TryGetValue(key, out var o) && o is ArchivableDictionary d) { value = d; return true; }
        value = null;
        return false;
    }

    /// <summary>Deep copy: nested dictionaries are copied too.</summary>
    public ArchivableDictionary Clone()
    {
        var copy = new ArchivableDictionary();
        foreach (var kv in items)
            copy.items[kv.Key] = kv.Value is ArchivableDictionary d ? d.Clone() : kv.Value;
        return copy;
    }
}
