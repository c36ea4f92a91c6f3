/*
 * Four values, 0 to 3. AsIs and None alias Original, StockSequential aliases StockInOrder, and
 * StockSmart aliases StockOptimized.
 */
namespace ObnoRix.GH
{
    internal enum NumberedLayoutMode
    {
        Original = 0,
        AsIs = Original,
        None = Original,
        Rows = 1,
        StockInOrder = 2,
        StockSequential = StockInOrder,
        StockOptimized = 3,
        StockSmart = StockOptimized,
    }
}
