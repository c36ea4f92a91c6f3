using System.Collections.Generic;
using System.Linq;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Recognition;

/// <summary>One recognition diagnostic: level, code and text.</summary>
public sealed class RecognizeMessage
{
    public RecognizeMessage(MessageLevel level, string code, string text)
    {
        Level = level;
        Code = code;
        Text = text;
    }

    public MessageLevel Level { get; }
    public string Code { get; }
    public string Text { get; }

    public override string ToString() => Level + " " + Code + ": " + Text;
}

/// <summary>Result = screening messages + recognized sheet + feature. Expected failure goes to Messages, no exception.</summary>
public sealed class RecognizeResult
{
    //Warnings coexist with a successful structure, so level filtering belongs to the reader.
    public bool Ok => Feature != null && Messages.All(m => m.Level != MessageLevel.Error);

    public RecognizeResult() { }

    internal void Error(string code, string text) => Messages.Add(new RecognizeMessage(MessageLevel.Error, code, text));
    internal void Warn(string code, string text) => Messages.Add(new RecognizeMessage(MessageLevel.Warning, code, text));
    internal void Info(string code, string text) => Messages.Add(new RecognizeMessage(MessageLevel.Info, code, text));

    /// <summary>Message stream (warnings &amp; info coexist with Ok).</summary>
    public List<RecognizeMessage> Messages { get; } = new List<RecognizeMessage>();

    /// <summary>
    /// NaN until a thickness is found; callers test with double.IsNaN, not equality.
    /// </summary>
    public double Thickness { get; set; } = double.NaN;

    //Face index -> panel index.
    public Dictionary<int, int> FaceToPanel { get; } = new Dictionary<int, int>();

    /// <summary>The recognized sheet metal feature.</summary>
    public JaldaTec.SheetMetal.Features.ImportedSheetFeature Feature { get; set; }

    /// <summary>Reference radius of this engine's native "sharp" bend.</summary>
    public double DefaultRadius { get; set; }
}

/// <summary>
/// Recognition switches consumed by the engine.
/// </summary>
public sealed class RecognizeOptions
{
    /// <summary>
    /// When on, faces whose thickness differs from the sheet's beyond <see cref="Tolerance"/> may be accepted as rip cut faces.
    /// </summary>
    public bool AutoRip { get; set; }

    /// <summary>
    /// Caller-supplied radius for bends recognized as sharp.
    /// </summary>
    public double SharpRadius { get; set; }

    /// <summary>
    /// Face indices the user marked as rip faces.
    /// </summary>
    public List<int> RipEdges { get; set; } = new List<int>();

    /// <summary>Rip gap (length units).</summary>
    public double RipGap { get; set; } = 0.1;

    /// <summary>Linear tolerance.</summary>
    public double Tolerance { get; set; } = 0.01;

    /// <summary>Sheet thickness; NaN when not given.</summary>
    public double Thickness { get; set; } = double.NaN;

    /// <summary>
    /// Index of the face used directly as the anchor; negative means automatic selection.
    /// </summary>
    public int FixedFace { get; set; } = -1;
}
