/*
 * Checks that a triangle mesh is a pan-shaped part with one closed, level rim, then re-expresses
 * it in a plan frame whose third axis runs from the part bottom up to the rim. Create walks the
 * boundary, orients Up and fills the per-node arrays Px, Py and Ph. It then builds the height grid
 * and runs test slices. HeightAt, WalkDown and Slice read those arrays and the grid, so they give
 * meaningful results only on an instance returned by Create. Slice cuts the mesh at one height
 * into a single counter-clockwise contour carrying inward and downhill directions, and WalkDown
 * follows the indexed surface from a point on such a contour.
 */
namespace ToolCore.Blank;

/// <summary>
/// Cup geometry in a frame whose Up axis is the drawing direction: node coordinates relative to
/// the rim centre and the part bottom, a height lookup over gently sloped triangles and level
/// contours.
/// </summary>
internal sealed class DrawGeometry
{
    /// <summary>
    /// Default fraction of Height passed to EndLevel; Create also uses it as the relative floor of
    /// the rim-flatness tolerance.
    /// </summary>
    internal const double DefaultEndLevelFraction = 0.0001;
    /// <summary>
    /// Largest plan gradient magnitude of the height surface that callers treat as flat.
    /// </summary>
    internal const double FlatTan = 0.06;
    internal static readonly double GentleTan = Math.Tan(0.6108652381980153);

    /// <summary>
    /// Point on the rim centroid's Up line at the part's lowest level; Px, Py and Ph are measured
    /// from it.
    /// </summary>
    public V3 Origin;
    /// <summary>
    /// E1, E2 and Up form an orthonormal frame, with E2 = Up × E1.
    /// </summary>
    public V3 E1;
    public V3 E2;
    public V3 Up;
    public int NodeCount;
    /// <summary>
    /// Mean Ph of the rim nodes, which is the nominal rim level.
    /// </summary>
    public double Height;
    /// <summary>
    /// Sum of the 3D lengths of the rim edges.
    /// </summary>
    public double RimLength;
    /// <summary>
    /// Median triangle edge length, where shared edges are counted once per triangle; it sets the
    /// height-grid cell size.
    /// </summary>
    public double MedianEdge;
    /// <summary>
    /// Mean plan distance of the rim nodes from the rim centroid.
    /// </summary>
    public double RimRadiusEstimate;
    /// <summary>
    /// Lowest Ph of any rim node; EndLevel stays below it.
    /// </summary>
    public double RimLow;

    /// <summary>
    /// Per-node plan coordinates along E1 and E2 relative to the rim centroid; Ph is the height
    /// above the lowest node, so no Ph is negative.
    /// </summary>
    public double[] Px = Array.Empty<double>();
    public double[] Py = Array.Empty<double>();
    public double[] Ph = Array.Empty<double>();
    public Tri[] Triangles = Array.Empty<Tri>();
    /// <summary>
    /// Rim node indices in the order the boundary walk visits them.
    /// </summary>
    public int[] Rim = Array.Empty<int>();

    /// <summary>
    /// Uniform plan grid: each key packs the column index into the high 32 bits and the row into
    /// the low 32, and each list holds the gentle triangles whose plan bounding box touches that
    /// cell.
    /// </summary>
    private readonly Dictionary<long, List<int>> _heightCells = new();
    /// <summary>
    /// Cell side length; BuildHeightIndex sets it to MedianEdge, never below 1e-6.
    /// </summary>
    private double _heightCell = 1;
    private double _heightMinX;
    private double _heightMinY;

    /// <summary>Level a fraction of the height below the rim, never above the lowest rim node.</summary>
    public double EndLevel(double fraction)
    {
        // Example: Height 20, RimLow 19.99 and fraction 0.0001 give min(19.998, 19.99 − 0.002) =
        // 19.988, so one low rim node pulls the level down.
        return Math.Min(Height * (1 - fraction), RimLow - fraction * Height);
    }

    /// <summary>
    /// Builds the geometry of a pan-shaped part with one closed, level rim. Returns null with the
    /// reason in <paramref name="why"/> when the part is not of that kind.
    /// </summary>
    public static DrawGeometry? Create(TriMesh mesh, V3? direction, out string why)
    {
        why = "";
        if (mesh is null) { throw new ArgumentNullException(nameof(mesh)); }

        var boundary = mesh.BoundaryEdges();
        if (boundary.Count < 3)
        {
            why = "lưới không có biên";
            return null;
        }

        // Boundary neighbours of each boundary node; a single simple rim needs exactly two per
        // node, so a node with any other count is rejected.
        var neighbours = new Dictionary<int, List<int>>();
        foreach (var (from, to) in boundary)
        {
            if (!neighbours.TryGetValue(from, out var fromList)) { neighbours[from] = fromList = new List<int>(); }
            if (!neighbours.TryGetValue(to, out var toList)) { neighbours[to] = toList = new List<int>(); }
            fromList.Add(to);
            toList.Add(from);
        }
        foreach (var pair in neighbours)
        {
            if (pair.Value.Count != 2)
            {
                why = "biên rẽ nhánh hoặc hở (nút biên có " + pair.Value.Count + " cạnh biên)";
                return null;
            }
        }

        var rim = new List<int>();
        // Starts at the first boundary edge and repeatedly steps to the neighbour it did not
        // arrive from.
        int previous = -1, current = boundary[0].Item1;
        do
        {
            rim.Add(current);
            var around = neighbours[current];
            int following = around[0] != previous ? around[0] : around[1];
            previous = current;
            current = following;
        } while (current != rim[0] && rim.Count <= boundary.Count);
        // With several boundary loops the walk covers only the first one, so its node count falls
        // short of the number of boundary edges.
        if (rim.Count != boundary.Count)
        {
            why = "biên không phải MỘT vòng đơn (chi tiết có lỗ hoặc nhiều vòng biên)";
            return null;
        }

        // A normalised direction should have length 1; a length under 0.5 is taken to mean there
        // is no usable direction.
        V3 up = (direction ?? InitialGuess.GuessDirection(mesh)).Unit();
        if (up.Length < 0.5)
        {
            why = "không xác định được hướng dập";
            return null;
        }

        // low and high bound every node along up, and rimMean is the rim's mean height along it.
        double low = double.PositiveInfinity, high = double.NegativeInfinity, rimMean = 0;
        foreach (V3 point in mesh.Final)
        {
            double along = point.Dot(up);
            low = Math.Min(low, along);
            high = Math.Max(high, along);
        }
        foreach (int node in rim) { rimMean += mesh.Final[node].Dot(up); }
        rimMean /= rim.Count;
        // The rim must be the high end. If its mean lies below the midpoint, up is reversed and
        // the range mirrored, e.g. low 0, high 30, rim mean 2 becomes low −30, high 0 with the rim
        // at −2.
        if (rimMean < 0.5 * (low + high))
        {
            up = -1d * up;
            double swap = -high;
            high = -low;
            low = swap;
        }

        // The X axis is the seed unless Up is nearly parallel to it (|Up.X| ≥ 0.9); removing the
        // Up component from the seed then leaves a vector that normalises cleanly to E1.
        V3 seed = Math.Abs(up.X) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0);
        V3 e1 = (seed - seed.Dot(up) * up).Unit();
        V3 e2 = up.Cross(e1);
        // The rim centroid in plan becomes the plan origin, so Px and Py are centred on the rim.
        double centerX = 0, centerY = 0;
        foreach (int node in rim)
        {
            centerX += mesh.Final[node].Dot(e1);
            centerY += mesh.Final[node].Dot(e2);
        }
        centerX /= rim.Count;
        centerY /= rim.Count;

        int nodeCount = mesh.NodeCount;
        var geometry = new DrawGeometry
        {
            Up = up,
            E1 = e1,
            E2 = e2,
            NodeCount = nodeCount,
            Triangles = mesh.Triangles,
            Origin = centerX * e1 + centerY * e2 + low * up,
            Px = new double[nodeCount],
            Py = new double[nodeCount],
            Ph = new double[nodeCount],
            Rim = rim.ToArray(),
        };
        for (int n = 0; n < nodeCount; n++)
        {
            geometry.Px[n] = mesh.Final[n].Dot(e1) - centerX;
            geometry.Py[n] = mesh.Final[n].Dot(e2) - centerY;
            // Subtracting low puts the lowest node at height 0 and the rim near Height.
            geometry.Ph[n] = mesh.Final[n].Dot(up) - low;
        }

        double height = 0;
        foreach (int node in rim) { height += geometry.Ph[node]; }
        height /= rim.Count;
        geometry.Height = height;

        // rimSpread is the largest deviation of a rim node from the mean rim height.
        double rimSpread = 0;
        geometry.RimLow = double.PositiveInfinity;
        foreach (int node in rim)
        {
            rimSpread = Math.Max(rimSpread, Math.Abs(geometry.Ph[node] - height));
            geometry.RimLow = Math.Min(geometry.RimLow, geometry.Ph[node]);
        }

        // extent is a length scale: the larger of height and the greatest |Px| + |Py| over the rim
        // nodes. The negated test that follows also rejects a NaN height.
        double extent = Math.Max(height, 1e-9);
        foreach (int node in rim)
        {
            extent = Math.Max(extent, Math.Abs(geometry.Px[node]) + Math.Abs(geometry.Py[node]));
        }
        if (!(height > 1e-6 * extent))
        {
            why = "vành không cao hơn đáy — không phải chi tiết chảo";
            return null;
        }

        // Example: height 30 and extent 100 give max(0.03, 0.01) = 0.03, so rim nodes may differ
        // from the mean rim height by at most 0.03.
        double tolerance = Math.Max(0.001 * height, DefaultEndLevelFraction * extent);
        if (rimSpread > tolerance)
        {
            why = string.Format("vành KHÔNG phẳng (lệch cao độ {0:0.###} mm > {1:0.###} mm) — mặt chặn phôi/cối nằm ngang ở cao độ vành", rimSpread, tolerance);
            return null;
        }

        double rimLength = 0, radiusSum = 0;
        for (int i = 0; i < rim.Count; i++)
        {
            int from = rim[i];
            int to = rim[(i + 1) % rim.Count];
            // The rim length is measured in 3D, while the radius uses plan distance only.
            rimLength += (mesh.Final[to] - mesh.Final[from]).Length;
            radiusSum += Math.Sqrt(geometry.Px[from] * geometry.Px[from] + geometry.Py[from] * geometry.Py[from]);
        }
        geometry.RimLength = rimLength;
        geometry.RimRadiusEstimate = radiusSum / rim.Count;

        // Each triangle adds its three edges, so interior edges appear twice; index Count/2 takes
        // the upper median.
        var edgeLengths = new List<double>(3 * mesh.TriangleCount);
        foreach (Tri tri in mesh.Triangles)
        {
            edgeLengths.Add((mesh.Final[tri.B] - mesh.Final[tri.A]).Length);
            edgeLengths.Add((mesh.Final[tri.C] - mesh.Final[tri.B]).Length);
            edgeLengths.Add((mesh.Final[tri.A] - mesh.Final[tri.C]).Length);
        }
        edgeLengths.Sort();
        geometry.MedianEdge = edgeLengths[edgeLengths.Count / 2];
        // The grid needs MedianEdge, so it is built only after MedianEdge is set.
        geometry.BuildHeightIndex();

        // Slices at (k − 0.37)/24 of the height, from about 0.026·Height to 0.985·Height, all
        // strictly inside (0, Height) as Slice requires; every one must give a single closed,
        // inward-sloping contour.
        for (int k = 1; k <= 24; k++)
        {
            if (geometry.Slice(height * (k - 0.37) / 24, out string sliceWhy) is null)
            {
                why = "chi tiết không đơn điệu kiểu chảo: " + sliceWhy;
                return null;
            }
        }

        // A triangle with all three nodes above the end level lies in the rim plane, which counts
        // as a flat flange.
        double endLevel = geometry.EndLevel(DefaultEndLevelFraction);
        int flangeCount = 0;
        double flangeArea = 0;
        foreach (Tri tri in mesh.Triangles)
        {
            if (geometry.Ph[tri.A] > endLevel && geometry.Ph[tri.B] > endLevel && geometry.Ph[tri.C] > endLevel)
            {
                flangeCount++;
                // Half the length of the edge cross product is the triangle's 3D area.
                flangeArea += 0.5 * (mesh.Final[tri.B] - mesh.Final[tri.A]).Cross(mesh.Final[tri.C] - mesh.Final[tri.A]).Length;
            }
        }
        if (flangeCount > 0)
        {
            why = string.Format("chi tiết có VÀNH PHẲNG (flange) ở cao độ vành ({0} tam giác, {1:0.#} mm²) — mô hình mép cối sắc chưa hỗ trợ flange", flangeCount, flangeArea);
            return null;
        }
        // The end-level contour must also close on its own, because a caller slicing at this level
        // needs it.
        if (geometry.Slice(endLevel, out string endWhy) is null)
        {
            why = "lát cắt ở mức cuối hành trình (sát vành) không khép kín: " + endWhy;
            return null;
        }
        return geometry;
    }

    private void BuildHeightIndex()
    {
        // The grid origin is the minimum plan coordinate, so every node falls into a non-negative
        // cell index.
        _heightCells.Clear();
        _heightMinX = double.PositiveInfinity;
        _heightMinY = double.PositiveInfinity;
        for (int n = 0; n < NodeCount; n++)
        {
            _heightMinX = Math.Min(_heightMinX, Px[n]);
            _heightMinY = Math.Min(_heightMinY, Py[n]);
        }
        _heightCell = Math.Max(MedianEdge, 1e-6);
        for (int t = 0; t < Triangles.Length; t++)
        {
            // Only gentle triangles are indexed, so HeightAt finds nothing over steep walls or
            // over faces that collapse in plan.
            if (!Gentle(t)) { continue; }
            Tri tri = Triangles[t];
            // The triangle is registered in every cell its plan bounding box overlaps, which can
            // include cells it does not actually cover.
            int x0 = HeightCell(Math.Min(Px[tri.A], Math.Min(Px[tri.B], Px[tri.C])), _heightMinX);
            int x1 = HeightCell(Math.Max(Px[tri.A], Math.Max(Px[tri.B], Px[tri.C])), _heightMinX);
            int y0 = HeightCell(Math.Min(Py[tri.A], Math.Min(Py[tri.B], Py[tri.C])), _heightMinY);
            int y1 = HeightCell(Math.Max(Py[tri.A], Math.Max(Py[tri.B], Py[tri.C])), _heightMinY);
            for (int cx = x0; cx <= x1; cx++)
            {
                for (int cy = y0; cy <= y1; cy++)
                {
                    // Casting cy to uint keeps a negative row from sign-extending into the column
                    // bits.
                    long key = ((long)cx << 32) ^ (uint)cy;
                    if (!_heightCells.TryGetValue(key, out var cell))
                    {
                        _heightCells[key] = cell = new List<int>();
                    }
                    cell.Add(t);
                }
            }
        }
    }

    private int HeightCell(double v, double origin)
    {
        return (int)Math.Floor((v - origin) / _heightCell);
    }

    /// <summary>True when the triangle is non-degenerate in plan and its normal is within 60° of Up.</summary>
    private bool Gentle(int triangle)
    {
        Tri tri = Triangles[triangle];
        // Twice the signed plan area; a magnitude of 1e-12 or less, or NaN, counts as degenerate.
        if (!(Math.Abs((Px[tri.B] - Px[tri.A]) * (Py[tri.C] - Py[tri.A]) - (Px[tri.C] - Px[tri.A]) * (Py[tri.B] - Py[tri.A])) > 1e-12))
        {
            return false;
        }
        double ux = Px[tri.B] - Px[tri.A];
        double uy = Py[tri.B] - Py[tri.A];
        double uh = Ph[tri.B] - Ph[tri.A];
        double vx = Px[tri.C] - Px[tri.A];
        double vy = Py[tri.C] - Py[tri.A];
        double vh = Ph[tri.C] - Ph[tri.A];
        // (nx, ny, nz) is u × v in (Px, Py, Ph) space, so nz/norm is the cosine of the angle
        // between the face normal and Up.
        double nx = uy * vh - uh * vy;
        double ny = uh * vx - ux * vh;
        double nz = ux * vy - uy * vx;
        double norm = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        return norm > 0 && Math.Abs(nz) / norm >= 0.5;
    }

    /// <summary>Height and its plan gradient at (x, y) on the gently sloped surface.</summary>
    public bool HeightAt(double x, double y, out double h, out double gradientX, out double gradientY)
    {
        h = gradientX = gradientY = 0;
        // Only the cell holding (x, y) is searched; any indexed triangle covering the point has a
        // bounding box touching that cell, so it is listed there.
        if (!_heightCells.TryGetValue(((long)HeightCell(x, _heightMinX) << 32) ^ (uint)HeightCell(y, _heightMinY), out var candidates))
        {
            return false;
        }
        foreach (int t in candidates)
        {
            Tri tri = Triangles[t];
            double ox = Px[tri.A];
            double oy = Py[tri.A];
            double ux = Px[tri.B] - ox;
            double uy = Py[tri.B] - oy;
            double vx = Px[tri.C] - ox;
            double vy = Py[tri.C] - oy;
            double det = ux * vy - vx * uy;
            // Solves for the barycentric weights: s belongs to B and r to C, with A taking 1 − s −
            // r.
            double s = ((x - ox) * vy - vx * (y - oy)) / det;
            double r = (ux * (y - oy) - (x - ox) * uy) / det;
            // The 1e-9 slack admits points on shared edges, and the first matching triangle wins;
            // the negated comparisons also reject NaN weights from a zero determinant.
            if (!(s < -1e-9) && !(r < -1e-9) && !(1 - s - r < -1e-9))
            {
                double dhU = Ph[tri.B] - Ph[tri.A];
                double dhV = Ph[tri.C] - Ph[tri.A];
                h = Ph[tri.A] + s * dhU + r * dhV;
                // Partial derivatives of the linear interpolant, constant over the triangle: dh/dx
                // = dhU·ds/dx + dhV·dr/dx with ds/dx = vy/det and dr/dx = −uy/det.
                gradientX = (dhU * vy - dhV * uy) / det;
                gradientY = (dhV * ux - dhU * vx) / det;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks from (fx, fy) at the given level along the plan direction (nx, ny) over the surface
    /// until the travelled surface distance reaches <paramref name="distance"/>.
    /// </summary>
    public bool WalkDown(double fx, double fy, double nx, double ny, double level, double distance, out double x, out double y, out double h)
    {
        x = fx;
        y = fy;
        h = level;
        // A zero, negative or NaN distance returns the start point at the given level.
        if (!(distance > 0)) { return true; }

        double travelled = 0;
        double along = 0;
        double currentH = level;
        while (travelled < distance)
        {
            double remaining = distance - travelled;
            // Step length is a quarter of what is left, clamped to [0.02, 0.5]; for a distance of
            // 1 the first step is 0.25.
            double step = Math.Min(0.5, Math.Max(0.02, 0.25 * remaining));
            double nextAlong = along + step;
            // Fails as soon as a sample point leaves the indexed gentle surface, such as a steep
            // wall.
            if (!HeightAt(fx + nextAlong * nx, fy + nextAlong * ny, out double nextH, out _, out _))
            {
                return false;
            }
            // Each segment is the chord between consecutive samples, so the distance counts both
            // the plan step and the height change.
            double segment = Math.Sqrt(step * step + (nextH - currentH) * (nextH - currentH));
            if (travelled + segment >= distance)
            {
                // The final segment is cut by linear interpolation, so the returned point lies
                // exactly the requested surface distance away.
                double fraction = (distance - travelled) / segment;
                along += fraction * step;
                h = currentH + fraction * (nextH - currentH);
                x = fx + along * nx;
                y = fy + along * ny;
                return true;
            }
            travelled += segment;
            along = nextAlong;
            currentH = nextH;
        }
        x = fx + along * nx;
        y = fy + along * ny;
        h = currentH;
        return true;
    }

    /// <summary>
    /// The single closed, counter-clockwise contour at the given level, or null with the reason in
    /// <paramref name="why"/>.
    /// </summary>
    public DrawContour? Slice(double level, out string why)
    {
        why = "";
        // The negated comparisons reject a NaN level as well.
        if (!(level > 0) || !(level < Height))
        {
            why = string.Format("cao độ lát cắt {0:0.####} ngoài (0; {1:0.####})", level, Height);
            return null;
        }

        // When a node lies within tolerance of the level, the level is nudged upward by 13
        // tolerances, for up to six tries. This keeps each crossing point strictly inside an edge
        // instead of on a node, where it would produce zero-length segments.
        double tolerance = 1e-9 * Math.Max(Height, 1);
        for (int attempt = 0; attempt < 6; attempt++)
        {
            bool onNode = false;
            for (int n = 0; n < NodeCount && !onNode; n++)
            {
                if (Math.Abs(Ph[n] - level) <= tolerance) { onNode = true; }
            }
            if (!onNode) { break; }
            level += 13 * tolerance;
        }

        // Maps an edge, keyed by its ordered node pair, to its crossing point. Two triangles
        // sharing an edge get the same point index, and that shared index is what links their
        // segments into a loop.
        var pointOfEdge = new Dictionary<long, int>();
        var xs = new List<double>();
        var ys = new List<double>();

        int Crossing(int p, int q)
        {
            int lowNode = Math.Min(p, q);
            int highNode = Math.Max(p, q);
            long key = (long)lowNode * NodeCount + highNode;
            if (pointOfEdge.TryGetValue(key, out int existing)) { return existing; }
            // The two nodes lie on opposite sides of the level, so their heights differ and the
            // fraction falls between 0 and 1.
            double fraction = (level - Ph[lowNode]) / (Ph[highNode] - Ph[lowNode]);
            xs.Add(Px[lowNode] + fraction * (Px[highNode] - Px[lowNode]));
            ys.Add(Py[lowNode] + fraction * (Py[highNode] - Py[lowNode]));
            pointOfEdge[key] = xs.Count - 1;
            return xs.Count - 1;
        }

        var segmentStart = new List<int>();
        var segmentEnd = new List<int>();
        var segmentTriangle = new List<int>();
        for (int t = 0; t < Triangles.Length; t++)
        {
            Tri tri = Triangles[t];
            bool belowA = Ph[tri.A] < level;
            bool belowB = Ph[tri.B] < level;
            bool belowC = Ph[tri.C] < level;
            // A triangle entirely on one side has no crossing; one that straddles the level has
            // sign changes on exactly two of its three edges.
            if (belowA == belowB && belowB == belowC) { continue; }
            int first = -1, second = -1;
            if (belowA != belowB) { first = Crossing(tri.A, tri.B); }
            if (belowB != belowC)
            {
                int point = Crossing(tri.B, tri.C);
                if (first < 0) { first = point; } else { second = point; }
            }
            if (belowC != belowA)
            {
                int point = Crossing(tri.C, tri.A);
                if (first < 0) { first = point; } else { second = point; }
            }
            if (first >= 0 && second >= 0 && first != second)
            {
                segmentStart.Add(first);
                segmentEnd.Add(second);
                segmentTriangle.Add(t);
            }
        }

        // Fewer than three segments cannot form a closed polygon.
        int segmentCount = segmentStart.Count;
        if (segmentCount < 3)
        {
            why = string.Format("lát cắt cao độ {0:0.###} chỉ có {1} đoạn", level, segmentCount);
            return null;
        }

        // segmentsAt[p] lists the segments that end at point p; a simple closed curve needs
        // exactly two at every point.
        var segmentsAt = new List<int>?[xs.Count];
        for (int s = 0; s < segmentCount; s++)
        {
            (segmentsAt[segmentStart[s]] ??= new List<int>()).Add(s);
            (segmentsAt[segmentEnd[s]] ??= new List<int>()).Add(s);
        }
        for (int p = 0; p < segmentsAt.Length; p++)
        {
            if (segmentsAt[p] is null || segmentsAt[p]!.Count != 2)
            {
                why = string.Format("đường mức cao độ {0:0.###} hở hoặc rẽ nhánh", level);
                return null;
            }
        }

        var loop = new List<int>();
        var loopTriangles = new List<int>();
        var used = new bool[segmentCount];
        int segment = 0;
        int current = segmentStart[0];
        loop.Add(current);
        bool closed = false;
        do
        {
            used[segment] = true;
            // Continues through the segment's other end, recording the triangle the segment came
            // from.
            int other = segmentStart[segment] == current ? segmentEnd[segment] : segmentStart[segment];
            loopTriangles.Add(segmentTriangle[segment]);
            current = other;
            if (current == loop[0])
            {
                closed = true;
                break;
            }
            loop.Add(current);
            var around = segmentsAt[current]!;
            int nextSegment = around[0] == segment ? around[1] : around[0];
            // Reaching an already used segment before returning to the start means the curve
            // crosses itself.
            if (used[nextSegment])
            {
                why = "đường mức tự cắt";
                return null;
            }
            segment = nextSegment;
        } while (loop.Count <= segmentCount);
        if (!closed)
        {
            why = "đường mức không khép kín";
            return null;
        }
        // A loop that closes with fewer points than there are segments leaves the rest in other
        // loops.
        if (loop.Count != segmentCount)
        {
            why = string.Format("lát cắt cao độ {0:0.###} gồm nhiều vòng ({1}/{2} đoạn ở vòng đầu)", level, loop.Count, segmentCount);
            return null;
        }

        int count = loop.Count;
        // The shoelace sum gives twice the signed area, which is positive for a counter-clockwise
        // loop.
        double twiceArea = 0;
        for (int i = 0; i < count; i++)
        {
            int from = loop[i];
            int to = loop[(i + 1) % count];
            twiceArea += xs[from] * ys[to] - xs[to] * ys[from];
        }
        // After reversal, segment j runs between old points count−1−j and count−2−j, which was old
        // segment count−2−j. With count 4 this maps j = 0 to 2 and j = 3 to 3.
        if (twiceArea < 0)
        {
            loop.Reverse();
            var reversed = new List<int>(count);
            for (int i = 0; i < count; i++)
            {
                reversed.Add(loopTriangles[((count - 2 - i) % count + count) % count]);
            }
            loopTriangles = reversed;
        }

        var contour = new DrawContour
        {
            Level = level,
            Count = count,
            Ax = new double[count],
            Ay = new double[count],
            Bx = new double[count],
            By = new double[count],
            Length = new double[count],
            VNx = new double[count],
            VNy = new double[count],
            VWx = new double[count],
            VWy = new double[count],
            VWz = new double[count],
            SlopeSin = new double[count],
        };
        var inX = new double[count];
        var inY = new double[count];
        var downX = new double[count];
        var downY = new double[count];
        var downZ = new double[count];
        double perimeter = 0;
        for (int i = 0; i < count; i++)
        {
            int from = loop[i];
            int to = loop[(i + 1) % count];
            contour.Ax[i] = xs[from];
            contour.Ay[i] = ys[from];
            contour.Bx[i] = xs[to];
            contour.By[i] = ys[to];
            double dx = contour.Bx[i] - contour.Ax[i];
            double dy = contour.By[i] - contour.Ay[i];
            // A zero-length or NaN segment would make the inward normal undefined.
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (!(length > 1e-12))
            {
                why = "đoạn đường mức có độ dài bằng không";
                return null;
            }
            contour.Length[i] = length;
            perimeter += length;
            // The left normal of each segment; for a counter-clockwise loop it points into the
            // enclosed region.
            inX[i] = -dy / length;
            inY[i] = dx / length;

            Tri tri = Triangles[loopTriangles[i]];
            double ux = Px[tri.B] - Px[tri.A];
            double uy = Py[tri.B] - Py[tri.A];
            double uh = Ph[tri.B] - Ph[tri.A];
            double vx = Px[tri.C] - Px[tri.A];
            double vy = Py[tri.C] - Py[tri.A];
            double vh = Ph[tri.C] - Ph[tri.A];
            double nx = uy * vh - uh * vy;
            double ny = uh * vx - ux * vh;
            double nz = ux * vy - uy * vx;
            double norm = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (!(norm > 0))
            {
                why = "tam giác suy biến trên đường mức";
                return null;
            }
            nx /= norm;
            ny /= norm;
            nz /= norm;
            // slopeSin is the sine of the face's tilt from horizontal; a horizontal face has no
            // downhill direction, so cutting one is rejected.
            double slopeSin = Math.Sqrt(Math.Max(1 - nz * nz, 0));
            if (!(slopeSin > 1e-9))
            {
                why = "tam giác nằm ngang bị cắt";
                return null;
            }
            // The downhill direction within the face is a unit vector, because nz²(1 − nz²) + (1 −
            // nz²)² = (1 − nz²)·1, and its height component is always negative.
            downX[i] = nz * nx / slopeSin;
            downY[i] = nz * ny / slopeSin;
            downZ[i] = -(1 - nz * nz) / slopeSin;
            contour.SlopeSin[i] = slopeSin;
            double horizontal = Math.Sqrt(downX[i] * downX[i] + downY[i] * downY[i]);
            // For a pan shape the downhill direction must point inward. Near-vertical faces
            // (horizontal ≤ 1e-6) and tiny negative projections are tolerated.
            if (horizontal > 1e-6 && downX[i] * inX[i] + downY[i] * inY[i] < -1e-6 * horizontal)
            {
                why = string.Format("cao độ {0:0.###}: hướng dốc xuống không chỉ vào trong đường mức (chi tiết không kiểu chảo)", level);
                return null;
            }
        }

        for (int i = 0; i < count; i++)
        {
            // Vertex i joins segment i − 1 and segment i, so its directions are the normalised
            // sums of both.
            int previous = i == 0 ? count - 1 : i - 1;
            double sumX = inX[previous] + inX[i];
            double sumY = inY[previous] + inY[i];
            double sumLength = Math.Sqrt(sumX * sumX + sumY * sumY);
            if (sumLength > 1e-9)
            {
                contour.VNx[i] = sumX / sumLength;
                contour.VNy[i] = sumY / sumLength;
            }
            else
            {
                contour.VNx[i] = inX[i];
                contour.VNy[i] = inY[i];
            }
            double wx = downX[previous] + downX[i];
            double wy = downY[previous] + downY[i];
            double wz = downZ[previous] + downZ[i];
            double wLength = Math.Sqrt(wx * wx + wy * wy + wz * wz);
            if (wLength > 1e-9)
            {
                contour.VWx[i] = wx / wLength;
                contour.VWy[i] = wy / wLength;
                contour.VWz[i] = wz / wLength;
            }
            else
            {
                contour.VWx[i] = downX[i];
                contour.VWy[i] = downY[i];
                contour.VWz[i] = downZ[i];
            }
        }

        contour.Perimeter = perimeter;
        // Index cell size: 300 mm of perimeter over 100 segments with MedianEdge 2 gives max(4.5,
        // 6) = 6.
        contour.BuildIndex(Math.Max(perimeter / count * 1.5, 3 * MedianEdge));
        contour.BuildSpline(0.4 * MedianEdge, 8);
        return contour;
    }
}
