/*
 * Finds the flat blank radius that a single-stage axisymmetric deep draw turns into a given convex
 * meridian, and reports strains, thickness, punch force and energies. Solve checks the profile,
 * builds the die arc, then shoots on the blank radius. Each shot calls Simulate, which lowers the
 * remaining punch stroke to zero in adaptive steps. At each step BuildStage gives the deformed
 * meridian, and Newton places the nodes along it by minimising Energy. Each step's contact
 * pressure becomes the next step's friction weights, and the plastic states from Commit carry
 * over. The shooting loop brackets the radius whose edge lands on the rim, or reports a draw limit
 * when the bracket collapses without a match.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank;

public static class AxisymmetricDraw
{
    /// <summary>
    /// Returns an empty string when the profile is usable, otherwise a message. The profile must
    /// start on the axis within 1e-6·max(1, length) with a horizontal tangent (within 1e-3 rad). No
    /// segment may have negative curvature×length. The rim wall angle must lie in (1e-3, π/2 +
    /// 1e-6].
    /// </summary>
    public static string Validate(MeridianProfile? part)
    {
        if (part == null) return "không có kinh tuyến";
        part.Evaluate(0, out double r0, out _, out double th0, out _);
        if (Math.Abs(r0) > 1e-6 * Math.Max(1.0, part.Length)) return "kinh tuyến không bắt đầu ở trục";
        if (Math.Abs(th0) > 1e-3) return "tiếp tuyến ở trục không nằm ngang";
        for (int i = 0; i < part.SegmentCount; i++)
            if (part[i].Curvature * part[i].Length < -1e-6)
                return "kinh tuyến có đoạn lõm phía chày (chày không lồi) — chưa hỗ trợ";
        part.Evaluate(part.Length, out _, out _, out double th, out _);
        if (!(th > 1e-3) || th > Math.PI / 2 + 1e-6) return "góc thành ở vành phải trong (0°; 90°]";
        return "";
    }

    /// <summary>Cối có mép cung tròn bán kính dieRadius, tiếp tuyến với thành chi tiết tại vành.</summary>
    public static Die BuildDie(MeridianProfile part, double dieRadius)
    {
        // The arc centre sits at distance dieRadius from the rim point along the wall normal, so
        // the arc is tangent to the wall at the rim. Example: a vertical wall (th1 = π/2) at r1 =
        // 50, z1 = 0 with radius 5 gives centre (55, 0) and binder z = 5. The stroke is that
        // binder height minus the height of the axis point.
        part.Evaluate(part.Length, out double r1, out double z1, out double th1, out _);
        part.Evaluate(0, out _, out double z0, out _, out _);
        var die = new Die
        {
            Radius = dieRadius,
            CenterR = r1 + dieRadius * Math.Sin(th1),
            CenterZ = z1 - dieRadius * Math.Cos(th1),
        };
        die.BinderZ = die.CenterZ + dieRadius;  // mặt chặn phôi tiếp tuyến với đỉnh cung cối
        die.TotalStroke = die.BinderZ - z0;
        return die;
    }

    /// <summary>
    /// A zero-radius die puts its corner and the binder at the rim point, so the stroke is the rim
    /// height minus the axis height.
    /// </summary>
    private static Die BuildSharpDie(MeridianProfile part)
    {
        part.Evaluate(part.Length, out double r, out double z, out _, out _);
        part.Evaluate(0, out _, out double z0, out _, out _);
        return new Die { Radius = 0.0, CenterR = r, CenterZ = z, BinderZ = z, TotalStroke = z - z0 };
    }

    /// <summary>Hình dạng kinh tuyến của phôi khi hành trình chày còn lại là <c>remaining</c>.</summary>
    public static Stage BuildStage(MeridianProfile part, Die die, double remaining, bool sharpDie = false)
    {
        // khoảng hở có dấu giữa phôi và cung cối: 0 thì tiếp xúc,
        // >0 thì hở khỏi mặt cối, <0 thì lấn vào cối.
        double Gap(double u)
        {
            double r, z, th, c;
            part.Evaluate(u, out r, out z, out th, out c);
            return Math.Sin(th) * (die.CenterR - r) - Math.Cos(th) * (die.CenterZ - (z + remaining)) - die.Radius;
        }

        // Gap is evaluated on the part meridian raised by the remaining stroke. uDie is the first
        // arc coordinate where that raised curve no longer cuts into the die arc, and everything
        // up to it stays wrapped on the punch.
        if (sharpDie) return BuildSharpStage(part, die, remaining);
        double length = part.Length;
        double tol = 1e-13 * Math.Max(1.0, die.Radius + length);
        double uDie;
        // A non-negative gap at the axis means only the apex touches the punch.
        if (Gap(0.0) >= -tol) uDie = 0.0;
        else
        {
            // Bisection stops after 100 halvings or when the interval is under 1e-14·length.
            // Taking hi keeps the chosen point on the side that does not cut into the die.
            double lo = 0.0, hi = length;               // G(lo) < 0 ≤ G(hi)
            for (int i = 0; i < 100 && hi - lo > 1e-14 * length; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (Gap(mid) >= -tol) hi = mid; else lo = mid;
            }
            uDie = hi;
        }
        part.Evaluate(uDie, out double a0, out double z0, out double th0, out _);
        z0 += remaining;
        // Despite the names, centerR and centerZ here hold the point on the die arc whose tangent
        // angle is th0, not the arc centre.
        double centerR = die.CenterR - die.Radius * Math.Sin(th0);   // điểm tiếp xúc trên cung cối
        double centerZ = die.CenterZ + die.Radius * Math.Cos(th0);
        // t0 projects the vector from the punch-leaving point to that tangency point onto the
        // tangent direction at angle th0, clamped at zero.
        double t0 = Math.Max(0.0, (centerR - a0) * Math.Cos(th0) + (centerZ - z0) * Math.Sin(th0));  // độ dài đoạn thành tự do
        var segments = new List<MeridianProfile.Segment>();
        // The wrapped part of the meridian keeps the part's shape and is only translated up by the
        // remaining stroke.
        foreach (var seg in part.Head(uDie))
            segments.Add(new MeridianProfile.Segment(seg.R0, seg.Z0 + remaining, seg.Angle0, seg.Curvature, seg.Length));
        segments.Add(MeridianProfile.Line(a0, z0, th0, t0));
        // The die arc runs from the wall angle th0 back to horizontal. A zero wall angle adds no
        // wrap.
        if (th0 > 0.0)
            segments.Add(MeridianProfile.Arc(centerR, centerZ, th0, 0.0, die.Radius));
        // FlangeStart adds the wrapped die arc length Radius·th0 to the end of the free wall. At
        // angle 0 the arc point has radius die.CenterR, which is why FlangeRadius is the centre
        // radius.
        return new Stage
        {
            Curve = new MeridianProfile(segments),
            PunchEnd = uDie, DieStart = uDie + t0, FlangeStart = uDie + t0 + die.Radius * th0,
            FlangeRadius = die.CenterR, FreeAngle = th0,
        };
    }

    /// <summary>Nguyên công với cối mép sắc (bán kính 0): phần đã vào lòng cối theo kinh tuyến
    /// chi tiết, phần còn trên mặt chặn nằm phẳng.</summary>
    private static Stage BuildSharpStage(MeridianProfile part, Die die, double remaining)
    {
        // Height is negative where the raised meridian lies below the binder plane.
        double Height(double u)
        {
            part.Evaluate(u, out _, out double z, out _, out _);
            return z + remaining - die.BinderZ;
        }

        double length = part.Length;
        double uDie;
        // The tolerance 1e-12 lets a rim lying exactly at binder height count as fully drawn in.
        if (Height(length) <= 1e-12) uDie = length;  // toàn bộ kinh tuyến đã nằm dưới mặt chặn
        else if (Height(0.0) >= 0.0) uDie = 0.0;
        else
        {
            double lo = 0.0, hi = length;
            for (int i = 0; i < 100 && hi - lo > 1e-14 * length; i++)
            {
                double mid = 0.5 * (lo + hi);
                if (Height(mid) >= 0.0) hi = mid; else lo = mid;
            }
            // Unlike the round-die search, the midpoint of the final interval is used.
            uDie = 0.5 * (lo + hi);
        }
        part.Evaluate(uDie, out double a0, out double z0, out _, out _);
        z0 += remaining;
        var segments = new List<MeridianProfile.Segment>();
        foreach (var seg in part.Head(uDie))
            segments.Add(new MeridianProfile.Segment(seg.R0, seg.Z0 + remaining, seg.Angle0, seg.Curvature, seg.Length));
        // đoạn thẳng nằm ngang đủ dài cho phần vành còn trên mặt chặn
        segments.Add(MeridianProfile.Line(a0, z0, 0.0, 10.0 * Math.Max(length, 1.0)));
        // PunchEnd, DieStart and FlangeStart coincide, so this stage has no free wall or die wrap.
        // The flange begins at the crossing radius a0.
        return new Stage
        {
            Curve = new MeridianProfile(segments),
            PunchEnd = uDie, DieStart = uDie, FlangeStart = uDie,
            FlangeRadius = a0, FreeAngle = 0.0,
        };
    }

    /// <summary>Diện tích mặt giữa kinh tuyến quay một vòng.</summary>
    public static double SurfaceArea(MeridianProfile part)
    {
        // Midpoint rule with 8 strips per segment summing 2π·r·ds. Example: one flat segment of
        // length 10 from the axis has strip midpoints 0.625 … 9.375. Their radii sum to 40, so the
        // total is 2π·40·10/8 = 100π, which is exact.
        double total = 0;
        for (int i = 0; i < part.SegmentCount; i++)
        {
            var seg = part[i];
            const int strips = 8;
            for (int k = 0; k < strips; k++)
            {
                double u = seg.Length * (k + 0.5) / strips;
                seg.Evaluate(u, out double r, out _, out _);
                total += 2.0 * Math.PI * r * seg.Length / strips;
            }
        }
        return total;
    }

    /// <summary>
    /// Returns a result whose Message explains any rejection. Success is set only when the best
    /// shot's edge lands within max(tol, 1e-3) of the rim.
    /// </summary>
    public static AxisymmetricDrawResult Solve(MeridianProfile? part, ElastoPlasticMembrane material,
        double thickness0, AxisymmetricDrawOptions options)
    {
        var result = new AxisymmetricDrawResult();
        if (material == null) throw new ArgumentNullException(nameof(material));
        if (options == null) throw new ArgumentNullException(nameof(options));
        string partProblem = Validate(part);
        if (partProblem.Length > 0) { result.Message = partProblem; return result; }
        if (!(thickness0 > 0) || !(options.DieRadiusMm > 0) || options.Elements < 8
            || !(options.RestraintNPerMm >= 0) || !(options.ToolFriction >= 0)
            || !(options.MaxStrokeStepMm > 0) || !(options.MaxPlasticIncrement > 0))
        { result.Message = "thông số không hợp lệ (bề dày, bán kính mép cối, số phần tử, lực cản, ma sát, nấc)"; return result; }

        var die = options.SharpDie ? BuildSharpDie(part!) : BuildDie(part!, options.DieRadiusMm);
        double rim = part!.Length;
        double tol = options.EdgeTolerance * rim;
        // Despite its name, area holds the radius of a flat disc with the same area as the part
        // mid-surface: an area of 100π gives 10. That is the first radius tried.
        double area = Math.Sqrt(SurfaceArea(part!) / Math.PI);
        double lo = double.NaN, hi = double.NaN;
        // The bracket counts as collapsed when both ends are known and its width is at most 1e-4
        // of the lower end.
        bool Collapsed() => !double.IsNaN(lo) && !double.IsNaN(hi) && hi - lo <= 1e-4 * lo;
        // gLo is the gap of the latest shot that stopped short of the rim. renvaBex is the gap of
        // the latest successful shot that overshot; a failed shot resets it to NaN.
        double gLo = double.NaN, renvaBex = double.NaN;
        bool hiFailed = false;
        double r0 = area;
        double prevR0 = double.NaN, prevG = double.NaN;
        Simulation? best = null;
        double bestGap = double.PositiveInfinity;
        string lastError = "";
        for (int shot = 1; shot <= options.MaxShots; shot++)
        {
            result.Shots = shot;
            var sim = Simulate(part!, die, material, thickness0, r0, options);
            result.Stages += sim.Stages;
            result.NewtonIterations += sim.NewtonIterations;
            result.StepHalvings += sim.StepHalvings;
            double next;
            // A shot that cannot finish the stroke is treated as too large. It becomes the upper
            // bound, and the next radius is 5% smaller, or the bracket midpoint once a lower bound
            // exists.
            if (!sim.Success)
            {
                result.Trace.Add($"R₀ {r0:0.####}: {sim.Message}");
                lastError = sim.Message;
                hi = r0; hiFailed = true;
                renvaBex = double.NaN;
                next = double.IsNaN(lo) ? 0.95 * r0 : 0.5 * (lo + hi);
            }
            else
            {
                // The gap is the final arc coordinate of the outer node minus the meridian length.
                // Positive means the blank edge lies beyond the rim, so the blank is too big.
                double gap = sim.FinalArc[sim.FinalArc.Length - 1] - rim;
                result.Trace.Add($"R₀ {r0:0.####}: mép {gap:+0.####;-0.####} mm so với vành");
                if (Math.Abs(gap) < bestGap) { bestGap = Math.Abs(gap); best = sim; }
                if (Math.Abs(gap) <= tol) break;
                if (gap > 0) { hi = r0; renvaBex = gap; hiFailed = false; }
                else { lo = r0; gLo = gap; }
                // Secant example: r0 = 60 with gap +4 after 55 with gap −1 gives 60 − 4·5/5 = 56.
                if (!double.IsNaN(prevR0) && Math.Abs(gap - prevG) > 0.0)
                    next = r0 - gap * (r0 - prevR0) / (gap - prevG);   // cát tuyến
                else
                {
                    // chưa có lần bắn trước: dùng tỉ số dR/ds ở mép phôi, kẹp trong [0.2; 2]
                    int last = sim.FinalArc.Length - 1;
                    double dr = (sim.Radii[last] - sim.Radii[last - 1]) /
                                (sim.FinalArc[last] - sim.FinalArc[last - 1]);
                    // Example: gap 3 with ratio 0.8 moves the radius 2.4 mm smaller.
                    next = r0 - gap * Math.Max(0.2, Math.Min(2.0, dr));
                }
                prevR0 = r0; prevG = gap;
            }
            if (Collapsed()) break;                              // khoảng kẹp đã co lại
            // A guess outside the open bracket falls back to bisection. With only one side known,
            // the step is 2% beyond that bound.
            if (!double.IsNaN(lo) && !double.IsNaN(hi))
            {
                if (!(next > lo && next < hi)) next = 0.5 * (lo + hi);
            }
            else if (!double.IsNaN(hi) && !(next < hi)) next = 0.98 * hi;       // còn mở phía nhỏ
            else if (!double.IsNaN(lo) && !(next > lo)) next = 1.02 * lo;       // còn mở phía lớn
            // The loop also stops on a non-positive guess or one that no longer changes r0.
            if (!(next > 0) || Math.Abs(next - r0) <= 1e-13 * r0) break;
            r0 = next;
        }
        // A best shot exists but misses, or none succeeded. The result is a draw limit when the
        // bracket is within 1e-3 of its lower end, which is looser than the 1e-4 used by
        // Collapsed.
        if (best == null || bestGap > Math.Max(tol, 1e-3))
        {
            if (!double.IsNaN(lo) && !double.IsNaN(hi) && hi - lo <= 1e-3 * lo)
            {
                result.DrawLimitReached = true;
                result.MaxDrawableBlankRadiusMm = lo;
                // gLo is negative for a short shot, so the shortfall is reported as a positive
                // distance.
                result.WallShortfallMm = -gLo;
                result.Message =
                    $"VƯỢT GIỚI HẠN VUỐT MỘT NGUYÊN CÔNG: phôi lớn nhất còn vuốt được R {lo:0.##} mm (β {lo / RimRadius(part!):0.###}) " +
                    $"chỉ đưa mép tới cách vành {-gLo:0.##} mm; phôi R {hi:0.##} mm thì " +
                    (hiFailed ? $"mô phỏng dừng giữa hành trình ({lastError})"
                              : $"vành phôi ngừng chảy vào, mép còn nằm trên mặt chặn ({renvaBex:+0.##} mm) — thành bị kéo giãn thay cho vuốt") +
                    $" — ngoài thực tế thành cốc thắt/đứt. Cần nhiều nguyên công (vuốt lại).";
            }
            else
                result.Message = best == null
                    ? $"mô phỏng không đi hết hành trình với mọi bán kính phôi thử: {lastError}"
                    : $"bắn lặp không đưa mép phôi về vành (lệch {bestGap:E2} mm)";
            return result;
        }
        // The shot copied is the one with the smallest edge gap, which need not be the last one
        // run.
        Fill(result, best);
        result.Success = true;
        return result;
    }

    private static void Fill(AxisymmetricDrawResult result, Simulation sim)
    {
        // The blank radius is the reference radius of the outer node.
        result.BlankRadiusMm = sim.Radii[sim.Radii.Length - 1];
        result.BlankRadii = sim.Radii;
        result.FinalArc = sim.FinalArc;
        result.MeridianStrain = sim.MeridianStrain;
        result.HoopStrain = sim.HoopStrain;
        result.Thickness = sim.Thickness;
        result.EquivalentPlasticStrain = sim.Alpha;
        result.MaxPunchForceN = sim.MaxForce;
        result.StrokeAtMaxForceMm = sim.StrokeAtMaxForce;
        result.PunchWork = sim.PunchWork;
        result.InternalEnergy = sim.InternalEnergy;
        result.RestraintWork = sim.RestraintWork;
        result.FrictionWork = sim.FrictionWork;
    }

    /// <summary>
    /// The outcome of one shot. Radii and FinalArc hold one value per node; the strain, thickness
    /// and Alpha arrays hold one value per element.
    /// </summary>
    private sealed class Simulation
    {
        public bool Success;
        public string Message = "";
        public int Stages, NewtonIterations, StepHalvings;
        public double[] Radii = Array.Empty<double>();
        public double[] FinalArc = Array.Empty<double>();
        public double[] MeridianStrain = Array.Empty<double>();
        public double[] HoopStrain = Array.Empty<double>();
        public double[] Thickness = Array.Empty<double>();
        public double[] Alpha = Array.Empty<double>();
        public double MaxForce, StrokeAtMaxForce, PunchWork, InternalEnergy, RestraintWork, FrictionWork;
    }

    /// <summary>
    /// Nodes keep fixed reference radii on the flat blank. The unknowns s are their arc coordinates
    /// along each stage's meridian, with node 0 pinned at the axis. The stroke is lowered step by
    /// step from TotalStroke to zero, and each step is solved and committed before the next begins.
    /// </summary>
    private static Simulation Simulate(MeridianProfile part, Die die, ElastoPlasticMembrane material,
        double t0, double blankRadius, AxisymmetricDrawOptions options)
    {
        var sim = new Simulation();
        int e = options.Elements;
        var radii = new double[e + 1];
        for (int i = 0; i <= e; i++) radii[i] = blankRadius * i / e;
        sim.Radii = radii;
        // Two material states per element, stored at index 2·seg + i for Gauss point i.
        var states = new ElastoPlasticMembrane.State[2 * e];
        var s = (double[])radii.Clone();                    // nguyên công 0: phôi phẳng
        var eps = new double[e + 1];                        // dịch chuyển nút ở nấc trước, dùng để ngoại suy
        double lastShift = 0.0;
        var pressure = new double[e + 1];
        // The binder restraint is a force per millimetre times the rim circumference, applied as
        // one total force.
        double restraintTotal = options.RestraintNPerMm * 2.0 * Math.PI * RimRadius(part);
        double remaining = die.TotalStroke;
        var stage = BuildStage(part, die, remaining, options.SharpDie);
        // The step length halves on each rejection, up to 12 times in a row, and grows by 1.5×
        // after each accepted step, capped at MaxStrokeStepMm.
        double stepInit = Math.Min(options.MaxStrokeStepMm, remaining);
        double stepLength = stepInit;
        double prevForce = 0.0;
        int halvings = 0;
        while (remaining > 0)
        {
            double newRemaining = Math.Max(0.0, remaining - stepLength);
            // A remainder below 1e-9 of the stroke is snapped to zero so the loop ends exactly at
            // full depth.
            if (newRemaining < 1e-9 * die.TotalStroke) newRemaining = 0.0;
            var next = BuildStage(part, die, newRemaining, options.SharpDie);
            var ctx = Context(next, stage, s, pressure, radii, options, restraintTotal, blankRadius / e);
            var start = new double[e + 1];
            // After an accepted step, the start guess scales the last step's nodal displacement by
            // the ratio of stroke increments. A 2 mm previous step followed by a 1 mm step starts
            // from half the previous displacement. Before any step, it uses the kinematic
            // prediction.
            for (int i = 0; i <= e; i++)
                start[i] = lastShift > 0.0 ? s[i] + eps[i] * ((remaining - newRemaining) / lastShift) : ctx.Predicted[i];
            start[0] = 0.0;
            // An extrapolated start with crossed or non-finite nodes is replaced by the kinematic
            // prediction.
            if (!Valid(start)) Array.Copy(ctx.Predicted, start, e + 1);
            bool ok = Newton(next, ctx, radii, states, material, t0, start, out double[] solution, out int iters);
            sim.NewtonIterations += iters;
            ElastoPlasticMembrane.State[]? ns = null;
            double maxInc = 0.0;
            if (ok)
            {
                ns = Commit(next, radii, states, material, solution, out maxInc);
                // A converged step is still rejected when any Gauss point's equivalent plastic
                // strain grows by more than MaxPlasticIncrement.
                ok = ns != null && maxInc <= options.MaxPlasticIncrement;
            }
            if (!ok)
            {
                stepLength *= 0.5;
                sim.StepHalvings++;
                if (++halvings > 12 || stepLength < 1e-6 * die.TotalStroke)
                {
                    sim.Message = $"không hội tụ ở hành trình {die.TotalStroke - remaining:0.##}/{die.TotalStroke:0.##} mm";
                    return sim;
                }
                // A rejected step retries the same remaining stroke with the halved length; s,
                // states and pressure are untouched.
                continue;
            }
            halvings = 0;
            var step = StepDissipation(ctx, solution, out double stepRestraint);
            sim.FrictionWork += step;
            sim.RestraintWork += stepRestraint;
            double force = PunchForce(next, radii, ns!, material, t0, solution);
            // Punch work uses the trapezoid rule between the previous and current force over the
            // stroke increment.
            sim.PunchWork += 0.5 * (force + prevForce) * (remaining - newRemaining);
            prevForce = force;
            if (force > sim.MaxForce) { sim.MaxForce = force; sim.StrokeAtMaxForce = die.TotalStroke - newRemaining; }
            for (int i = 0; i <= e; i++) eps[i] = solution[i] - s[i];
            lastShift = remaining - newRemaining;
            // States and positions are replaced only after acceptance. The pressure recomputed
            // from them sets the friction weights of the next step's context.
            s = solution; states = ns!;
            ContactPressure(next, radii, states, material, t0, s, pressure);
            options.StageObserver?.Invoke(next, radii, s, states, pressure, iters);
            stage = next; remaining = newRemaining;
            sim.Stages++;
            stepLength = Math.Min(options.MaxStrokeStepMm, stepLength * 1.5);
        }
        // Post-processing on the final shape. Each element value averages its two Gauss points.
        // Internal energy sums the elastic part from the strain left after removing the plastic
        // parts, plus the hardening work at Alpha.
        sim.FinalArc = s;
        sim.MeridianStrain = new double[e];
        sim.HoopStrain = new double[e];
        sim.Thickness = new double[e];
        sim.Alpha = new double[e];
        double internalEnergy = 0;
        for (int seg = 0; seg < e; seg++)
        {
            double h = radii[seg + 1] - radii[seg];
            double dl = s[seg + 1] - s[seg];
            // Logarithmic meridional stretch: current element arc length over its reference
            // length.
            double eZ = Math.Log(dl / h);
            for (int i = 0; i < 2; i++)
            {
                double u = i == 0 ? Gauss1 : Gauss2;
                double rPoint = radii[seg] + u * h;
                double arc = s[seg] + u * dl;
                double cur = stage.Curve.RadiusAt(arc);
                double eTheta = Math.Log(cur / rPoint);
                var st = states[2 * seg + i];
                // The material works in rotated strain coordinates: the sum and difference of the
                // meridional and hoop log strains, each divided by √2.
                double epsMer = (eZ + eTheta) / Math.Sqrt(2.0);
                double epsHoop = (eZ - eTheta) / Math.Sqrt(2.0);
                sim.MeridianStrain[seg] += 0.5 * eZ;
                sim.HoopStrain[seg] += 0.5 * eTheta;
                sim.Thickness[seg] += 0.5 * t0 * Math.Exp(material.ThicknessStrain(epsMer, in st));
                sim.Alpha[seg] += 0.5 * st.Alpha;
                double g1 = epsMer - st.P1, g2 = epsHoop - st.P2, g3 = -st.P3;
                double weight = t0 * 2.0 * Math.PI * rPoint * h * 0.5;
                internalEnergy += weight * (0.5 * (material.D1 * g1 * g1 + material.D2 * (g2 * g2 + g3 * g3))
                                            + material.Hardening.Work(st.Alpha));
            }
        }
        sim.InternalEnergy = internalEnergy;
        sim.Success = true;
        return sim;
    }

    private static double RimRadius(MeridianProfile part) => part.RadiusAt(part.Length);

    /// <summary>
    /// Accepts positions only when each node lies strictly beyond the previous one and is finite,
    /// so no element is inverted or collapsed.
    /// </summary>
    private static bool Valid(double[] s)
    {
        for (int i = 0; i + 1 < s.Length; i++)
            if (!(s[i + 1] > s[i]) || double.IsNaN(s[i + 1]) || double.IsInfinity(s[i + 1])) return false;
        return true;
    }

    /// <summary>
    /// Per-step data shared by Energy, Newton and StepDissipation: predicted positions, the
    /// previous positions, friction weights, expected sliding shifts, and where the binder
    /// restraint acts.
    /// </summary>
    internal sealed class StepContext
    {
        public Stage Stage = null!;
        public double[] Predicted = Array.Empty<double>();
        public double[] Previous = Array.Empty<double>();
        public double[] FrictionWeight = Array.Empty<double>();
        public double[] Shift = Array.Empty<double>();
        public int RestraintElement = -1;
        public double RestraintWeight;
        public double RestraintForce;
        public double Smoothing;
    }

    /// <summary>
    /// Builds the kinematic prediction and the friction and restraint terms for one stroke step,
    /// using the current stage and the pressures from the previous accepted step.
    /// </summary>
    internal static StepContext Context(Stage next, Stage current, double[] s, double[] pressure,
        double[] radii, AxisymmetricDrawOptions options, double restraintTotal, double elementLength)
    {
        int e = s.Length - 1;
        var ctx = new StepContext
        {
            Stage = next,
            Previous = s,
            Predicted = new double[e + 1],
            FrictionWeight = new double[e + 1],
            Shift = new double[e + 1],
            Smoothing = 1e-3 * elementLength,
        };
        // dự đoán dịch chuyển: phần trên chày đứng yên, phần từ cối trở ra dịch theo vành,
        // đoạn thành tự do nội suy tuyến tính giữa hai phần đó
        double ddp = next.FlangeStart - next.FlangeRadius - (current.FlangeStart - current.FlangeRadius);
        for (int i = 0; i <= e; i++)
        {
            double sIn = s[i];
            double shift;
            if (sIn <= current.PunchEnd) shift = 0.0;
            else if (sIn >= current.DieStart) shift = ddp;
            else shift = ddp * (sIn - current.PunchEnd) / Math.Max(current.DieStart - current.PunchEnd, 1e-300);
            ctx.Predicted[i] = sIn + shift;
            ctx.Shift[i] = shift;
            bool onPunch = sIn <= current.PunchEnd;
            bool onDie = sIn >= current.DieStart && sIn <= current.FlangeStart;
            // Friction acts only at nodes on the punch or die arc with positive pressure. The
            // weight is the friction coefficient × pressure × the ring area of half of each
            // neighbouring element.
            if (options.ToolFriction > 0.0 && (onPunch || onDie) && pressure[i] > 0.0)
            {
                double leftH = i > 0 ? s[i] - s[i - 1] : 0.0;
                double rightH = i < e ? s[i + 1] - s[i] : 0.0;
                double nodal = 2.0 * Math.PI * current.Curve.RadiusAt(sIn) * 0.5 * (leftH + rightH);
                ctx.FrictionWeight[i] = options.ToolFriction * pressure[i] * nodal;
            }
        }
        ctx.Predicted[0] = 0.0;
        // The restraint acts in the element whose predicted span contains the next FlangeStart.
        // The weight places it by linear interpolation between that element's two nodes.
        if (restraintTotal > 0.0)
        {
            for (int k = 0; k < e; k++)
            {
                if (ctx.Predicted[k] <= next.FlangeStart && next.FlangeStart < ctx.Predicted[k + 1])
                {
                    ctx.RestraintElement = k;
                    ctx.RestraintWeight = (next.FlangeStart - ctx.Predicted[k])
                                          / (ctx.Predicted[k + 1] - ctx.Predicted[k]);
                    ctx.RestraintForce = restraintTotal;
                    break;
                }
            }
        }
        return ctx;
    }

    /// <summary>
    /// Returns the step's potential as a function of node arc coordinates: membrane energy, minus
    /// restraint work, plus regularised friction. It returns +∞ for an inverted element, a
    /// non-positive radius or a failed material update, so the line search rejects such trials.
    /// Gradient and tridiagonal Hessian are filled only when their arrays are given.
    /// </summary>
    internal static double Energy(Stage stage, StepContext ctx, double[] radii, ElastoPlasticMembrane.State[] states,
        ElastoPlasticMembrane material, double t0, double[] s, double[]? g, double[]? diag, double[]? off)
    {
        int e = s.Length - 1;
        if (g != null) Array.Clear(g, 0, e + 1);
        if (diag != null) Array.Clear(diag, 0, e + 1);
        if (off != null) Array.Clear(off, 0, e);
        var stress = new double[3];
        var d2 = diag != null ? new double[9] : null;
        double energy = 0;
        double sqrt2inv = 1.0 / Math.Sqrt(2.0);
        for (int seg = 0; seg < e; seg++)
        {
            double h = radii[seg + 1] - radii[seg];
            double dlArc = s[seg + 1] - s[seg];
            if (!(dlArc > 0)) return double.PositiveInfinity;
            double eZ = Math.Log(dlArc / h);
            for (int i = 0; i < 2; i++)
            {
                double u = i == 0 ? Gauss1 : Gauss2;
                double rPoint = radii[seg] + u * h;
                double arc = s[seg] + u * dlArc;
                stage.Curve.Evaluate(arc, out double cur, out _, out double th, out double curvature);
                if (!(cur > 0)) return double.PositiveInfinity;
                // Logarithmic hoop stretch: the radius on the stage curve over the reference
                // radius of the same material point.
                double eTheta = Math.Log(cur / rPoint);
                double epsMer = (eZ + eTheta) * sqrt2inv;
                double epsHoop = (eZ - eTheta) * sqrt2inv;
                if (!material.Update(in states[2 * seg + i], epsMer, epsHoop, 0.0,
                                     out double w, stress, d2, out _))
                    return double.PositiveInfinity;
                double weight = t0 * 2.0 * Math.PI * rPoint * h * 0.5;
                energy += weight * w;
                if (g == null) continue;
                double n1 = (stress[0] + stress[1]) * sqrt2inv;
                double n2 = (stress[0] - stress[1]) * sqrt2inv;
                double cosA = Math.Cos(th) / cur;           // đạo hàm theo cung của biến dạng vòng
                // a1 and a2 are the derivatives of the meridional log strain with respect to the
                // two end nodes.
                double a1 = -1.0 / dlArc, a2 = 1.0 / dlArc, t2 = (1.0 - u) * cosA, t3 = u * cosA;
                g[seg] += weight * (n1 * a1 + n2 * t2);
                g[seg + 1] += weight * (n1 * a2 + n2 * t3);
                if (diag != null && off != null && d2 != null)
                {
                    // ma trận cứng tiếp tuyến ba đường chéo của phần tử
                    double vConj = 0.5 * (d2[0] + d2[1] + d2[3] + d2[4]);
                    double vPlus = 0.5 * (d2[0] - d2[1] + d2[3] - d2[4]);
                    double vMinus = 0.5 * (d2[0] - d2[1] - d2[3] + d2[4]);
                    // gm is the second arc derivative of ln r: (r″·r − r′²)/r², with r′ = cos th
                    // and r″ = −sin th·curvature.
                    double gm = -Math.Sin(th) * curvature / cur - cosA * cosA;
                    diag[seg] += weight * (vConj * a1 * a1 + 2.0 * vPlus * a1 * t2 + vMinus * t2 * t2 - n1 / (dlArc * dlArc) + n2 * (1.0 - u) * (1.0 - u) * gm);
                    diag[seg + 1] += weight * (vConj * a2 * a2 + 2.0 * vPlus * a2 * t3 + vMinus * t3 * t3 - n1 / (dlArc * dlArc) + n2 * u * u * gm);
                    off[seg] += weight * (vConj * a1 * a2 + vPlus * (a1 * t3 + a2 * t2) + vMinus * t2 * t3 + n1 / (dlArc * dlArc) + n2 * u * (1.0 - u) * gm);
                }
            }
        }
        // The restraint is a constant force times the interpolated displacement past the predicted
        // position. Its gradient is constant and it adds nothing to the Hessian.
        if (ctx.RestraintElement >= 0)
        {
            int k = ctx.RestraintElement;
            double w = ctx.RestraintWeight;
            double projected = (1.0 - w) * (s[k] - ctx.Predicted[k]) + w * (s[k + 1] - ctx.Predicted[k + 1]);
            energy -= ctx.RestraintForce * projected;
            if (g != null)
            {
                g[k] -= ctx.RestraintForce * (1.0 - w);
                g[k + 1] -= ctx.RestraintForce * w;
            }
        }
        // ma sát dụng cụ, làm trơn quanh dịch chuyển 0
        double smoothing = ctx.Smoothing;
        // Friction uses w·(√(d² + c²) − c), a smoothed |d| with c = 1e-3 element length. At d = 0
        // its curvature is w/c. Node 0 is skipped because it never moves.
        for (int j = 1; j <= e; j++)
        {
            double w = ctx.FrictionWeight[j];
            if (!(w > 0)) continue;
            double displacement = s[j] - ctx.Previous[j] - ctx.Shift[j];
            double smooth = Math.Sqrt(displacement * displacement + smoothing * smoothing);
            energy += w * (smooth - smoothing);
            if (g != null) g[j] += w * displacement / smooth;
            if (diag != null) diag[j] += w * smoothing * smoothing / (smooth * smooth * smooth);
        }
        return energy;
    }

    /// <summary>
    /// Damped Newton on the step energy with node 0 fixed. It converges when the largest free-node
    /// gradient is at most 1e-9 × (initial yield stress × t0 × 2π × max(outer radius, 1)). It runs
    /// at most 60 iterations, with Armijo backtracking (factor 1e-4, up to 30 halvings). Any
    /// failure returns false, and the caller then halves the stroke step.
    /// </summary>
    internal static bool Newton(Stage stage, StepContext ctx, double[] radii, ElastoPlasticMembrane.State[] states,
        ElastoPlasticMembrane material, double t0, double[] start, out double[] solution, out int iterations)
    {
        int e = start.Length - 1;
        var s = (double[])start.Clone();
        var g = new double[e + 1];
        var diag = new double[e + 1];
        var off = new double[e];
        var trial = new double[e + 1];
        var p = new double[e + 1];
        solution = s;
        iterations = 0;
        double scale = material.Hardening.Stress(0.0) * t0 * 2.0 * Math.PI * Math.Max(radii[e], 1.0);
        double gTol = 1e-9 * scale;
        double energy = Energy(stage, ctx, radii, states, material, t0, s, g, diag, off);
        if (double.IsInfinity(energy) || double.IsNaN(energy)) return false;
        for (int iter = 1; iter <= 60; iter++)
        {
            iterations = iter;
            double gMax = 0;
            for (int i = 1; i <= e; i++) gMax = Math.Max(gMax, Math.Abs(g[i]));
            if (gMax <= gTol) { solution = s; return true; }
            if (!SolveTridiagonal(diag, off, g, p)) return false;
            double slope = 0;
            for (int i = 1; i <= e; i++) slope += g[i] * p[i];
            // A direction that does not lower the energy means the shifted solve could not give
            // descent, so the step is given up.
            if (!(slope < 0)) return false;
            trial[0] = 0.0;
            double ftol = 1e-13 * (Math.Abs(energy) + 1.0);
            // When the predicted decrease is below rounding of the energy, energy comparisons no
            // longer mean anything, so the full step is taken without a line search.
            if (-slope <= ftol)
            {
                for (int i = 1; i <= e; i++) trial[i] = s[i] + p[i];
                if (!Valid(trial)) return false;
                Array.Copy(trial, s, e + 1);
                energy = Energy(stage, ctx, radii, states, material, t0, s, g, diag, off);
                if (double.IsInfinity(energy) || double.IsNaN(energy)) return false;
                continue;
            }
            double alpha = 1.0, trialEnergy = double.PositiveInfinity;
            for (int test = 0; test < 30; test++)
            {
                for (int i = 1; i <= e; i++) trial[i] = s[i] + alpha * p[i];
                trialEnergy = Valid(trial) ? Energy(stage, ctx, radii, states, material, t0, trial, null, null, null) : double.PositiveInfinity;
                if (trialEnergy <= energy + 1e-4 * alpha * slope + ftol) break;
                alpha *= 0.5;
            }
            if (double.IsInfinity(trialEnergy) || double.IsNaN(trialEnergy) || trialEnergy > energy + 1e-4 * alpha * slope + ftol)
                return false;
            Array.Copy(trial, s, e + 1);
            energy = Energy(stage, ctx, radii, states, material, t0, s, g, diag, off);
            if (double.IsInfinity(energy) || double.IsNaN(energy)) return false;
        }
        return false;
    }

    // Giải hệ ba đường chéo đối xứng H·p = −g bằng phân tích LDLᵀ; nếu H không xác định dương
    // thì cộng dần một lượng tăng lên vào đường chéo.
    private static bool SolveTridiagonal(double[] diag, double[] off, double[] g, double[] p)
    {
        // Row 0 is left out because node 0 is fixed. Pivots must exceed 1e-14 × the largest
        // diagonal. The shift starts at 1e-8 of that and quadruples, for up to 60 tries.
        int e = diag.Length - 1;
        double scale = 0;
        for (int i = 1; i <= e; i++) scale = Math.Max(scale, Math.Abs(diag[i]));
        if (!(scale > 0)) return false;
        var cp = new double[e + 1];
        var m = new double[e + 1];
        var y = new double[e + 1];
        double shift = 0;
        for (int attempt = 0; attempt < 60; attempt++)
        {
            bool posDef = true;
            for (int i = 1; i <= e && posDef; i++)
            {
                double d = diag[i] + shift;
                if (i > 1)
                {
                    m[i] = off[i - 1] / cp[i - 1];
                    d -= m[i] * m[i] * cp[i - 1];
                }
                if (!(d > 1e-14 * scale)) posDef = false;
                else cp[i] = d;
            }
            if (posDef)
            {
                // Forward then backward substitution with the unit lower factor m and the pivots
                // cp.
                for (int i = 1; i <= e; i++) y[i] = -g[i] - (i > 1 ? m[i] * y[i - 1] : 0.0);
                for (int i = e; i >= 1; i--) p[i] = y[i] / cp[i] - (i < e ? m[i + 1] * p[i + 1] : 0.0);
                p[0] = 0.0;
                return true;
            }
            shift = shift == 0 ? 1e-8 * scale : 4.0 * shift;
        }
        return false;
    }

    /// <summary>
    /// Repeats Energy's strain evaluation at the accepted positions to get new states, leaving the
    /// input array unchanged. Returns null if any element or material update fails; maxIncrement is
    /// the largest Alpha growth.
    /// </summary>
    internal static ElastoPlasticMembrane.State[]? Commit(Stage stage, double[] radii, ElastoPlasticMembrane.State[] states,
        ElastoPlasticMembrane material, double[] s, out double maxIncrement)
    {
        int e = s.Length - 1;
        var next = new ElastoPlasticMembrane.State[states.Length];
        var tDummy = new double[3];
        maxIncrement = 0;
        double sqrt2inv = 1.0 / Math.Sqrt(2.0);
        for (int seg = 0; seg < e; seg++)
        {
            double h = radii[seg + 1] - radii[seg];
            double dlArc = s[seg + 1] - s[seg];
            if (!(dlArc > 0)) return null;
            double eZ = Math.Log(dlArc / h);
            for (int i = 0; i < 2; i++)
            {
                double u = i == 0 ? Gauss1 : Gauss2;
                double cur = stage.Curve.RadiusAt(s[seg] + u * dlArc);
                if (!(cur > 0)) return null;
                double eTheta = Math.Log(cur / (radii[seg] + u * h));
                double epsMer = (eZ + eTheta) * sqrt2inv;
                double epsHoop = (eZ - eTheta) * sqrt2inv;
                if (!material.Update(in states[2 * seg + i], epsMer, epsHoop, 0.0, out _, tDummy, null, out var ns)) return null;
                next[2 * seg + i] = ns;
                maxIncrement = Math.Max(maxIncrement, ns.Alpha - states[2 * seg + i].Alpha);
            }
        }
        return next;
    }

    /// <summary>
    /// Averages thickness × stress over the two Gauss points, then turns the rotated pair back into
    /// meridional and hoop force resultants per unit length.
    /// </summary>
    private static void MembraneForces(Stage stage, double[] radii, ElastoPlasticMembrane.State[] states,
        ElastoPlasticMembrane material, double t0, double[] s, int seg, out double nMer, out double nHoop)
    {
        nMer = 0; nHoop = 0;
        double sqrt2inv = 1.0 / Math.Sqrt(2.0);
        double h = radii[seg + 1] - radii[seg];
        double dlArc = s[seg + 1] - s[seg];
        double eZ = Math.Log(dlArc / h);
        for (int i = 0; i < 2; i++)
        {
            double u = i == 0 ? Gauss1 : Gauss2;
            double cur = stage.Curve.RadiusAt(s[seg] + u * dlArc);
            double eTheta = Math.Log(cur / (radii[seg] + u * h));
            double epsMer = (eZ + eTheta) * sqrt2inv;
            double epsHoop = (eZ - eTheta) * sqrt2inv;
            var st = states[2 * seg + i];
            material.Stress(in st, epsMer, epsHoop, 0.0, out double sigMer, out double sigHoop, out _);
            double thick = t0 * Math.Exp(material.ThicknessStrain(epsMer, in st));
            nMer += 0.5 * thick * (sigMer + sigHoop) * sqrt2inv;
            nHoop += 0.5 * thick * (sigMer - sigHoop) * sqrt2inv;
        }
    }

    /// <summary>
    /// The vertical component of the meridional force in the element at the middle of the free
    /// wall, multiplied by the circumference. Example: a vertical wall at radius 25 with 100 N/mm
    /// gives 2π·25·100 ≈ 15708 N.
    /// </summary>
    private static double PunchForce(Stage stage, double[] radii, ElastoPlasticMembrane.State[] states,
        ElastoPlasticMembrane material, double t0, double[] s)
    {
        int e = s.Length - 1;
        // mid is clamped to the last node, and the search below stops at element e − 1, so seg
        // always names a real element.
        double mid = Math.Min(stage.PunchEnd + 0.5 * Math.Max(stage.DieStart - stage.PunchEnd, 0.0), s[e]);
        int seg = 0;
        while (seg < e - 1 && s[seg + 1] < mid) seg++;
        MembraneForces(stage, radii, states, material, t0, s, seg, out double nMer, out double nHoop);
        stage.Curve.Evaluate(0.5 * (s[seg] + s[seg + 1]), out double rMid, out _, out double th, out _);
        return 2.0 * Math.PI * rMid * nMer * Math.Sin(th);
    }

    /// <summary>
    /// Normal contact pressure from membrane equilibrium. On the punch it is N_m·curvature +
    /// N_θ·sin th/r, and on the die arc the opposite sign. Nodes on the free wall, on the flange
    /// and at the axis keep zero. Interior nodes average their neighbouring elements' forces, and
    /// negative pressure is clamped to zero.
    /// </summary>
    private static void ContactPressure(Stage stage, double[] radii, ElastoPlasticMembrane.State[] states,
        ElastoPlasticMembrane material, double t0, double[] s, double[] pressure)
    {
        int e = s.Length - 1;
        Array.Clear(pressure, 0, e + 1);
        var nMer = new double[e];
        var nHoop = new double[e];
        for (int seg = 0; seg < e; seg++)
            MembraneForces(stage, radii, states, material, t0, s, seg, out nMer[seg], out nHoop[seg]);
        for (int i = 1; i <= e; i++)
        {
            double nm = i < e ? 0.5 * (nMer[i - 1] + nMer[i]) : nMer[e - 1];
            double nt = i < e ? 0.5 * (nHoop[i - 1] + nHoop[i]) : nHoop[e - 1];
            stage.Curve.Evaluate(s[i], out double r, out _, out double th, out double curvature);
            if (!(r > 0)) continue;
            double p;
            if (s[i] <= stage.PunchEnd) p = nm * curvature + nt * Math.Sin(th) / r;
            else if (s[i] >= stage.DieStart && s[i] <= stage.FlangeStart)
                p = -nm * curvature - nt * Math.Sin(th) / r;
            else continue;
            pressure[i] = Math.Max(0.0, p);
        }
    }

    /// <summary>
    /// Work of the accepted step. Friction uses the true |displacement| rather than Energy's
    /// smoothed form. Restraint work is the restraint term of Energy taken with positive sign.
    /// </summary>
    private static double StepDissipation(StepContext ctx, double[] s, out double restraintWork)
    {
        int e = s.Length - 1;
        double friction = 0;
        for (int i = 1; i <= e; i++)
            if (ctx.FrictionWeight[i] > 0)
                friction += ctx.FrictionWeight[i] * Math.Abs(s[i] - ctx.Previous[i] - ctx.Shift[i]);
        restraintWork = 0;
        if (ctx.RestraintElement >= 0)
        {
            int k = ctx.RestraintElement;
            double w = ctx.RestraintWeight;
            double projected = (1.0 - w) * (s[k] - ctx.Predicted[k]) + w * (s[k + 1] - ctx.Predicted[k + 1]);
            restraintWork = -ctx.RestraintForce * projected;
        }
        return friction;
    }

    /// <summary>
    /// Two-point Gauss–Legendre on [0; 1] with weight 0.5 each, exact for cubics. The factor 0.5 in
    /// the element weights is that Gauss weight.
    /// </summary>
    private static readonly double Gauss1 = 0.5 * (1.0 - 1.0 / Math.Sqrt(3.0));   // hai điểm Gauss trên [0; 1]
    private static readonly double Gauss2 = 0.5 * (1.0 + 1.0 / Math.Sqrt(3.0));

    /// <summary>Hình dạng phôi tại một nấc hành trình chày.</summary>
    public sealed class Stage
    {
        /// <summary>Kinh tuyến của phôi ở nấc này.</summary>
        public MeridianProfile Curve = null!;
        /// <summary>Tọa độ cung nơi phôi rời mặt chày.</summary>
        public double PunchEnd;
        /// <summary>Tọa độ cung nơi phôi bắt đầu tiếp xúc cung cối.</summary>
        public double DieStart;
        /// <summary>Tọa độ cung nơi bắt đầu phần vành trên mặt chặn.</summary>
        public double FlangeStart;
        /// <summary>Bán kính tại điểm bắt đầu phần vành.</summary>
        public double FlangeRadius;
        /// <summary>Góc nghiêng của đoạn thành tự do.</summary>
        public double FreeAngle;
    }

    /// <summary>Hình học cối: tâm và bán kính cung mép cối, cao độ mặt chặn và tổng hành trình chày.</summary>
    public sealed class Die
    {
        /// <summary>
        /// For a sharp die Radius is zero and the centre is the rim corner.
        /// </summary>
        public double CenterR, CenterZ, Radius, BinderZ, TotalStroke;
    }
}
