namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>Default values of SM Part and the source name the unfold writes on its patterns.</summary>
    public static class SmConstants
    {
        public const string PartRevisionDefault = "A";
        public const int PartQuantityDefault = 1;
        /// <summary>0 = thickness not entered: taken from the pattern.</summary>
        public const double PartThicknessUnsetMm = 0.0;
        /// <summary>Absolute floor of the thickness mismatch check (mm).</summary>
        public const double PartThicknessMismatchAbsoluteMm = 1e-6;
        /// <summary>The Source that SmPatternBuilder.FromUnfold writes on a pattern.</summary>
        public const string UnfoldPatternSource = "Sheet Metal Unfold";
    }

    /// <summary>Material catalog defaults.</summary>
    public static class SmCatalog
    {
        /// <summary>Material code SM Material looks up when Code is not wired.</summary>
        public const string FallbackMaterialId = "SUS304";
    }
}
