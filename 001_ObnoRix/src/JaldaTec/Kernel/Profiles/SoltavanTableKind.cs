namespace JaldaTec.Kernel.Profiles;

/// <summary>Which Soltavan bend table a <see cref="SoltavanRow"/> comes from.</summary>
public enum SoltavanTableKind
{
    AL,
    CuBs,
    ST,
    SUS,
    Thin,
    VGroove,
    BackGroove,
    Embossed101,
    Embossed102,
}
