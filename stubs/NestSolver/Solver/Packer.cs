// Stand-in for the nesting core: bottom-left packing of the parts' bounding rectangles (grown by half the kerf
// on each side, kept `spacing` apart and inside the margins), over the allowed rotations, opening sheets as needed.
using System.Diagnostics;
using System.Globalization;

namespace NestSolver.Solver
{
    public static class Packer
    {
        private const double Eps = 1e-9;

        private sealed class Orientation
        {
            public double Angle, MinX, MinY, W, H;   // W, H: footprint (bounding rectangle + kerf)
        }

        private sealed class Part
        {
            public int Index;
            public string Id;
            public int Quantity;
            public double Area;
            public List<Orientation> Orientations = new List<Orientation>();
        }

        private sealed class Rect
        {
            public double X1, Y1, X2, Y2;
        }

        public static NestResponse Run(NestRequest q, Action<string> log)
        {
            var clock = Stopwatch.StartNew();
            var sheet = q.Sheet;
            if (sheet == null || !(double.IsFinite(sheet.Width) && sheet.Width > 0) || !(double.IsFinite(sheet.Height) && sheet.Height > 0)
                || !(double.IsFinite(sheet.Margin) && sheet.Margin >= 0))
                throw new NestSolverException("bad_sheet", "The sheet needs a positive width and height and a margin >= 0.");
            double m = sheet.Margin, usableW = sheet.Width - 2 * m, usableH = sheet.Height - 2 * m;
            if (usableW <= 0 || usableH <= 0)
                throw new NestSolverException("bad_sheet", string.Format(CultureInfo.InvariantCulture,
                    "The margins ({0:0.###} mm each side) leave no room on a {1:0.###} x {2:0.###} mm sheet.", m, sheet.Width, sheet.Height));
            if (!(q.Kerf >= 0) || !(q.Spacing >= 0))
                throw new NestSolverException("bad_request", "Kerf and spacing must be >= 0.");
            if (q.Parts == null || q.Parts.Count == 0)
                throw new NestSolverException("bad_request", "The request has no parts.");

            var issues = new List<ValidationIssue>();
            var parts = new List<Part>();
            for (int i = 0; i < q.Parts.Count; i++)
            {
                var pr = q.Parts[i];
                string id = IdOf(q, i);
                string problem = Check(pr.Outline, out string kind);
                if (problem != null)
                {
                    issues.Add(new ValidationIssue { Kind = kind, Detail = "part " + id + ": " + problem });
                    continue;
                }
                var part = new Part
                {
                    Index = i, Id = id, Quantity = Math.Max(1, pr.Quantity),
                    Area = Math.Max(0, Math.Abs(SignedArea(pr.Outline)) - (pr.Holes ?? new List<Ring>()).Sum(h => h == null ? 0 : Math.Abs(SignedArea(h)))),
                };
                foreach (double a in Angles(pr.Rotation ?? q.Rotation))
                {
                    var o = Orient(pr.Outline, a, q.Kerf);
                    // Angles giving the same footprint add nothing to a rectangle packing.
                    if (!part.Orientations.Any(p => Math.Abs(p.W - o.W) < Eps && Math.Abs(p.H - o.H) < Eps)) part.Orientations.Add(o);
                }
                if (!part.Orientations.Any(o => o.W <= usableW + Eps && o.H <= usableH + Eps))
                    throw new NestSolverException("part_too_large", string.Format(CultureInfo.InvariantCulture,
                        "Part {0} ({1:0.###} x {2:0.###} mm with kerf) does not fit the usable {3:0.###} x {4:0.###} mm at any allowed rotation.",
                        id, part.Orientations[0].W, part.Orientations[0].H, usableW, usableH));
                parts.Add(part);
            }
            log(string.Format(CultureInfo.InvariantCulture, "nestsolver stand-in: {0} part types, {1} copies, sheet {2:0.###} x {3:0.###} mm, margin {4:0.###}, kerf {5:0.###}, spacing {6:0.###}",
                parts.Count, parts.Sum(p => p.Quantity), sheet.Width, sheet.Height, m, q.Kerf, q.Spacing));
            if (q.HoleNesting) log("hole nesting: not done by this core (parts are packed by their bounding rectangles)");

            bool byX = q.RemnantAxis == "x";
            var sheets = new List<List<Rect>>();
            var placements = new List<PlacementResult>();
            // Largest footprints first; each copy goes to the first sheet that takes it, at its lowest-left point.
            foreach (var part in parts.OrderByDescending(p => p.Orientations.Max(o => o.W * o.H)).ThenBy(p => p.Index))
            {
                var fitting = part.Orientations.Where(o => o.W <= usableW + Eps && o.H <= usableH + Eps).ToList();
                for (int copy = 0; copy < part.Quantity; copy++)
                {
                    (int Sheet, Orientation O, double X, double Y)? spot = null;
                    for (int s = 0; s < sheets.Count && spot == null; s++)
                        spot = Find(sheets[s], fitting, sheet, q.Spacing, byX) is var (o, x, y) && o != null ? (s, o, x, y) : null;
                    if (spot == null)
                    {
                        sheets.Add(new List<Rect>());
                        var (o, x, y) = Find(sheets[sheets.Count - 1], fitting, sheet, q.Spacing, byX);
                        spot = (sheets.Count - 1, o, x, y);
                    }
                    var (si, or, px, py) = spot.Value;
                    sheets[si].Add(new Rect { X1 = px, Y1 = py, X2 = px + or.W, Y2 = py + or.H });
                    // The footprint's corner minus the rotated ring's lower-left, shifted in by half the kerf.
                    placements.Add(new PlacementResult
                    {
                        Sheet = si, Part = part.Id, Angle = or.Angle,
                        X = px + q.Kerf / 2 - or.MinX, Y = py + q.Kerf / 2 - or.MinY,
                    });
                    log(string.Format(CultureInfo.InvariantCulture, "bottom-left search: {0} copy {1} -> sheet {2} at {3:0.###}, {4:0.###}, {5:0.##} deg",
                        part.Id, copy + 1, si, px, py, or.Angle));
                }
            }

            bool valid = Verify(q, placements, sheets.Count, issues);
            double far = sheets.Count == 0 ? 0 : sheets[sheets.Count - 1].Max(r => byX ? r.X2 : r.Y2);
            double extent = byX ? sheet.Width : sheet.Height;
            var response = new NestResponse
            {
                Valid = valid,
                Complete = parts.Count == q.Parts.Count,
                Sheets = sheets.Count,
                Placements = placements,
                Issues = issues,
                // Full sheets, plus the used depth of the last sheet along the remnant axis.
                SheetEquivalents = sheets.Count == 0 ? 0 : sheets.Count - 1 + Math.Min(1, far / extent),
                Utilization = sheets.Count == 0 ? 0 : placements.Sum(p => parts.First(x => x.Id == p.Part).Area) / (sheets.Count * sheet.Width * sheet.Height),
                Seconds = clock.Elapsed.TotalSeconds,
            };
            log(string.Format(CultureInfo.InvariantCulture, "done: {0} sheets, utilization {1:0.#} %, {2}", response.Sheets, 100 * response.Utilization, valid ? "check passed" : "check FAILED"));
            return response;
        }

        /// <summary>Lowest-left free spot (lowest-left along the remnant axis) for any of the orientations, or o = null.</summary>
        private static (Orientation O, double X, double Y) Find(List<Rect> placed, List<Orientation> orientations, SheetRequest sheet, double spacing, bool byX)
        {
            double m = sheet.Margin;
            var xs = new[] { m }.Concat(placed.Select(r => r.X2 + spacing)).Distinct().ToList();
            var ys = new[] { m }.Concat(placed.Select(r => r.Y2 + spacing)).Distinct().ToList();
            (Orientation O, double X, double Y) best = (null, 0, 0);
            foreach (var o in orientations)
                foreach (double x in xs)
                    foreach (double y in ys)
                    {
                        if (x + o.W > sheet.Width - m + Eps || y + o.H > sheet.Height - m + Eps) continue;
                        if (best.O != null && (byX ? (x, y).CompareTo((best.X, best.Y)) : (y, x).CompareTo((best.Y, best.X))) >= 0) continue;
                        if (placed.Any(r => x < r.X2 + spacing - Eps && r.X1 < x + o.W + spacing - Eps && y < r.Y2 + spacing - Eps && r.Y1 < y + o.H + spacing - Eps)) continue;
                        best = (o, x, y);
                    }
            return best;
        }

        /// <summary>
        /// The layout's own check, from the placements as reported: each placed ring's bounding rectangle stays inside the
        /// margins less half the kerf, two of them on one sheet are at least kerf + spacing apart, and no part is placed
        /// more often than asked.
        /// </summary>
        private static bool Verify(NestRequest q, List<PlacementResult> placements, int sheetCount, List<ValidationIssue> issues)
        {
            int before = issues.Count;
            var s = q.Sheet;
            var boxes = new List<Rect>();
            foreach (var p in placements)
            {
                var pr = q.Parts[Enumerable.Range(0, q.Parts.Count).First(i => IdOf(q, i) == p.Part)];
                var o = Orient(pr.Outline, p.Angle, 0);
                var b = new Rect { X1 = p.X + o.MinX, Y1 = p.Y + o.MinY, X2 = p.X + o.MinX + o.W, Y2 = p.Y + o.MinY + o.H };
                boxes.Add(b);
                double h = q.Kerf / 2;
                if (p.Sheet < 0 || p.Sheet >= sheetCount || b.X1 < s.Margin + h - 1e-6 || b.Y1 < s.Margin + h - 1e-6
                    || b.X2 > s.Width - s.Margin - h + 1e-6 || b.Y2 > s.Height - s.Margin - h + 1e-6)
                    issues.Add(new ValidationIssue { Kind = "outside_sheet", Detail = "part " + p.Part + " on sheet " + p.Sheet });
            }
            double gap = q.Kerf + q.Spacing - 1e-6;
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    Rect a = boxes[i], b = boxes[j];
                    if (placements[i].Sheet == placements[j].Sheet
                        && a.X1 < b.X2 + gap && b.X1 < a.X2 + gap && a.Y1 < b.Y2 + gap && b.Y1 < a.Y2 + gap)
                        issues.Add(new ValidationIssue { Kind = "overlap", Detail = "parts " + placements[i].Part + " and " + placements[j].Part + " on sheet " + placements[i].Sheet });
                }
            foreach (var g in placements.GroupBy(p => p.Part))
                if (g.Count() > Math.Max(1, q.Parts[Enumerable.Range(0, q.Parts.Count).First(i => IdOf(q, i) == g.Key)].Quantity))
                    issues.Add(new ValidationIssue { Kind = "count", Detail = "part " + g.Key + " placed " + g.Count() + " times" });
            return issues.Count == before;
        }

        private static string IdOf(NestRequest q, int i) => q.Parts[i].Id ?? i.ToString(CultureInfo.InvariantCulture);

        private static Orientation Orient(Ring ring, double angle, double kerf)
        {
            double c = Math.Cos(angle * Math.PI / 180), s = Math.Sin(angle * Math.PI / 180);
            double x1 = double.MaxValue, x2 = double.MinValue, y1 = double.MaxValue, y2 = double.MinValue;
            foreach (var p in ring)
            {
                double x = c * p[0] - s * p[1], y = s * p[0] + c * p[1];
                x1 = Math.Min(x1, x); x2 = Math.Max(x2, x); y1 = Math.Min(y1, y); y2 = Math.Max(y2, y);
            }
            return new Orientation { Angle = angle, MinX = x1, MinY = y1, W = x2 - x1 + kerf, H = y2 - y1 + kerf };
        }

        /// <summary>'none' → 0; '90' → 0/90/180/270; 'free' → every 5°; 'step:S' → k·S; else a list of angles; nothing readable → 0.</summary>
        private static IEnumerable<double> Angles(string spec)
        {
            string t = (spec ?? "90").Trim().ToLowerInvariant();
            if (t.Length == 0 || t == "none") return new[] { 0.0 };
            if (t == "90") return new[] { 0.0, 90, 180, 270 };
            if (t == "free") return Enumerable.Range(0, 72).Select(k => k * 5.0);
            if (t.StartsWith("step:") && double.TryParse(t.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out double st) && st > 0)
                return Enumerable.Range(0, (int)Math.Ceiling(360 / st)).Select(k => k * st % 360);
            var list = new List<double>();
            foreach (string p in t.Split(','))
                if (double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double a)) list.Add((a % 360 + 360) % 360);
            return list.Count > 0 ? list : new List<double> { 0 };
        }

        /// <summary>Null when the ring is usable; else the problem, with its kind.</summary>
        private static string Check(Ring ring, out string kind)
        {
            kind = "invalid_outline";
            if (ring == null || ring.Count < 3) return "the outline has fewer than 3 points";
            if (ring.Any(p => p == null || p.Length < 2 || !double.IsFinite(p[0]) || !double.IsFinite(p[1]))) return "the outline has a point that is not a finite x, y";
            int n = ring.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    if (i == 0 && j == n - 1) continue;   // these two edges meet at point 0
                    if (Cross(ring[i], ring[(i + 1) % n], ring[j], ring[(j + 1) % n]))
                    {
                        kind = "self_intersection";
                        return string.Format(CultureInfo.InvariantCulture, "the outline crosses itself (edges {0} and {1})", i, j);
                    }
                }
            if (Math.Abs(SignedArea(ring)) < 1e-9) { kind = "zero_area"; return "the outline encloses no area"; }
            return null;
        }

        // Segments ab and cd touch or cross.
        private static bool Cross(double[] a, double[] b, double[] c, double[] d)
        {
            double d1 = Orient3(c, d, a), d2 = Orient3(c, d, b), d3 = Orient3(a, b, c), d4 = Orient3(a, b, d);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            return (d1 == 0 && On(c, d, a)) || (d2 == 0 && On(c, d, b)) || (d3 == 0 && On(a, b, c)) || (d4 == 0 && On(a, b, d));
        }

        private static double Orient3(double[] a, double[] b, double[] c) => (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);

        private static bool On(double[] a, double[] b, double[] p) =>
            Math.Min(a[0], b[0]) <= p[0] && p[0] <= Math.Max(a[0], b[0]) && Math.Min(a[1], b[1]) <= p[1] && p[1] <= Math.Max(a[1], b[1]);

        private static double SignedArea(Ring ring)
        {
            double sum = 0;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++) sum += ring[j][0] * ring[i][1] - ring[i][0] * ring[j][1];
            return sum / 2;
        }
    }
}
