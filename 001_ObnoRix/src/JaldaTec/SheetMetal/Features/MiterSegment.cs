/*
 * Describes one segment of a mitered tube centreline — its length, angle to the previous segment
 * and bend direction — and converts lists of segments to and from a short text form. ParseList
 * splits on ';' or '|', skips empty entries and reads length[,angle[,direction]] with the
 * invariant culture. Omitted fields keep their defaults, and fields after the third are ignored.
 * FormatList always writes all three fields, so its output can be read back by ParseList, with
 * values rounded to three decimals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features
{
    /// <summary>
    /// Một đoạn của đường tâm thân trụ mitered: độ dài và góc lệch so với đoạn
    /// trước. Danh sách nhiều đoạn = ống gãy nhiều khúc.
    /// </summary>
    [DataContract(Name = "MiterSegment", Namespace = "jaldatec")]
    public sealed class MiterSegment
    {
        /// <summary>
        /// ParseList keeps these defaults when a field is left out. Direction keeps the enum's
        /// default value.
        /// </summary>
        [DataMember(Order = 1)] public double Length { get; set; } = 10;
        [DataMember(Order = 2)] public double AngleDeg { get; set; } = 90;
        [DataMember(Order = 3)] public BendDirection Direction { get; set; }

        /// <summary>
        /// Đọc danh sách đoạn dạng "120,90,Up;30,120" (phân cách bằng ; hoặc |)
        /// — mỗi đoạn: length[,angle[,direction]].
        /// </summary>
        public static List<MiterSegment> ParseList(string text)
        {
            var l = new List<MiterSegment>();
            // A null input gives an empty list. For example, "120,90,Up;30,120" yields two
            // segments, 120/90°/Up and 30/120° with the default direction.
            foreach (var raw in (text ?? "").Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = raw.Split(',');
                var s = new MiterSegment();
                // The !(len > 0) form also rejects NaN, which TryParse accepts, as well as zero
                // and negative lengths.
                if (!double.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double len) || !(len > 0))
                    throw new FormatException("Đoạn '" + raw.Trim() + "': chiều dài không hợp lệ.");
                s.Length = len;
                // An empty angle field, as in "30,,Down", keeps the 90° default.
                if (p.Length > 1 && p[1].Trim().Length > 0)
                {
                    if (!double.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double ang) || !(ang > 0) || !(ang < 180))
                        throw new FormatException("Đoạn '" + raw.Trim() + "': góc phải trong (0, 180).");
                    s.AngleDeg = ang;
                }
                if (p.Length > 2 && p[2].Trim().Length > 0)
                {
                    // Matching ignores case, so "up" and "UP" both parse.
                    if (!Enum.TryParse(p[2].Trim(), true, out BendDirection d))
                        throw new FormatException("Đoạn '" + raw.Trim() + "': hướng phải là Up hoặc Down.");
                    s.Direction = d;
                }
                l.Add(s);
            }
            return l;
        }

        /// <summary>
        /// A null list gives "". For example, a length of 120.12345 is written as "120.123" and
        /// reads back as that rounded value.
        /// </summary>
        public static string FormatList(IEnumerable<MiterSegment> list)
            => list == null ? "" : string.Join(";",
                list.Select(s => s.Length.ToString("0.###", CultureInfo.InvariantCulture)
                    + "," + s.AngleDeg.ToString("0.###", CultureInfo.InvariantCulture)
                    + "," + s.Direction));
    }
}
