using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ToolCore.Blank;

namespace ToolCore.Tube;

/// <summary>
/// Tuỳ chọn đặt bản vẽ.
/// </summary>
public sealed class TubeSheetOptions
{
    /// <summary>Số cột; &lt;= 0 = tự chọn gần vuông.</summary>
    public int Columns;

    /// <summary>Khe cách giữa chi tiết với mép ô.</summary>
    public double MarginMm = 10;

    /// <summary>Chiều cao ô chữ ký dành riêng dưới mỗi bản vẽ.</summary>
    public double LabelHeightMm = 26;

    public double LineHeightMm = 6;

    public double LengthToleranceMm = 0.1;

    public double AngleToleranceDeg = 0.1;
}

/// <summary>
/// Một ô trên tờ: bản vẽ + chữ ký đặt vào đúng vị trí bên dưới.
/// </summary>
public sealed class TubeSheetCell
{
    public TubeDraft Draft;
    public List<string> LabelLines { get; } = new List<string>();

    /// <summary>
    /// Khung viền của ô.
    /// </summary>
    public List<Draft2DSegment> Border { get; } = new List<Draft2DSegment>();

    /// <summary>Góc dưới trái của ô trên tờ.</summary>
    public V2 Origin;
    public double SizeMm;
    public int Row;
    public int Column;

    /// <summary>Chữ ký hình học của nhóm chi tiết trong ô.</summary>
    public string Signature = "";

    /// <summary>
    /// Điểm bắt đầu của dòng chữ ký trong ô.
    /// </summary>
    public V2 LabelOrigin;
}

/// <summary>
/// Một part bị bỏ qua khi dựng tờ bản vẽ (lỗi hình học/vật lý của riêng part đó).
/// </summary>
public sealed class TubeSheetReject
{
    public TubeDefect Defect;
    public string Name = "";
    public string Message = "";
}

public sealed class TubeSheetResult
{
    public double CellSizeMm;
    public int Columns;
    public int Rows;
    public List<TubeSheetCell> Cells { get; } = new List<TubeSheetCell>();
    public List<TubeSheetReject> Rejected { get; } = new List<TubeSheetReject>();

    /// <summary>
    /// Cells are square, so the sheet size is the grid count times one cell edge.
    /// </summary>
    public double WidthMm => Columns * CellSizeMm;
    public double HeightMm => Rows * CellSizeMm;

    /// <summary>Tổng số chi tiết (kể cả chi tiết trùng đã gom vào cùng một bản vẽ).</summary>
    public int TotalParts => Cells.Sum(c => c.Draft.Quantity);

    /// <summary>
    /// Reports parts, drawings, how many duplicates were merged, the grid, the cell size, and any
    /// rejected parts.
    /// </summary>
    public string Summary()
    {
        var text = new StringBuilder();
        text.Append(TotalParts).Append(" chi tiết → ").Append(Cells.Count).Append(" bản vẽ");
        if (TotalParts != Cells.Count)
        {
            text.Append(" (đã gom ").Append(TotalParts - Cells.Count).Append(" bản trùng)");
        }

        text.Append(" · lưới ").Append(Columns).Append("×").Append(Rows).Append(", ô ").Append(CellSizeMm.ToString("0.#", CultureInfo.InvariantCulture)).Append(" mm");
        if (Rejected.Count > 0)
        {
            text.Append(" · ").Append(Rejected.Count).Append(" chi tiết KHÔNG vẽ được");
        }

        return text.ToString();
    }
}

/// <summary>
/// Dựng tờ bản vẽ chi tiết ống theo lưới.
///
/// Part lỗi bị loại ra danh sách Rejected; chi tiết giống hệt nhau (cùng chữ ký) được gom
/// thành một bản vẽ kèm số lượng; ô vuông lấy theo kích thước bản vẽ lớn nhất cộng lề để mọi
/// ô đều đủ chỗ; Columns &lt;= 0 thì tự chọn gần vuông. Tất cả tính theo mm và trả toạ độ trên tờ.
/// </summary>
public static class TubeSheet
{
    /// <summary>
    /// Names pair with parts by index after null parts are dropped, so a null part shifts the names
    /// of every part after it.
    /// </summary>
    public static TubeSheetResult Build(IEnumerable<TubePathResult> parts, TubeSheetOptions options = null, IEnumerable<string> names = null)
    {
        options ??= new TubeSheetOptions();
        var result = new TubeSheetResult();

        var outcomes = (parts ?? Enumerable.Empty<TubePathResult>()).Where(x => x != null).ToList();
        var partNames = names != null ? names.ToList() : new List<string>();

        var usable = new List<TubePath>();
        for (int i = 0; i < outcomes.Count; i++)
        {
            if (outcomes[i].Ok)
            {
                usable.Add(outcomes[i].Path);
            }
            else
            {
                result.Rejected.Add(new TubeSheetReject
                {
                    Name = i < partNames.Count ? partNames[i] : "chi tiết " + (i + 1),
                    Defect = outcomes[i].Defect,
                    Message = outcomes[i].Message,
                });
            }
        }

        // With no usable part, the result has no cells, a zero grid and a zero cell size.
        if (usable.Count == 0)
        {
            result.CellSizeMm = 0;
            return result;
        }

        // The list keeps first-seen order and the dictionary maps each signature to its list slot;
        // the first path of a group is the one drawn.
        var groupIndex = new List<(string Signature, TubePath Path, int Count)>();
        var groupedBy = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (TubePath path in usable)
        {
            string signature = TubeSignature.Of(path, options.LengthToleranceMm, options.AngleToleranceDeg);
            if (groupedBy.TryGetValue(signature, out int hit))
            {
                // Tuple elements cannot be modified in place inside a List, so the entry is
                // replaced with an incremented count.
                groupIndex[hit] = (groupIndex[hit].Signature, groupIndex[hit].Path, groupIndex[hit].Count + 1);
            }
            else
            {
                groupedBy[signature] = groupIndex.Count;
                groupIndex.Add((signature, path, 1));
            }
        }

        // Longest centreline first; ties are broken by signature so the layout is deterministic
        // for the same input.
        List<(string Signature, TubePath Path, int Count)> groups = groupIndex
            .OrderByDescending(g => g.Path.CentrelineLengthMm)
            .ThenBy(g => g.Signature, StringComparer.Ordinal)
            .ToList();

        // vẽ trước để biết bản vẽ lớn nhất thực tế, rồi mới tính ô vuông theo nó
        var drafts = new List<(string Signature, TubeDraft Draft)>();
        foreach ((string signature, TubePath path, int count) in groups)
        {
            TubeDraft draft = TubeDrafter.Create(path);
            draft.Quantity = count;
            // The label is rebuilt from the group count so the quantity appears on the drawing.
            draft.LabelLines.Clear();
            draft.LabelLines.AddRange(TubeDrafter.Label(path, count));
            drafts.Add((signature, draft));
        }

        double sized = 0;
        foreach ((string _, TubeDraft draft) in drafts)
        {
            if (!draft.Bounds.IsEmpty)
            {
                // The label strip sits under the drawing, so it adds to height only; the cell edge
                // is the larger of width and height plus label.
                sized = Math.Max(sized, Math.Max(draft.Bounds.Width, draft.Bounds.Height + options.LabelHeightMm));
            }
        }

        sized += 2 * options.MarginMm;
        // If every drawing bounds is empty, the cell still fits the margins and the label, e.g.
        // 2*10+26 = 46 mm with default options.
        if (!(sized > 0))
        {
            sized = 2 * options.MarginMm + options.LabelHeightMm;
        }

        // Auto columns use ceil(sqrt(n)), e.g. 5 drawings give 3 columns and 2 rows.
        int columns = options.Columns > 0 ? options.Columns : Math.Max(1, (int)Math.Ceiling(Math.Sqrt(drafts.Count)));
        int rows = (int)Math.Ceiling(drafts.Count / (double)columns);

        result.CellSizeMm = sized;
        result.Columns = columns;
        result.Rows = rows;

        for (int i = 0; i < drafts.Count; i++)
        {
            int row = i / columns;
            int column = i % columns;
            // Row 0 is placed at the top: Y grows upward, so rows are counted down from rows-1.
            var origin = new V2(column * sized, (rows - 1 - row) * sized);
            var cell = new Bounds2D();
            // The usable drawing area excludes the margin on all sides and the label strip at the
            // bottom.
            cell.Add(new V2(origin.X + options.MarginMm, origin.Y + options.MarginMm + options.LabelHeightMm));
            cell.Add(new V2(origin.X + sized - options.MarginMm, origin.Y + sized - options.MarginMm));

            TubeDraft draft = drafts[i].Draft;
            V2 shift = draft.Bounds.IsEmpty ? new V2(0, 0) : cell.Centre - draft.Bounds.Centre;
            TubeDraft moved = draft.Moved(shift);
            // Quantity is copied again because the moved draft may not carry it over.
            moved.Quantity = draft.Quantity;

            var cellInfo = new TubeSheetCell
            {
                Draft = moved,
                Origin = origin,
                SizeMm = sized,
                Row = row,
                Column = column,
                Signature = drafts[i].Signature,
                LabelOrigin = new V2(origin.X + options.MarginMm, origin.Y + options.MarginMm + options.LabelHeightMm - options.LineHeightMm),
            };
            cellInfo.LabelLines.AddRange(draft.LabelLines);

            var o = new V2(origin.X, origin.Y);
            var p = new V2(origin.X + sized, origin.Y);
            var q = new V2(origin.X + sized, origin.Y + sized);
            var r = new V2(origin.X, origin.Y + sized);
            cellInfo.Border.Add(Draft2DSegment.Line(o, p));
            cellInfo.Border.Add(Draft2DSegment.Line(p, q));
            cellInfo.Border.Add(Draft2DSegment.Line(q, r));
            cellInfo.Border.Add(Draft2DSegment.Line(r, o));

            result.Cells.Add(cellInfo);
        }

        return result;
    }
}
