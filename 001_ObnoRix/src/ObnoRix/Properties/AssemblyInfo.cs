using System.Runtime.CompilerServices;

// The tests call the plug-in's internal engines directly.
[assembly: InternalsVisibleTo("ObnoRix.Tests")]
