using System.Globalization;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ToolCore.Blank;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Rib-to-panel tab and slot joint, computed on plain Rhino geometry. Where a rib's edge sits
    /// on a panel, a row of tabs is added to the rib and a matching set of slots is cut out of the
    /// panel, so the parts fit together. Every distance here is in millimetres.
    ///
    /// The build order is <i>joint line, tabs, slots</i>:
    /// <list type="number">
    /// <item>the joint line is the intersection of the rib's mid-plane with the panel skin nearer
    /// the rib, kept only where the rib actually stands on it;</item>
    /// <item>the tabs are closed profiles offset from the joint in the rib's mid-plane, built with
    /// 2D curve operations only;</item>
    /// <item>the rib is rebuilt with its tab profiles unioned in, and the slot profiles are
    /// extruded and subtracted from the panel.</item>
    /// </list>
    /// </summary>
    internal static class TabSlotEngine
    {
        /// <summary>Upper limit of the Count input.</summary>
        public const int MaxCount = 1000;

        /// <summary>Tab and slot settings; every distance is in millimetres.</summary>
        internal sealed record Settings(
            double SideOffset, double Length, double Gap, double Height, int Count, double Tolerance);

        /// <summary>One rib: its mid-plane, thickness and, when prismatic, its flattened profile curves.</summary>
        private sealed class RibInfo
        {
            public Brep Brep;
            public Plane Mid;          // origin on the mid-plane, Z from skin A towards skin B
            public double Thickness;
            public Point3d Centroid;
            public bool Prismatic;     // volume = skin area x thickness
            public double Volume;
            public BoundingBox Box;    // prefilter joint discovery before calling Brep intersection
            public List<Curve> Outer = new List<Curve>();
            public List<Curve> Holes = new List<Curve>();
        }

        /// <summary>One panel: its two skins.</summary>
        private sealed class PanelInfo
        {
            public Brep Brep;
            public BrepFace SkinA, SkinB;
            public Brep SkinABrep, SkinBBrep; // one-face breps cached for repeated distance tests
            public BoundingBox Box;    // prefilter joint discovery before calling Brep intersection
            public double Thickness;
            public double Volume;
        }

        /// <summary>One tab: its profiles, the slot thickness and the volume its slot should remove.</summary>
        private sealed record Tab(Curve TabProfile, Curve RibProfile, Curve SlotProfile,
            double SlotThickness, double ExpectedSlotVolume);

        internal sealed record Result(
            IReadOnlyList<Brep> Ribs,      // every input rib (possibly unchanged) — 1:1 with input
            IReadOnlyList<Brep> Panels,    // every input panel (possibly unchanged) — 1:1 with input
            IReadOnlyList<Curve> Centerlines,
            IReadOnlyList<Brep> Tabs,
            IReadOnlyList<Brep> Slots,
            IReadOnlyList<string> Report,
            IReadOnlyList<string> Warnings);

        internal static Result Solve(IReadOnlyList<Brep> ribs, IReadOnlyList<Brep> panels, Settings s)
        {
            // The negated comparisons also reject NaN, which fails every comparison; NaN Length,
            // SideOffset or Gap would otherwise slip past a plain "<= 0" or "< 0" test.
            if (!(s.Length > 0) || double.IsInfinity(s.Length) || !(s.SideOffset >= 0) ||
                double.IsInfinity(s.SideOffset) || !(s.Gap >= 0) || double.IsInfinity(s.Gap) ||
                !double.IsFinite(s.Height))
            {
                throw new ArgumentException(
                    "Length phải > 0; Side Offset và Gap không âm; Height hữu hạn (≤ 0 = xuyên hết panel).");
            }
            if (s.Count < 1 || s.Count > MaxCount)
            {
                throw new ArgumentException(
                    string.Create(CultureInfo.InvariantCulture, $"Count phải trong khoảng 1..{MaxCount:N0}."));
            }

            double tol = s.Tolerance;
            var warnings = new List<string>();
            var report = new List<string>();

            // ── Per-part analysis: mid-planes, thicknesses, flattened outlines ──────────────
            var ribInfos = new RibInfo[ribs.Count];
            var panelInfos = new PanelInfo[panels.Count];
            for (int r = 0; r < ribs.Count; r++) ribInfos[r] = AnalyseRib(ribs[r], tol, $"Rib {r + 1}", warnings);
            for (int p = 0; p < panels.Count; p++)
                panelInfos[p] = AnalysePanel(panels[p], tol, $"Panel {p + 1}", warnings);

            // ── 1–2. Joint lines, and the tabs along them (pure curve work) ─────────────────
            var tabsByRib = new List<Tab>[ribs.Count];
            var slotsByPanel = new List<Tab>[panels.Count];
            for (int r = 0; r < ribs.Count; r++) tabsByRib[r] = new List<Tab>();
            for (int p = 0; p < panels.Count; p++) slotsByPanel[p] = new List<Tab>();
            var centerlines = new List<Curve>();

            for (int r = 0; r < ribs.Count; r++)
            {
                var rb = ribInfos[r];
                if (rb == null) continue;
                var ribBox = rb.Box;
                for (int p = 0; p < panels.Count; p++)
                {
                    BlankCancellation.ThrowIfRequested();
                    var pn = panelInfos[p];
                    if (pn == null) continue;

                    // A rib can only touch a panel when their boxes overlap, allowing for the
                    // contact tolerance.
                    var panelBox = pn.Box;
                    // The panel box is grown by the contact tolerance plus tol, so a rib standing
                    // just off the panel still passes the prefilter.
                    panelBox.Inflate(ContactTolerance(rb, tol) + tol);
                    var overlap = BoundingBox.Intersection(ribBox, panelBox);
                    if (!overlap.IsValid) continue;

                    string pair = $"Rib {r + 1} × Panel {p + 1}";
                    try
                    {
                        var joints = Joints(rb, pn, tol, out double gap);
                        int n = 0;
                        foreach (var joint in joints)
                        {
                            centerlines.Add(joint);
                            foreach (var tab in Tabs(rb, pn, joint, gap, s, pair, warnings))
                            {
                                tabsByRib[r].Add(tab);
                                slotsByPanel[p].Add(tab);
                                n++;
                            }
                        }
                        if (joints.Count > 0)
                            report.Add($"{pair}: {joints.Count} đường ghép dài {string.Join(" + ", joints.Select(c => c.GetLength().ToString("0.##", CultureInfo.InvariantCulture)))}, {n} mộng" +
                                (gap > tol ? FormattableString.Invariant($", rib hở khỏi panel {gap:0.###}") : "") + ".");
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        warnings.Add(pair + ": lỗi hình học — " + ex.Message);
                    }
                }
            }

            // ── 3. Build the rib and panel solids from the prepared profiles ────────────────
            // A rib gets its tabs unioned in and a panel gets its slots cut; a part whose
            // operation fails is returned unchanged with a warning.
            var outRibs = new Brep[ribs.Count];
            var outPanels = new Brep[panels.Count];
            var tabSolids = new List<Brep>();
            var holeSolids = new List<Brep>();
            for (int r = 0; r < ribs.Count; r++)
            {
                // Each output defaults to the input part, keeping Ribs and Panels 1:1 with the
                // inputs even when nothing is built.
                outRibs[r] = ribs[r];
                var rb = ribInfos[r];
                if (rb == null || tabsByRib[r].Count == 0) continue;
                BlankCancellation.ThrowIfRequested();
                try
                {
                    foreach (var tab in tabsByRib[r])
                    {
                        tabSolids.AddRange(PlateGeometry.ExtrudeSymmetric(
                            new[] { tab.TabProfile }, rb.Thickness, tol));
                    }

                    string unionProblem;
                    var united = UnionRib(rb, tabsByRib[r], tol, out unionProblem);
                    if (united == null)
                    {
                        warnings.Add($"Rib {r + 1}: không gắn được mộng ({unionProblem}); trả rib gốc.");
                        continue;
                    }
                    outRibs[r] = united;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    warnings.Add($"Rib {r + 1}: lỗi hình học khi gắn mộng — {ex.Message}; trả rib gốc.");
                }
            }

            for (int p = 0; p < panels.Count; p++)
            {
                outPanels[p] = panels[p];
                var pn = panelInfos[p];
                if (pn == null || slotsByPanel[p].Count == 0) continue;
                BlankCancellation.ThrowIfRequested();
                try
                {
                    // One slot cutter per tab.
                    var cutters = new List<Brep>();
                    foreach (var tab in slotsByPanel[p])
                    {
                        cutters.AddRange(PlateGeometry.ExtrudeSymmetric(
                            new[] { tab.SlotProfile }, tab.SlotThickness, tol));
                    }
                    holeSolids.AddRange(cutters);

                    double expectedRemoval = slotsByPanel[p].Sum(t => t.ExpectedSlotVolume);
                    string cutProblem;
                    var cut = CutPanel(pn, cutters, expectedRemoval, tol, out cutProblem);
                    if (cut == null)
                    {
                        warnings.Add($"Panel {p + 1}: không khoét được lỗ ({cutProblem}); trả panel gốc.");
                        continue;
                    }
                    outPanels[p] = cut;
                    // A cut can succeed and still carry a note, such as a panel split into pieces.
                    if (cutProblem != null) warnings.Add($"Panel {p + 1}: {cutProblem}.");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    warnings.Add($"Panel {p + 1}: lỗi hình học khi khoét lỗ — {ex.Message}; trả panel gốc.");
                }
            }

            // This is only reported when at least one rib and one panel were readable, so it does
            // not duplicate their own warnings.
            if (centerlines.Count == 0 && ribInfos.Any(r => r != null) && panelInfos.Any(p => p != null))
                warnings.Add("Không có rib nào đứng trên panel nào (mép rib phải chạm hoặc cắm vào mặt panel).");

            return new Result(outRibs, outPanels, centerlines, tabSolids, holeSolids, report, warnings);
        }

        // ══ Analysis helpers ═════════════════════════════════════════════════════════════

        /// <summary>
        /// How far a rib's edge may sit from the panel and still count as touching; it scales
        /// with the rib thickness.
        /// </summary>
        private static double ContactTolerance(RibInfo rib, double tol)
        {
            // For example, with tol 0.01 and a 6 mm rib: max(0.1, 0.3) = 0.3 mm.
            return Math.Max(10.0 * tol, 0.05 * rib.Thickness);
        }

        private static RibInfo AnalyseRib(Brep brep, double tol, string label, List<string> warnings)
        {
            if (brep == null) return null;
            if (!brep.IsValid || !brep.IsSolid)
            {
                warnings.Add(label + ": phải là tấm dày kín (solid).");
                return null;
            }
            if (!PlateGeometry.TryPlateSkins(brep, tol, out var skinA, out var skinB, out double thick))
            {
                warnings.Add(label + ": không nhận ra hai mặt da của tấm.");
                return null;
            }
            if (!skinA.TryGetPlane(out var mid, tol * 10) || !skinB.IsPlanar(tol * 10))
            {
                warnings.Add(label + ": rib phải là tấm PHẲNG (mặt da cong chưa hỗ trợ).");
                return null;
            }

            var rp = PlateGeometry.FaceCentroid(skinA);
            // Make the normal point from skin A towards skin B.
            double u, v;
            skinB.ClosestPoint(rp, out u, out v);
            // skinA's plane normal may point either way. It is flipped so that Z runs from skin A
            // to skin B, which the rib's mid-plane comment relies on.
            if ((skinB.PointAt(u, v) - rp) * mid.Normal < 0) mid.Flip();
            var rm = mid;
            // The origin is moved half a thickness along the normal from skin A, onto the true
            // mid-plane.
            rm.Origin = rp + mid.Normal * (thick / 2);

            var rib = new RibInfo { Brep = brep, Mid = rm, Thickness = thick, Volume = PlateGeometry.Volume(brep),
                Box = brep.GetBoundingBox(true) };
            using (var am = VolumeMassProperties.Compute(brep, true, true, false, false))
                rib.Centroid = am?.Centroid ?? brep.GetBoundingBox(true).Center;

            var area = PlateGeometry.Area(skinA.DuplicateFace(false));
            // A constant cross-section solid has exactly area × thickness.
            rib.Prismatic = Math.Abs(rib.Volume - area * thick) <= 0.001 * rib.Volume;
            if (rib.Prismatic)
            {
                // The loops are projected flat onto the mid-plane so curve containment and curve
                // Booleans can work in one plane.
                var flatten = Transform.PlanarProjection(rm);
                foreach (var loop in skinA.Loops)
                {
                    var c = loop.To3dCurve();
                    if (c == null) continue;
                    c.Transform(flatten);
                    if (loop.LoopType == BrepLoopType.Outer) rib.Outer.Add(c);
                    else rib.Holes.Add(c);
                }
            }
            return rib;
        }

        private static PanelInfo AnalysePanel(Brep brep, double tol, string label, List<string> warnings)
        {
            if (brep == null) return null;
            if (!brep.IsValid || !brep.IsSolid)
            {
                warnings.Add(label + ": phải là tấm dày kín (solid).");
                return null;
            }
            if (!PlateGeometry.TryPlateSkins(brep, tol, out var skinA, out var skinB, out double thick))
            {
                warnings.Add(label + ": không nhận ra hai mặt da của tấm.");
                return null;
            }
            return new PanelInfo { Brep = brep, SkinA = skinA, SkinB = skinB,
                SkinABrep = skinA.DuplicateFace(false), SkinBBrep = skinB.DuplicateFace(false),
                Box = brep.GetBoundingBox(true), Thickness = thick, Volume = PlateGeometry.Volume(brep) };
        }

        // ══ The joint ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// The joint lines: where the rib's mid-plane crosses the panel skin nearer the rib,
        /// split into the stretches the rib actually stands on. <paramref name="gap"/> is the
        /// largest distance between the rib and those lines.
        /// </summary>
        private static List<Curve> Joints(RibInfo rib, PanelInfo panel, double tol, out double gap)
        {
            gap = 0;
            var result = new List<Curve>();
            // The skin the rib stands on is the one nearer its centroid.
            bool onA = DistanceToFace(panel.SkinABrep, rib.Centroid) <=
                DistanceToFace(panel.SkinBBrep, rib.Centroid);
            var contact = onA ? panel.SkinA : panel.SkinB;

            if (!Intersection.BrepPlane(onA ? panel.SkinABrep : panel.SkinBBrep, rib.Mid, tol,
                out var lines, out _) || lines == null) return result;

            var joined = Curve.JoinCurves(lines.Where(c => c != null && c.IsValid), tol * 2d);
            if (joined == null) joined = Array.Empty<Curve>();

            var contactTol = ContactTolerance(rib, tol);

            foreach (var raw in joined)
            {
                var c = raw;
                double plen = c.GetLength();
                if (plen <= tol) continue;

                // Samples are spaced about half a rib thickness apart, with at least 32 and at
                // most 1500. For example, a 100 mm joint on a 6 mm rib gives ceil(100 / 3) = 34
                // samples.
                int samples = (int)Math.Clamp(Math.Ceiling(plen / (0.5 * rib.Thickness)), 32, 1500);
                var ts = new double[samples + 1];
                var depth = new double[samples + 1];
                for (int i = 0; i <= samples; i++)
                {
                    c.LengthParameter(plen * i / samples, out ts[i]);
                    depth[i] = DistanceToRib(rib, c.PointAt(ts[i]), tol);
                }
                // Only samples within the contact tolerance count as touching. A joint with none
                // of them lies beside the rib rather than under it and is skipped.
                var order = depth.Where(d => d <= contactTol).OrderBy(d => d).ToList();
                if (order.Count == 0) continue;

                // The median distance of the touching samples is this joint's gap; the test
                // point is lifted past it into the rib.
                double metricGap = order[order.Count / 2];
                gap = Math.Max(gap, metricGap);
                // The probe is pushed past the measured gap plus a quarter of the rib thickness. A
                // rib that sits slightly off the panel still tests as attached, but the probe does
                // not reach through a thin rib.
                double lift = metricGap + 0.25 * rib.Thickness;
                double dt = 0.01 * tol;

                // A point on the joint counts as attached when the probe moved towards the rib
                // centroid along the contact skin's normal lands inside the rib.
                bool Attached(double t)
                {
                    var p = c.PointAt(t);
                    var n = PlateGeometry.NormalAt(contact, p);
                    if ((rib.Centroid - p) * n < 0) n.Reverse();
                    return InsideRib(rib, p + n * lift, tol);
                }

                var attached = new bool[samples + 1];
                for (int i = 0; i <= samples; i++) attached[i] = Attached(ts[i]);

                // Every maximal attached interval, refined at each end where Attached flips.
                int start = -1;
                // The loop runs one step past the last sample so an interval still open at the end
                // is closed by the "!here" branch.
                for (int i = 0; i <= samples + 1; i++)
                {
                    bool here = i <= samples && attached[i];
                    if (here && start < 0) start = i;
                    else if (!here && start >= 0)
                    {
                        // An interval that starts at sample 0 keeps the curve start. Otherwise the
                        // true boundary is bisected between the last detached sample and the first
                        // attached one.
                        double t0 = start == 0 ? ts[0]
                            : Refine(Attached, c, ts[start - 1], ts[start], dt);
                        double t1 = i > samples ? ts[samples]
                            : Refine(Attached, c, ts[i], ts[i - 1], dt);
                        var seg = t1 - t0 > 1e-12 ? c.Trim(t0, t1) : null;
                        // Stretches of 10 × tol or less are dropped as too short to carry a tab.
                        if (seg != null && seg.GetLength() > 10 * tol) result.Add(seg);
                        start = -1;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Whether a point lies inside the rib: for a prismatic rib with one outer profile, a
        /// thickness check against the mid-plane plus planar curve containment; otherwise the
        /// solid's own point-inside test.
        /// </summary>
        private static bool InsideRib(RibInfo rib, Point3d point, double tol)
        {
            // Without a single flat outer loop, the solid's point-inside test is used, after a
            // padded box check that avoids that cost for far points.
            if (!rib.Prismatic || rib.Outer.Count != 1)
            {
                return InBox(rib.Box, point, tol) && rib.Brep.IsPointInside(point, tol, false);
            }
            if (Math.Abs(rib.Mid.DistanceTo(point)) > rib.Thickness / 2 + tol) return false;
            var onMid = rib.Mid.ClosestPoint(point);
            if (rib.Outer[0].Contains(onMid, rib.Mid, tol) == PointContainment.Outside) return false;
            return rib.Holes.All(h => h.Contains(onMid, rib.Mid, tol) != PointContainment.Inside);
        }

        /// <summary>
        /// Distance from a point to the rib, 0 inside it. For a prismatic rib with one outer
        /// profile it combines the distance across the footprint on the mid-plane with the
        /// distance along the normal beyond the thickness.
        /// </summary>
        private static double DistanceToRib(RibInfo rib, Point3d point, double tol)
        {
            if (!rib.Prismatic || rib.Outer.Count != 1)
            {
                if (!InBox(rib.Box, point, tol) || !rib.Brep.IsPointInside(point, tol, false))
                    return point.DistanceTo(rib.Brep.ClosestPoint(point));
                return 0;
            }
            // Distance beyond either skin along the normal, 0 within the thickness. It combines
            // with the in-plane distance as a right triangle.
            double along = Math.Max(0, Math.Abs(rib.Mid.DistanceTo(point)) - rib.Thickness / 2);
            var m = rib.Mid.ClosestPoint(point);
            double across = 0;
            if (!InsideRib(rib, m, tol))
            {
                // Outside the footprint: distance to the nearest profile curve.
                across = double.MaxValue;
                foreach (var loop in rib.Outer.Concat(rib.Holes))
                    if (loop.ClosestPoint(m, out double at)) across = Math.Min(across, loop.PointAt(at).DistanceTo(m));
            }
            return Math.Sqrt(along * along + across * across);
        }

        /// <summary>Parameter nearest <paramref name="outside"/> at which <paramref name="test"/> holds.</summary>
        private static double Refine(Func<double, bool> test, Curve curve, double outside, double inside, double stop)
        {
            // Bisection stops once the two points are within "stop" of each other, or after 40
            // halvings, whichever comes first. It always returns the side where the test held.
            for (int i = 0; i < 40; i++)
            {
                if (curve.PointAt(outside).DistanceTo(curve.PointAt(inside)) <= stop) break;
                double mid = 0.5 * (outside + inside);
                if (test(mid)) inside = mid; else outside = mid;
            }
            return inside;
        }

        private static bool InBox(BoundingBox box, Point3d p, double pad) => p.X >= box.Min.X - pad &&
            p.X <= box.Max.X + pad && p.Y >= box.Min.Y - pad && p.Y <= box.Max.Y + pad &&
            p.Z >= box.Min.Z - pad && p.Z <= box.Max.Z + pad;

        /// <summary>Distance from the point to its closest spot on the skin.</summary>
        private static double DistanceToFace(Brep skin, Point3d point)
            => skin.ClosestPoint(point).DistanceTo(point);

        // ══ One joint → its tabs ═════════════════════════════════════════════════════════

        /// <summary>
        /// The tabs along one joint: up to <c>Count</c> tabs of the set length, kept
        /// <c>SideOffset</c> from both ends and spread evenly. Each tab gets its visible profile,
        /// the profile unioned into the rib (reaching half a rib thickness further in), and the
        /// slot profile, widened by the gap and reaching past the panel.
        /// </summary>
        private static IEnumerable<Tab> Tabs(RibInfo rib, PanelInfo panel, Curve joint, double gap,
            Settings s, string label, List<string> warnings)
        {
            double tol = s.Tolerance;
            double length = joint.GetLength();
            double usable = length - 2 * s.SideOffset;
            if (usable < s.Length - tol)
            {
                warnings.Add(FormattableString.Invariant($"{label}: đường ghép dài {length:0.##} không đủ cho một mộng {s.Length:0.##} ") +
                    FormattableString.Invariant($"cách hai đầu {s.SideOffset:0.##}."));
                yield break;
            }
            // Tabs fit with at least one tab length between them; Count is a ceiling.
            int fit = Math.Max(1, (int)Math.Floor((usable + s.Length) / (2 * s.Length) + 1e-9));
            int count = Math.Min(s.Count, fit);
            if (count < s.Count)
                warnings.Add(FormattableString.Invariant($"{label}: đường ghép dài {length:0.##} chỉ đủ {count} mộng ") +
                    FormattableString.Invariant($"(khoảng giữa hai mộng ≥ chiều dài mộng); đã giảm từ {s.Count}."));

            // Height ≤ 0 means through the whole panel thickness.
            double depth = s.Height > tol ? s.Height : panel.Thickness;
            // The depth counts as through when it is within tol of the panel thickness. The slot
            // is then sized to clear the whole panel.
            bool through = depth >= panel.Thickness - tol;
            if (s.Height > panel.Thickness + tol)
                warnings.Add(FormattableString.Invariant($"{label}: Height {s.Height:0.##} lớn hơn bề dày panel {panel.Thickness:0.##} — mộng nhô ra mặt sau panel."));
            // Half a panel thickness plus 10 × tol of overrun on each side of the panel.
            double margin = 0.5 * panel.Thickness + 10 * tol;
            double overlap = 0.5 * rib.Thickness;

            for (int i = 0; i < count; i++)
            {
                // The first and last tab centres sit SideOffset + L/2 from the ends, and the rest
                // are spaced evenly between them. For example, length 140, SideOffset 20, L 20 and
                // 3 tabs put the centres at 30, 70 and 110. A single tab is centred on the joint.
                double center = count == 1 ? length / 2
                    : s.SideOffset + s.Length / 2 + i * (usable - s.Length) / (count - 1);
                double s0 = center - s.Length / 2, s1 = center + s.Length / 2;

                // Tab: the tab length wide, from the rib's edge to the tab height.
                var tabProfile = Band(joint, rib, panel, s0, s1, -gap, depth, tol);
                // Rib profile: the same tab reaching half a rib thickness into the rib.
                var hole = Band(joint, rib, panel, s0, s1, -(gap + overlap), depth, tol);
                // Slot: widened by the gap and reaching past the panel on both ends.
                var extent = through ? panel.Thickness + margin : depth + s.Gap / 2;
                // The cutter starts margin beyond the joint on the rib side and is Gap/2 longer at
                // each end. A through slot also runs margin past the far skin, so the Boolean has
                // no coincident faces.
                var cutter = Band(joint, rib, panel, s0 - s.Gap / 2, s1 + s.Gap / 2, -(gap + margin), extent, tol);
                if (tabProfile == null || hole == null || cutter == null)
                {
                    warnings.Add($"{label}: không dựng được tiết diện mộng thứ {i + 1}.");
                    continue;
                }
                // The expected removal per slot is (Length + Gap) × (rib thickness + Gap) × depth,
                // capped at the panel thickness. For example, L 20, Gap 0.2, rib 6 and a through
                // cut in a 12 mm panel give 20.2 × 6.2 × 12 ≈ 1503.
                double holeArea = s.Length + s.Gap;
                double slotThickness = rib.Thickness + s.Gap;
                double expected = holeArea * slotThickness * Math.Min(
                    through ? panel.Thickness : depth + s.Gap / 2, panel.Thickness);
                yield return new Tab(tabProfile, hole, cutter, slotThickness, expected);
            }
        }

        /// <summary>
        /// A closed loop in the rib's mid-plane over the arc-length stretch [s0, s1] of the joint,
        /// reaching from <paramref name="low"/> to <paramref name="high"/> away from the rib along
        /// the panel normal. The joint is extended when the stretch runs past its ends.
        /// </summary>
        private static Curve Band(Curve joint, RibInfo rib, PanelInfo panel, double s0, double s1,
            double low, double high, double tol)
        {
            double plen = joint.GetLength();
            var c = joint.DuplicateCurve();
            // Extending at the start shifts every arc-length position along by -s0. s1 and the
            // length are moved by the same amount before s0 becomes 0.
            if (s0 < 0) { c = c.Extend(CurveEnd.Start, -s0, CurveExtensionStyle.Smooth) ?? c; s1 -= s0; plen -= s0; s0 = 0; }
            if (s1 > plen) c = c.Extend(CurveEnd.End, s1 - plen, CurveExtensionStyle.Smooth) ?? c;
            if (!c.LengthParameter(s0, out double a) || !c.LengthParameter(s1, out double b)) return null;
            var slice = c.Trim(a, b);
            if (slice == null) return null;

            var wm = slice.PointAtNormalizedLength(0.5);
            var skin = DistanceToFace(panel.SkinABrep, wm) <= DistanceToFace(panel.SkinBBrep, wm)
                ? panel.SkinA : panel.SkinB;
            var away = PlateGeometry.NormalAt(skin, wm);
            // away is flipped to point away from the rib centroid, so positive heights go into the
            // panel and negative ones back into the rib.
            if ((rib.Centroid - wm) * away > 0) away.Reverse();
            // The panel normal projected into the mid-plane; too steep a projection is rejected.
            var dir = away - away * rib.Mid.Normal * rib.Mid.Normal;
            double scale = dir.Length;
            if (scale < 0.2) return null;
            dir.Unitize();

            var nearEdge = OffsetToward(slice, rib.Mid, low / scale, dir, tol);
            var farEdge = OffsetToward(slice, rib.Mid, high / scale, dir, tol);
            if (nearEdge == null || farEdge == null) return null;

            var joined = Curve.JoinCurves(new List<Curve>
            {
                nearEdge,
                new LineCurve(nearEdge.PointAtEnd, farEdge.PointAtEnd),
                ReversedCopy(farEdge),
                new LineCurve(farEdge.PointAtStart, nearEdge.PointAtStart),
            }, tol * 2d);
            // The four edges must close into exactly one loop. Otherwise there is no usable
            // profile and the caller skips the tab.
            if (joined == null || joined.Length != 1 || !joined[0].IsClosed) return null;
            return joined[0];
        }

        private static Curve ReversedCopy(Curve c)
        {
            var reversed = c.DuplicateCurve();
            reversed.Reverse();
            return reversed;
        }

        /// <summary>
        /// Offsets a curve in the given plane by <paramref name="distance"/> towards
        /// <paramref name="direction"/> (away from it when negative); null when neither offset
        /// side lands there.
        /// </summary>
        private static Curve OffsetToward(Curve curve, Plane plane, double distance,
            Vector3d direction, double tol)
        {
            if (Math.Abs(distance) <= 1e-12) return curve.DuplicateCurve();
            var wm = curve.PointAtNormalizedLength(0.5);
            // Either offset sign may land on the wanted side, so only a result there counts.
            foreach (var sign in new double[] { 1, -1 })
            {
                var parts = curve.Offset(plane, sign * Math.Abs(distance), tol * 0.1,
                    CurveOffsetCornerStyle.Sharp);
                if (parts == null || parts.Length != 1) continue;
                var part = parts[0];
                // An offset side is accepted only if its midpoint moved at least half the distance
                // the requested way along direction. This guards against the plane-dependent sign
                // of Curve.Offset.
                if (!((part.PointAtNormalizedLength(0.5) - wm) * direction * Math.Sign(distance)
                    > 0.5 * Math.Abs(distance))) continue;
                // Keep the source orientation.
                if ((part.PointAtStart - curve.PointAtStart).Length >
                    (part.PointAtEnd - curve.PointAtStart).Length) part.Reverse();
                return part;
            }
            return null;
        }

        // ══ Rib composition and hole cutting ═════════════════════════════════════════════

        /// <summary>
        /// Rebuilds a rib with its tabs: for a prismatic rib, the outer profile and the tab
        /// profiles are unioned as curves and extruded with the holes; otherwise, or when that
        /// misses the expected volume, the tab solids are Boolean-unioned with the rib.
        /// Returns null with a reason when the result's volume is not as expected.
        /// </summary>
        private static Brep UnionRib(RibInfo rib, List<Tab> tabs, double tol, out string problem)
        {
            problem = null;
            // The expected added volume uses the tab profile area. The extra half-thickness of the
            // rib profile lies inside the rib, so it adds no volume.
            double uniteCells = tabs.Sum(t => Math.Abs(PlateGeometry.Area(t.TabProfile))) * rib.Thickness;
            double volume = rib.Volume + uniteCells;
            if (rib.Prismatic && rib.Outer.Count == 1)
            {
                var unite = Curve.CreateBooleanUnion(rib.Outer.Concat(tabs.Select(t => t.RibProfile)), tol);
                if (unite != null && unite.Length == 1)
                {
                    var profile = new List<Curve> { unite[0] };
                    profile.AddRange(rib.Holes);
                    var cut = PlateGeometry.ExtrudeSymmetric(profile, rib.Thickness, tol);
                    // The curve-union result is accepted only within 0.1 % of the expected volume.
                    // Otherwise the Boolean solid union below is tried.
                    if (cut.Count == 1 && Math.Abs(PlateGeometry.Volume(cut[0]) - volume) <= 0.001 * volume)
                        return cut[0];
                }
            }

            var cutters = new List<Brep> { rib.Brep };
            foreach (var tab in tabs)
                cutters.AddRange(PlateGeometry.ExtrudeSymmetric(new[] { tab.RibProfile }, rib.Thickness, tol));
            var results = Brep.CreateBooleanUnion(cutters, tol);
            if (results == null || results.Length != 1)
            {
                problem = $"Boolean union ra {results?.Length ?? 0} khối";
                return null;
            }
            double actual = PlateGeometry.Volume(results[0]);
            // The solid Boolean is allowed 0.2 %, looser than the curve path's 0.1 %.
            if (Math.Abs(actual - volume) > 0.002 * volume)
            {
                problem = FormattableString.Invariant($"thể tích sau khi gắn {actual:0} ≠ dự kiến {volume:0}");
                return null;
            }
            return results[0];
        }

        /// <summary>
        /// Cuts the slots out of the panel: all cutters in one Boolean difference first, then one
        /// cutter at a time. Returns null with a reason when the removed volume is not as expected;
        /// a non-null <paramref name="problem"/> beside a result is a note.
        /// </summary>
        private static Brep CutPanel(PanelInfo panel, List<Brep> cutters, double expectedRemoval,
            double tol, out string problem)
        {
            problem = null;

            var all = Brep.CreateBooleanDifference(new[] { panel.Brep }, cutters, tol);
            var whole = Sanity(all, panel, expectedRemoval, tol, out string note);
            if (whole != null)
            {
                problem = note;
                return whole;
            }

            var solid = panel.Brep;
            int missed = 0;
            foreach (var holeSolid in cutters)
            {
                var step = Brep.CreateBooleanDifference(solid, holeSolid, tol);
                if (step == null || step.Length < 1) { missed++; continue; }
                // When a difference splits the panel, only the largest piece is carried on to the
                // next cutter.
                solid = step.OrderByDescending(PlateGeometry.Volume).First();
            }

            double removed = panel.Volume - PlateGeometry.Volume(solid);
            // Removed volume must be within 5 % (plus tol) of expected and no cutter may have
            // failed. One failed cutter rejects the whole panel.
            if (missed == 0 && Math.Abs(removed - expectedRemoval) <= 0.05 * expectedRemoval + tol)
                return solid;
            problem = FormattableString.Invariant($"{missed}/{cutters.Count} lỗ Boolean thất bại, thể tích mất {removed:0} ≠ dự kiến {expectedRemoval:0}");
            return null;
        }

        /// <summary>The largest of a Boolean's results, or null when it did not remove the expected volume.</summary>
        private static Brep Sanity(Brep[] results, PanelInfo panel, double expectedRemoval,
            double tol, out string note)
        {
            note = null;
            if (results == null || results.Length == 0) return null;
            var biggest = results.OrderByDescending(PlateGeometry.Volume).First();
            // Removal counts every piece, so a split panel still matches the expected volume. Only
            // the largest piece is returned, with a note.
            double removed = panel.Volume - results.Sum(PlateGeometry.Volume);
            if (Math.Abs(removed - expectedRemoval) > 0.05 * expectedRemoval + tol) return null;
            if (results.Length > 1) note = $"lỗ cắt đứt panel thành {results.Length} mảnh; trả mảnh lớn nhất";
            return biggest;
        }
    }
}
