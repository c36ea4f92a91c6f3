
namespace ToolCore.Blank;

/// <summary>One triangle of the blank: its strain and where that strain sits on the FLD.</summary>
public struct BlankElement
{
    public ElementStrain Strain;
    public FormingCheck Check;
}
