/*
 * Collects drawing entities in memory and turns them into DXF text only when Build is called. Each
 * drawing call cleans and registers its layer name, widens a running bounding box through Touch,
 * and appends an Ent record. Build picks BuildR12 or BuildR2000 by Version, and both read the same
 * layer, linetype, extents and entity state. Both builders also change that state: they add layer
 * "0" and reset empty extents to zero. The R2000 path numbers every object with sequential
 * hexadecimal handles while writing the body, then writes the header last so $HANDSEED can hold
 * the next unused handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JaldaTec.Fab;

/// <summary>
/// <para>
/// DXF writer emitting an R12 (AC1009) document by default: LINE / CIRCLE / ARC / 2D POLYLINE /
/// TEXT on named layers. R12 is the most forgiving dialect and opens anywhere.
/// </para>
/// <para>
/// With <see cref="DxfVersion.R2000"/> a full R2000 document is written instead:
/// CLASSES, the minimal TABLES (VPORT / LTYPE / LAYER / STYLE / VIEW / UCS / APPID / DIMSTYLE /
/// BLOCK_RECORD) set with handles, empty BLOCKS, ENTITIES whose common codes are
/// 5 / 330 / 100-AcDbEntity / 8, and the OBJECTS owner-dictionary chain. Polylines become
/// LWPOLYLINE records (AcDbEntity + AcDbPolyline) with bulge code 42.
/// </para>
/// </summary>
public sealed class DxfR12Writer
{
    /// <summary>
    /// Entities are written in the order they were added, in both dialects.
    /// </summary>
    private readonly List<Ent> _entities = new List<Ent>();
    /// <summary>
    /// Maps a cleaned layer name to its colour index. Layers come in through Layer, through
    /// Register when an entity names an unknown layer, and as "0", which the builders add.
    /// </summary>
    private readonly Dictionary<string, int> _layers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only layers given a known linetype have an entry here; a layer without one is written as
    /// continuous.
    /// </summary>
    private readonly Dictionary<string, string> _layerLinetypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Sentinel extents: min stays above max until the first Touch, and the builders use that test
    /// to spot an empty drawing.
    /// </summary>
    private double _minX = double.MaxValue, _minY = double.MaxValue, _maxX = double.MinValue, _maxY = double.MinValue;

    public DxfR12Writer(DxfVersion version = DxfVersion.R12) => Version = version;

    public DxfVersion Version { get; }

    public int EntityCount => _entities.Count;

    /// <summary>Register layer + its AutoCAD colour index (non-positive values fall back to 7).</summary>
    public void Layer(string name, int aci)
    {
        // Calling this again overwrites the colour and leaves any linetype in place. For example,
        // Layer("cut", 0) stores "CUT" with colour 7.
        _layers[Clean(name)] = aci <= 0 ? 7 : aci;
    }

    /// <summary>
    /// Layer with an ISO 128-2 line type (Part A convention) — HIDDEN for hidden lines, CENTER for
    /// axes / bend centre lines, PHANTOM for developed references. Unknown names fall back to
    /// CONTINUOUS.
    /// </summary>
    public void Layer(string name, int aci, string linetype)
    {
        Layer(name, aci);
        // A null or padded name is trimmed and upper-cased, so " hidden " matches HIDDEN. Null
        // becomes "", which matches no entry and so clears the layer's linetype.
        string lt = (linetype ?? "").Trim().ToUpperInvariant();
        if (Linetypes.ContainsKey(lt)) _layerLinetypes[Clean(name)] = lt;
        else _layerLinetypes.Remove(Clean(name));
    }

    /// <summary>
    /// The layer must already be a cleaned key. The fallback is passed in because R12 names its
    /// solid record "CONTINUOUS" and R2000 names it "Continuous", and the layer must point at
    /// whichever name that dialect writes.
    /// </summary>
    private string LinetypeOf(string layer, string continuous)
        => _layerLinetypes.TryGetValue(layer, out var lt) ? lt : continuous;

    /// <summary>
    /// Gives the distinct linetypes that layers actually use, sorted by ordinal order so the LTYPE
    /// table is the same on every run; its count feeds the table's code 70.
    /// </summary>
    private List<string> UsedLinetypes()
    {
        var list = new List<string>();
        foreach (var lt in _layerLinetypes.Values) if (!list.Contains(lt)) list.Add(lt);
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    public void Line(string layer, double x1, double y1, double x2, double y2)
    {
        Touch(x1, y1); Touch(x2, y2);
        _entities.Add(new Ent(EntKind.Line, Register(layer)) { X = x1, Y = y1, X2 = x2, Y2 = y2 });
    }

    public void Circle(string layer, double cx, double cy, double r)
    {
        // Extents come from the circle's bounding square.
        Touch(cx - r, cy - r); Touch(cx + r, cy + r);
        _entities.Add(new Ent(EntKind.Circle, Register(layer)) { X = cx, Y = cy, R = r });
    }

    /// <summary>Arc, angles in degrees counter-clockwise from +X per the DXF convention.</summary>
    public void Arc(string layer, double cx, double cy, double r, double startDeg, double endDeg)
    {
        // Extents use the full circle's square, even when the arc covers only part of it.
        Touch(cx - r, cy - r); Touch(cx + r, cy + r);
        // Angles are kept in [0, 360). For example, -90 becomes 270, 450 becomes 90 and 360
        // becomes 0.
        _entities.Add(new Ent(EntKind.Arc, Register(layer))
        {
            X = cx,
            Y = cy,
            R = r,
            A0 = NormalizeDeg(startDeg),
            A1 = NormalizeDeg(endDeg)
        });
    }

    /// <summary>2D polyline with optional per-vertex bulge (arc segment factor, tan(θ/4)).</summary>
    public void Polyline(string layer, IReadOnlyList<(double x, double y, double bulge)> vertices, bool closed)
    {
        // Fewer than two vertices adds nothing, and the method returns before the layer is
        // registered.
        if (vertices == null || vertices.Count < 2) return;
        string l = Register(layer);
        // The vertices are copied into the writer's own array, so later changes to the caller's
        // list do not reach the output.
        var v = new (double x, double y, double bulge)[vertices.Count];
        for (int i = 0; i < v.Length; i++)
        {
            v[i] = vertices[i];
            // Only vertex positions feed the extents; the bulge does not.
            Touch(v[i].x, v[i].y);
        }
        _entities.Add(new Ent(EntKind.Polyline, l) { Vertices = v, Closed = closed });
    }

    /// <summary>Single-line TEXT, rotation in degrees CCW. ASCII only — non-ASCII goes out as \U+XXXX escapes.</summary>
    public void Text(string layer, double x, double y, double height, string text, double rotationDeg = 0)
        => Text(layer, x, y, height, text, rotationDeg, 0, 0);

    /// <summary>
    /// Aligned TEXT. DXF alignment codes 72 (horizontal) / 73 (vertical) snap the text to its (x, y)
    /// insertion point so it centres on that point rather than starting at its left edge — otherwise a
    /// centred number would be offset and overlap anything placed next to it. Horizontal: 0 left, 1
    /// centre, 2 right. Vertical: 0 baseline, 1 bottom, 2 middle, 3 top.
    /// </summary>
    public void Text(string layer, double x, double y, double height, string text, double rotationDeg,
        int horizontal, int vertical)
    {
        // Only the insertion point feeds the extents, not the text's size.
        Touch(x, y);
        _entities.Add(new Ent(EntKind.Text, Register(layer))
        {
            X = x,
            Y = y,
            R = height,
            A0 = rotationDeg,
            Str = EncodeText(text),
            AlignH = Math.Max(0, Math.Min(2, horizontal)),
            AlignV = Math.Max(0, Math.Min(3, vertical))
        });
    }

    public string Build() => Version == DxfVersion.R2000 ? BuildR2000() : BuildR12();

    /// <summary>
    /// The text is written as ASCII. EncodeText and Clean keep text and layer names inside ASCII.
    /// </summary>
    public void Save(string path) => File.WriteAllText(path, Build(), Encoding.ASCII);

    // Line types available to layers. Dash pattern: positive = drawn length, negative = gap.
    private static readonly Dictionary<string, (string desc, double[] pattern)> Linetypes
        = new Dictionary<string, (string, double[])>(StringComparer.OrdinalIgnoreCase)
        {
            // Total gives the pattern lengths: HIDDEN 3 + 1.5 = 4.5, CENTER 12 + 3 + 2 + 3 = 20,
            // PHANTOM 12 + 3 + 2 + 3 + 2 + 3 = 25.
            ["HIDDEN"] = ("Hidden __ __ __", new double[] { 3.0, -1.5 }),
            ["CENTER"] = ("Center ____ _ ____", new[] { 12.0, -3.0, 2.0, -3.0 }),
            ["PHANTOM"] = ("Phantom ____ _ _ ____", new[] { 12.0, -3.0, 2.0, -3.0, 2.0, -3.0 })
        };

    private string BuildR12()
    {
        var sb = new StringBuilder();
        // An empty drawing gets zero extents. The fields are overwritten, so later Touch calls
        // start from 0 and not from the sentinels.
        if (_minX > _maxX) { _minX = _minY = 0; _maxX = _maxY = 0; }

        // Every group code and every value sits on its own CRLF-terminated line.
        sb.Append("0\r\nSECTION\r\n2\r\nHEADER\r\n");
        sb.Append("9\r\n$ACADVER\r\n1\r\nAC1009\r\n");
        sb.Append("9\r\n$EXTMIN\r\n"); Pair(sb, 10, _minX); Pair(sb, 20, _minY); Pair(sb, 30, 0);
        sb.Append("9\r\n$EXTMAX\r\n"); Pair(sb, 10, _maxX); Pair(sb, 20, _maxY); Pair(sb, 30, 0);
        sb.Append("0\r\nENDSEC\r\n");

        sb.Append("0\r\nSECTION\r\n2\r\nTABLES\r\n");
        var usedLt = UsedLinetypes();
        // The count is one more than the used linetypes, because CONTINUOUS is always written.
        sb.Append("0\r\nTABLE\r\n2\r\nLTYPE\r\n70\r\n").Append(1 + usedLt.Count).Append("\r\n");
        // The solid record has alignment 65, zero dash elements and a total length of 0.
        sb.Append("0\r\nLTYPE\r\n2\r\nCONTINUOUS\r\n70\r\n0\r\n3\r\nSolid line\r\n72\r\n65\r\n73\r\n0\r\n40\r\n0.0\r\n");
        foreach (var n in usedLt)
        {
            var (desc, pat) = Linetypes[n];
            sb.Append("0\r\nLTYPE\r\n2\r\n").Append(n).Append("\r\n70\r\n0\r\n3\r\n").Append(desc)
                .Append("\r\n72\r\n65\r\n");
            // Writes the element count, total length, then one code 49 per element. For HIDDEN
            // that is 73 = 2, 40 = 4.5, then 49 = 3.0 and 49 = -1.5.
            Pair(sb, 73, pat.Length);
            Pair(sb, 40, Total(pat));
            foreach (double element in pat) Pair(sb, 49, element);
        }
        sb.Append("0\r\nENDTAB\r\n");
        // Layer "0" is added before the count is written, so the count includes it.
        if (!_layers.ContainsKey("0")) _layers["0"] = 7;
        sb.Append("0\r\nTABLE\r\n2\r\nLAYER\r\n70\r\n").Append(_layers.Count).Append("\r\n");
        foreach (var kv in _layers)
            sb.Append("0\r\nLAYER\r\n2\r\n").Append(kv.Key).Append("\r\n70\r\n0\r\n62\r\n")
                .Append(kv.Value).Append("\r\n6\r\n").Append(LinetypeOf(kv.Key, "CONTINUOUS")).Append("\r\n");
        sb.Append("0\r\nENDTAB\r\n0\r\nENDSEC\r\n");

        sb.Append("0\r\nSECTION\r\n2\r\nENTITIES\r\n");
        foreach (var e in _entities) WriteR12(sb, e);
        sb.Append("0\r\nENDSEC\r\n0\r\nEOF\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// R12 entities carry only type and layer as common codes, with no handles or subclass markers.
    /// </summary>
    private static void WriteR12(StringBuilder sb, Ent e)
    {
        switch (e.Kind)
        {
            case EntKind.Line:
                Begin(sb, "LINE", e.Layer);
                Pair(sb, 10, e.X); Pair(sb, 20, e.Y); Pair(sb, 30, 0);
                Pair(sb, 11, e.X2); Pair(sb, 21, e.Y2); Pair(sb, 31, 0);
                break;
            case EntKind.Circle:
                Begin(sb, "CIRCLE", e.Layer);
                Pair(sb, 10, e.X); Pair(sb, 20, e.Y); Pair(sb, 30, 0); Pair(sb, 40, e.R);
                break;
            case EntKind.Arc:
                Begin(sb, "ARC", e.Layer);
                Pair(sb, 10, e.X); Pair(sb, 20, e.Y); Pair(sb, 30, 0); Pair(sb, 40, e.R);
                Pair(sb, 50, e.A0); Pair(sb, 51, e.A1);
                break;
            case EntKind.Polyline:
                Begin(sb, "POLYLINE", e.Layer);
                // Code 66 = 1 says VERTEX records follow, and the 10/20/30 point is a zero
                // placeholder. Code 70 = 1 closes the polyline.
                Pair(sb, 66, 1);
                Pair(sb, 10, 0); Pair(sb, 20, 0); Pair(sb, 30, 0);
                Pair(sb, 70, e.Closed ? 1 : 0);
                foreach (var v in e.Vertices!)
                {
                    // Each VERTEX and the closing SEQEND repeat the polyline's layer.
                    sb.Append("0\r\nVERTEX\r\n8\r\n").Append(e.Layer).Append("\r\n");
                    Pair(sb, 10, v.x); Pair(sb, 20, v.y); Pair(sb, 30, 0);
                    // A bulge of about zero is left out, which DXF reads as a straight segment.
                    if (Math.Abs(v.bulge) > 1e-12) Pair(sb, 42, v.bulge);
                }
                sb.Append("0\r\nSEQEND\r\n8\r\n").Append(e.Layer).Append("\r\n");
                break;
            case EntKind.Text:
                Begin(sb, "TEXT", e.Layer);
                Pair(sb, 10, e.X); Pair(sb, 20, e.Y); Pair(sb, 30, 0);
                Pair(sb, 40, e.R);
                sb.Append("1\r\n").Append(e.Str!).Append("\r\n");
                // A rotation of about zero is left out.
                if (Math.Abs(e.A0) > 1e-9) Pair(sb, 50, e.A0);
                // With any non-default alignment, the insertion point is repeated as the alignment
                // point 11/21/31, between codes 72 and 73.
                if (e.AlignH != 0 || e.AlignV != 0)
                {
                    Pair(sb, 72, e.AlignH);
                    Pair(sb, 11, e.X); Pair(sb, 21, e.Y); Pair(sb, 31, 0);
                    Pair(sb, 73, e.AlignV);
                }
                break;
        }
    }

    private static void Begin(StringBuilder sb, string type, string layer)
        => sb.Append("0\r\n").Append(type).Append("\r\n8\r\n").Append(layer).Append("\r\n");

    // ========================================================
    //  R2000 (AC1015) document.
    // ========================================================
    private string BuildR2000()
    {
        if (_minX > _maxX) { _minX = _minY = 0; _maxX = _maxY = 0; }
        if (!_layers.ContainsKey("0")) _layers["0"] = 7;

        // The handle counter starts at 1 and each H() call uses up the next number, written in
        // upper-case hex. The order of calls therefore decides every handle: the four dictionary
        // handles on the next lines are 1, 2, 3 and 4.
        int hCount = 1;
        string H() => (hCount++).ToString("X", CultureInfo.InvariantCulture);

        // The body is built first because the header's $HANDSEED needs the last handle, and that
        // is only known once every other H() call has run.
        var objs = new StringBuilder();
        // These handles are reserved up front so layer records (code 390) can point at the
        // placeholder before the OBJECTS section that defines it is written.
        string hRootDict = H(), hGroupDict = H(), hPlotDict = H(), hPlaceholder = H();
        objs.Append("0\r\nSECTION\r\n2\r\nCLASSES\r\n");
        ClassDef(objs, "ACDBDICTIONARYWDFLT", "AcDbDictionaryWithDefault");
        ClassDef(objs, "ACDBPLACEHOLDER", "AcDbPlaceHolder");
        objs.Append("0\r\nENDSEC\r\n");

        objs.Append("0\r\nSECTION\r\n2\r\nTABLES\r\n");
        string hVports = H();
        TableHead(objs, "VPORT", hVports, 1);
        double spanX = _maxX - _minX;
        // The view height is the larger of the Y span and the X span divided by the 1.5 aspect,
        // plus 10%. For example, extents 300 by 100 give max(100, 200) * 1.1 = 220.
        double spanY = Math.Max(_maxY - _minY, spanX / 1.5) * 1.1;
        // Written as a negated test so a NaN height falls back to 100 along with zero.
        if (!(spanY > 0)) spanY = 100;
        Rec(objs, "VPORT", H(), hVports, "AcDbViewportTableRecord");
        Tag(objs, 2, "*Active");
        Pair(objs, 70, 0);
        Pair(objs, 10, 0.0); Pair(objs, 20, 0.0);
        Pair(objs, 11, 1.0); Pair(objs, 21, 1.0);
        Pair(objs, 12, (_minX + _maxX) / 2); Pair(objs, 22, (_minY + _maxY) / 2); // view centre
        Pair(objs, 13, 0.0); Pair(objs, 23, 0.0);     // snap base
        Pair(objs, 14, 10.0); Pair(objs, 24, 10.0);   // snap spacing
        Pair(objs, 15, 10.0); Pair(objs, 25, 10.0);   // grid spacing
        Pair(objs, 16, 0.0); Pair(objs, 26, 0.0); Pair(objs, 36, 1.0); // view direction
        Pair(objs, 17, 0.0); Pair(objs, 27, 0.0); Pair(objs, 37, 0.0); // target
        Pair(objs, 40, spanY);   // view height
        Pair(objs, 41, 1.5);     // aspect
        Pair(objs, 42, 50.0);    // lens
        Pair(objs, 43, 0.0); Pair(objs, 44, 0.0);
        Pair(objs, 50, 0.0); Pair(objs, 51, 0.0);
        Pair(objs, 71, 0);
        Pair(objs, 72, 100);
        Pair(objs, 73, 1);   // UCSICON
        Pair(objs, 74, 3);   // UCSICON at origin
        Pair(objs, 75, 0); Pair(objs, 76, 0); Pair(objs, 77, 0); Pair(objs, 78, 0);
        TableEnd(objs);

        string hLtypes = H();
        var usedLt = UsedLinetypes();
        // Three fixed records plus each used linetype.
        TableHead(objs, "LTYPE", hLtypes, 3 + usedLt.Count);
        // ByBlock, ByLayer and Continuous are always present; the first two get an empty
        // description.
        foreach (var ctl in new[] { ("ByBlock", ""), ("ByLayer", ""), ("Continuous", "Solid line") })
        {
            Rec(objs, "LTYPE", H(), hLtypes, "AcDbLinetypeTableRecord");
            Tag(objs, 2, ctl.Item1);
            Pair(objs, 70, 0);
            Tag(objs, 3, ctl.Item2);
            Pair(objs, 72, 65);
            Pair(objs, 73, 0);
            Pair(objs, 40, 0.0);
        }
        foreach (var n in usedLt)
        {
            var (desc, pat) = Linetypes[n];
            Rec(objs, "LTYPE", H(), hLtypes, "AcDbLinetypeTableRecord");
            Tag(objs, 2, n);
            Pair(objs, 70, 0);
            Tag(objs, 3, desc);
            Pair(objs, 72, 65);
            Pair(objs, 73, pat.Length);
            Pair(objs, 40, Total(pat));
            foreach (double element in pat)
            {
                Pair(objs, 49, element);
                // Each dash element is followed by 74 = 0.
                Pair(objs, 74, 0);
            }
        }
        TableEnd(objs);

        string hLayers = H();
        // The count includes layer "0", which was added at the start of this method.
        TableHead(objs, "LAYER", hLayers, _layers.Count);
        // Layer "0" is written first, then every other layer. Each layer points at the placeholder
        // as its plot style.
        LayerRec(objs, "0", _layers["0"], H(), hLayers, hPlaceholder, LinetypeOf("0", "Continuous"));
        foreach (var kv in _layers)
        {
            if (kv.Key == "0") continue;
            LayerRec(objs, kv.Key, kv.Value, H(), hLayers, hPlaceholder, LinetypeOf(kv.Key, "Continuous"));
        }
        TableEnd(objs);

        string hStyles = H();
        TableHead(objs, "STYLE", hStyles, 1);
        // This handle is kept because the DIMSTYLE record points back at this text style through
        // code 340.
        string hStandard = H();
        Rec(objs, "STYLE", hStandard, hStyles, "AcDbTextStyleTableRecord");
        Tag(objs, 2, "Standard");
        Pair(objs, 70, 0);
        Pair(objs, 40, 0.0);   // fixed height 0: TEXT height comes from its own code-40
        Pair(objs, 41, 1.0);   // width factor
        Pair(objs, 50, 0.0);   // oblique
        Pair(objs, 71, 0);
        Pair(objs, 42, 2.5);   // last height used
        Tag(objs, 3, "txt");
        Tag(objs, 4, "");
        TableEnd(objs);

        string hViews = H();
        // VIEW and UCS are written as empty tables with a count of 0.
        TableHead(objs, "VIEW", hViews, 0);
        TableEnd(objs);

        string hUcs = H();
        TableHead(objs, "UCS", hUcs, 0);
        TableEnd(objs);

        string hAppIds = H();
        TableHead(objs, "APPID", hAppIds, 1);
        Rec(objs, "APPID", H(), hAppIds, "AcDbRegAppTableRecord");
        Tag(objs, 2, "ACAD");
        Pair(objs, 70, 0);
        TableEnd(objs);

        // DIMSTYLE symbol table (required by the R2000 table set).
        string hDimT = H(), hDimSt = H();
        Tag(objs, 0, "TABLE"); Tag(objs, 2, "DIMSTYLE"); Tag(objs, 5, hDimT);
        Tag(objs, 330, "0"); Tag(objs, 100, "AcDbSymbolTable"); Pair(objs, 70, 1);
        Tag(objs, 100, "AcDbDimStyleTable"); Pair(objs, 71, 1); Tag(objs, 340, hDimSt);
        Tag(objs, 0, "DIMSTYLE"); Tag(objs, 105, hDimSt); Tag(objs, 330, hDimT);
        Tag(objs, 100, "AcDbSymbolTableRecord"); Tag(objs, 100, "AcDbDimStyleTableRecord");
        Tag(objs, 2, "Standard"); Pair(objs, 70, 0); Tag(objs, 340, hStandard);
        TableEnd(objs);

        // hModelRec later becomes the owner (330) of every entity.
        string hBlockT = H(), hModelRec = H(), hPaperRec = H();
        TableHead(objs, "BLOCK_RECORD", hBlockT, 2);
        Rec(objs, "BLOCK_RECORD", hModelRec, hBlockT, "AcDbBlockTableRecord");
        Tag(objs, 2, "*Model_Space");
        Rec(objs, "BLOCK_RECORD", hPaperRec, hBlockT, "AcDbBlockTableRecord");
        Tag(objs, 2, "*Paper_Space");
        TableEnd(objs);
        objs.Append("0\r\nENDSEC\r\n");

        objs.Append("0\r\nSECTION\r\n2\r\nBLOCKS\r\n");
        // Each block uses two handles, for BLOCK and ENDBLK. C# evaluates arguments left to right,
        // so the begin handle always comes before the end handle.
        BlockPair(objs, "*Model_Space", hModelRec, H(), H(), paper: false);
        BlockPair(objs, "*Paper_Space", hPaperRec, H(), H(), paper: true);
        objs.Append("0\r\nENDSEC\r\n");

        objs.Append("0\r\nSECTION\r\n2\r\nENTITIES\r\n");
        // Each entity takes the next handle, in the order it was added.
        foreach (var e in _entities) WriteR2000(objs, e, H(), hModelRec);
        objs.Append("0\r\nENDSEC\r\n");

        // OBJECTS minimal owner-dictionary chain.
        string hRoot = hRootDict, hGroup = hGroupDict, hPlot = hPlotDict, hPh = hPlaceholder;
        objs.Append("0\r\nSECTION\r\n2\r\nOBJECTS\r\n");
        // The root dictionary has no owner ("0") and lists ACAD_GROUP and ACAD_PLOTSTYLENAME
        // through code 350. The group dictionary and the plot-style dictionary point back to it
        // through code 330.
        Tag(objs, 0, "DICTIONARY"); Tag(objs, 5, hRoot); Tag(objs, 330, "0");
        Tag(objs, 100, "AcDbDictionary"); Pair(objs, 281, 1);
        Tag(objs, 3, "ACAD_GROUP"); Tag(objs, 350, hGroup);
        Tag(objs, 3, "ACAD_PLOTSTYLENAME"); Tag(objs, 350, hPlot);
        Tag(objs, 0, "DICTIONARY"); Tag(objs, 5, hGroup); Tag(objs, 330, hRoot);
        Tag(objs, 100, "AcDbDictionary"); Pair(objs, 281, 1);
        // The plot-style dictionary's "Normal" entry and its default (340) both point at the
        // placeholder, and the placeholder names this dictionary as its owner.
        Tag(objs, 0, "ACDBDICTIONARYWDFLT"); Tag(objs, 5, hPlot); Tag(objs, 330, hRoot);
        Tag(objs, 100, "AcDbDictionary"); Pair(objs, 281, 1);
        Tag(objs, 3, "Normal"); Tag(objs, 350, hPh);
        Tag(objs, 100, "AcDbDictionaryWithDefault"); Tag(objs, 340, hPh);
        Tag(objs, 0, "ACDBPLACEHOLDER"); Tag(objs, 5, hPh); Tag(objs, 330, hPlot);
        // EOF closes objs, so the header has to be put in front of it.
        objs.Append("0\r\nENDSEC\r\n0\r\nEOF\r\n");

        var sb = new StringBuilder();
        sb.Append("0\r\nSECTION\r\n2\r\nHEADER\r\n");
        sb.Append("9\r\n$ACADVER\r\n1\r\nAC1015\r\n");
        sb.Append("9\r\n$DWGCODEPAGE\r\n3\r\nANSI_1252\r\n");
        // This is the last H() call, so it returns the next unused handle. If the last entity got
        // 2A, the seed is 2B.
        sb.Append("9\r\n$HANDSEED\r\n5\r\n").Append(H()).Append("\r\n");
        sb.Append("9\r\n$INSUNITS\r\n70\r\n4\r\n");      // millimetres
        // Value 1 selects metric drawing units.
        sb.Append("9\r\n$MEASUREMENT\r\n70\r\n1\r\n");
        sb.Append("9\r\n$EXTMIN\r\n"); Pair(sb, 10, _minX); Pair(sb, 20, _minY); Pair(sb, 30, 0.0);
        sb.Append("9\r\n$EXTMAX\r\n"); Pair(sb, 10, _maxX); Pair(sb, 20, _maxY); Pair(sb, 30, 0.0);
        sb.Append("0\r\nENDSEC\r\n");
        sb.Append(objs);
        return sb.ToString();
    }

    /// <summary>
    /// Every entity starts with handle, owner, AcDbEntity and layer; the caller supplies the handle
    /// and the owning block record.
    /// </summary>
    private static void WriteR2000(StringBuilder b, Ent e, string handle, string owner)
    {
        // Any kind not named here is written as TEXT.
        string name = e.Kind switch
        {
            EntKind.Line => "LINE",
            EntKind.Circle => "CIRCLE",
            EntKind.Arc => "ARC",
            EntKind.Polyline => "LWPOLYLINE",
            _ => "TEXT"
        };
        Tag(b, 0, name);
        Tag(b, 5, handle);
        Tag(b, 330, owner);
        Tag(b, 100, "AcDbEntity");
        Tag(b, 8, e.Layer);
        switch (e.Kind)
        {
            case EntKind.Line:
                Tag(b, 100, "AcDbLine");
                Pair(b, 10, e.X); Pair(b, 20, e.Y); Pair(b, 30, 0.0);
                Pair(b, 11, e.X2); Pair(b, 21, e.Y2); Pair(b, 31, 0.0);
                break;
            case EntKind.Circle:
                Tag(b, 100, "AcDbCircle");
                Pair(b, 10, e.X); Pair(b, 20, e.Y); Pair(b, 30, 0.0);
                Pair(b, 40, e.R);
                break;
            case EntKind.Arc:
                // An arc is written as circle data followed by arc data, each behind its own
                // subclass marker.
                Tag(b, 100, "AcDbCircle");
                Pair(b, 10, e.X); Pair(b, 20, e.Y); Pair(b, 30, 0.0);
                Pair(b, 40, e.R);
                Tag(b, 100, "AcDbArc");
                Pair(b, 50, e.A0); Pair(b, 51, e.A1);
                break;
            case EntKind.Polyline:
                Tag(b, 100, "AcDbPolyline");
                // Code 90 must match the number of 10/20 pairs written below.
                Pair(b, 90, e.Vertices!.Length);
                Pair(b, 70, e.Closed ? 1 : 0);
                Pair(b, 43, 0.0);                 // constant leading width
                foreach (var v in e.Vertices!)
                {
                    Pair(b, 10, v.x); Pair(b, 20, v.y);
                    // Bulge is written per vertex only when it is not about zero.
                    if (Math.Abs(v.bulge) > 1e-12) Pair(b, 42, v.bulge);
                }
                break;
            case EntKind.Text:
                Tag(b, 100, "AcDbText");
                Pair(b, 10, e.X); Pair(b, 20, e.Y); Pair(b, 30, 0.0);
                Pair(b, 40, e.R);
                Tag(b, 1, e.Str!);
                if (Math.Abs(e.A0) > 1e-9) Pair(b, 50, e.A0);
                // Refers to the Standard record in the STYLE table.
                Tag(b, 7, "Standard");
                // Code 72 and the alignment point appear if either alignment is set, but code 73
                // only when the vertical alignment is set. A centre-only text therefore writes 72
                // with no 73.
                if (e.AlignH != 0 || e.AlignV != 0)
                {
                    Pair(b, 72, e.AlignH);
                    Pair(b, 11, e.X); Pair(b, 21, e.Y); Pair(b, 31, 0.0);
                }
                Tag(b, 100, "AcDbText");
                if (e.AlignV != 0) Pair(b, 73, e.AlignV);
                break;
        }
    }

    /// <summary>
    /// Tables have no owner ("0") and give their entry count in code 70.
    /// </summary>
    private static void TableHead(StringBuilder b, string name, string handle, int count)
    {
        Tag(b, 0, "TABLE");
        Tag(b, 2, name);
        Tag(b, 5, handle);
        Tag(b, 330, "0");
        Tag(b, 100, "AcDbSymbolTable");
        Pair(b, 70, count);
    }

    private static void TableEnd(StringBuilder b) => Tag(b, 0, "ENDTAB");

    /// <summary>
    /// Writes the common opening of a symbol-table record; the caller adds the name and other data
    /// next.
    /// </summary>
    private static void Rec(StringBuilder b, string type, string handle, string owner, string subclass)
    {
        Tag(b, 0, type);
        Tag(b, 5, handle);
        Tag(b, 330, owner);
        Tag(b, 100, "AcDbSymbolTableRecord");
        Tag(b, 100, subclass);
    }

    /// <summary>
    /// Writes an empty block as a BLOCK and ENDBLK pair, both on layer "0" and both owned by the
    /// block record. Paper space is marked with 67 = 1 on both, and the name is written twice, in
    /// codes 2 and 3.
    /// </summary>
    private static void BlockPair(StringBuilder b, string name, string record, string hBlock, string hEnd, bool paper)
    {
        Tag(b, 0, "BLOCK");
        Tag(b, 5, hBlock);
        Tag(b, 330, record);
        Tag(b, 100, "AcDbEntity");
        if (paper) Pair(b, 67, 1);
        Tag(b, 8, "0");
        Tag(b, 100, "AcDbBlockBegin");
        Tag(b, 2, name);
        Pair(b, 70, 0);
        Pair(b, 10, 0.0); Pair(b, 20, 0.0); Pair(b, 30, 0.0);
        Tag(b, 3, name);
        Tag(b, 1, "");
        Tag(b, 0, "ENDBLK");
        Tag(b, 5, hEnd);
        Tag(b, 330, record);
        Tag(b, 100, "AcDbEntity");
        if (paper) Pair(b, 67, 1);
        Tag(b, 8, "0");
        Tag(b, 100, "AcDbBlockEnd");
    }

    private static void LayerRec(StringBuilder b, string name, int aci, string handle, string table,
        string plotStyle, string linetype)
    {
        Rec(b, "LAYER", handle, table, "AcDbLayerTableRecord");
        Tag(b, 2, name);
        Pair(b, 70, 0);
        Pair(b, 62, aci);
        Tag(b, 6, linetype);
        Pair(b, 370, -3);                 // default lineweight
        Tag(b, 390, plotStyle);
    }

    /// <summary>
    /// Adds up absolute values, so gaps count toward the pattern length as positive amounts.
    /// </summary>
    private static double Total(double[] pattern)
    {
        double total = 0;
        foreach (double element in pattern) total += Math.Abs(element);
        return total;
    }

    private static void ClassDef(StringBuilder b, string dxfName, string cppName)
    {
        Tag(b, 0, "CLASS");
        Tag(b, 1, dxfName);
        Tag(b, 2, cppName);
        Tag(b, 3, "ObjectDBX Classes");
        Pair(b, 90, 0);
        Pair(b, 280, 0);
        Pair(b, 281, 0);
    }

    /// <summary>
    /// The value is written exactly as given, while the Pair overloads format numbers.
    /// </summary>
    private static void Tag(StringBuilder b, int code, string value)
        => b.Append(code.ToString(CultureInfo.InvariantCulture)).Append("\r\n").Append(value).Append("\r\n");

    // ------------------------------ helpers ------------------------------

    private string Register(string layer)
    {
        // Registering never changes an existing colour; an unknown layer gets 7. The cleaned key
        // is stored in the entity and later matched against the layer table.
        string key = Clean(layer);
        if (!_layers.ContainsKey(key)) _layers[key] = 7;   // unregistered layers default to white/black
        return key;
    }

    private void Touch(double x, double y)
    {
        if (x < _minX) _minX = x;
        if (y < _minY) _minY = y;
        if (x > _maxX) _maxX = x;
        if (y > _maxY) _maxY = y;
    }

    /// <summary>
    /// Uses the invariant culture, so the decimal mark is always '.', with at least one and at most
    /// ten decimals. For example, 3 gives "3.0" and 1.23456789012 gives "1.2345678901".
    /// </summary>
    private static void Pair(StringBuilder sb, int code, double value)
    {
        sb.Append(code).Append("\r\n")
            .Append(value.ToString("0.0#########", CultureInfo.InvariantCulture)).Append("\r\n");
    }

    /// <summary>
    /// Whole numbers are written without decimals. R12 writes its zero Z values through this
    /// overload as "0", where R2000 passes 0.0 and gets "0.0".
    /// </summary>
    private static void Pair(StringBuilder sb, int code, int value)
    {
        sb.Append(code).Append("\r\n").Append(value.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
    }

    private static double NormalizeDeg(double d)
    {
        // C# % keeps the sign of the dividend, so a negative remainder is moved up: -30 stays -30
        // after the %, then becomes 330.
        d %= 360.0;
        return d < 0 ? d + 360.0 : d;
    }

    /// <summary>Sanitise a layer name: letters / digits / dash / underscore / $, max 31 chars.</summary>
    public static string Clean(string name)
    {
        // A null, empty or blank name maps to layer "0".
        if (string.IsNullOrWhiteSpace(name)) return "0";
        var sb = new StringBuilder();
        string up = name.Trim().ToUpperInvariant();
        // Every character that is not ASCII or not allowed becomes '_', so "Cut Line.1" becomes
        // "CUT_LINE_1". Distinct names can clean to the same key and then share one layer.
        foreach (char c in up)
            sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '$') ? c : '_');
        // Names longer than 31 characters keep their first 31.
        return sb.Length <= 31 ? sb.ToString() : sb.ToString(0, 31);
    }

    /// <summary>
    /// TEXT payloads are emitted as plain ASCII; anything outside it goes out as <c>\\U+XXXX</c>
    /// which AutoCAD also accepts. Line breaks are flattened to spaces (M-text is not emitted).
    /// </summary>
    private static string EncodeText(string? text)
    {
        // CR and LF each become one space, so "\r\n" turns into two spaces. Other characters
        // outside ASCII become \U+ and four hex digits of the UTF-16 unit, for example é gives
        // \U+00E9. A surrogate pair becomes two escapes.
        var sb = new StringBuilder();
        string s = text ?? "";
        foreach (char c in s)
        {
            if (c == '\r' || c == '\n') sb.Append(' ');
            else if (c < 128) sb.Append(c);
            else sb.Append("\\U+").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    private enum EntKind { Line, Circle, Arc, Polyline, Text }

    /// <summary>
    /// One record serves every kind. R holds a radius or the text height, A0 an arc start or the
    /// text rotation, and A1 an arc end. X2/Y2 are used only by lines and Vertices only by
    /// polylines.
    /// </summary>
    private sealed class Ent
    {
        public Ent(EntKind kind, string layer)
        {
            Kind = kind;
            Layer = layer;
        }

        public EntKind Kind { get; }
        public string Layer { get; }
        public double X, Y, X2, Y2, R, A0, A1;
        public (double x, double y, double bulge)[]? Vertices;
        public bool Closed;
        public string? Str = "";
        public int AlignH, AlignV;
    }
}
