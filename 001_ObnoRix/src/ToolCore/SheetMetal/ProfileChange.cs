namespace ToolCore.SheetMetal;

/// <summary>One field that differs between two profiles: its path and the values before and after.</summary>
public sealed record ProfileChange(ProfileChangeKind Kind, string Path, string Before, string After);
