namespace ToolCore.Blank
{
    /// <summary>Outcome of <see cref="AdaptiveBlankRetry.RunIfNeeded"/>: the preparation, blank and policy in use.</summary>
    public sealed class AdaptiveBlankRetryResult
    {
        public bool Attempted;
        public string Failure = "";
        public MeshPipelineResult Prepared;
        public BlankResult Blank;
        public MeshPolicy Policy;
    }
}
