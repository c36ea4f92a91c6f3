namespace JaldaTec.Kernel.Bending;

/// <summary>
/// Quick allowance mode of <see cref="BendAllowanceSpec"/>. <c>None</c> (= <c>Unknown</c>) means no
/// quick mode: the bend is resolved from the shop profile.
/// </summary>
public enum QuickAllowanceType
{
    None = 0,
    Unknown = None,
    KFactor = 1,
    BendAllowance = 2,
    BendDeduction = 3,
    LookupYr = 4,
}
