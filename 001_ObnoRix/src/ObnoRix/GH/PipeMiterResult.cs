/*
 * Holds the engine's output lists: mitered pipes, cutter surfaces and log lines, each starting
 * empty.
 */
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;

namespace ObnoRix.GH;

internal sealed class PipeMiterResult
{
    public List<Brep> Pipes { get; } = [];
    public List<Surface> Cutters { get; } = [];
    public List<string> Log { get; } = [];
}
