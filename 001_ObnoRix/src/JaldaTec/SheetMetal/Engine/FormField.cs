/*
 * Describes one input of a data-driven form: its kind, name, label, unit, group and current value
 * as text, optional, reference and length flags, and a list of choices.
 */
using System.Collections.Generic;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>One input field of a data-driven form.</summary>
public sealed class FormField
{
    public FieldKind Kind { get; set; }
    public bool Optional { get; set; }
    public bool IsReference { get; set; }
    public bool IsLength { get; set; }
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    public List<string> Choices { get; } = new List<string>();
    public string Value { get; set; } = "";
    public string Group { get; set; } = "";
}
