// Stand-in for the Rhino SDK (RhinoCommon): CommonObject, the base of geometry and document data.
namespace Rhino.Runtime;

public abstract class CommonObject : IDisposable
{
    private Rhino.Collections.ArchivableDictionary userDictionary;

    public virtual bool IsValid => true;
    public bool Disposed { get; private set; }
    public Rhino.Collections.ArchivableDictionary UserDictionary => userDictionary ??= new Rhino.Collections.ArchivableDictionary();

    public void Dispose()
    {
        Disposed = true;
        GC.SuppressFinalize(this);
    }

    // Copies the user data that Rhino carries along on Duplicate.
    protected void CopyUserDataFrom(CommonObject source)
    {
        if (source.userDictionary != null) userDictionary = source.userDictionary.Clone();
    }
}
