namespace JaldaTec.Fab;

/// <summary>DXF dialect written by <see cref="DxfR12Writer"/>; R12 is the default.</summary>
public enum DxfVersion
{
    R12 = 0,
    R2000 = 1,
}

/// <summary>What a flat-pattern entity is, so a layer preset can name its layer and colour.</summary>
public enum DxfRole
{
    Cut,
    Hole,
    BendUp,
    BendDown,
    Etch,
    Text,
    Form,
}
