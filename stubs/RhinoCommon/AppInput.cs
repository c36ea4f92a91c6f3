// Stand-in for the Rhino SDK (RhinoCommon): Rhino.Input (the plug-in imports it; there is no user here).
namespace Rhino.Input;

public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Point = 6, Object = 12 }
