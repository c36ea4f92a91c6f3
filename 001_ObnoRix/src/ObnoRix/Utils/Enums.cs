/*
 * Plain value sets for arc chaining, flatten and sheet messages, bend rules, placement and
 * material, each with explicit values starting at zero.
 */
namespace ObnoRix.Utils
{
    public enum ArcChainMode
    {
        Fast = 0,
        Optimal = 1,
        OptimalPolish = 2,
    }

    /// <summary>
    /// FlattenMessageLevel and SheetMessageLevel share names and values 0 to 2 but are separate
    /// types, so converting between them needs a cast.
    /// </summary>
    public enum FlattenMessageLevel
    {
        Remark = 0,
        Warning = 1,
        Error = 2,
    }

    public enum SheetBendRule
    {
        Din6935 = 0,
        KFactor = 1,
        Kegaki = 2,
        Profile = 3,
        Allowance = 4,
        Deduction = 5,
    }

    public enum SheetMessageLevel
    {
        Remark = 0,
        Warning = 1,
        Error = 2,
    }

    public enum SheetPlacement
    {
        Corner = 0,
        MinimumBox = 1,
        Grain = 2,
        InPlace = 3,
    }

    /// <summary>
    /// Material codes of the kegaki table (Sheet Metal Unfold's Material input); 0 = none.
    /// </summary>
    public enum SheetMaterial
    {
        None = 0,
        Aluminum = 1,
        SUS = 2,
        ST = 3,
        Copper = 4,
    }
}
