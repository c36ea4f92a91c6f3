/*
 * Turns a grayscale raster into vector outlines, one set per brightness level. Pixels are clamped
 * and optionally inverted, and levels come from the given thresholds, a refined Otsu split or
 * histogram quantiles. The field is blurred once and framed, and marching squares extracts closed
 * iso-lines for each level. Each loop is then resampled, split at corners, straight runs and chunk
 * joints, and fitted with spline or line pieces, with contours fitted in parallel. Outer loops and
 * holes are paired into shapes, and totals and warnings are gathered. One Settings object per call
 * is shared read-only by every fitting routine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Static class whose only fields are constants; each Trace call allocates its own Settings,
    /// buffers and result.
    /// </summary>
    public static class ImageTraceEngine
    {
        /// <summary>
        /// Target arc-length spacing, in pixels, of resampled contour points. ResampleClosed
        /// adjusts it slightly so the samples divide each loop's length evenly.
        /// </summary>
        private const double SampleStep = 0.5;
        /// <summary>
        /// Sets the 0.5-pixel extra in CornerTrim and the fit weight Lambda, which is 0.5^4 / 0.5 =
        /// 0.125.
        /// </summary>
        private const double SmoothingLength = 0.5;
        /// <summary>
        /// A corner must turn at least 65% as much inside its narrow window as inside the doubled
        /// window; gentle curves keep gaining turn in the wider window and fail this test.
        /// </summary>
        private const double CornerConcentration = 0.65;
        /// <summary>
        /// A stretch of more than this many samples between breakpoints gets extra joints from
        /// AddChunkJoints.
        /// </summary>
        private const int ChunkMax = 4000;
        /// <summary>
        /// Target piece length for those joints; contours longer than this also fit their segments
        /// in parallel.
        /// </summary>
        private const int ChunkLen = 2000;

        /// <summary>
        /// Requires a row-major gray array of exactly width*height values, with both sides at least
        /// 2. Throws on null input, a size mismatch, overflow or cancellation.
        /// </summary>
        public static ImageTraceResult Trace(double[] gray, int width, int height, ImageTraceOptions options)
        {
            if (gray == null) throw new ArgumentNullException(nameof(gray));
            if (options == null) throw new ArgumentNullException(nameof(options));
            if (width < 2 || height < 2) throw new ArgumentException("Ảnh phải lớn hơn 1×1 pixel.");
            // checked makes an overflowing width*height throw OverflowException, so a wrapped
            // product can never match the array length by accident.
            if (gray.Length != checked(width * height)) throw new ArgumentException("Số pixel không khớp kích thước ảnh.");

            Stopwatch sw = Stopwatch.StartNew();
            ImageTraceResult result = new ImageTraceResult(width, height);

            Settings s = null;

            float[] field = new float[gray.Length];
            for (int i = 0; i < gray.Length; i++)
            {
                // NaN pixels count as full brightness 1 and all other values are clamped to [0,1].
                // Inversion happens here, so every later step sees a single polarity.
                double v = double.IsNaN(gray[i]) ? 1 : Math.Max(0, Math.Min(1, gray[i]));
                field[i] = (float)(options.Invert ? 1 - v : v);
            }

            // Levels come back in original brightness, sorted ascending, and always hold at least
            // one value.
            List<double> levels = ResolveLevels(field, options, result.Warnings);
            // The level count matters: with more than one level the default corner angle is 180
            // degrees, which switches corner handling off.
            s = Settings.From(options, levels.Count);

            // Blur runs once for all levels, then a one-pixel frame of value 1 is added. Every
            // level is clamped below 1 - 1/512, so frame cells are never below the level and each
            // iso-line closes inside the frame.
            float[] padded = Pad(s.Sigma > 1e-6 ? GaussianBlur(field, width, height, s.Sigma) : field, width, height, 1f);

            for (int lv = 0; lv < levels.Count; lv++)
            {
                // Cancellation is checked between levels; the parallel fit below also observes the
                // same token.
                options.Cancel.ThrowIfCancellationRequested();
                double brightness = levels[lv];
                // Converts the stored level back to field polarity. For example, level 0.3 with
                // Invert set is traced at 0.7, undoing the flip ResolveLevels applied.
                float f = (float)(options.Invert ? 1 - brightness : brightness);

                // The framed grid is two cells larger each way; the image height is passed
                // separately so points can be flipped into y-up coordinates.
                List<TraceVec[]> loops = MarchingSquares(padded, width + 2, height + 2, f, height);

                List<TraceVec[]> kept = new List<TraceVec[]>(loops.Count);
                List<double> areas = new List<double>(loops.Count);
                foreach (TraceVec[] loop in loops)
                {
                    // A positive signed area marks an outer boundary and a negative one a hole.
                    // The absolute value is compared with MinArea, so tiny holes are dropped as
                    // specks too.
                    double a = SignedArea(loop);
                    if (Math.Abs(a) < s.MinArea) { result.RemovedSpecks++; continue; }
                    kept.Add(loop);
                    areas.Add(a);
                }

                // kept, areas and contours share indices, which GroupShapes relies on when pairing
                // loops with fitted contours.
                TracedContour[] contours = new TracedContour[kept.Count];
                ParallelOptions par = new ParallelOptions { CancellationToken = options.Cancel };
                // Each iteration fits one loop and writes only its own array slot; the captured lv
                // and brightness are not modified while it runs.
                Parallel.For(0, kept.Count, par, i =>
                {
                    contours[i] = TraceLoop(kept[i], s);
                    contours[i].Area = areas[i];
                    contours[i].IsHole = areas[i] < 0;
                    contours[i].Level = brightness;
                    contours[i].LevelIndex = lv;
                });

                // Shapes accumulate level by level, so the result lists lower levels first.
                result.Shapes.AddRange(GroupShapes(contours, kept, lv, brightness, result.Warnings));
            }

            // Totals are summed over outer contours and holes of every shape.
            result.Levels.AddRange(levels);
            foreach (TracedShape sh in result.Shapes)
                foreach (TracedContour c in sh.AllContours())
                {
                    result.ContourCount++;
                    result.ControlPointCount += c.ControlPointCount;
                    result.CornerCount += c.Corners.Count;
                    result.MaxErrorPx = Math.Max(result.MaxErrorPx, c.MaxErrorPx);
                    if (!c.WithinTolerance) result.OutOfTolerance++;
                }
            if (result.OutOfTolerance > 0)
                result.Warnings.Add($"{result.OutOfTolerance} curve chưa đạt dung sai (chi tiết nhỏ hơn cỡ nhịp tối thiểu); tăng Smooth hoặc Tolerance.");

            result.Elapsed = sw.Elapsed;
            return result;
        }

        /// <summary>
        /// Explicit thresholds take priority. Otherwise one Otsu level is used when Levels is at
        /// most 1, or Levels quantiles capped at 64. Automatic values are measured on the possibly
        /// inverted field and flipped back. Auto mode always yields at least one level.
        /// </summary>
        private static List<double> ResolveLevels(float[] field, ImageTraceOptions options, List<string> warnings)
        {
            List<double> raw = new List<double>();
            if (options.Thresholds != null)
                foreach (double t in options.Thresholds)
                    if (t >= 0 && !double.IsNaN(t)) raw.Add(t);

            if (raw.Count == 0)
            {
                if (options.Levels <= 1)
                {
                    double t = Otsu(field, out bool uniform);
                    if (uniform) warnings.Add("Ảnh gần như một màu; dùng ngưỡng 0,5.");
                    raw.Add(options.Invert ? 1 - t : t);
                }
                else
                {
                    int k = Math.Min(64, options.Levels);
                    foreach (double q in Quantiles(field, k))
                        raw.Add(options.Invert ? 1 - q : q);
                }
            }

            for (int i = 0; i < raw.Count; i++)
                raw[i] = Clamp(raw[i], 1.0 / 512, 1 - 1.0 / 512);
            raw.Sort();
            // Walking backwards lets RemoveAt proceed without skipping entries; of two values
            // within 1e-6, the lower one stays.
            for (int i = raw.Count - 1; i > 0; i--)
                if (raw[i] - raw[i - 1] < 1e-6) raw.RemoveAt(i);
            return raw;
        }

        /// <summary>
        /// Otsu split on a 256-bin histogram, then refined by intermeans iteration. Reports uniform
        /// and returns 0.5 when no split separates two non-empty classes with different means.
        /// </summary>
        private static double Otsu(float[] field, out bool uniform)
        {
            double[] hist = new double[256];
            foreach (float v in field)
                hist[Math.Min(255, (int)(v * 256f))]++;
            double total = field.Length;
            double sumAll = 0;
            for (int i = 0; i < 256; i++) sumAll += i * hist[i];
            double[] scores = new double[255];
            double w0 = 0, sum0 = 0, max = 0;
            for (int t = 0; t < 255; t++)
            {
                w0 += hist[t];
                sum0 += t * hist[t];
                double w1 = total - w0;
                if (w0 <= 0 || w1 <= 0) continue;
                double m0 = sum0 / w0, m1 = (sumAll - sum0) / w1;
                // Between-class variance without normalisation; only its maximum is used, so the
                // scale does not matter.
                scores[t] = w0 * w1 * (m0 - m1) * (m0 - m1);
                if (scores[t] > max) max = scores[t];
            }
            uniform = max <= 0;
            if (uniform) return 0.5;

            int first = -1, last = -1;
            for (int t = 0; t < 255; t++)
                if (scores[t] >= max * (1 - 1e-9)) { if (first < 0) first = t; last = t; }
            // Bin t holds values below (t+1)/256, so the cut after the midpoint sits there. For
            // example, plateau bins 99..101 give (100+1)/256 ≈ 0.395.
            double threshold = (0.5 * (first + last) + 1) / 256.0;

            // Intermeans refinement: the threshold moves to the average of the two class means,
            // measured at bin centres, until it moves less than 1e-6, a class empties, or 32
            // rounds pass.
            for (int it = 0; it < 32; it++)
            {
                double h0 = 0, s0 = 0, h1 = 0, s1 = 0;
                for (int v = 0; v < 256; v++)
                {
                    double b = (v + 0.5) / 256.0;
                    if (b < threshold) { h0 += hist[v]; s0 += hist[v] * b; }
                    else { h1 += hist[v]; s1 += hist[v] * b; }
                }
                if (h0 <= 0 || h1 <= 0) break;
                double t2 = 0.5 * (s0 / h0 + s1 / h1);
                if (Math.Abs(t2 - threshold) < 1e-6) break;
                threshold = t2;
            }
            return threshold;
        }

        /// <summary>
        /// Yields count thresholds at cumulative fractions k/(count+1) of a 1024-bin histogram;
        /// count 3 gives the 25%, 50% and 75% points. Each value is the centre of the bin where the
        /// running total reaches the target. bin only advances, so the output never decreases, and
        /// repeats are removed by ResolveLevels.
        /// </summary>
        private static IEnumerable<double> Quantiles(float[] field, int count)
        {
            const int bins = 1024;
            double[] hist = new double[bins];
            foreach (float v in field)
                hist[Math.Min(bins - 1, (int)(v * bins))]++;
            double total = field.Length;
            double acc = 0;
            int bin = 0;
            for (int k = 1; k <= count; k++)
            {
                double target = total * k / (count + 1.0);
                while (bin < bins - 1 && acc + hist[bin] < target) acc += hist[bin++];
                yield return (bin + 0.5) / bins;
            }
        }

        /// <summary>
        /// Separable Gaussian with radius ceil(3σ), at least 1; σ = 1 gives 7 taps. The kernel is
        /// normalised to sum 1, and edges clamp to the nearest pixel so borders keep their
        /// brightness. Rows go into tmp and columns into dst, and each parallel iteration writes
        /// only its own row.
        /// </summary>
        private static float[] GaussianBlur(float[] src, int w, int h, double sigma)
        {
            int r = Math.Max(1, (int)Math.Ceiling(3 * sigma));
            float[] kernel = new float[2 * r + 1];
            double norm = 0;
            for (int i = -r; i <= r; i++)
                norm += kernel[i + r] = (float)Math.Exp(-0.5 * i * i / (sigma * sigma));
            for (int i = 0; i < kernel.Length; i++) kernel[i] = (float)(kernel[i] / norm);

            float[] tmp = new float[src.Length];
            float[] dst = new float[src.Length];
            Parallel.For(0, h, y =>
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    float acc = 0;
                    for (int i = -r; i <= r; i++)
                        acc += kernel[i + r] * src[row + ClampIndex(x + i, w)];
                    tmp[row + x] = acc;
                }
            });
            // The column pass starts only after Parallel.For has finished every row of tmp.
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float acc = 0;
                    for (int i = -r; i <= r; i++)
                        acc += kernel[i + r] * tmp[ClampIndex(y + i, h) * w + x];
                    dst[y * w + x] = acc;
                }
            });
            return dst;
        }

        /// <summary>
        /// Returns a (w+2)×(h+2) copy with the image at offset (1,1), surrounded by background.
        /// </summary>
        private static float[] Pad(float[] src, int w, int h, float background)
        {
            int pw = w + 2, ph = h + 2;
            float[] p = new float[pw * ph];
            for (int i = 0; i < p.Length; i++) p[i] = background;
            for (int y = 0; y < h; y++)
                Array.Copy(src, y * w, p, (y + 1) * pw + 1, w);
            return p;
        }

        /// <summary>
        /// Builds a link map between crossing edges, then walks it into closed polylines. An edge
        /// id is vertexIndex*2, plus 1 for the edge going down to the next row and 0 for the edge
        /// to the right. Neighbouring cells produce the same id for a shared edge, so their links
        /// chain into one path. Points are returned in image coordinates with y flipped.
        /// </summary>
        private static List<TraceVec[]> MarchingSquares(float[] f, int w, int h, float level, int imageHeight)
        {
            Dictionary<int, int> next = new Dictionary<int, int>();
            List<int> starts = new List<int>();
            int[] edges = new int[4];
            bool[] starts4 = new bool[4];

            TraceVec EdgePoint(int id)
            {
                // The low bit picks the edge direction, and the rest is the index of the edge's
                // first vertex in the framed grid.
                int axis = id >> 1;
                int x = axis % w;
                int y = axis / w;
                float v0 = f[axis];
                float v1 = (id & 1) == 0 ? f[axis + 1] : f[axis + w];
                // Crossing edges always join a below-level vertex to one that is not below, so v1
                // ≠ v0; the clamp only absorbs rounding.
                double t = Clamp((level - v0) / (v1 - v0), 0, 1);
                // Subtracting 0.5 undoes the one-cell frame and places pixel centres at
                // half-integers, so framed vertex x = 1 maps to 0.5.
                double px = (id & 1) == 0 ? x + t - 0.5 : x - 0.5;
                double py = (id & 1) == 0 ? y - 0.5 : y + t - 0.5;
                return new TraceVec(px, imageHeight - py);
            }

            for (int cy = 0; cy < h - 1; cy++)
                for (int cx = 0; cx < w - 1; cx++)
                {
                    float v00 = f[cy * w + cx], v10 = f[cy * w + cx + 1];
                    float v11 = f[(cy + 1) * w + cx + 1], v01 = f[(cy + 1) * w + cx];
                    bool b00 = v00 < level, b10 = v10 < level, b11 = v11 < level, b01 = v01 < level;
                    // A cell whose four corners are all below, or all at or above, the level has
                    // no crossing.
                    if (b00 == b10 && b10 == b11 && b11 == b01) continue;

                    int count = 0;
                    // Visits the cell's edges around the loop 00→10→11→01→00 and records each edge
                    // whose endpoints differ, with a flag marking that the walk leaves a
                    // below-level corner there.
                    void Cross(bool from, bool to, int edge)
                    {
                        if (from == to) return;
                        edges[count] = edge;
                        starts4[count] = from;
                        count++;
                    }
                    // The bottom edge of this cell is the horizontal edge of the vertex one row
                    // down, and the right edge is the vertical edge of the next vertex; this is
                    // what makes ids match across cells.
                    Cross(b00, b10, (cy * w + cx) * 2);
                    Cross(b10, b11, (cy * w + cx + 1) * 2 + 1);
                    Cross(b11, b01, ((cy + 1) * w + cx) * 2);
                    Cross(b01, b00, (cy * w + cx) * 2 + 1);

                    // Two crossings: exactly one leaves a below-level corner, so it is the entry
                    // and the other is the exit.
                    if (count == 2)
                    {
                        int a = starts4[0] ? 0 : 1;
                        next[edges[a]] = edges[1 - a];
                        starts.Add(edges[a]);
                    }
                    else
                    {
                        // Saddle cell with four crossings. The average of the corners decides
                        // whether the centre counts as below the level. Each entry is then linked
                        // to the next crossing in walk order, or to the previous one, which keeps
                        // the two paths from crossing.
                        bool interiorLight = (v00 + v10 + v11 + v01) * 0.25f < level;
                        for (int i = 0; i < 4; i++)
                            if (starts4[i])
                            {
                                int match = interiorLight ? (i + 1) & 3 : (i + 3) & 3;
                                next[edges[i]] = edges[match];
                                starts.Add(edges[i]);
                            }
                    }
                }

            List<TraceVec[]> loops = new List<TraceVec[]>();
            List<TraceVec> buffer = new List<TraceVec>();
            // Remove consumes each link as it is walked, so every edge appears in exactly one
            // loop, and starts already consumed are skipped.
            foreach (int s0 in starts)
            {
                if (!next.ContainsKey(s0)) continue;
                buffer.Clear();
                int s = s0;
                while (next.Remove(s, out int succ))
                {
                    TraceVec p = EdgePoint(s);
                    // Points within 1e-9 of the previous one are merged, which happens when
                    // interpolation lands on a shared vertex.
                    if (buffer.Count == 0 || (p - buffer[buffer.Count - 1]).Length > 1e-9)
                        buffer.Add(p);
                    s = succ;
                    if (s == s0) break;
                }
                if (buffer.Count > 1 && (buffer[0] - buffer[buffer.Count - 1]).Length <= 1e-9)
                    buffer.RemoveAt(buffer.Count - 1);
                // Loops with fewer than three distinct points have no area and are dropped.
                if (buffer.Count < 3) continue;

                TraceVec[] loop = buffer.ToArray();
                // Reversing fixes the orientation whose SignedArea sign Trace reads as outer
                // versus hole.
                Array.Reverse(loop);
                loops.Add(loop);
            }
            return loops;
        }

        /// <summary>
        /// Fits one closed loop. It resamples, finds corners, undoes blur shrink, finds straight
        /// runs, then fits with and without the runs and keeps the cheaper result. It also records
        /// corners, error, control-point count and the sample points used.
        /// </summary>
        private static TracedContour TraceLoop(TraceVec[] loop, Settings s)
        {
            Stopwatch sw = Stopwatch.StartNew();

            TraceVec[] p = ResampleClosed(loop, SampleStep, out double ds);

            TracedContour result = new TracedContour();

            // Corner trim and side-window lengths converted to sample counts. For example, σ = 1
            // and ds = 0.5 give CornerTrim 2.5 → kTrim 5 and CornerScale 3 → kSide 6.
            int kTrim = Math.Max(1, (int)Math.Ceiling(s.CornerTrim / ds));
            int kSide = Math.Max(2, (int)Math.Round(s.CornerScale / ds));

            // Corners are found before shrink correction. UndoBlurShrink leaves 3*kTrim+2*kSide
            // samples around each corner untouched (27 in the example), so the indices stay
            // meaningful.
            List<int> corners = DetectCorners(p, ds, s.CornerScale, s.CornerRad);

            if (s.Sigma > 1e-6)
                p = UndoBlurShrink(p, ds, s.Sigma, corners, 3 * kTrim + 2 * kSide);

            List<Run> runs = DetectRuns(p, ds, s);

            // Each call gets its own copy of the corner list, because FitContour rewrites the list
            // it is given.
            List<Segment> segments = FitContour(p, new List<int>(corners), runs, kTrim, kSide, s);
            if (runs.Count > 0)
            {
                List<Segment> bare = FitContour(p, new List<int>(corners), new List<Run>(), kTrim, kSide, s);
                // Runs are dropped when fitting without them costs at most 75% as much. For
                // example, a run fit scoring 40 loses to a bare fit scoring 30 or less.
                if (Score(bare) <= 0.75 * Score(segments)) segments = bare;
            }

            double maxErr = 0;
            bool within = true;
            int controls = 0;
            foreach (Segment seg in segments)
            {
                if (seg.A != null && seg.A.IsCorner) result.Corners.Add(seg.A.Pos);
                result.Corners.AddRange(seg.Splits);
                foreach (TraceSpline piece in seg.Pieces)
                {
                    result.Pieces.Add(piece);
                    maxErr = Math.Max(maxErr, piece.MaxErrorPx);
                    within &= piece.WithinTolerance;
                    // An open piece shares its end point with the next piece, so that point is
                    // counted once; a periodic piece has no shared point.
                    controls += piece.Periodic ? piece.ControlPoints.Count : piece.ControlPoints.Count - 1;
                }
            }

            result.MaxErrorPx = maxErr;
            result.WithinTolerance = within;
            result.ControlPointCount = controls;
            result.SamplePoints = p;
            result.Elapsed = sw.Elapsed;
            return result;
        }

        /// <summary>
        /// Cost equals the control-point count, counted as in TraceLoop, plus 1000 for each piece
        /// out of tolerance, so any tolerance failure outweighs almost any saving in points.
        /// </summary>
        private static int Score(List<Segment> segments)
        {
            int cost = 0;
            foreach (Segment seg in segments)
                foreach (TraceSpline piece in seg.Pieces)
                {
                    cost += piece.Periodic ? piece.ControlPoints.Count : piece.ControlPoints.Count - 1;
                    if (!piece.WithinTolerance) cost += 1000;
                }
            return cost;
        }

        /// <summary>
        /// Runs up to four rounds of refine corners, build segments, fit, and retreat failing
        /// corners. After each round it keeps only the corners the fitted curve really turns at. It
        /// mutates the corners list and returns the last round's segments.
        /// </summary>
        private static List<Segment> FitContour(TraceVec[] p, List<int> corners, List<Run> runs,
            int kTrim, int kSide, Settings s)
        {
            List<Segment> segments = null;
            for (int round = 0; round < 4; round++)
            {
                s.Cancel.ThrowIfCancellationRequested();

                // Moves the indices in corners in place and returns matching refined positions.
                List<TraceVec> cornerPos = RefineCorners(p, corners, kTrim, kSide, s.CornerScale);
                segments = BuildSegments(p, corners, cornerPos, runs, kTrim, kSide);

                // Fitting runs in parallel only for several segments on a long contour. Each
                // FitSegment call writes only its own segment's Pieces and Splits.
                if (segments.Count > 1 && p.Length > ChunkLen)
                    Parallel.ForEach(segments, new ParallelOptions { CancellationToken = s.Cancel },
                        seg => { seg.Pieces = FitSegment(p, seg, s); });
                else
                    foreach (Segment seg in segments) seg.Pieces = FitSegment(p, seg, s);

                RetreatCorners(p, segments, s);

                // Without corners the segments do not depend on corner choice, so one round
                // suffices.
                if (corners.Count == 0) break;
                List<int> next = new List<int>();
                for (int i = 0; i < segments.Count; i++)
                {
                    Segment seg = segments[i];
                    if (seg.A == null || !seg.A.IsCorner) continue;
                    // Compares the previous segment's end tangent with this segment's start
                    // tangent. For example, with a 20° corner angle, a corner where the fit turns
                    // under 10° is dropped and the loop refits without it.
                    TraceVec dIn = segments[(i - 1 + segments.Count) % segments.Count].Last.EndTangent();
                    if (Angle(dIn, seg.First.StartTangent()) >= 0.5 * s.CornerRad)
                        next.Add(seg.A.Index);
                }
                // next only contains current corners, so an equal count means none were dropped
                // and the result is stable.
                if (next.Count == corners.Count) break;
                next.Sort();
                corners.Clear();
                corners.AddRange(next);
            }
            return segments;
        }

        /// <summary>
        /// For each segment with a piece out of tolerance, its corner breakpoints fall back to
        /// their sample point and their trim is halved (6→3, minimum 1). Then every segment
        /// touching a moved breakpoint is refitted, including neighbours that already passed.
        /// </summary>
        private static void RetreatCorners(TraceVec[] p, List<Segment> segments, Settings s)
        {
            int n = segments.Count;
            // With a null A there is one whole-loop segment and no breakpoints to move.
            if (n == 0 || segments[0].A == null) return;

            HashSet<Breakpoint> moved = new HashSet<Breakpoint>();
            for (int i = 0; i < n; i++)
            {
                Segment seg = segments[i];
                if (seg.Pieces.TrueForAll(pc => pc.WithinTolerance)) continue;
                foreach (Breakpoint c in new[] { seg.A, seg.B })
                {
                    // The set makes a corner shared by two failing segments move only once.
                    if (!c.IsCorner || moved.Contains(c)) continue;
                    c.Pos = p[c.Index];
                    c.Trim = Math.Max(1, c.Trim / 2);
                    moved.Add(c);
                }
            }
            if (moved.Count == 0) return;

            foreach (Segment seg in segments)
            {
                if (!moved.Contains(seg.A) && !moved.Contains(seg.B)) continue;
                // Splits are cleared because FitSegment appends new ones while refitting.
                seg.Splits.Clear();
                seg.Pieces = FitSegment(p, seg, s);
            }
        }

        /// <summary>
        /// Blur pulls curved iso-lines toward the inside of the curve. This step estimates
        /// curvature κ from the turn angle over ±w samples, box-averages it, and shifts each point
        /// along its normal by g = sign(κ)(√(1/κ²+σ²) − 1/κ). For example, σ = 1 and κ = 0.5 give
        /// √5 − 2 ≈ 0.236 px. Points inside the corner guard are left unchanged.
        /// </summary>
        private static TraceVec[] UndoBlurShrink(TraceVec[] p, double ds, double sigma,
            List<int> corners, int guard)
        {
            int n = p.Length;
            int w = Math.Max(2, (int)Math.Round(Math.Max(1, sigma) / ds));
            // Loops shorter than four windows are returned unchanged.
            if (n < 4 * w) return p;

            bool[] keep = new bool[n];
            foreach (int c in corners)
                for (int i = -guard; i <= guard; i++)
                    keep[Mod(c + i, n)] = true;

            double[] turn = new double[n];
            for (int i = 0; i < n; i++)
            {
                TraceVec a = p[i] - p[Mod(i - w, n)];
                TraceVec b = p[Mod(i + w, n)] - p[i];
                // Signed turn per unit length, i.e. a curvature estimate; the window spans w
                // samples of spacing ds.
                turn[i] = Math.Atan2(a.Cross(b), a.Dot(b)) / (w * ds);
            }
            double[] mean = new double[n];
            for (int i = 0; i < n; i++)
            {
                double acc = 0;
                for (int j = -w; j <= w; j++) acc += turn[Mod(i + j, n)];
                mean[i] = acc / (2 * w + 1);
            }
            TraceVec[] q = new TraceVec[n];
            for (int i = 0; i < n; i++)
            {
                if (keep[i]) { q[i] = p[i]; continue; }
                double k = mean[i];
                double a = Math.Abs(k);
                // Near zero curvature the square-root form cancels badly, so its limit 0.5σ²κ is
                // used instead.
                double g = a < 1e-9 ? 0.5 * sigma * sigma * k
                    : Math.Sign(k) * (Math.Sqrt(1.0 / (a * a) + sigma * sigma) - 1.0 / a);
                TraceVec e = p[Mod(i + 1, n)] - p[Mod(i - 1, n)];
                double len = e.Length;
                if (len < 1e-12) { q[i] = p[i]; continue; }
                TraceVec normal = new TraceVec(-e.Y / len, e.X / len);
                q[i] = p[i] - g * normal;
            }
            return q;
        }

        /// <summary>
        /// Finds straight stretches that fit within half the tolerance over at least max(10, 4σ+6)
        /// px. Each sample is first classed by a line fit over ±w samples. Each stretch of such
        /// samples is then trimmed, regrown point by point, and refitted. Runs that are too short,
        /// too far off the line or too curved are rejected. Returned runs start in [0,n) and may
        /// end past n.
        /// </summary>
        private static List<Run> DetectRuns(TraceVec[] p, double ds, Settings s)
        {
            List<Run> runs = new List<Run>();
            int n = p.Length;
            double C = 0.5 * s.Tol;
            double minLen = Math.Max(10, 4 * s.Sigma + 6);
            int w = Math.Max(3, (int)Math.Round(0.5 * minLen / ds));
            if (n < 4 * w + 4) return runs;

            bool[] isLine = new bool[n];
            int nLine = 0;
            for (int i = 0; i < n; i++)
            {
                FitLine(p, i - w, i + w, out TraceVec c, out TraceVec d);
                isLine[i] = MaxDeviation(p, i - w, i + w, c, d) <= C;
                if (isLine[i]) nLine++;
            }
            // With no straight samples, or only straight ones, there is no stretch boundary to
            // start from, so nothing is reported.
            if (nLine == 0 || nLine == n) return runs;

            // Moves to the first sample of a straight stretch; this always ends because both kinds
            // of samples exist.
            int start = 0;
            while (!isLine[start] || isLine[(start - 1 + n) % n]) start++;

            for (int n0 = 0; n0 < n;)
            {
                int i = start + n0;
                if (!isLine[i % n]) { n0++; continue; }

                // Extends the stretch through straight samples without passing one full lap from
                // start.
                int end = i;
                while (isLine[(end + 1) % n] && end + 1 < start + n) end++;
                n0 = end - start + 1;

                int lo = i + w / 2, hi = end - w / 2;
                // Very short stretches use a fixed 5-sample window at their middle instead of the
                // trimmed core.
                if (hi - lo < 4) { lo = (i + end) / 2 - 2; hi = lo + 4; }
                FitLine(p, lo, hi, out TraceVec c0, out TraceVec d0);
                if (MaxDeviation(p, lo, hi, c0, d0) > C) continue;

                double eps = 0.25 * C;
                // Three rounds, each growing the ends while neighbours stay within eps (a quarter
                // of C) of the line, trimming off-line ends while more than w samples remain, and
                // refitting.
                for (int grow = 0; grow < 3; grow++)
                {
                    while (lo > i - w && Math.Abs(d0.Cross(p[Mod(lo - 1, n)] - c0)) <= eps) lo--;
                    while (hi < end + w && Math.Abs(d0.Cross(p[Mod(hi + 1, n)] - c0)) <= eps) hi++;
                    while (hi - lo > w && Math.Abs(d0.Cross(p[Mod(lo, n)] - c0)) > eps) lo++;
                    while (hi - lo > w && Math.Abs(d0.Cross(p[Mod(hi, n)] - c0)) > eps) hi--;
                    FitLine(p, lo, hi, out c0, out d0);
                }
                if ((hi - lo) * ds < minLen) continue;
                // Sagitta rejects shallow arcs whose spread stays under C but which bow
                // measurably.
                if (MaxDeviation(p, lo, hi, c0, d0) > C || Sagitta(p, lo, hi, c0, d0) > eps) continue;

                // Orients the direction from lo toward hi along the traversal.
                if (d0.Dot(p[Mod(hi, n)] - p[Mod(lo, n)]) < 0) d0 = -1 * d0;
                runs.Add(new Run(lo, hi, c0, d0));
            }

            // Where a run touches or overlaps the next one, including the wrap from last to first,
            // both are cut back to leave the midpoint sample between them.
            for (int k = 0; k < runs.Count && runs.Count > 1; k++)
            {
                Run a = runs[k], b = runs[(k + 1) % runs.Count];
                int bStart = b.Start + (k + 1 == runs.Count ? n : 0);
                if (a.End >= bStart - 1)
                {
                    int mid = (a.End + bStart) / 2;
                    runs[k] = new Run(a.Start, mid - 1, a.C, a.D);
                    int bStartMod = mid + 1 - (k + 1 == runs.Count ? n : 0);
                    runs[(k + 1) % runs.Count] = new Run(bStartMod, b.End, b.C, b.D);
                }
            }
            // Normalises starts into [0,n) and drops runs that splitting left shorter than minLen.
            for (int k = runs.Count - 1; k >= 0; k--)
            {
                Run run = runs[k];
                int lo = Mod(run.Start, n);
                if ((run.End - run.Start) * ds < minLen) { runs.RemoveAt(k); continue; }
                runs[k] = new Run(lo, lo + (run.End - run.Start), run.C, run.D);
            }
            return runs;
        }

        /// <summary>
        /// Fits v = a0 + a1u + a2u² by least squares in the line's frame (u along d, v across),
        /// solving for a2 with Cramer's rule. It returns the bow over half the span, |a2|·half².
        /// For example, a2 = 0.01 over a 20 px span gives 1.0 px; a singular system returns 0.
        /// </summary>
        private static double Sagitta(TraceVec[] p, int from, int to, TraceVec c, TraceVec d)
        {
            double n = 0, su = 0, su2 = 0, su3 = 0, su4 = 0, sv = 0, suv = 0, su2v = 0;
            double min = double.MaxValue, max = double.MinValue;
            for (int i = from; i <= to; i++)
            {
                TraceVec r = p[Mod(i, p.Length)] - c;
                double u = r.Dot(d), v = d.Cross(r);
                double u2 = u * u;
                n++; su += u; su2 += u2; su3 += u2 * u; su4 += u2 * u2;
                sv += v; suv += u * v; su2v += u2 * v;
                if (u < min) min = u;
                if (u > max) max = u;
            }
            double det = n * (su2 * su4 - su3 * su3) - su * (su * su4 - su3 * su2) + su2 * (su * su3 - su2 * su2);
            if (Math.Abs(det) < 1e-300) return 0;
            double a2 = (n * (su2 * su2v - suv * su3) - su * (su * su2v - suv * su2) + sv * (su * su3 - su2 * su2)) / det;
            double half = 0.5 * (max - min);
            return Math.Abs(a2) * half * half;
        }

        /// <summary>
        /// Largest perpendicular distance to the line through c along d, which assumes d has unit
        /// length; indices wrap.
        /// </summary>
        private static double MaxDeviation(TraceVec[] p, int from, int to, TraceVec c, TraceVec d)
        {
            double max = 0;
            for (int i = from; i <= to; i++)
                max = Math.Max(max, Math.Abs(d.Cross(p[Mod(i, p.Length)] - c)));
            return max;
        }

        /// <summary>
        /// Makes corner breakpoints, then line breakpoints at run ends. A run end within w =
        /// kTrim+kSide samples of a corner reuses the corner; a run with a corner well inside it,
        /// or with the same corner at both ends, is skipped. Chunk joints are added, then
        /// everything is sorted, merged and paired into consecutive segments around the loop.
        /// </summary>
        private static List<Segment> BuildSegments(TraceVec[] p, List<int> corners, List<TraceVec> cornerPos,
            List<Run> runs, int kTrim, int kSide)
        {
            int n = p.Length;
            int w = kTrim + kSide;
            List<Breakpoint> bps = new List<Breakpoint>();
            for (int i = 0; i < corners.Count; i++)
                bps.Add(new Breakpoint { Index = corners[i], Pos = cornerPos[i], IsCorner = true, Trim = TrimAt(p, corners[i], kTrim, kSide) });

            foreach (Run run in runs)
            {
                int len = run.End - run.Start;
                Breakpoint atStart = null, atEnd = null;
                bool overlapsCorner = false;
                foreach (Breakpoint bp in bps)
                {
                    if (!bp.IsCorner) continue;
                    int d = Mod(bp.Index - run.Start, n);
                    // d is the corner's offset from the run start, measured forward around the
                    // loop.
                    if (d <= len && d > w && len - d > w) { overlapsCorner = true; break; }
                    if (d <= w || n - d <= w) atStart = bp;
                    else if (Math.Abs(d - len) <= w) atEnd = bp;
                }
                if (overlapsCorner) continue;
                if (atStart != null && ReferenceEquals(atStart, atEnd)) continue;

                if (atStart == null)
                    atStart = new Breakpoint { Index = run.Start % n, Pos = run.Project(p[run.Start % n]), Dir = run.D };
                if (atEnd == null)
                    atEnd = new Breakpoint { Index = run.End % n, Pos = run.Project(p[run.End % n]), Dir = run.D };

                if (!atStart.IsCorner) bps.Add(atStart);
                if (!atEnd.IsCorner) bps.Add(atEnd);
                // LineTo marks that the stretch from atStart to atEnd becomes a straight line
                // segment.
                atStart.LineTo = atEnd;
            }

            AddChunkJoints(p, bps, kSide);

            List<Segment> segments = new List<Segment>();
            // With no breakpoints the result is one segment with null ends, which FitSegment fits
            // as a whole closed curve.
            if (bps.Count == 0)
            {
                segments.Add(new Segment());
                return segments;
            }

            // At equal indices corners sort first, so a duplicate line end or joint merges into a
            // corner rather than the reverse.
            bps.Sort((x, y) => x.Index != y.Index ? x.Index.CompareTo(y.Index) : y.IsCorner.CompareTo(x.IsCorner));

            for (int k = bps.Count - 1; k > 0; k--)
            {
                if (bps[k].Index == bps[k - 1].Index && !bps[k].IsCorner)
                {
                    Breakpoint kept = bps[k - 1], dup = bps[k];
                    if (kept.LineTo == null) kept.LineTo = dup.LineTo;
                    // Any LineTo pointing at the removed duplicate is redirected to the survivor
                    // so the line segment is kept.
                    foreach (Breakpoint other in bps) if (ReferenceEquals(other.LineTo, dup)) other.LineTo = kept;
                    bps.RemoveAt(k);
                }
            }

            for (int k = 0; k < bps.Count; k++)
            {
                Breakpoint a = bps[k], b = bps[(k + 1) % bps.Count];
                segments.Add(new Segment
                {
                    A = a,
                    B = b,
                    IsLine = ReferenceEquals(a.LineTo, b) && !ReferenceEquals(a, b)
                });
            }
            return segments;
        }

        /// <summary>
        /// Adds joints so no stretch exceeds ChunkMax samples. With no breakpoints, a loop of 9000
        /// samples gets ceil(9000/2000) = 5 cuts near 0, 1800, 3600, 5400 and 7200. Otherwise each
        /// long gap between anchors is cut into parts of about ChunkLen. Each cut moves to the
        /// flattest sample within ±500 and gets a tangent from a local line fit.
        /// </summary>
        private static void AddChunkJoints(TraceVec[] p, List<Breakpoint> bps, int w)
        {
            int n = p.Length;
            List<int> cuts = new List<int>();
            if (bps.Count == 0)
            {
                if (n <= ChunkMax) return;
                int parts = (int)Math.Ceiling(n / (double)ChunkLen);
                for (int j = 0; j < parts; j++)
                    cuts.Add(Flattest(p, n * j / parts, 500, w));
            }
            else
            {
                List<int> anchors = new List<int>();
                foreach (Breakpoint bp in bps) anchors.Add(bp.Index);
                anchors.Sort();
                for (int k = 0; k < anchors.Count; k++)
                {
                    int lo = anchors[k];
                    int span = anchors.Count == 1 ? n : Mod(anchors[(k + 1) % anchors.Count] - lo, n);
                    if (span <= ChunkMax) continue;
                    int parts = (int)Math.Ceiling(span / (double)ChunkLen);
                    for (int j = 1; j < parts; j++)
                        cuts.Add(Flattest(p, lo + span * j / parts, 500, w));
                }
            }
            foreach (int c0 in cuts)
            {
                int c = Mod(c0, n);
                FitLine(p, c - w, c + w, out TraceVec c3, out TraceVec d3);
                // Orients the joint tangent along the traversal direction.
                if (d3.Dot(p[Mod(c + 1, n)] - p[Mod(c - 1, n)]) < 0) d3 = -1 * d3;
                bps.Add(new Breakpoint { Index = c, Pos = p[c], Dir = d3 });
            }
        }

        /// <summary>
        /// Returns the unwrapped index, not reduced mod n, with the smallest turn angle over ±w
        /// samples in center±reach; ties keep the earliest index.
        /// </summary>
        private static int Flattest(TraceVec[] p, int center, int reach, int w)
        {
            int n = p.Length;
            int best = center;
            double bestTurn = double.MaxValue;
            for (int i = center - reach; i <= center + reach; i++)
            {
                double turn = Angle(p[Mod(i, n)] - p[Mod(i - w, n)],
                                    p[Mod(i + w, n)] - p[Mod(i, n)]);
                if (turn < bestTurn) { bestTurn = turn; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Fits one segment. A whole loop is tried as one periodic spline and, if that fails, is
        /// cut at its sharpest sample and fitted open. Otherwise samples between the breakpoints
        /// are taken, skipping the corner trim or one sample next to a non-corner end, and
        /// bracketed by the breakpoint positions. Non-corner ends fix the tangent; corner ends
        /// leave it free.
        /// </summary>
        private static List<TraceSpline> FitSegment(TraceVec[] p, Segment seg, Settings s)
        {
            int n = p.Length;

            if (seg.A == null)
            {
                TraceSpline whole = new PieceFitter(p, true, s.Tol, s.Lambda, null, null).Run(s.Optimize);
                if (whole.WithinTolerance || n < 24 || s.CornersOff)
                    return new List<TraceSpline> { whole };

                int k = Sharpest(p, true);
                TraceVec[] unrolled = new TraceVec[n + 1];
                // Unrolling starts and ends at the sharpest sample, repeating it as the last point
                // so the open fit closes the loop.
                for (int i = 0; i <= n; i++) unrolled[i] = p[(k + i) % n];
                seg.Splits.Add(p[k]);
                return FitOpen(unrolled, null, null, s, 0, seg.Splits);
            }

            int from = seg.A.Index, to = seg.B.Index;
            // Unwraps a segment that crosses index 0, or a single breakpoint's full lap, so from <
            // to.
            if (to <= from) to += n;
            // The trim can use at most a quarter of the span. For example, from 100, to 140 and
            // corner trim 5 give gap 10 and first = 105.
            int gap = Math.Max(1, (to - from) / 4);
            int first = from + (seg.A.IsCorner ? Math.Min(seg.A.Trim, gap) : 1);
            int last = to - (seg.B.IsCorner ? Math.Min(seg.B.Trim, gap) : 1);

            List<TraceVec> qList = new List<TraceVec>(last - first + 2);
            qList.Add(seg.A.Pos);
            for (int i = first; i <= last; i++) qList.Add(p[i % n]);
            qList.Add(seg.B.Pos);
            TraceVec[] q = qList.ToArray();

            TraceVec? d0 = seg.A.IsCorner ? (TraceVec?)null : seg.A.Dir;
            TraceVec? d1 = seg.B.IsCorner ? (TraceVec?)null : seg.B.Dir;

            if (seg.IsLine)
                return new List<TraceSpline> { TraceSpline.Line(q[0], q[q.Length - 1], LineError(q), s.Tol) };

            return FitOpen(q, d0, d1, s, 0, seg.Splits);
        }

        /// <summary>
        /// Fits q as one piece: a straight line when both ends are free and the chord error is
        /// within tolerance (or q has at most 3 points), otherwise a spline. On failure it splits
        /// at the sharpest interior point and recurses up to depth 8, stopping below 12 points or
        /// when corners are off. The split point is shared by both halves and appended to splits in
        /// left-to-right order.
        /// </summary>
        private static List<TraceSpline> FitOpen(TraceVec[] q, TraceVec? d0, TraceVec? d1, Settings s, int depth, List<TraceVec> splits)
        {
            double lineErr = LineError(q);
            TraceSpline piece = (d0 == null && d1 == null && (q.Length <= 3 || lineErr <= s.Tol))
                ? TraceSpline.Line(q[0], q[q.Length - 1], lineErr, s.Tol)
                : new PieceFitter(q, false, s.Tol, s.Lambda, d0, d1).Run(s.Optimize);

            if (piece.WithinTolerance || depth >= 8 || q.Length < 12 || s.CornersOff)
                return new List<TraceSpline> { piece };

            int k = Sharpest(q, false);
            TraceVec[] left = new TraceVec[k + 1];
            TraceVec[] right = new TraceVec[q.Length - k];
            Array.Copy(q, 0, left, 0, k + 1);
            Array.Copy(q, k, right, 0, q.Length - k);

            List<TraceSpline> result = FitOpen(left, d0, null, s, depth + 1, splits);
            splits.Add(q[k]);
            result.AddRange(FitOpen(right, null, d1, s, depth + 1, splits));
            return result;
        }

        /// <summary>
        /// Returns the sample with the largest turn angle over ±gap samples, where gap = (n−1)/8
        /// limited to 2..6; n = 50 gives gap 6. Open input skips max(4, gap) samples at each end
        /// and defaults to the middle.
        /// </summary>
        private static int Sharpest(TraceVec[] q, bool closed)
        {
            int n = q.Length;
            int gap = Math.Max(2, Math.Min(6, (n - 1) / 8));
            int lo = closed ? 0 : Math.Max(4, gap);
            int hi = closed ? n - 1 : n - 1 - Math.Max(4, gap);
            int best = closed ? 0 : n / 2;       
            double bestTurn = -1;
            for (int i = lo; i <= hi; i++)
            {
                TraceVec before = closed ? q[Mod(i - gap, n)] : q[Math.Max(0, i - gap)];
                TraceVec after = closed ? q[Mod(i + gap, n)] : q[Math.Min(n - 1, i + gap)];
                double turn = Angle(q[i] - before, after - q[i]);
                if (turn > bestTurn) { bestTurn = turn; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Widens the trim for sharper corners. subtend is the interior angle, and the scale is
        /// sin45°/sin(subtend/2), limited to 1..3. A right angle keeps kTrim; a 150° turn (30°
        /// interior) gives about 2.73·kTrim.
        /// </summary>
        private static int TrimAt(TraceVec[] p, int i, int kTrim, int kSide)
        {
            int n = p.Length;
            double turn = Angle(p[i] - p[Mod(i - kSide, n)], p[Mod(i + kSide, n)] - p[i]);
            double subtend = Math.PI - turn;
            double scale = Clamp(Math.Sin(Math.PI / 4) / Math.Max(1e-3, Math.Sin(subtend / 2)), 1, 3);
            return Math.Max(1, (int)Math.Ceiling(kTrim * scale));
        }

        /// <summary>
        /// Largest distance from any interior point to the chord between the end points.
        /// </summary>
        private static double LineError(TraceVec[] q)
        {
            double max = 0;
            for (int i = 1; i < q.Length - 1; i++)
                max = Math.Max(max, DistanceToSegment(q[i], q[0], q[q.Length - 1]));
            return max;
        }

        /// <summary>
        /// A sample qualifies when its turn over ±k samples reaches minTurn and is concentrated as
        /// CornerConcentration requires. Non-maximum suppression keeps peaks over ±k, and each peak
        /// moves to the centre of the plateau within 0.03 rad of its score. k is capped at n/12,
        /// and short loops or corner angles at the 180° limit return none.
        /// </summary>
        private static List<int> DetectCorners(TraceVec[] p, double ds, double scale, double minTurn)
        {
            List<int> corners = new List<int>();
            int n = p.Length;
            int k = Math.Max(2, (int)Math.Round(scale / ds));
            k = Math.Min(k, n / 12); 
            if (k < 2 || minTurn >= 3.141592652589793) return corners;
            int kLong = 2 * k;

            double[] score = new double[n];
            for (int i = 0; i < n; i++)
            {
                TraceVec c = p[i];
                double sLocal = Angle(c - p[(i - k + n) % n], p[(i + k) % n] - c);
                if (sLocal < minTurn) continue;
                double sLong = Angle(c - p[(i - kLong + n) % n], p[(i + kLong) % n] - c);
                if (sLocal < CornerConcentration * sLong) continue;
                score[i] = sLocal;
            }

            for (int i = 0; i < n; i++)
            {
                if (score[i] <= 0) continue;
                bool max = true;
                // Strictly above earlier neighbours but only not below later ones, so a flat peak
                // is reported once, at its first sample.
                for (int j = 1; j <= k && max; j++)
                {
                    if (score[(i - j + n) % n] >= score[i]) max = false;
                    if (score[(i + j) % n] > score[i]) max = false;
                }
                if (!max) continue;

                double thresh = score[i] - 0.03;
                int lo = 0;
                while (lo < k && score[(i - lo - 1 + n) % n] >= thresh) lo++;
                int hi = 0;
                while (hi < k && score[(i + hi + 1) % n] >= thresh) hi++;
                corners.Add((i + (hi - lo) / 2 + n) % n);
            }

            corners.Sort();
            return corners;
        }

        /// <summary>
        /// For each corner, fits lines to the two sides, leaving out the trim and staying within
        /// half the gap to neighbouring corners, and intersects them. The corner index moves to the
        /// sample nearest the intersection, up to three times. It stops when sides are too short,
        /// meet at under 5°, or meet more than 2·scale away. Updates corners in place and returns
        /// one position per corner.
        /// </summary>
        private static List<TraceVec> RefineCorners(TraceVec[] p, List<int> corners, int kTrim, int kSide, double scale)
        {
            List<TraceVec> pos = new List<TraceVec>(corners.Count);
            int n = p.Length;
            for (int c = corners.Count, t = 0; t < c; t++)
            {
                int i = corners[t];
                TraceVec estimate = p[i];
                int trim = TrimAt(p, i, kTrim, kSide);

                for (int round = 0; round < 3; round++)
                {
                    int prevGap = (c == 1 ? n : Mod(i - corners[(t - 1 + c) % c], n));
                    int nextGap = (c == 1 ? n : Mod(corners[(t + 1) % c] - i, n));
                    int ta = Math.Max(1, Math.Min(trim, prevGap / 2 - 2));
                    int tb = Math.Max(1, Math.Min(trim, nextGap / 2 - 2));
                    int wa = Math.Min(kSide, prevGap / 2 - ta);
                    int wb = Math.Min(kSide, nextGap / 2 - tb);
                    TraceVec prevEstimate = p[i];
                    // Each round restarts from the current sample, so a round that breaks early
                    // reports that sample rather than a stale intersection.
                    estimate = prevEstimate;
                    if (wa < 2 || wb < 2) break;

                    FitLine(p, i - ta - wa, i - ta, out TraceVec aPoint, out TraceVec aDir);
                    FitLine(p, i + tb, i + tb + wb, out TraceVec bPoint, out TraceVec bDir);
                    double det = aDir.Cross(bDir);
                    if (Math.Abs(det) < Math.Sin(5.0 * Math.PI / 180)) break;
                    // Line–line intersection: the parameter along aDir is the cross product of the
                    // offset with bDir divided by the determinant.
                    TraceVec meet = aPoint + (bPoint - aPoint).Cross(bDir) / det * aDir;
                    if ((meet - prevEstimate).Length > 2 * scale) break;
                    estimate = meet;

                    int best = i;
                    double bestDist = double.MaxValue;
                    for (int j = i - kSide; j <= i + kSide; j++)
                    {
                        double dist = (p[Mod(j, n)] - meet).Length;
                        if (dist < bestDist) { bestDist = dist; best = j; }
                    }
                    best = Mod(best, n);
                    if (best == i) break;
                    i = best;
                }
                corners[t] = i;
                pos.Add(estimate);
            }
            return pos;
        }

        /// <summary>
        /// Total least-squares line over p[from..to] with wrapping indices. It returns the centroid
        /// and a unit direction along the principal axis, whose angle is ½·atan2(2sxy, sxx−syy);
        /// the sign of the direction is arbitrary.
        /// </summary>
        private static void FitLine(TraceVec[] p, int from, int to, out TraceVec centroid, out TraceVec dir)
        {
            int n = p.Length;
            int count = to - from + 1;
            double cx = 0, cy = 0;
            for (int i = from; i <= to; i++) { TraceVec q = p[((i % n) + n) % n]; cx += q.X; cy += q.Y; }
            cx /= count; cy /= count;
            double sxx = 0, sxy = 0, syy = 0;
            for (int i = from; i <= to; i++)
            {
                TraceVec q = p[((i % n) + n) % n];
                double dx = q.X - cx, dy = q.Y - cy;
                sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
            }
            double theta = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
            centroid = new TraceVec(cx, cy);
            dir = new TraceVec(Math.Cos(theta), Math.Sin(theta));
        }

        //  contours → shapes  (outer + holes)                                    //

        private static List<TracedShape> GroupShapes(TracedContour[] contours, List<TraceVec[]> loops,
            int levelIndex, double level, List<string> warnings)
        {
            // Outer contours become shapes, largest first. Each hole joins the smallest outer
            // whose area exceeds the hole's, whose bounding box contains the hole's, and which
            // contains the hole's first vertex. Holes with no such outer become standalone shapes
            // and trigger a warning; each shape's holes end up largest first.
            List<int> outers = new List<int>(), holes = new List<int>();
            for (int i = 0; i < contours.Length; i++)
                (contours[i].IsHole ? holes : outers).Add(i);
            outers.Sort((a, b) => contours[b].Area.CompareTo(contours[a].Area));

            Box[] boxes = new Box[contours.Length];
            for (int i = 0; i < loops.Count; i++) boxes[i] = Box.Of(loops[i]);

            List<TracedShape> shapes = new List<TracedShape>(outers.Count);
            Dictionary<int, TracedShape> byOuter = new Dictionary<int, TracedShape>();
            foreach (int o in outers)
            {
                TracedShape sh = new TracedShape(levelIndex, level, contours[o]);
                shapes.Add(sh);
                byOuter.Add(o, sh);
            }

            int stray = 0;
            foreach (int h in holes)
            {
                TraceVec sample = loops[h][0];
                int parent = -1;
                double parentArea = double.MaxValue;
                foreach (int o in outers)
                {
                    // Outers are visited largest first, so this skip leaves the scan holding the
                    // smallest qualifying outer.
                    if (contours[o].Area >= parentArea) continue;          
                    if (contours[o].Area <= -contours[h].Area) continue;   
                    if (!boxes[o].Contains(boxes[h])) continue;
                    if (!PointInPolygon(sample, loops[o])) continue;
                    parent = o;
                    parentArea = contours[o].Area;
                }
                if (parent < 0)
                {
                    stray++;
                    shapes.Add(new TracedShape(levelIndex, level, contours[h]));
                    continue;
                }
                byOuter[parent].Holes.Add(contours[h]);
            }

            foreach (TracedShape sh in shapes)
                sh.Holes.Sort((a, b) => a.Area.CompareTo(b.Area));

            if (stray > 0)
                warnings.Add($"{stray} lỗ không tìm được biên ngoài chứa nó; xuất như hình riêng.");
            return shapes;
        }

        /// <summary>
        /// Even–odd crossing test with a ray toward +x. Edges entirely above or below the point
        /// never take part, so horizontal edges cause no division by zero.
        /// </summary>
        private static bool PointInPolygon(TraceVec p, TraceVec[] poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                TraceVec a = poly[i], b = poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) &&
                    p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        //  geometry helpers                                                      //

        private static TraceVec[] ResampleClosed(TraceVec[] pts, double step, out double ds)
        {
            // Resamples a closed polyline at even arc-length steps. The count is round(L/step), at
            // least 8, and ds = L/count, so 101.3 px at step 0.5 gives 203 samples with ds ≈
            // 0.499. The closing edge back to the first point is included.
            int n = pts.Length;
            double[] cum = new double[n + 1];
            for (int i = 0; i < n; i++) cum[i + 1] = cum[i] + (pts[(i + 1) % n] - pts[i]).Length;
            double L = cum[n];
            int outCount = Math.Max(8, (int)Math.Round(L / step));
            ds = L / outCount;
            TraceVec[] o = new TraceVec[outCount];
            int seg = 0;
            for (int i = 0; i < outCount; i++)
            {
                double s = i * ds;
                while (seg < n - 1 && cum[seg + 1] < s) seg++;
                double span = cum[seg + 1] - cum[seg];
                double u = span > 0 ? (s - cum[seg]) / span : 0;
                TraceVec a = pts[seg], b = pts[(seg + 1) % n];
                o[i] = a + u * (b - a);
            }
            return o;
        }

        /// <summary>
        /// Shoelace formula over the closed polygon, including the edge from last to first.
        /// </summary>
        internal static double SignedArea(TraceVec[] pts)
        {
            double a = 0;
            for (int i = 0, j = pts.Length - 1; i < pts.Length; j = i++)
                a += pts[j].Cross(pts[i]);
            return 0.5 * a;
        }

        /// <summary>
        /// Unsigned angle between two directions in [0, π]; returns 0 when either vector is nearly
        /// zero length.
        /// </summary>
        internal static double Angle(TraceVec a, TraceVec b)
        {
            double la = a.Length, lb = b.Length;
            if (la < 1e-12 || lb < 1e-12) return 0;
            return Math.Abs(Math.Atan2(a.Cross(b), a.Dot(b)));
        }

        /// <summary>
        /// Distance to the closed segment ab; a zero-length segment measures to a.
        /// </summary>
        internal static double DistanceToSegment(TraceVec p, TraceVec a, TraceVec b)
        {
            TraceVec ab = b - a;
            double denom = ab.Dot(ab);
            double u = denom > 0 ? Clamp((p - a).Dot(ab) / denom, 0, 1) : 0;
            return (p - (a + u * ab)).Length;
        }

        private static int ClampIndex(int v, int n) => v < 0 ? 0 : (v >= n ? n - 1 : v);

        internal static int Mod(int v, int n) => ((v % n) + n) % n;

        internal static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

        private static double Finite(double v, double fallback) => double.IsNaN(v) || double.IsInfinity(v) ? fallback : v;

        //  internal types                                                        //
        private sealed class Settings
        {
            /// <summary>
            /// Blur radius in pixels, default 1, limited to 0..20.
            /// </summary>
            public double Sigma;
            /// <summary>
            /// Fit tolerance in pixels, default 0.4, limited to 0.02..50.
            /// </summary>
            public double Tol;
            /// <summary>
            /// Corner angle in radians; the 180° top of its range turns corners off.
            /// </summary>
            public double CornerRad;
            public double MinArea;
            /// <summary>
            /// Side-window length for corner tests, max(2, 2σ+1) px.
            /// </summary>
            public double CornerScale;
            /// <summary>
            /// Samples skipped next to a corner when fitting, 2σ+0.5 px.
            /// </summary>
            public double CornerTrim;
            public double Lambda;
            public bool Optimize;
            public CancellationToken Cancel;
            public bool CornersOff => CornerRad >= 3.141592652589793;

            public static Settings From(ImageTraceOptions o, int levelCount)
            {
                // A NaN, infinite or negative angle means use the default: 180° for several
                // levels, 20° for one.
                double angle = Finite(o.CornerAngleDeg, -1);
                if (angle < 0) angle = levelCount > 1 ? 180.0 : 20.0;
                double sigma = Clamp(Finite(o.SmoothPx, 1), 0, 20);
                return new Settings
                {
                    Sigma = sigma,
                    Tol = Clamp(Finite(o.TolerancePx, 0.4), 0.02, 50),
                    CornerRad = Clamp(angle, 1, 180) * Math.PI / 180.0,
                    MinArea = Math.Max(0, Finite(o.MinAreaPx, 6)),
                    CornerScale = Math.Max(2, 2 * sigma + 1),
                    CornerTrim = 2 * sigma + SmoothingLength,
                    Lambda = Math.Pow(SmoothingLength, 4) / SmoothingLength,
                    Optimize = o.Optimize,
                    Cancel = o.Cancel
                };
            }
        }

        private sealed class Breakpoint
        {
            /// <summary>
            /// Sample index of the breakpoint in the resampled loop.
            /// </summary>
            public int Index;
            /// <summary>
            /// Position the fit starts or ends at; for corners this is the refined intersection,
            /// for line ends a projection onto the run.
            /// </summary>
            public TraceVec Pos;
            public bool IsCorner;
            /// <summary>
            /// Samples skipped beside a corner; RetreatCorners halves it.
            /// </summary>
            public int Trim;
            /// <summary>
            /// Fixed tangent for non-corner breakpoints; unused for corners.
            /// </summary>
            public TraceVec Dir;
            /// <summary>
            /// Partner breakpoint when the segment starting here is a straight run.
            /// </summary>
            public Breakpoint LineTo;
        }

        private sealed class Segment
        {
            /// <summary>
            /// Both ends are null for a whole closed loop fitted as one periodic piece.
            /// </summary>
            public Breakpoint A, B;
            public bool IsLine;
            public List<TraceSpline> Pieces;
            /// <summary>
            /// Extra split points made by recursive fitting; TraceLoop reports them as corners.
            /// </summary>
            public readonly List<TraceVec> Splits = new List<TraceVec>();
            public TraceSpline First => Pieces[0];
            public TraceSpline Last => Pieces[Pieces.Count - 1];
        }

        private readonly struct Run
        {
            /// <summary>
            /// Sample range of a straight run; End may exceed the loop length when the run wraps.
            /// </summary>
            public readonly int Start, End;
            public readonly TraceVec C, D;
            public Run(int start, int end, TraceVec c, TraceVec d) { Start = start; End = end; C = c; D = d; }
            /// <summary>
            /// Orthogonal projection onto the run's line, valid because D has unit length.
            /// </summary>
            public TraceVec Project(TraceVec q) => C + (q - C).Dot(D) * D;
        }

        private readonly struct Box
        {
            public readonly double X0, Y0, X1, Y1;
            private Box(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
            public static Box Of(TraceVec[] pts)
            {
                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                foreach (TraceVec p in pts)
                {
                    if (p.X < x0) x0 = p.X;
                    if (p.Y < y0) y0 = p.Y;
                    if (p.X > x1) x1 = p.X;
                    if (p.Y > y1) y1 = p.Y;
                }
                return new Box(x0, y0, x1, y1);
            }
            /// <summary>
            /// True when b lies fully inside this box, edges included.
            /// </summary>
            public bool Contains(Box b) => b.X0 >= X0 && b.X1 <= X1 && b.Y0 >= Y0 && b.Y1 <= Y1;
        }
    }
}
