namespace JaldaTec.Kernel.Standards;

/// <summary>ISO 273 clearance-hole series (fine / medium / coarse).</summary>
public enum HoleFit
{
    Fine = 0,
    Normal = 1,
    Coarse = 2,
}
