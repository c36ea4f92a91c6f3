namespace JaldaTec.SheetMetal.Engine;

/// <summary>How a form tool shows in the flat pattern: outline, outline plus UNSEEN lines, or not at all.</summary>
public enum FormFlatVisibility
{
    Visible = 0,
    Unseen = 1,
    Off = 2,
}

public enum FieldKind
{
    Number,
    Integer,
    Text,
    Toggle,
    Choice,
}

public enum FeatureStatus
{
    Ok,
    Warning,
    Error,
    Suppressed,
    RolledBack,
}
