// Stand-in for the Rhino SDK (RhinoCommon): RhinoApp (the host application) and UnitSystem.
namespace Rhino;

/// <summary>The host application: no UI thread and no command line here.</summary>
public static class RhinoApp
{
    /// <summary>Runs the delegate directly (there is no separate UI thread here); its own exception is thrown as is.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
        try { method.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    public static void WriteLine(string message) => Console.WriteLine(message);

    /// <summary>No main window here.</summary>
    public static IntPtr MainWindowHandle() => IntPtr.Zero;

    /// <summary>No other plug-ins are loaded here.</summary>
    public static object GetPlugInObject(Guid pluginId) => null;

    /// <summary>There is no command line to run a script on: the script is not run.</summary>
    public static bool RunScript(string script, bool echo) => false;
}

public enum UnitSystem
{
    None = 0,
    Millimeters = 2,
    Meters = 4,
}
