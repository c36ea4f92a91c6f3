// Stand-in for the Rhino SDK (RhinoCommon): Rhino.Render (the plug-in imports it; nothing is rendered here).
namespace Rhino.Render;

/// <summary>Base of render materials, environments and textures (none are made here).</summary>
public abstract class RenderContent { }
