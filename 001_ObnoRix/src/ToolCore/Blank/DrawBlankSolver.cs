/*
 * Computes a flat blank outline that, after a simulated draw, lands on the rim of a given part
 * mesh. First the initial flat guess is registered onto the part's plan-view frame by a rotation,
 * translation and optional mirror fitted on the lowest nodes. Each shot then runs the draw
 * simulation, measures the rim miss and keeps the best shot. It also moves the rim nodes along
 * their outward normals and spreads the move to inner nodes with a weighted Laplacian solve. The
 * relaxation factor, the previous correction and the smoothing count carry from shot to shot. On a
 * fit, each part node is located on the best formed blank and mapped back into the guess's own
 * frame.
 */
namespace ToolCore.Blank;

/// <summary>
/// Draw blank solver: inverse forming of a blank that fits a drawn sheet-metal part. Each shot
/// simulates the draw of the current blank; the blank outline is then moved along its normals by
/// the miss of the drawn rim, with Aitken-relaxed updates, until the drawn rim meets the part's
/// rim within tolerance — or the solve gives up.
/// </summary>
public static class DrawBlankSolver
{
    /// <summary>
    /// Only null arguments throw here. Every other failure returns the result with Message set,
    /// because Success is assigned only at the end of SolveCore. ElapsedSeconds is written in the
    /// finally block, so it is filled even when a cancellation exception propagates.
    /// </summary>
    public static DrawBlankResult Solve(TriMesh part, V2[] guess, V3? direction,
        ElastoPlasticMembrane material, double thickness0, DrawBlankOptions options)
    {
        if (part == null) throw new System.ArgumentNullException(nameof(part));
        if (guess == null) throw new System.ArgumentNullException(nameof(guess));
        if (material == null) throw new System.ArgumentNullException(nameof(material));
        if (options == null) throw new System.ArgumentNullException(nameof(options));

        var result = new DrawBlankResult();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try { SolveCore(part, guess, direction, material, thickness0, options, result); }
        finally { result.ElapsedSeconds = clock.Elapsed.TotalSeconds; }
        return result;
    }

    private static void SolveCore(TriMesh part, V2[] guess, V3? direction, ElastoPlasticMembrane material,
        double t0, DrawBlankOptions options, DrawBlankResult result)
    {
        // ---- geometry: the drawn part's height frame -------------------------------------
        if (!(t0 > 0) || guess.Length != part.NodeCount || options.MaxShots < 1 || !(options.RestraintNPerMm >= 0))
        {
            // The negated comparisons reject NaN as well as a non-positive thickness or a negative
            // restraint. The guess must hold one flat point per part node.
            result.Message = "thông số không hợp lệ";
            return;
        }
        // A null geometry means the method does not apply to this part; why carries the reason
        // into the message.
        DrawGeometry geo = DrawGeometry.Create(part, direction, out string why);
        if (geo == null) { result.Message = "không áp dụng — " + why; return; }

        Tri[] tris = part.Triangles;
        int n = part.NodeCount;

        // ---- register the guess onto the drawn part's datum frame ------------------------
        var reg = Register(geo, guess, tris);
        if (reg.Why.Length > 0) { result.Message = "đăng ký lời giải đầu vào khung chi tiết hỏng: " + reg.Why; return; }
        // flat is the guess moved into the part's plan frame. All shots work in this frame until
        // the final Invert.
        V2[] flat = reg.Apply(guess);

        // Every triangle must wind the same way, either all counter-clockwise or all not. A mixed
        // count means some triangles of the guess are folded over. Zero-area triangles count as
        // not counter-clockwise.
        int counterClockwise = 0;
        for (int k = 0; k < tris.Length; k++)
            if (Cst.SignedArea(flat[tris[k].A], flat[tris[k].B], flat[tris[k].C]) > 0) counterClockwise++;
        if (counterClockwise != 0 && counterClockwise != tris.Length)
        {
            result.Message = $"lời giải đầu có tam giác lật ({counterClockwise}/{tris.Length} thuận chiều)";
            return;
        }
        result.PartAreaMm2 = part.FinalArea();
        result.MedianEdgeMm = geo.MedianEdge;

        // ---- draw simulation shots ---------------------------------------------------------
        var simOptions = options.SimulationOverride ?? new DrawSimulationOptions
        {
            RestraintNPerMm = options.RestraintNPerMm,
            MaxStrokeStepMm = options.MaxStrokeStepMm,
            MaxPlasticIncrement = options.MaxPlasticIncrement,
            MaxSeconds = options.MaxSecondsPerShot
        };
        // The per-shot limit is kept so the finally block restores it after each shot. With a
        // total budget, a shot gets the smaller of the two: planned 60 s, total 300 s and 270 s
        // elapsed give 30 s; a planned value of zero or less gives the whole remainder.
        double plannedSeconds = simOptions.MaxSeconds;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Anchored nodes get a zero shift in every outline change, so the bottom region stays
        // where registration put it.
        bool[] anchored = new bool[n];
        foreach (int a in reg.Anchors) anchored[a] = true;
        int[] rim = geo.Rim;
        var neighbors = Neighbors(n, tris);

        DrawSimulationResult best = null;
        V2[] bestOutline = null;
        // shrinks counts consecutive failed shots and is reset by any successful one. localSmooth
        // can rise to 2 but is never lowered again.
        int shrinks = 0, localSmooth = options.SmoothingPasses;
        double previousMaxMiss = double.PositiveInfinity;
        double omega = 1.0;
        double bestMaxMiss = double.PositiveInfinity;
        int stagnant = 0;
        // previousRaw holds the last unrelaxed rim correction for the Aitken secant; null means
        // the next update starts without one.
        double[] previousRaw = null;

        for (int shot = 1; shot <= options.MaxShots; shot++)
        {
            result.Shots = shot;
            // Cancellation throws out of the loop. Solve still records the elapsed time.
            BlankCancellation.ThrowIfRequested();

            if (options.MaxTotalSeconds > 0)
            {
                double remaining = options.MaxTotalSeconds - clock.Elapsed.TotalSeconds;
                if (!(remaining > 0))
                {
                    result.Message = $"hết thời gian tổng {options.MaxTotalSeconds:0} s sau {shot - 1} lần bắn";
                    return;
                }
                simOptions.MaxSeconds = plannedSeconds > 0 ? System.Math.Min(plannedSeconds, remaining) : remaining;
            }

            DrawSimulationResult sim;
            try { sim = DrawSimulation.Run(geo, material, t0, flat, tris, simOptions); }
            finally { simOptions.MaxSeconds = plannedSeconds; }
            result.Stages += sim.Stages;
            result.NewtonIterations += sim.NewtonIterations;
            result.StepHalvings += sim.StepHalvings;
            options.ShotObserver?.Invoke(shot, sim);

            double area = Area(flat, tris);
            if (!sim.Success)
            {
                result.Trace.Add($"lần {shot}: phôi {area:0.#} mm² KHÔNG mô phỏng hết hành trình — " + sim.Message);
                // A fatal failure ends the solve; otherwise a smaller blank is tried.
                if (sim.Fatal) { result.FailedShots++; result.Message = sim.Message; return; }

                result.FailedShots++;
                // The seventh consecutive failure ends the solve. Each earlier failure shrinks the
                // rim 7% toward its centroid, with the step halved if triangles would flip.
                if (++shrinks > 6) { result.Message = "mô phỏng không đi hết hành trình với các phôi thử: " + sim.Message; return; }
                var shrunk = ShrinkOutline(flat, tris, rim, anchored, neighbors, 0.07);
                if (shrunk == null)
                {
                    result.Message = "không co được biên phôi sau lần bắn hỏng (làm lật tam giác): " + sim.Message;
                    return;
                }
                flat = shrunk;
                // A shrink is not a correction step, so the secant history and relaxation factor
                // are reset.
                previousRaw = null;
                omega = 1.0;
                continue;
            }
            shrinks = 0;

            double rmsMiss = 0.0;
            int cnt = 0;
            // A non-finite miss makes the worst miss infinite and is left out of the rms.
            double worst = 0.0;
            // If every miss is non-finite, cnt stays 0 and the rms becomes infinite, so the shot
            // cannot fit.
            foreach (double m in sim.RimMiss)
            {
                if (double.IsInfinity(m) || double.IsNaN(m)) { worst = double.PositiveInfinity; continue; }
                rmsMiss += m * m; cnt++;
                worst = System.Math.Max(worst, System.Math.Abs(m));
            }
            double rms = cnt > 0 ? System.Math.Sqrt(rmsMiss / cnt) : double.PositiveInfinity;
            // The default tolerance is 0.25% of the radius of the circle with the blank's area. An
            // area of 31416 mm² gives radius 100 mm and tolerance 0.25 mm, so a fit needs rms <=
            // 0.25 and worst <= 1.0 mm.
            double tol = options.MissTolerance > 0 ? options.MissTolerance
                : 0.0025 * System.Math.Sqrt(area / System.Math.PI);
            result.Trace.Add($"lần {shot}: phôi {area:0.#} mm², {sim.Stages} nấc, mép lệch max {worst:0.###} rms {rms:0.###} mm (ngưỡng {tol:0.###}), {sim.ElapsedSeconds:0.#} s");

            bool fits = rms <= tol && worst <= 4 * tol;
            // A shot replaces the best when its worst miss is lower or when it fits. The result's
            // miss, tolerance and area fields always describe that best shot.
            if (best == null || worst < best.MaxMissMm || fits)
            {
                best = sim;
                best.MaxMissMm = worst;
                bestOutline = (V2[])flat.Clone();
                result.MaxMissMm = worst;
                result.RmsMissMm = rms;
                result.ToleranceMm = tol;
                result.BlankAreaMm2 = area;
            }
            // The last allowed shot stops here without computing another outline update.
            if (fits || shot == options.MaxShots) break;

            // Only a drop of more than 2% below the best worst miss counts as progress. An
            // infinite worst miss never does. Five shots without progress, while the best is still
            // above ten tolerances, end the solve.
            if (worst < 0.98 * bestMaxMiss) { bestMaxMiss = worst; stagnant = 0; }
            else stagnant++;
            if (stagnant >= 5 && bestMaxMiss > 10 * tol)
            {
                result.Message = $"bắn lặp dao động, không hội tụ (lệch max tốt nhất {bestMaxMiss:0.###} mm sau {shot} lần, ngưỡng {tol:0.###} mm) — chi tiết vuốt quá sâu cho mô hình?";
                return;
            }
            // A jump of more than 10% over the previous shot forces at least two smoothing passes
            // for this and all later updates.
            if (worst > 1.1 * previousMaxMiss) localSmooth = System.Math.Max(localSmooth, 2);
            previousMaxMiss = worst;

            double applied;
            // Passing worst > 2 * bestMaxMiss as the diverging flag caps the relaxation factor at
            // 0.5 for this update.
            V2[] next = UpdateOutline(flat, tris, geo, sim, anchored, neighbors, localSmooth, ref omega, ref previousRaw,
                worst > 2 * bestMaxMiss, out applied, out double largestMove);
            if (next == null) { result.Message = "cập nhật biên phôi làm lật tam giác"; return; }
            result.Trace.Add($"   dời biên: lớn nhất {largestMove:0.###} mm, hệ số nới {omega:0.##}, áp dụng {applied:0.###} của lượng cần dời, làm trơn {localSmooth} lượt");
            // Halvings inside the update carry into omega: omega 1.2 with applied 0.25 gives 0.3
            // as the starting factor for the next secant.
            omega *= applied;
            flat = next;
        }
        if (best == null || bestOutline == null) { result.Message = "không có lần bắn nào đi hết hành trình"; return; }
        // The negated comparisons also fail on NaN. Reaching here without a break on a fit means
        // the last shot did not fit, but an earlier best still might.
        if (!(result.RmsMissMm <= result.ToleranceMm) || !(result.MaxMissMm <= 4 * result.ToleranceMm))
        {
            result.Message = $"bắn lặp không đưa mép phôi về vành trong {options.MaxShots} lần (lệch max {result.MaxMissMm:0.###} mm, rms {result.RmsMissMm:0.###} mm, ngưỡng {result.ToleranceMm:0.###} mm)";
            return;
        }

        // ---- map the part's nodes onto the formed blank -------------------------------------
        var drawnPositions = new V3[n];
        // Final positions come in the geometry frame (E1, E2, Up about Origin) and are turned into
        // model coordinates to match part.Final.
        for (int k = 0; k < n; k++)
        {
            V3 p = best.Final[k];
            drawnPositions[k] = geo.Origin + p.X * geo.E1 + p.Y * geo.E2 + p.Z * geo.Up;
        }
        var mate = new FlatMap(drawnPositions, bestOutline, tris);
        var mapped = new V2[n];
        double snapWorst = 0.0;
        for (int k = 0; k < n; k++)
        {
            // Each part node is located on the drawn best blank and given the corresponding flat
            // point. A negative triangle index or NaN coordinate ends the solve. snapWorst keeps
            // the largest distance reported.
            V2 q = mate.MapExtended(part.Final[k], out double dist, out int tri, 0.6);
            if (tri < 0 || double.IsNaN(q.X) || double.IsNaN(q.Y))
            {
                result.Message = "không đặt được nút " + k + " về mặt phôi đã tạo hình";
                return;
            }
            snapWorst = System.Math.Max(snapWorst, dist);
            // Invert undoes the registration, so Flat is expressed in the same frame as the
            // caller's guess.
            mapped[k] = reg.Invert(q);
        }
        result.MaxSnapDistanceMm = snapWorst;
        result.Flat = mapped;
        result.Success = true;
    }

    // ------------------------------------------------------------------ registration

    /// <summary>Similarity registration of the guess onto the drawn part's datum frame (fixed
    /// from the part's own shape). A mirrored guess is detected and undone.</summary>
    private sealed class Registration
    {
        public bool Mirror;
        public double Cos = 1, Sin;
        public V2 GuessCentre, PartCentre;
        public int[] Anchors = System.Array.Empty<int>();
        public string Why = "";

        /// <summary>
        /// Subtracts the guess centre, mirrors y if needed, rotates by (Cos, Sin) and adds the part
        /// centre. There is no scaling.
        /// </summary>
        public V2[] Apply(V2[] guess)
        {
            var flat = new V2[guess.Length];
            for (int k = 0; k < guess.Length; k++)
            {
                double x = guess[k].X - GuessCentre.X;
                double y = guess[k].Y - GuessCentre.Y;
                if (Mirror) y = -y;
                flat[k] = new V2(PartCentre.X + Cos * x - Sin * y, PartCentre.Y + Sin * x + Cos * y);
            }
            return flat;
        }

        /// <summary>
        /// Reverses Apply in the opposite order: subtract the part centre, rotate by the negative
        /// angle, mirror, then add the guess centre.
        /// </summary>
        public V2 Invert(V2 p)
        {
            double x = p.X - PartCentre.X, y = p.Y - PartCentre.Y;
            double u = Cos * x + Sin * y;
            double v = -Sin * x + Cos * y;
            if (Mirror) v = -v;
            return new V2(GuessCentre.X + u, GuessCentre.Y + v);
        }
    }

    private static Registration Register(DrawGeometry geo, V2[] guess, Tri[] triangles)
    {
        var result = new Registration();
        int n = geo.NodeCount;

        // Anchors: the nodes at the bottom of the drawn part, within 0.2% of its height, and at
        // least the lowest eight.
        var order = new int[n];
        // Nodes are sorted by height in the part frame so the lowest come first.
        for (int k = 0; k < n; k++) order[k] = k;
        System.Array.Sort(order, (a, b) => geo.Ph[a].CompareTo(geo.Ph[b]));
        // cut is 0.2% of the part height: a 50 mm deep part gives 0.1 mm. If only three nodes lie
        // below it, the eight lowest are used instead.
        double cut = 0.002 * geo.Height;
        int m = 0;
        while (m < n && geo.Ph[order[m]] <= cut) m++;
        m = System.Math.Max(m, System.Math.Min(8, n));
        var anchor = new System.Collections.Generic.HashSet<int>();
        for (int k = 0; k < m; k++) anchor.Add(order[k]);

        // Chirality: a re-orientation never flips a triangle's winding, so the guess must sit
        // either the same way or as a mirror image. A mirror is undone below.
        int same = 0, mirrored = 0;
        // Compares the winding of each triangle in the part's plan view with the same triangle in
        // the guess. First only triangles whose three corners are anchors are used; if none give a
        // non-degenerate vote, triangles touching any anchor are used.
        foreach (var t in triangles)
        {
            if (!(anchor.Contains(t.A) && anchor.Contains(t.B) && anchor.Contains(t.C))) continue;
            double ds = (geo.Px[t.B] - geo.Px[t.A]) * (geo.Py[t.C] - geo.Py[t.A])
                      - (geo.Px[t.C] - geo.Px[t.A]) * (geo.Py[t.B] - geo.Py[t.A]);
            double as_ = Cst.SignedArea(guess[t.A], guess[t.B], guess[t.C]);
            if (System.Math.Abs(ds) < 1e-12 || System.Math.Abs(as_) < 1e-12) continue;
            if (ds * as_ > 0) same++; else mirrored++;
        }
        if (same + mirrored == 0)
        {
            foreach (var t in triangles)
            {
                if (!(anchor.Contains(t.A) || anchor.Contains(t.B) || anchor.Contains(t.C))) continue;
                double ds = (geo.Px[t.B] - geo.Px[t.A]) * (geo.Py[t.C] - geo.Py[t.A])
                          - (geo.Px[t.C] - geo.Px[t.A]) * (geo.Py[t.B] - geo.Py[t.A]);
                double as_ = Cst.SignedArea(guess[t.A], guess[t.B], guess[t.C]);
                if (System.Math.Abs(ds) < 1e-12 || System.Math.Abs(as_) < 1e-12) continue;
                if (ds * as_ > 0) same++; else mirrored++;
            }
        }
        if (same + mirrored == 0) { result.Why = "không xác định được chiều của vùng đáy"; return result; }
        // A tie keeps the guess unmirrored.
        result.Mirror = mirrored > same;

        double gx = 0, gy = 0, px = 0, py = 0;
        foreach (int a in anchor)
        {
            gx += guess[a].X; gy += result.Mirror ? -guess[a].Y : guess[a].Y;
            px += geo.Px[a]; py += geo.Py[a];
        }
        gx /= anchor.Count; gy /= anchor.Count; px /= anchor.Count; py /= anchor.Count;
        // sxx sums the dot products and sxy the cross products of centred guess and part anchor
        // points. Normalising (sxx, sxy) gives the cosine and sine of the rotation that best
        // aligns them in the least-squares sense.
        double sxx = 0, sxy = 0;
        foreach (int a in anchor)
        {
            double gxa = guess[a].X - gx;
            double gya = (result.Mirror ? -guess[a].Y : guess[a].Y) - gy;
            double pxa = geo.Px[a] - px, pya = geo.Py[a] - py;
            sxx += gxa * pxa + gya * pya;
            sxy += gxa * pya - gya * pxa;
        }
        double norm = System.Math.Sqrt(sxx * sxx + sxy * sxy);
        // The norm vanishes when all anchors coincide in either frame, leaving the angle
        // undefined.
        if (!(norm > 1e-12)) { result.Why = "vùng neo suy biến (một điểm) — không xác định được phép quay"; return result; }
        result.Cos = sxx / norm;
        result.Sin = sxy / norm;
        // The mirrored y mean is negated back, because Apply subtracts the centre before
        // mirroring.
        result.GuessCentre = new V2(gx, result.Mirror ? -gy : gy);
        result.PartCentre = new V2(px, py);
        var anchors = new int[anchor.Count];
        anchor.CopyTo(anchors);
        result.Anchors = anchors;
        return result;
    }

    /// <summary>
    /// Builds the unique neighbour list of every node from the triangle edges. Duplicate edges
    /// shared by two triangles collapse in the set.
    /// </summary>
    private static System.Collections.Generic.List<int>[] Neighbors(int n, Tri[] triangles)
    {
        var s = new System.Collections.Generic.HashSet<int>[n];
        for (int k = 0; k < n; k++) s[k] = new System.Collections.Generic.HashSet<int>();
        foreach (var t in triangles)
        {
            s[t.A].Add(t.B); s[t.A].Add(t.C);
            s[t.B].Add(t.A); s[t.B].Add(t.C);
            s[t.C].Add(t.A); s[t.C].Add(t.B);
        }
        var result = new System.Collections.Generic.List<int>[n];
        for (int k = 0; k < n; k++) result[k] = new System.Collections.Generic.List<int>(s[k]);
        return result;
    }

    // ------------------------------------------------------------------ outline update

    private static double Area(V2[] flat, Tri[] triangles)
    {
        double a = 0.0;
        // Absolute areas make the total independent of the mesh's winding.
        foreach (var t in triangles) a += System.Math.Abs(Cst.SignedArea(flat[t.A], flat[t.B], flat[t.C]));
        return a;
    }

    /// <summary>
    /// Unit outward normal at each rim node of <paramref name="reference"/>, from the averaged
    /// unit tangents of the adjacent rim edges.
    /// </summary>
    private static V2[] OutwardNormals(V2[] reference, int[] rim)
    {
        int m = rim.Length;
        double twice = 0.0;
        // Shoelace sum over the rim polygon: twice its signed area. A negative sum marks a
        // clockwise rim, and sign flips the normals to stay outward.
        for (int k = 0; k < m; k++)
        {
            V2 p = reference[rim[k]], q = reference[rim[(k + 1) % m]];
            twice += p.X * q.Y - q.X * p.Y;
        }
        double sign = twice >= 0 ? 1.0 : -1.0;
        var normals = new V2[m];
        for (int k = 0; k < m; k++)
        {
            V2 a = reference[rim[(k + m - 1) % m]], p = reference[rim[k]], b = reference[rim[(k + 1) % m]];
            double e1x = p.X - a.X, e1y = p.Y - a.Y;
            double lnx = b.X - p.X, lny = b.Y - p.Y;
            double l1 = System.Math.Sqrt(e1x * e1x + e1y * e1y), l2 = System.Math.Sqrt(lnx * lnx + lny * lny);
            // The tangent is the sum of the unit tangents of the two adjacent edges; a zero-length
            // edge contributes nothing. For a counter-clockwise unit square, the corner (1,0) gets
            // tangent (1,1) and normal (1,-1)/√2.
            double tx = e1x / System.Math.Max(l1, 1e-300) + lnx / System.Math.Max(l2, 1e-300);
            double ty = e1y / System.Math.Max(l1, 1e-300) + lny / System.Math.Max(l2, 1e-300);
            // outward normal of a CCW border is the tangent rotated -90°
            double nx = sign * ty, ny = -sign * tx;
            // Where the two edge tangents cancel, the normal is left zero and that node does not
            // move.
            double len = System.Math.Sqrt(nx * nx + ny * ny);
            normals[k] = len > 1e-12 ? new V2(nx / len, ny / len) : new V2(0.0, 0.0);
        }
        return normals;
    }

    /// <summary>Uniform shrink of the rim toward its centroid by <paramref name="fraction"/>,
    /// halved up to six times until no element inverts.</summary>
    private static V2[] ShrinkOutline(V2[] reference, Tri[] triangles, int[] rim, bool[] anchored,
        System.Collections.Generic.List<int>[] neighbors, double fraction)
    {
        int m = rim.Length;
        var shift = new V2[m];
        // The centre is the plain mean of the rim nodes, not an area centroid.
        double bx = 0, by = 0;
        foreach (int v in rim) { bx += reference[v].X; by += reference[v].Y; }
        bx /= m; by /= m;
        for (int k = 0; k < m; k++)
            shift[k] = new V2(-fraction * (reference[rim[k]].X - bx),
                              -fraction * (reference[rim[k]].Y - by));
        // Six tries with the step halved each time: a node 100 mm from the centre moves inward by
        // 7, 3.5, 1.75, 0.875, 0.4375 and then 0.21875 mm before giving up.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            V2[] r = ApplyShift(reference, triangles, rim, shift, anchored, neighbors);
            if (r != null) return r;
            for (int k = 0; k < m; k++) shift[k] = new V2(0.5 * shift[k].X, 0.5 * shift[k].Y);
        }
        return null;
    }

    /// <summary>
    /// Relaxed update of the blank outline: each rim node shifts along its outward normal by the
    /// miss of the drawn rim, divided by the stretch of its own direction in the drawn part,
    /// clamped and smoothed. The shift is propagated to the inner nodes by
    /// <see cref="ApplyShift"/> and halved until no triangle flips. Returns null if the update
    /// would still invert the mesh.
    /// </summary>
    private static V2[] UpdateOutline(V2[] reference, Tri[] triangles, DrawGeometry geo,
        DrawSimulationResult sim, bool[] anchored, System.Collections.Generic.List<int>[] neighbors,
        int smoothingPasses, ref double omega, ref double[] previousRaw, bool diverging,
        out double applied, out double largestMove)
    {
        applied = 0;
        largestMove = 0;
        int[] rim = geo.Rim;
        int m = rim.Length;
        V2[] normal = OutwardNormals(reference, rim);
        double scale = System.Math.Sqrt(Area(reference, triangles) / System.Math.PI);

        // ---- stretch amplification of each rim node's own outward direction ----
        var amp = new double[m];
        // Triangle lists per node, used to average stretch over the triangles touching each rim
        // node.
        var incident = new System.Collections.Generic.List<int>[reference.Length];
        for (int t = 0; t < triangles.Length; t++)
        {
            Tri tr = triangles[t];
            foreach (int v in new[] { tr.A, tr.B, tr.C })
                (incident[v] ??= new System.Collections.Generic.List<int>()).Add(t);
        }
        for (int k = 0; k < m; k++)
        {
            double sum = 0.0;
            int cnt = 0;
            foreach (int t in incident[rim[k]] ?? new System.Collections.Generic.List<int>())
            {
                Tri tr = triangles[t];
                if (!HenckyTriangle.ReferenceInverse(reference[tr.A], reference[tr.B], reference[tr.C],
                    out double ia, out double ib, out double ic, out double id, out _)) continue;
                V3 r0 = Position(geo, sim.Final[tr.A]);
                V3 e1 = Position(geo, sim.Final[tr.B]) - r0;
                V3 e2 = Position(geo, sim.Final[tr.C]) - r0;
                // nu and nv express the blank-space normal in the triangle's two reference edge
                // vectors. The same combination of the drawn edges is the image of that unit
                // direction, so its length is the local stretch along the normal.
                double nu = ia * normal[k].X + ib * normal[k].Y;
                double nv = ic * normal[k].X + id * normal[k].Y;
                double stretch = (nu * e1 + nv * e2).Length; // map-space distance per blank-space distance
                sum += stretch;
                cnt++;
            }
            // The average stretch is clamped to [0.4, 4]; a rim node with no usable triangle keeps
            // 1.
            amp[k] = cnt > 0 ? System.Math.Min(4.0, System.Math.Max(0.4, sum / cnt)) : 1.0;
        }

        // ---- inverse sweep: move the blank edge against the miss ----
        var raw = new double[m];
        // Each correction opposes the miss, scaled down by the stretch and clamped to ±20% of the
        // equal-area radius. A miss of 2 mm with stretch 2 gives -1 mm.
        double limit = 0.2 * scale;
        for (int k = 0; k < m; k++)
        {
            double miss = sim.RimMiss[k];
            if (double.IsNaN(miss)) miss = 0.0;
            // A NaN miss gives no move. An infinite miss of either sign is treated as a miss of
            // 10% of the radius.
            if (double.IsInfinity(miss)) miss = 0.1 * scale;
            raw[k] = System.Math.Max(-limit, System.Math.Min(limit, -miss / amp[k]));
        }
        // Each pass applies a periodic [1/4, 1/2, 1/4] kernel around the rim, spreading isolated
        // spikes to their neighbours.
        for (int pass = 0; pass < smoothingPasses; pass++)
        {
            var smoothed = new double[m];
            for (int k = 0; k < m; k++)
                smoothed[k] = 0.25 * raw[(k + m - 1) % m] + 0.5 * raw[k] + 0.25 * raw[(k + 1) % m];
            raw = smoothed;
        }
        if (previousRaw != null) omega = AitkenRelaxation(previousRaw, raw, omega, 0.2, 1.5);
        if (diverging) omega = System.Math.Min(omega, 0.5);
        // The copy is taken before scaling by omega, so the next secant compares unrelaxed
        // corrections.
        previousRaw = (double[])raw.Clone();
        for (int k = 0; k < m; k++) raw[k] *= omega;
        var shift = new V2[m];
        for (int k = 0; k < m; k++)
        {
            shift[k] = new V2(raw[k] * normal[k].X, raw[k] * normal[k].Y);
            largestMove = System.Math.Max(largestMove, System.Math.Abs(raw[k]));
        }

        double factor = 1.0;
        // factor tracks the fraction of the relaxed shift that finally applies. After six halvings
        // without a valid mesh, the update fails.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            V2[] candidate = ApplyShift(reference, triangles, rim, shift, anchored, neighbors);
            if (candidate != null) { applied = factor; return candidate; }
            factor *= 0.5;
            for (int k = 0; k < m; k++) shift[k] = new V2(0.5 * shift[k].X, 0.5 * shift[k].Y);
        }
        return null;
    }

    /// <summary>
    /// The origin is left out, which is enough where only differences of positions are used.
    /// </summary>
    private static V3 Position(DrawGeometry geo, V3 f)
        => f.X * geo.E1 + f.Y * geo.E2 + f.Z * geo.Up;

    /// <summary>Aitken's dynamic relaxation: the factor is taken from the secant in the rim
    /// corrections, omega_new = -omega_old * &lt;r_old, r_new - r_old&gt; / |r_new - r_old|²,
    /// bounded to [lowest, highest]. When the corrections did not change the factor is kept.</summary>
    internal static double AitkenRelaxation(double[] previous, double[] current, double omega,
        double lowest, double highest)
    {
        // Example with bounds 0.2 and 1.5: previous [1, 1], current [0.5, 0.5], omega 1 gives diff
        // -0.5, numerator -1 and denominator 0.5. -1 × -1 / 0.5 = 2 is then clamped to 1.5.
        double numerator = 0.0, denominator = 0.0;
        for (int k = 0; k < current.Length; k++)
        {
            double diff = current[k] - previous[k];
            numerator += previous[k] * diff;
            denominator += diff * diff;
        }
        // The negated test also keeps omega when the sums are NaN.
        if (!(denominator > 1e-24)) return omega;
        return System.Math.Max(lowest, System.Math.Min(highest,
            -omega * numerator / denominator));
    }

    /// <summary>
    /// Applies the relative shift — rim nodes move by <paramref name="shift"/>, anchors stay put,
    /// free nodes take the displacement of the weighted (1/edge²) Laplacian with those boundary
    /// values — and succeeds only if nothing inverts.
    /// </summary>
    private static V2[] ApplyShift(V2[] reference, Tri[] triangles, int[] rim, V2[] shift,
        bool[] anchored, System.Collections.Generic.List<int>[] neighbors)
    {
        int n = reference.Length;
        var isRim = new bool[n];
        var value = new V2[n];
        // Rim nodes take their shift. Anchors not on the rim are fixed at zero. All other nodes
        // are unknowns, numbered densely in free.
        for (int i = 0; i < rim.Length; i++) { isRim[rim[i]] = true; value[rim[i]] = shift[i]; }
        for (int k = 0; k < n; k++)
            if (anchored[k] && !isRim[k]) { isRim[k] = true; value[k] = new V2(0, 0); }

        int[] free = new int[n];
        int fc = 0;
        for (int k = 0; k < n; k++) free[k] = isRim[k] ? -1 : fc++;
        V2[] flat = (V2[])reference.Clone();
        if (fc > 0)
        {
            // weighted graph Laplacian over the free nodes (neighbours may be fixed nodes too)
            var asm = new SymmetricBuilder(fc);
            var bx = new double[fc];
            var by = new double[fc];
            for (int k = 0; k < n; k++)
            {
                if (free[k] < 0) continue;
                double degree = 0.0;
                foreach (int l in neighbors[k])
                {
                    double ex = reference[k].X - reference[l].X, ey = reference[k].Y - reference[l].Y;
                    // Weights use reference edge lengths, so short edges pull harder. The 1e-12
                    // floor keeps coincident nodes finite.
                    double weight = 1.0 / System.Math.Max(ex * ex + ey * ey, 1e-12);
                    degree += weight;
                    // Each edge between free nodes is met from both ends, but only the visit from
                    // the higher index adds the off-diagonal term, so the symmetric matrix
                    // receives it once. Fixed neighbours move to the right-hand side.
                    if (free[l] >= 0) { if (free[l] < free[k]) asm.Add(free[k], free[l], -weight); }
                    else { bx[free[k]] += weight * value[l].X; by[free[k]] += weight * value[l].Y; }
                }
                asm.Add(free[k], free[k], degree);
            }
            // If factorisation fails, the shift is reported as failing, and the callers halve it
            // and retry.
            var chol = EnvelopeCholesky.TryFactor(asm, 50000000L, out _, out _);
            if (chol == null) return null;
            var ux = new double[fc];
            var uy = new double[fc];
            chol.Solve(bx, ux);
            chol.Solve(by, uy);
            for (int k = 0; k < n; k++)
                if (free[k] >= 0) value[k] = new V2(ux[free[k]], uy[free[k]]);
        }

        for (int k = 0; k < n; k++) flat[k] = new V2(reference[k].X + value[k].X, reference[k].Y + value[k].Y);
        // Zero-area triangles count with the negative ones. The mesh is accepted only when all
        // triangles share one sign, whichever it is.
        int pos = 0, neg = 0;
        foreach (var t in triangles)
            if (Cst.SignedArea(flat[t.A], flat[t.B], flat[t.C]) > 0) pos++; else neg++;
        if (pos > 0 && neg > 0) return null;
        return flat;
    }
}
