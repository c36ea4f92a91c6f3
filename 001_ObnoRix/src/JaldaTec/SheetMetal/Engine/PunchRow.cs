namespace JaldaTec.SheetMetal.Engine
{
    /// <summary>1 hàng bảng punch: vị trí trên phẳng, góc và tên dụng cụ.</summary>
    public sealed class PunchRow
    {
        /// <summary>
        /// A punch row holds placement on the flat pattern; X and Y are flat coordinates and the
        /// angle is in degrees.
        /// </summary>
        public string PunchId { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double AngleDeg { get; set; }
        public string ToolName { get; set; } = "";
    }
}
