/*
 * Checks whether a welded triangle mesh can be flattened, running its tests in a fixed order and
 * returning a MeshCheck at the first defect found: empty input, zero-area faces, edges shared by
 * more than two faces, inconsistent winding, several disconnected pieces, then a topology test.
 * The edge-use and direction tables built in Check are passed to the boundary-loop count, so that
 * count depends on Check having filled them. The topology test takes the Euler characteristic and
 * the number of boundary loops and derives the genus from them. MeshCheck.CanUnfold accepts only a
 * clean result or a sheet with inner holes.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>Kết quả kiểm tra topo của một lưới trước khi trải.</summary>
    public sealed class MeshCheck
    {
        public MeshDefect Defect;
        public int Components;
        public int BoundaryLoops;
        /// <summary>
        /// Components, BoundaryLoops, Genus and EulerCharacteristic keep their default 0 whenever
        /// Check returns before the step that sets them.
        /// </summary>
        public int Genus;
        public int EulerCharacteristic;
        public int DegenerateFaces;
        /// <summary>
        /// Counts interior edges whose two faces traverse them in the same direction, not the faces
        /// themselves.
        /// </summary>
        public int FlippedFaces;

        /// <summary>Không lỗi, hoặc chỉ có thêm lỗ bên trong tấm.</summary>
        public bool CanUnfold => Defect == MeshDefect.None || Defect == MeshDefect.MultipleBoundaryLoops;

        public string Message = "";
    }

    /// <summary>
    /// Kiểm tra lưới có trải phẳng được không: mặt suy biến, cạnh đa tạp, hướng pháp tuyến,
    /// số mảnh, số vòng biên và genus.
    /// </summary>
    public static class MeshValidation
    {
        /// <summary>
        /// Later steps assume the earlier ones passed: the Euler count is only meaningful once the
        /// mesh is known to be one manifold piece.
        /// </summary>
        public static MeshCheck Check(TriMesh mesh)
        {
            MeshCheck check = new MeshCheck();
            if (mesh == null || mesh.TriangleCount == 0 || mesh.NodeCount < 3)
            {
                check.Defect = MeshDefect.Empty;
                check.Message = "Lưới rỗng.";
                return check;
            }

            for (int i = 0; i < mesh.TriangleCount; i++)
            {
                Tri t = mesh.Triangles[i];
                // Any face with area at or below 1e-12 counts as degenerate; even one ends the
                // check.
                if (Cst.Area3d(mesh.Final[t.A], mesh.Final[t.B], mesh.Final[t.C]) <= 1e-12)
                    check.DegenerateFaces++;
            }
            if (check.DegenerateFaces > 0)
            {
                check.Defect = MeshDefect.DegenerateFace;
                check.Message = check.DegenerateFaces.ToString()
                    + " mặt suy biến (diện tích ~0). Gradient biến dạng không nghịch đảo được ở đó.";
                return check;
            }

            Dictionary<(int, int), int> edgeUse = new Dictionary<(int, int), int>();
            Dictionary<(int, int), int> edgeDir = new Dictionary<(int, int), int>();

            // Keys are the sorted vertex pair, so both traversals of an edge share a count. The
            // direction adds +1 for low→high and −1 for high→low, so two consistently wound faces
            // cancel to 0.
            void Use(int from, int to)
            {
                (int, int) key = from < to ? (from, to) : (to, from);
                edgeUse.TryGetValue(key, out int count);
                edgeUse[key] = count + 1;
                edgeDir.TryGetValue(key, out int direction);
                edgeDir[key] = direction + (from < to ? 1 : -1);
            }

            foreach (Tri t in mesh.Triangles)
            {
                Use(t.A, t.B);
                Use(t.B, t.C);
                Use(t.C, t.A);
            }

            foreach (KeyValuePair<(int, int), int> edge in edgeUse)
            {
                // An edge used more than twice cannot lie on a surface, so the first one found
                // ends the check.
                if (edge.Value > 2)
                {
                    check.Defect = MeshDefect.NonManifoldEdge;
                    check.Message = "Cạnh bị " + edge.Value.ToString()
                        + " mặt dùng chung. Bộ giải màng cần mỗi cạnh trong có đúng hai mặt.";
                    return check;
                }
            }

            // Cạnh trong có hai mặt cùng chiều thì tổng hướng là ±2: hai mặt ấy ngược pháp tuyến nhau.
            foreach (KeyValuePair<(int, int), int> edge in edgeUse)
            {
                // Example: faces (0,1,2) and (2,1,3) traverse edge 1–2 as 1→2 and 2→1, so the
                // direction sum is 0. Written as (1,2,3), the second face also gives 1→2, so the
                // sum is +2 and the edge is counted.
                if (edge.Value == 2 && Math.Abs(edgeDir[edge.Key]) == 2)
                    check.FlippedFaces++;
            }
            if (check.FlippedFaces > 0)
            {
                check.Defect = MeshDefect.InconsistentOrientation;
                check.Message = check.FlippedFaces.ToString()
                    + " cạnh trong có hai mặt ngược chiều nhau — pháp tuyến không đồng nhất. Chạy Unify Normals trước khi trải.";
                return check;
            }

            check.Components = CountComponents(mesh);
            if (check.Components > 1)
            {
                check.Defect = MeshDefect.MultipleComponents;
                check.Message = "Lưới có " + check.Components.ToString()
                    + " mảnh rời nhau. Trải từng mảnh riêng, đừng đưa vào cùng một lượt.";
                return check;
            }

            int vertices = CountUsedVertices(mesh);
            int edges = edgeUse.Count;
            int faces = mesh.TriangleCount;
            // Example: two triangles sharing one edge give 4 − 5 + 2 = 1. A closed tetrahedron
            // gives 4 − 6 + 4 = 2.
            check.EulerCharacteristic = vertices - edges + faces;
            check.BoundaryLoops = CountBoundaryLoops(mesh, edgeUse);
            // χ = 2 − 2g − b
            int twiceGenus = 2 - check.EulerCharacteristic - check.BoundaryLoops;
            // Examples: a disc has χ = 1 and b = 1, so g = 0. An annulus has χ = 0 and b = 2, so g
            // = 0 as well, and it is reported as a sheet with a hole.
            check.Genus = twiceGenus / 2;

            if (check.BoundaryLoops == 0)
            {
                check.Defect = MeshDefect.Closed;
                check.Message = "Mặt KÍN, không có biên. Không tồn tại hình khai triển phẳng nào — phải cắt mở trước khi trải (χ = "
                    + check.EulerCharacteristic.ToString() + ").";
                return check;
            }
            if (check.Genus > 0)
            {
                check.Defect = MeshDefect.NonZeroGenus;
                check.Message = "Mặt có " + check.Genus.ToString() + " lỗ xuyên (genus " + check.Genus.ToString()
                    + "). Không trải phẳng được nếu chưa cắt qua từng lỗ.";
                return check;
            }
            // Inner holes still flatten, so this is the only defect that CanUnfold accepts besides
            // None.
            if (check.BoundaryLoops > 1)
            {
                check.Defect = MeshDefect.MultipleBoundaryLoops;
                check.Message = "Tấm có " + (check.BoundaryLoops - 1).ToString()
                    + " lỗ. Trải được bình thường; biên phôi sẽ gồm " + check.BoundaryLoops.ToString() + " vòng.";
                return check;
            }

            check.Message = "Lưới tương đương một đĩa — trải được.";
            return check;
        }

        private static int CountUsedVertices(TriMesh mesh)
        {
            HashSet<int> used = new HashSet<int>();
            foreach (Tri t in mesh.Triangles)
            {
                used.Add(t.A);
                used.Add(t.B);
                used.Add(t.C);
            }
            return used.Count;
        }

        private static int CountComponents(TriMesh mesh)
        {
            // Sized by NodeCount, so every node index used by a triangle must be below NodeCount.
            int[] parent = new int[mesh.NodeCount];

            int Find(int x)
            {
                while (parent[x] != x)
                {
                    // Path halving: each step points a node at its grandparent, so later lookups
                    // are shorter.
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            void Union(int a, int b)
            {
                int rootA = Find(a);
                int rootB = Find(b);
                if (rootA != rootB)
                    parent[rootA] = rootB;
            }

            for (int i = 0; i < parent.Length; i++)
                parent[i] = i;

            foreach (Tri t in mesh.Triangles)
            {
                // Joining A–B and B–C already puts C in the same set as A, so no third union is
                // needed.
                Union(t.A, t.B);
                Union(t.B, t.C);
            }

            HashSet<int> roots = new HashSet<int>();
            // Roots are taken only from triangle vertices, so nodes that no triangle uses do not
            // add components.
            foreach (Tri t in mesh.Triangles)
                roots.Add(Find(t.A));
            return roots.Count;
        }

        private static int CountBoundaryLoops(TriMesh mesh, Dictionary<(int, int), int> edgeUse)
        {
            // Cạnh biên là cạnh chỉ một mặt dùng; đếm số mảnh liên thông của các cạnh ấy.
            Dictionary<int, List<int>> neighbours = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<(int, int), int> edge in edgeUse)
            {
                // Only edges used by a single face are boundary edges; interior edges are skipped.
                if (edge.Value != 1) continue;
                int a = edge.Key.Item1;
                int b = edge.Key.Item2;
                if (!neighbours.TryGetValue(a, out List<int> listA))
                    neighbours[a] = listA = new List<int>();
                if (!neighbours.TryGetValue(b, out List<int> listB))
                    neighbours[b] = listB = new List<int>();
                listA.Add(b);
                listB.Add(a);
            }
            // No boundary edges means the surface is closed, which Check reports as a defect.
            if (neighbours.Count == 0)
                return 0;

            HashSet<int> visited = new HashSet<int>();
            int loops = 0;
            // Each unvisited boundary vertex starts a depth-first walk over boundary edges, and
            // each walk counts as one loop.
            foreach (int start in neighbours.Keys)
            {
                if (!visited.Add(start)) continue;
                loops++;
                Stack<int> stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int node = stack.Pop();
                    foreach (int next in neighbours[node])
                    {
                        if (visited.Add(next))
                            stack.Push(next);
                    }
                }
            }
            return loops;
        }
    }
}
