
namespace ToolCore.Blank;

/// <summary>Result of testing one principal strain against the Forming Limit Diagram.</summary>
public struct FormingCheck
{
    public FormingZone Zone;
    /// <summary>
    /// Major strain limit read from the curve at the tested minor strain.
    /// </summary>
    public double LimitMajor;              // the limit the test ran against
    /// <summary>
    /// The sign tells which side of the limit the strain lies on.
    /// </summary>
    public double Margin;                  // distance to the limit
    public double Thinning;                // thickness reduction
    /// <summary>
    /// Meant for people to read; do not branch on this text, use Zone.
    /// </summary>
    public string Reason;                  // plain-language statement of what was observed
}
