/*
 * Declares two export data holders. One is a record pairing a file name with its numbered items,
 * content and an optional block flag. The other is a mutable outcome collecting produced files,
 * log lines and a failure count.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Numerics;
using ObnoRix.Helps;
using ObnoRix.Utils;
using RTColor = System.Drawing.Color;

namespace ObnoRix.GH
{
    internal sealed record NumberedCombinedFile(
        string Name,
        NumberedExportItem[] Items,
        string Content,
        bool AsBlock = false);

    internal sealed class NumberedExportOutcome
    {
        public List<string> Files { get; } = new();
        public List<string> Log { get; } = new();
        public int Failed { get; set; }
    }
}
