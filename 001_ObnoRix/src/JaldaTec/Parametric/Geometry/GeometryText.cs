using System;

namespace JaldaTec.Parametric.Geometry
{
    // Kernel-side message text passes through here. The host swaps Translate for its own translator;
    // by default the text is returned unchanged.
    public static class GeometryText
    {
        /// <summary>
        /// Every kernel message goes through whatever Translate holds at the time of the call.
        /// </summary>
        public static string L(string vi) => Translate(vi);

        public static Func<string, string> Translate { get; set; } = s => s;
    }
}
