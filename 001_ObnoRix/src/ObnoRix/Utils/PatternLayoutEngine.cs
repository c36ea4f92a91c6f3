/*
 * Lays out a batch of rectangular parts on a grid, with part i going to row i / columns and column
 * i % columns. Solve validates the input, sizes each column and row, and places the cell origins
 * with spacing between them. X grows rightward from 0 and Y grows downward from 0. Place then
 * centres each part inside its cell. The two Suggest methods derive default text height and
 * spacing from the part sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Lưới hình học thuần túy cho pattern tấm — tính toán an toàn tại background
    /// thread, không phụ thuộc Rhino hay Grasshopper.
    /// </summary>
    internal static class PatternLayoutEngine
    {
        /// <summary>Giá trị bảo vệ trước khi tạo hình học số lượng lớn.</summary>
        public const int MaxParts = 20000;

        /// <summary>
        /// Returns 5% of the mean of each part's larger side, skipping non-finite or non-positive
        /// values, or 1.0 if nothing counts; e.g. parts 100×40 and 60×80 give sides 100 and 80,
        /// mean 90, result 4.5.
        /// </summary>
        public static double SuggestTextHeight(IReadOnlyList<PartSize> parts)
        {
            if (parts == null || parts.Count == 0)
                return 1.0;

            double total = 0;
            int count = 0;
            foreach (var p in parts)
            {
                var diag = Math.Max(p.Length, p.Width);
                if (double.IsFinite(diag) && diag > 0)
                {
                    total += diag;
                    count++;
                }
            }
            return count == 0 ? 1.0 : total / count * 0.05;
        }

        /// <summary>
        /// Three times the text height, e.g. 4.5 gives 13.5, and the 1.0 fallback gives 3.0.
        /// </summary>
        public static double SuggestSpacing(IReadOnlyList<PartSize> parts)
        {
            // Lô toàn số 0 hoặc số âm vẫn trả số hợp lệ.
            return SuggestTextHeight(parts) * 3.0;
        }

        /// <summary>
        /// Throws ArgumentException for an empty batch, more than MaxParts parts, perRow below 1,
        /// negative or non-finite spacing, or any part with a non-finite or non-positive size.
        /// </summary>
        public static Layout Solve(IReadOnlyList<PartSize> parts, int perRow, double spacing, bool uniform)
        {
            if (parts == null || parts.Count == 0)
                throw new ArgumentException("Chưa có tấm nào để xếp.");
            if (parts.Count > MaxParts)
                throw new ArgumentException(FormattableString.Invariant(
                    $"Vượt giới hạn {MaxParts:N0} tấm; hãy chia lô nhỏ hơn."));
            if (perRow < 1)
                throw new ArgumentException($"Số tấm mỗi hàng phải từ 1 trở lên; hiện là {perRow}.");
            if (!double.IsFinite(spacing) || spacing < 0)
                throw new ArgumentException("Khe hở phải là số hữu hạn không âm.");

            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                if (!double.IsFinite(p.Length) || !double.IsFinite(p.Width) ||
                    p.Length <= 0 || p.Width <= 0)
                {
                    throw new ArgumentException(FormattableString.Invariant(
                        $"Tấm [{i}] có kích thước khung bao không hợp lệ ({p.Length:G6} × {p.Width:G6})."));
                }
            }

            // Capping columns at the part count stops a small batch from leaving empty columns;
            // rows is ceiling division, e.g. 7 parts at 3 per row give 3 columns and 3 rows, the
            // last row holding one part.
            int columns = Math.Min(perRow, parts.Count);
            int rows = (parts.Count + columns - 1) / columns;
            var columnWidth = new double[columns];
            var rowDepth = new double[rows];
            if (uniform)
            {
                // Uniform mode makes every cell a square whose side is the largest side of any
                // part.
                var largest = 0.0;
                foreach (var p in parts) largest = Math.Max(largest, Math.Max(p.Length, p.Width));
                Array.Fill(columnWidth, largest);
                Array.Fill(rowDepth, largest);
            }
            else
            {
                // Length drives each column's width and Width drives each row's depth, each taking
                // the maximum over its members.
                for (int i = 0; i < parts.Count; i++)
                {
                    int row = i / columns, column = i % columns;
                    columnWidth[column] = Math.Max(columnWidth[column], parts[i].Length);
                    rowDepth[row] = Math.Max(rowDepth[row], parts[i].Width);
                }
            }

            var columnX = new double[columns];
            double x = 0, totalWidth = 0;
            for (int c = 0; c < columns; c++)
            {
                columnX[c] = x;
                x += columnWidth[c] + spacing;
                totalWidth += columnWidth[c];
            }
            var rowY = new double[rows];
            double y = 0, totalDepth = 0;
            for (int r = 0; r < rows; r++)
            {
                // Stepping down before storing makes each rowY the bottom edge of its row; depths
                // 50 and 30 with spacing 10 give -50 and -90.
                y -= rowDepth[r];
                rowY[r] = y;
                y -= spacing;
                totalDepth += rowDepth[r];
            }
            // Gaps are counted only between columns and rows, so widths 100 and 60 with spacing 10
            // give 170.
            double sheetLength = totalWidth + Math.Max(0, columns - 1) * spacing;
            double sheetWidth = totalDepth + Math.Max(0, rows - 1) * spacing;

            var cells = new List<Cell>(parts.Count);
            double usedArea = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                int row = i / columns, column = i % columns;
                cells.Add(new Cell(row, column, columnX[column], rowY[row],
                    columnWidth[column], rowDepth[row]));
                // Used area sums the parts' own areas, not their cells, so Efficiency measures
                // real coverage.
                usedArea += parts[i].Length * parts[i].Width;
            }
            return new Layout(cells, rows, columns, sheetLength, sheetWidth, spacing, usedArea);
        }

        /// <summary>Vị trí dưới trái của tấm trong một ô, luôn căn giữa.</summary>
        public static (double X, double Y) Place(in Cell cell, in PartSize part) =>
            (cell.X + (cell.Length - part.Length) * 0.5,
             cell.Y + (cell.Width - part.Width) * 0.5);

        internal readonly record struct PartSize(double Length, double Width);

        internal readonly record struct Cell(
            int Row, int Column, double X, double Y, double Length, double Width);

        internal sealed record Layout(
            IReadOnlyList<Cell> Cells,
            int Rows,
            int Columns,
            double SheetLength,
            double SheetWidth,
            double Spacing,
            double UsedArea)
        {
            /// <summary>
            /// Returns 0 rather than dividing when the sheet area is not positive.
            /// </summary>
            public double Efficiency => SheetLength * SheetWidth > 0
                ? UsedArea / (SheetLength * SheetWidth) : 0;
        }
    }
}
