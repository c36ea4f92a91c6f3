using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Rhino.Geometry;

namespace ObnoRix.Utils.Profile;

/// <summary>Xếp chi tiết thanh lên cây nguyên liệu: bài bin packing 1D có kích thước = độ dài chi tiết + khe cắt;
/// khi bật cắt chung thì nối chi tiết thành chuỗi để hai đầu vát song song dùng chung một vết cắt.</summary>
public static class ProfileNestEngine
{
  /// <summary>Tám ma trận 2×2 của nhóm D4 tác động lên tiết diện <c>(u,v)</c>: bốn phép quay bội 90° và bốn phép lật;
  /// trục thanh giữ nguyên.</summary>
  public static readonly int[][] Group =
  [
    [1, 0, 0, 1],
    [0, -1, 1, 0],
    [-1, 0, 0, -1],
    [0, 1, -1, 0],
    [-1, 0, 0, 1],
    [0, -1, -1, 0],
    [1, 0, 0, -1],
    [0, 1, 1, 0]
  ];

  /// <summary>Ma trận có định thức âm (phép lật) thì đổi chiều thanh.</summary>
  public static bool Flips(int k) => Group[k][0] * Group[k][3] - Group[k][1] * Group[k][2] < 0;

  public static Vector2d Map(int k, Vector2d v) =>
    new(Group[k][0] * v.X + Group[k][1] * v.Y, Group[k][2] * v.X + Group[k][3] * v.Y);

  public static Point2d Map(int k, Point2d p) =>
    new(Group[k][0] * p.X + Group[k][1] * p.Y, Group[k][2] * p.X + Group[k][3] * p.Y);

  /// <summary>Tích ma trận như một lần lật liên tiếp: kết quả bằng <c>Map(g, Map(h, p)) == Map(Compose(g, h), p)</c>.</summary>
  public static int Compose(int g, int h)
  {
    int[] a = Group[g];
    int[] b = Group[h];
    int[] product = [
      a[0] * b[0] + a[1] * b[2], a[0] * b[1] + a[1] * b[3],
      a[2] * b[0] + a[3] * b[2], a[2] * b[1] + a[3] * b[3]
    ];
    // The product of two D4 elements is always one of the eight, so the throw can only be hit if
    // Group is altered.
    for (int i = 0; i < Group.Length; i++)
      if (Group[i].SequenceEqual(product)) return i;
    throw new InvalidOperationException("D4 không đóng.");
  }

  /// <summary>Transform của hướng <paramref name="k"/>: tiết diện đi qua ma trận, trục thanh đảo chiều và tịnh tiến
  /// <paramref name="length"/> khi là phép lật.</summary>
  public static Transform Orient(int k, double length)
  {
    int[] m = Group[k];
    bool flip = Flips(k);
    var transform = Transform.Identity;
    transform.M00 = flip ? -1 : 1;
    // A flip mirrors the axis at x = length/2, so the part stays within [0, length].
    transform.M03 = flip ? length : 0;
    transform.M11 = m[0];
    transform.M12 = m[1];
    transform.M21 = m[2];
    transform.M22 = m[3];
    return transform;
  }

  /// <summary>Hai biên của chi tiết sau khi lắp theo hướng <paramref name="k"/> trong nhóm D4.
  /// Biên lắp nằm tại <c>Length - Offset</c> trên thanh lật, còn slope đi qua ma trận.</summary>
  public static (NestEnd hanging, NestEnd left) Oriented(NestShape s, int k)
  {
    if (!Flips(k)) return (new NestEnd(s.Start.Planar, s.Start.Offset, Map(k, s.Start.Slope)), new NestEnd(s.End.Planar, s.End.Offset, Map(k, s.End.Slope)));
    // A flip reverses the bar, so the ends swap and each offset is measured from the other end.
    // The slope is negated because the axis direction is reversed.
    return (new NestEnd(s.End.Planar, s.Length - s.End.Offset, -Map(k, s.End.Slope)), new NestEnd(s.Start.Planar, s.Length - s.Start.Offset, -Map(k, s.Start.Slope)));
  }

  /// <param name="commonCut">Bật cắt chung: bin packing theo kích thước thô rồi nối chuỗi giảm độ dài cắt.</param>
  public static NestResult Run(IList<NestPart> parts, double stock, double kerf, double head, double tail,
    long nodeLimit = 2_000_000, double unitToMm = 1.0, bool commonCut = false)
    => Run(parts, stock, kerf, head, tail, nodeLimit, unitToMm, commonCut, null);

  public static NestResult Run(IList<NestPart> parts, double stock, double kerf, double head, double tail,
    long nodeLimit, double unitToMm, bool commonCut, Func<bool>? cancel)
  {
    var result = new NestResult();
    var ci = System.Globalization.CultureInfo.CurrentCulture;

    if (parts == null || parts.Count == 0) return Fail(result, "Chưa có chi tiết nào để xếp.");
    if (!(stock > 0) || !double.IsFinite(stock)) return Fail(result, "Chiều dài cây phải > 0.");
    // The negated comparisons also reject NaN.
    if (!(kerf >= 0) || !(head >= 0) || !(tail >= 0)) return Fail(result, "Khe, đầu bỏ, đuôi bỏ phải ≥ 0.");

    double usable = stock - head - tail;
    if (!(usable > 0)) return Fail(result, "Đầu bỏ + đuôi bỏ ≥ chiều dài cây.");

    var bad = parts.Where(p => !(p.Length > 0) || !double.IsFinite(p.Length)).ToList();
    if (bad.Count > 0) return Fail(result, $"Chiều dài chi tiết phải > 0: {string.Join(", ", bad.Select(p => p.Id))}.");

    // The tolerance scales with stock length, so comparisons keep working in both mm and m units.
    double eps = 1e-9 * stock;
    var tooLong = parts.Where(p => p.Length > usable + eps).ToList();
    if (tooLong.Count > 0)
      return Fail(result, $"Chi tiết dài hơn phần dùng được của cây ({usable * unitToMm:0.###} mm): {string.Join(", ", tooLong.Select(p => $"{p.Id} {p.Length * unitToMm:0.###}"))}. Tách thanh hoặc dùng cây dài hơn.");

    // Orientation is reset so values from an earlier run do not carry over. Layout below sets it
    // again for each placed part.
    foreach (var p in parts) p.Orientation = 0;
    int n = parts.Count;
    // One kerf is added to capacity because every piece is sized Length + kerf, and the last piece
    // in a bar needs no trailing kerf.
    double cap = usable + kerf;

    // Bài toán bin packing: mỗi chi tiết chiếm Length + khe; sức chứa là phần dùng được + một khe.
    var (binA, bestCount, lb, optimal, nodes) = Pack(parts.Select(p => p.Length + kerf).ToArray(), cap, eps, nodeLimit, cancel);
    result.LowerBound = lb;
    var plan = Enumerable.Range(0, bestCount)
      .Select(j => Enumerable.Range(0, n).Where(i => binA[i] == j).OrderByDescending(i => parts[i].Length).ThenBy(i => i)
        .Select(i => (p: i, o: 0)).ToList()).ToList();
    result.Method = nodes > 0
      ? $"nhánh cận ({nodes.ToString("N0", ci)} nút{(optimal ? "" : ", dừng ở giới hạn")})"
      : "First-Fit Decreasing";
    result.Nodes = nodes;
    result.Optimal = bestCount == lb || optimal;
    IList<List<(int p, int o)>> finalPlan = plan;

    var ctx = new Ctx(parts, kerf, commonCut);
    if (ctx.Active)
    {
      // Cắt chung: bin packing theo kích thước thô (chi tiết + khe đo ngoài mặt vát) rồi nối mỗi thanh thành
      // chuỗi giảm độ dài cắt (gom mặt vát cùng độ dốc sát nhau để một vết cắt tách cả hai). Giữ cách nào tốt hơn:
      // Clarke-Wright gộp chuỗi trực tiếp (bắt nhóm khác thanh, kể cả thanh trộn hướng), hoặc sắp lại thứ tự bin
      // tối ưu / First-Fit.
      var routes = ctx.Savings(usable, eps);
      var (bin2, bestCount2, _, _, nodes2) = Pack(routes.Select(x => ctx.Load(x) + kerf).ToArray(), cap, eps, nodeLimit, cancel);
      var plan2 = Enumerable.Range(0, bestCount2)
        .Select(j => Enumerable.Range(0, routes.Count).Where(i => bin2[i] == j).SelectMany(i => routes[i]).ToList()).ToList();
      plan = plan.Select(b => ctx.Sequence(b)).ToList();
      plan2 = plan2.Select(b => ctx.Sequence(b)).ToList();

      double loadOf(List<(int p, int o)> b) => ctx.Load(b);
      double load1 = plan.Sum(loadOf), load2 = plan2.Sum(loadOf);
      // The common-cut lower bound uses net lengths, which may be less than raw lengths. The
      // reported bound is the smaller of the two.
      int lb2 = Math.Max(1, (int)Math.Ceiling(parts.Sum(p => Math.Max(0, ctx.Net(p))) / cap - 1e-9));
      // Fewer bars wins; when bar counts are equal, the lower total cut length wins.
      if (bestCount2 < bestCount || (bestCount2 == bestCount && load2 < load1 - eps))
      {
        finalPlan = plan2;
        result.Method = $"cắt chung: savings {routes.Count} chuỗi → {(nodes2 > 0 ? $"nhánh cận ({nodes2.ToString("N0", ci)} nút)" : "First-Fit Decreasing")}";
      }
      else
      {
        finalPlan = plan;
        result.Method += " + thứ tự cắt chung";
      }

      result.LowerBound = Math.Min(lb, lb2);
      result.Optimal = finalPlan.Count == result.LowerBound;
    }

    foreach (var bar in finalPlan)
    {
      var nb = new NestBar();
      double at = head;
      for (int k = 0; k < bar.Count; k++)
      {
        var (i, o) = bar[k];
        var part = parts[i];
        part.Orientation = o;
        nb.Parts.Add((part, at));
        nb.Used += part.Length;
        if (ctx.Active && k + 1 < bar.Count)
        {
          var (dist, cut) = ctx.Pitch(bar[k], bar[k + 1]);
          if (cut) nb.CommonCuts++;
          at += dist;
        }
        else at += part.Length + kerf;
      }
      nb.Offcut = stock - at;
      // Saved is the raw length (parts plus kerfs) minus the length actually used from the head.
      result.Saved += bar.Count == 0 ? 0 : bar.Sum(x => parts[x.p].Length + kerf) - (at - head);
      result.Bars.Add(nb);
    }

    // Bars are reordered and renumbered, so Index reflects this order and not the packing order.
    result.Bars = result.Bars.OrderByDescending(b => b.Used).ThenBy(b => b.Offcut).ToList();
    for (int j = 0; j < result.Bars.Count; j++) result.Bars[j].Index = j;
    result.CommonCuts = result.Bars.Sum(b => b.CommonCuts);
    // With common cut active, net lengths are used, so utilisation agrees with the common-cut
    // lower bound.
    result.Utilization = parts.Sum(p => ctx.Active ? ctx.Net(p) : p.Length) / (result.Bars.Count * stock);
    result.Report = Report(result, parts, stock, kerf, head, tail, unitToMm, commonCut, ci);
    return result;
  }

  private sealed class Ctx
  {
    private readonly IList<NestPart> _parts;
    private readonly double _kerf;
    private readonly List<NestShape> _types                          // loại theo biên; chi tiết rời đối xử như thanh cắt vuông có độ dài đó
      = [];
    private readonly List<Point2d> _section = [];
    private readonly int[] _type;
    private readonly Dictionary<(int, int, int, int), (double Dist, bool Cut)> _pitch = [];
    private readonly Dictionary<int, List<int>> _orients = [];
    public readonly bool Active;

    public Ctx(IList<NestPart> parts, double kerf, bool commonCut)
    {
      _parts = parts;
      _kerf = kerf;
      _type = new int[parts.Count];
      var byLength = new Dictionary<double, NestShape>();
      for (int i = 0; i < parts.Count; i++)
      {
        var s = parts[i].Shape;
        // A shape whose length does not match the part is ignored, and the part is treated as a
        // square-cut bar. One such shape is shared per length, so equal parts get the same type.
        if (s == null || Math.Abs(s.Length - parts[i].Length) > 1e-9 * Math.Max(1, parts[i].Length))
        {
          if (!byLength.TryGetValue(parts[i].Length, out s))
            byLength[parts[i].Length] = s = new NestShape
            {
              Length = parts[i].Length,
              Start = new NestEnd(true, 0, Vector2d.Zero),
              End = new NestEnd(true, parts[i].Length, Vector2d.Zero)
            };
        }
        // Types are matched with IndexOf, so parts sharing one shape instance share a type and its
        // pitch cache.
        int t = _types.IndexOf(s);
        if (t < 0) { _types.Add(s); t = _types.Count - 1; }
        _type[i] = t;
      }
      foreach (var t in _types) _section.AddRange(t.Section);
      // Common cutting is only turned on if some type has an oblique end; otherwise square cuts
      // gain nothing.
      Active = commonCut && _types.Any(s => s.Start.Oblique || s.End.Oblique);
    }

    /// <summary>Độ dài net (bù phay đầu thanh) của chi tiết; không có hình khớp độ dài thì dùng độ dài chi tiết.</summary>
    public double Net(NestPart p) => p.Shape != null && Math.Abs(p.Shape.Length - p.Length) <= 1e-9 * Math.Max(1, p.Length)
      ? p.Shape.NetLength : p.Length;
    private double Len(int part) => _parts[part].Length;
    private List<int> Syms(int part) => _types[_type[part]].Symmetries;

    /// <summary>Support function của tiết diện theo hướng <paramref name="v"/>: điểm biên xa nhất trên tia đó —
    /// để mép hai thanh áp sát nhau được theo đúng hướng tách mặt vát.</summary>
    private double Support(Vector2d v)
    {
      if (v.Length <= 1e-12 || _section.Count == 0) return 0;
      double best = double.NegativeInfinity;
      foreach (var p in _section) best = Math.Max(best, v.X * p.X + v.Y * p.Y);
      return best;
    }

    /// <summary>Khoảng dọc trục từ đầu a tới đầu b khi b đặt ngay sau a. Hai mặt giáp nhau phẳng, song song và xiên
    /// thì cắt chung một vết (khe đo vuông góc mặt vát); ngược lại dời thêm theo support của tiết diện theo hiệu
    /// độ dốc. Không vượt quá chiều dài a + khe.</summary>
    public (double Dist, bool Cut) Pitch((int, int) a, (int, int) b)
    {
      // Pitch depends only on the type and orientation of both ends, so results are cached under
      // that key.
      var key = (_type[a.Item1], a.Item2, _type[b.Item1], b.Item2);
      if (_pitch.TryGetValue(key, out var hit)) return hit;
      var ea = ProfileNestEngine.Oriented(_types[_type[a.Item1]], a.Item2).left;
      var eb = ProfileNestEngine.Oriented(_types[_type[b.Item1]], b.Item2).hanging;
      var dir = ea.Slope - eb.Slope;
      // Cắt chung: hai mặt giáp nhau cùng phẳng, cùng độ dốc và là mặt vát.
      bool cut = ea.Planar && eb.Planar && dir.Length <= 1e-7 && ea.Oblique;
      // For a shared cut the kerf is measured square to the mitred face, so its length along the
      // axis is kerf·√(1+|slope|²). Example: slope (1,0) gives kerf·1.414.
      double kerf = cut ? _kerf * Math.Sqrt(1 + ea.Slope.SquareLength) : _kerf;
      // Without a shared cut, the next part is moved further by the section support in the
      // direction of the slope difference, so the two mitred faces do not overlap.
      double d = ea.Offset - eb.Offset + (cut ? 0 : Support(dir)) + kerf;
      // Capping at length + kerf means a placement is never worse than plain end-to-end cutting.
      // When the cap applies, no shared cut is reported.
      if (d > Len(a.Item1) + _kerf) { d = Len(a.Item1) + _kerf; cut = false; }
      return _pitch[key] = (d, cut);
    }

    /// <summary>Chiều dài thanh cần có = Σ khoảng cách liên tiếp + chi tiết CUỐI (mỗi khoảng đã gồm khe).</summary>
    public double Load(List<(int p, int o)> seq)
    {
      double d = 0;
      for (int k = 0; k + 1 < seq.Count; k++) d += Pitch(seq[k], seq[k + 1]).Dist;
      return seq.Count == 0 ? 0 : d + Len(seq[^1].p);
    }

    /// <summary>Hướng kế tiếp sau khi đảo chuỗi: đảo chiều đi + nhúng ma trận (giữ nguyên trục, đổi biên/slope).</summary>
    private static List<(int, int)> Apply(List<(int p, int o)> seq, int g)
    {
      var flip = ProfileNestEngine.Flips(g);
      var r = seq.Select(x => (x.p, ProfileNestEngine.Compose(g, x.o))).ToList();
      if (flip) r.Reverse();
      return r;
    }

    /// <summary>Clarke-Wright trên khoảng cách đo trực tiếp: mỗi chi tiết bắt đầu như một chuỗi riêng, rồi liên tục nối
    /// hai chuỗi có tiết kiệm chiều dài cắt lớn nhất và còn vừa thanh. Đơn lớn dùng <see cref="Chains"/>.</summary>
    public List<List<(int, int)>> Savings(double usable, double eps)
    {
      // Savings compares every pair of routes on every pass, so large orders go to the faster
      // greedy chaining.
      if (_parts.Count > 150) return Chains(usable, eps);

      var routes = Enumerable.Range(0, _parts.Count).Select(i => new List<(int, int)> { (i, 0) }).ToList();
      var loads = routes.Select(Load).ToList();
      var flips = routes.Select(x => Syms(x[0].Item1).ToList()).ToList();
      while (true)
      {
        // The starting threshold is a relative tolerance, so only merges with a real saving are
        // accepted. The loop ends when no such merge is left.
        double best = 1e-9 * Math.Max(1, usable);
        (int a, int b, int g) move = (-1, -1, -1);
        for (int i = 0; i < routes.Count; i++)
        {
          var ea = routes[i][^1];
          for (int j = 0; j < routes.Count; j++)
          {
            if (i == j) continue;
            foreach (int g in flips[j])
            {
              // Applying a flip reverses the chain, so its last element becomes the one that meets
              // the tail of chain i.
              var first = ProfileNestEngine.Flips(g) ? routes[j][^1] : routes[j][0];
              double pitch = Pitch(ea, (first.Item1, ProfileNestEngine.Compose(g, first.Item2))).Dist;
              double saving = Len(ea.Item1) + _kerf - pitch;
              if (saving <= best) continue;
              // The merged length is the load of i with its last part swapped for the pitch to j,
              // plus the load of j. Merges that would not fit in usable length are rejected.
              if (loads[i] - Len(ea.Item1) + pitch + loads[j] > usable + eps) continue;
              best = saving;
              move = (i, j, g);
            }
          }
        }
        if (move.a < 0) break;
        var merged = routes[move.a].Concat(Apply(routes[move.b], move.g)).ToList();
        // After a merge, only symmetries both chains share may still be applied to the whole
        // chain. If they share none, the identity is used.
        var common = flips[move.a].Intersect(flips[move.b]).ToList();
        int hi = Math.Max(move.a, move.b), lo = Math.Min(move.a, move.b);
        routes.RemoveAt(hi); loads.RemoveAt(hi); flips.RemoveAt(hi);
        routes.RemoveAt(lo); loads.RemoveAt(lo); flips.RemoveAt(lo);
        routes.Add(merged);
        loads.Add(Load(merged));
        flips.Add(common.Count > 0 ? common : [0]);
      }
      return routes;
    }

    /// <summary>Chuỗi tham lam cho đơn lớn, nhanh hơn Clarke-Wright: mỗi thanh bắt đầu bằng chi tiết dài nhất thuộc loại
    /// dài nhất còn lại, rồi nối vào đuôi chuỗi chi tiết tiết kiệm nhiều nhất còn vừa thanh.</summary>
    private List<List<(int, int)>> Chains(double usable, double eps)
    {
      var open = new Dictionary<int, Stack<int>>();
      // Parts are pushed in increasing length, so each stack pops its longest part first.
      foreach (int i in Enumerable.Range(0, _parts.Count).OrderBy(i => _parts[i].Length))
      {
        if (!open.TryGetValue(_type[i], out var ks)) open[_type[i]] = ks = [];
        ks.Push(i);
      }
      var bars = new List<List<(int, int)>>();
      while (open.Count > 0)
      {
        int key = open.Keys.OrderByDescending(t => _types[t].Length).First();
        int part = open[key].Pop();
        if (open[key].Count == 0) open.Remove(key);
        var chain = new List<(int p, int o)> { (part, 0) };
        double load = Len(part);
        while (open.Count > 0)
        {
          var back = chain[^1];
          double best = 1e-9 * Math.Max(1, usable);
          double bestPitch = 0;
          (int t, int o) bestChoice = (-1, -1);
          foreach (int k in open.Keys)
          {
            // Only the top of each type's stack is checked; parts of one type share a shape, so
            // their pitches are the same.
            int q = open[k].Peek();
            foreach (int o in Orients(q))
            {
              double pitch = Pitch(back, (q, o)).Dist;
              double saving = Len(back.Item1) + _kerf - pitch;
              if (saving <= best) continue;
              if (load - Len(back.Item1) + pitch + Len(q) > usable + eps) continue;
              best = saving;
              bestPitch = pitch;
              bestChoice = (k, o);
            }
          }
          if (bestChoice.t < 0) break;
          int q2 = open[bestChoice.t].Pop();
          if (open[bestChoice.t].Count == 0) open.Remove(bestChoice.t);
          // The new load replaces the old tail part length with its pitch, then adds the length of
          // the new part.
          load += bestPitch - Len(back.Item1) + Len(q2);
          chain.Add((q2, bestChoice.o));
        }
        bars.Add(chain);
      }
      return bars;
    }

    /// <summary>Sắp lại thứ tự và hướng chi tiết trong một thanh để giảm chiều dài: quy hoạch động chính xác khi thanh có
    /// tối đa 9 chi tiết, còn lại tham lam từ từng điểm bắt đầu; chỉ khi thanh có đầu vát.</summary>
    public List<(int p, int o)> Sequence(List<(int p, int o)> bar)
    {
      int m = bar.Count;
      if (m <= 1) return bar;
      double original = Load(bar);
      var result = bar;
      if (!bar.Any(x => Oblique(x.p))) return bar;

      if (m <= 9)
      {
        var ors = bar.Select(x => Orients(x.p)).ToList();
        int kmax = ors.Max(o => o.Count);
        // Exact DP over subsets: state (mask, last part, orientation). Memory grows as 2^m·m·kmax,
        // which is why the DP is limited to 9 parts.
        int full = (1 << m) - 1;
        var mat = new double[m * kmax, m * kmax];
        for (int i = 0; i < m; i++) for (int ki = 0; ki < ors[i].Count; ki++) for (int j = 0; j < m; j++) for (int kj = 0; kj < ors[j].Count; kj++)
              mat[i * kmax + ki, j * kmax + kj] = i == j ? 0 : Pitch((bar[i].Item1, ors[i][ki]), (bar[j].Item1, ors[j][kj])).Dist;
        var best = new double[(full + 1) * m * kmax];
        var from = new int[best.Length];
        Array.Fill(best, double.PositiveInfinity);
        Array.Fill(from, -1);
        int id(int mask, int i, int ki) => (mask * m + i) * kmax + ki;
        for (int i = 0; i < m; i++) for (int ki = 0; ki < ors[i].Count; ki++) best[id(1 << i, i, ki)] = 0;
        for (int mask = 1; mask <= full; mask++) for (int i = 0; i < m; i++)
          {
            if ((mask & 1 << i) == 0) continue;
            for (int ki = 0; ki < ors[i].Count; ki++)
            {
              int cur = id(mask, i, ki);
              double cost = best[cur];
              if (double.IsPositiveInfinity(cost)) continue;
              for (int j = 0; j < m; j++)
              {
                if ((mask & 1 << j) != 0) continue;
                for (int kj = 0; kj < ors[j].Count; kj++)
                {
                  double add = cost + mat[i * kmax + ki, j * kmax + kj];
                  int next = id(mask | 1 << j, j, kj);
                  if (add < best[next] - 1e-12) { best[next] = add; from[next] = cur; }
                }
              }
            }
          }
        double routeBest = double.PositiveInfinity;
        int tail = -1;
        for (int i = 0; i < m; i++) for (int ki = 0; ki < ors[i].Count; ki++)
          {
            // The bar length is the sum of pitches plus the whole length of the last part.
            double v = best[id(full, i, ki)] + Len(bar[i].Item1);
            if (v < routeBest) { routeBest = v; tail = id(full, i, ki); }
          }
        var fromExact = new List<(int, int)>();
        int state = tail;
        while (state >= 0)
        {
          int ki = state % kmax;
          int i = state / kmax % m;
          fromExact.Add((bar[i].Item1, ors[i][ki]));
          state = from[state];
        }
        fromExact.Reverse();
        // The exact order is used only if it is strictly shorter than the order it was given.
        if (routeBest < original - 1e-12) result = fromExact;
      }
      else
      {
        foreach (var seed in bar.SelectMany(x => Orients(x.p).Select(k => (x.p, k))).Distinct())
        {
          var rest = bar.Select(x => x.Item1).ToList();
          rest.Remove(seed.p);
          var chain = new List<(int, int)> { seed };
          while (rest.Count > 0)
          {
            (int p, int o) choice = (-1, -1);
            double cost = double.PositiveInfinity;
            // Distinct keeps a repeated index in rest from being scored more than once.
            foreach (int p in rest.Distinct()) foreach (int k in Orients(p))
              {
                double t = Pitch(chain[^1], (p, k)).Dist;
                if (t < cost - 1e-12) { cost = t; choice = (p, k); }
              }
            chain.Add(choice);
            rest.Remove(choice.p);
          }
          double l = Load(chain);
          if (l < original - 1e-12) { original = l; result = chain; }
        }
      }
      return result;
    }

    /// <summary>Có mặt vát hay không — chỉ khi có mới có lý do sắp thứ tự: cắt chung cắt vuông cả hai đầu = nop.</summary>
    private bool Oblique(int part) => _types[_type[part]].Start.Oblique || _types[_type[part]].End.Oblique;

    private List<int> Orients(int part)
    {
      int t = _type[part];
      if (_orients.TryGetValue(t, out var hit)) return hit;
      var s = _types[t];
      var seen = new List<int>();
      var pairs = new List<(NestEnd h, NestEnd l)>();
      foreach (int k in s.Symmetries)
      {
        var (h, l) = ProfileNestEngine.Oriented(s, k);
        // Symmetries that give the same pair of placed ends are treated as one, so search does not
        // repeat equivalent orientations.
        if (pairs.Any(x => Same(x.h, h) && Same(x.l, l))) continue;
        pairs.Add((h, l));
        seen.Add(k);
      }
      // If a type has no symmetries, the identity orientation is used, so every part has at least
      // one.
      return _orients[t] = seen.Count > 0 ? seen : [0];
    }

    private static bool Same(NestEnd a, NestEnd b) =>
      a.Planar == b.Planar && Math.Abs(a.Offset - b.Offset) <= 1e-9 * Math.Max(1, Math.Abs(a.Offset))
      && (a.Slope - b.Slope).Length <= 1e-9;
  }

  private static (int[] bin, int count, int lb, bool optimal, long nodes) Pack(double[] sizes, double cap, double eps, long nodeLimit, Func<bool>? cancel)
  {
    int n = sizes.Length;
    // Sort by decreasing size, assignment search by backtracking, branch-and-bound search for optimal size.
    var order = Enumerable.Range(0, n).OrderByDescending(i => sizes[i]).ThenBy(i => i).ToArray();
    var w = order.Select(i => sizes[i]).ToArray();
    double total = w.Sum();
    // Two bounds: total size over capacity, and the count of pieces larger than half a bin, since
    // no two of those can share a bin.
    int lb = Math.Max((int)Math.Ceiling(total / cap - 1e-9), w.Count(x => x > cap / 2 + eps));
    var best = new int[n];

    // Start from First-Fit Decreasing in that order.
    var dflt = new List<double>();
    for (int k = 0; k < n; k++)
    {
      int j = dflt.FindIndex(l => l + w[k] <= cap + eps);
      if (j < 0) { dflt.Add(0); j = dflt.Count - 1; }
      dflt[j] += w[k];
      best[k] = j;
    }
    int bestCount = dflt.Count;

    long nodes = 0;
    bool optimal = true;
    if (bestCount > lb)
    {
      var suffix = new double[n + 1];
      for (int i = n - 1; i >= 0; i--) suffix[i] = suffix[i + 1] + w[i];
      var load = new double[n];
      var assign = new int[n];
      bool aborted = false;
      var triedAt = new HashSet<long>[n];

      void Search(int k, int open)
      {
        if (aborted) return;
        // The cancel callback is polled only every 4096 nodes to keep its cost low; the node limit
        // is checked at every node.
        if (++nodes > nodeLimit || cancel != null && (nodes & 4095) == 0 && cancel()) { aborted = true; return; }
        if (k == n) { if (open < bestCount) { bestCount = open; Array.Copy(assign, best, n); } return; }
        // Bound: free space in a bin smaller than the smallest piece is wasted, so it counts as load.
        double lead = w[n - 1];
        double extra = 0, slack = 0;
        for (int j = 0; j < open; j++) { slack += load[j]; if (cap - load[j] < lead - eps) extra += cap - load[j]; }
        // Lower bound for this branch: used load plus load still to place, plus free space too
        // small for the smallest piece. Example: cap 6000 with loads 5900 and 3000, smallest piece
        // 200; the 100 gap counts as used, giving ceil((8900+100+suffix)/6000).
        if (Math.Max(open, (int)Math.Ceiling((slack + extra + suffix[k]) / cap - 1e-9)) >= bestCount) return;
        // Pieces are sorted by decreasing size, so a piece equal to the one before may only go
        // into the same bin or a later one. This cuts out mirror-image assignments of identical
        // pieces that give the same packing.
        int first = k > 0 && Math.Abs(w[k] - w[k - 1]) <= eps ? assign[k - 1] : 0;
        var tried = triedAt[k] ??= [];
        tried.Clear();
        for (int j = first; j < open; j++)
        {
          if (load[j] + w[k] > cap + eps) continue;
          // Bins of equal load are interchangeable: trying each distinct load once still reaches every
          // non-dominated packing. 1e-9 absolute is too fine after repeated cancellation, so bucket at the solver tolerance.
          if (!tried.Add((long)Math.Round(load[j] / Math.Max(eps, 1e-12)))) continue;
          load[j] += w[k]; assign[k] = j;
          Search(k + 1, open);
          load[j] -= w[k];
          // Once the count reaches the lower bound no better packing exists, so the search returns
          // at once.
          if (bestCount <= lb) return;
        }
        // A new bin is opened only if it could still beat the best count found so far.
        if (open + 1 >= bestCount) return;
        load[open] = w[k]; assign[k] = open;
        Search(k + 1, open + 1);
        load[open] = 0;
      }

      if (n > 1_000)
      {
        // Recursion depth is n: run on a thread whose stack grows with n.
        Exception? failure = null;
        var worker = new Thread(() =>
        {
          try { Search(0, 0); }
          catch (Exception x) { failure = x; }
        }, (int)Math.Min(1L << 30, (1L << 20) + (long)n * 1024));
        worker.Start();
        worker.Join();
        // An exception on the worker thread would otherwise be lost, so it is caught there and
        // rethrown here with the original as inner exception.
        if (failure != null) throw new InvalidOperationException("Nhánh cận lỗi: " + failure.Message, failure);
      }
      else Search(0, 0);
      optimal = !aborted;
    }

    var bin = new int[n];
    for (int k = 0; k < n; k++) bin[order[k]] = best[k];
    return (bin, bestCount, lb, optimal || bestCount == lb, nodes);
  }

  private static string Report(NestResult r, IList<NestPart> parts, double stock, double kerf, double head, double tail, double k, bool commonCut, System.Globalization.CultureInfo ci)
  {
    var sb = new System.Text.StringBuilder();
    sb.AppendLine($"{parts.Count} chi tiết → {r.Bars.Count} cây {stock * k:0.###} mm · dùng {r.Utilization * 100:0.##} % · cận dưới {r.LowerBound} cây · {(r.Optimal ? "TỐI ƯU" : "tốt nhất tìm được (chưa chứng minh tối ưu)")} · {r.Method}");
    sb.AppendLine($"Khe giữa chi tiết {kerf * k:0.###} · cắt bỏ đầu {head * k:0.###} · đuôi không dùng {tail * k:0.###} mm");
    if (commonCut)
      sb.AppendLine(r.CommonCuts > 0
        ? $"Cắt chung: {r.CommonCuts} vết (mặt vát song song — một vết tách hai chi tiết, khe đo vuông góc mặt vát) · bớt {r.Saved * k:0.###} mm cây so với xếp khung bao"
        : "Cắt chung: không có cặp đầu vát song song nào ghép được (đầu vuông / không phẳng / tiết diện không đối xứng cho phép lật).");
    foreach (var bar in r.Bars)
      sb.AppendLine($"  Cây {bar.Index + 1}: {string.Join(" + ", bar.Parts.Select(x => x.Part.Id + " " + (x.Part.Length * k).ToString("0.###", ci) + (Flips(x.Part.Orientation) ? " (lật)" : "")))} · dùng {bar.Used * k:0.###} · dư {bar.Offcut * k:0.###} mm{(bar.CommonCuts > 0 ? $" · {bar.CommonCuts} vết chung" : "")}");
    return sb.ToString().TrimEnd();
  }

  private static NestResult Fail(NestResult result, string error)
  {
    result.Error = error;
    result.Report = "KHÔNG XẾP ĐƯỢC: " + error;
    return result;
  }
}
