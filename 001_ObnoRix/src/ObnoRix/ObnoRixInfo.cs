/*
 * Describes the plugin assembly to Grasshopper by overriding GH_AssemblyInfo: name, icon,
 * description, identifier, author and version.
 */
using System;
using Grasshopper.Kernel;
using ObnoRix.Helps;

namespace ObnoRix
{
    public class ObnoRixInfo : GH_AssemblyInfo
    {
        public override string Name => "ObnoRix";
        public override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("gh");
        public override string Description => "Professional geometry, fabrication and IFC tools for Grasshopper.";
        public override Guid Id => new Guid("3c6f427b-0ac0-474a-a7c5-fa0376a6bd01");
        public override string AuthorName => "Jordan Example";
        public override string AuthorContact => "https://licensing.example";
        public override string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    }
}
