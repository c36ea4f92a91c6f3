// Stand-in for the Rhino SDK (RhinoCommon): Rhino.UI (the plug-in imports it; no UI is shown here).
namespace Rhino.UI;

/// <summary>Rhino's dialogs; none are shown here.</summary>
public static class Dialogs { }
