namespace BelbeVan.GH
{
    /// <summary>
    /// Layout modes for numbered parts.
    /// </summary>
    internal enum NumberedLayoutMode
    {
        Original = 0,
        Rows = 1,
        StockInOrder = 2,
        StockOptimized = 3,
    }
}
