// Stand-in for the Rhino SDK (RhinoCommon): Rhino.Input.Custom (the plug-in imports it; there is no user here).
namespace Rhino.Input.Custom;

/// <summary>Asks the user for a point: there is no user here, so the request is cancelled.</summary>
public class GetPoint
{
    public Rhino.Input.GetResult Get() => Rhino.Input.GetResult.Cancel;
}
