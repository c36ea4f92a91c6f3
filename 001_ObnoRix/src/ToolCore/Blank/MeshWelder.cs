using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Gộp lưới tam giác rời (kiểu <see cref="MeshSoup"/>) thành lưới có điểm chung.
    /// <para>
    /// Các điểm nằm trong dung sai được gộp làm một; tam giác có hai đỉnh trùng nhau sau khi gộp bị bỏ.
    /// </para>
    /// <para>
    /// Tra điểm dùng lưới băm không gian thay vì tra tuyến tính; lưới rời có hàng triệu điểm thì tra tuyến tính là 10¹².
    /// Thứ tự điểm được giữ nguyên nên kết quả tất định.
    /// </para>
    /// </summary>
    public static class MeshWelder
    {
        /// <summary>
        /// Dung sai hàn tự suy, tính theo tỉ lệ với đường chéo hộp bao của lưới.
        /// </summary>
        public const double DefaultRelativeTolerance = 1e-7;

        /// <param name="soup">
        /// Các tam giác liên tiếp, ba điểm một bộ.
        /// </param>
        /// <param name="tolerance">
        /// Hai điểm trong khoảng này tính là một. <c>0</c> thì tự suy từ kích thước hộp bao của lưới.
        /// </param>
        public static TriMesh Weld(IList<V3> soup, double tolerance = 0)
        {
            if (soup == null) throw new ArgumentNullException(nameof(soup));
            if (soup.Count < 3 || soup.Count % 3 != 0)
                throw new ArgumentException("Số điểm phải chia hết cho 3.", nameof(soup));

            // Zero or a negative tolerance triggers the automatic value.
            if (tolerance <= 0) tolerance = AutoTolerance(soup);

            // Băm theo ô lưới của chính dung sai: hai điểm trùng nhau trong dung sai chỉ có thể nằm
            // ở ô đó hoặc một trong 26 ô kề, nên chỉ cần dò cụm điểm kề thay vì duyệt tổng điểm.
            double cell = Math.Max(tolerance, 1e-12);
            Dictionary<(long, long, long), List<int>> grid = new Dictionary<(long, long, long), List<int>>();
            List<V3> unique = new List<V3>();
            int[] newIndex = new int[soup.Count];

            for (int i = 0; i < soup.Count; i++)
            {
                V3 p = soup[i];
                int found = -1;
                (long, long, long) c = Cell(p, cell);

                for (long dx = -1; dx <= 1 && found < 0; dx++)
                    for (long dy = -1; dy <= 1 && found < 0; dy++)
                        for (long dz = -1; dz <= 1 && found < 0; dz++)
                        {
                            var key = (c.Item1 + dx, c.Item2 + dy, c.Item3 + dz);
                            if (!grid.TryGetValue(key, out List<int> bucket)) continue;
                            foreach (int id in bucket)
                            {
                                // Points are compared with the first-kept representative, not with
                                // each other, so a chain of near points spaced under the tolerance
                                // does not merge into one.
                                if ((unique[id] - p).Length <= tolerance)
                                {
                                    found = id;
                                    break;
                                }
                            }
                        }

                if (found < 0)
                {
                    found = unique.Count;
                    unique.Add(p);
                    // Only new representatives enter the grid, so each bucket holds indices into
                    // unique.
                    if (!grid.TryGetValue(c, out List<int> bucket))
                        grid[c] = bucket = new List<int>();
                    bucket.Add(found);
                }

                newIndex[i] = found;
            }

            // Bỏ tam giác mà hai điểm đã rơi vào một chỗ — chứ không tạo phần tử cạnh 0.
            List<Tri> tris = new List<Tri>(soup.Count / 3);
            for (int i = 0; i < soup.Count; i += 3)
            {
                int a = newIndex[i], b = newIndex[i + 1], c = newIndex[i + 2];
                // The triangle order and winding are kept; only collapsed triangles are removed.
                if (a == b || b == c || c == a) continue;
                tris.Add(new Tri(a, b, c));
            }

            return new TriMesh(unique.ToArray(), tris.ToArray());
        }

        /// <summary>
        /// Số tam giác sẽ bị bỏ khi gộp.
        /// </summary>
        public static int CountDegenerate(IList<V3> soup, double tolerance = 0) =>
            (soup.Count / 3) - Weld(soup, tolerance).TriangleCount;

        private static (long, long, long) Cell(V3 p, double cell) =>
            ((long)Math.Floor(p.X / cell),
             (long)Math.Floor(p.Y / cell),
             (long)Math.Floor(p.Z / cell));

        private static double AutoTolerance(IList<V3> soup)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (V3 p in soup)
            {
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
                if (p.Z < minZ) minZ = p.Z; if (p.Z > maxZ) maxZ = p.Z;
            }
            double diag = Math.Sqrt((maxX - minX) * (maxX - minX)
                                  + (maxY - minY) * (maxY - minY)
                                  + (maxZ - minZ) * (maxZ - minZ));
            // Example: a 1000 mm diagonal gives 1e-4 mm. The 1e-9 floor covers a soup whose points
            // all coincide.
            return Math.Max(diag * DefaultRelativeTolerance, 1e-9);
        }
    }
}
