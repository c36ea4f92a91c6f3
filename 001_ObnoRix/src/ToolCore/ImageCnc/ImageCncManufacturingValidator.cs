/*
 * Checks an image-to-CNC result for manufacturability and plans a cut order, returning everything
 * in one report. Analyze resolves the options and turns geometry validation into errors. It then
 * checks each primitive and runs pairwise clearance through AddClearanceIssues, where
 * ClearanceGrid narrows candidates for larger inputs. The geometry and clearance checks are then
 * repeated on coordinates rounded as DXF export would write them, so problems that appear only
 * after rounding surface as DXF_PRECISION errors. Last, CutPathOptimizer proposes a
 * nearest-neighbour order, and its rapid travel is compared with the input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.ImageCnc
{
    public sealed class ImageCncManufacturingOptions
    {
        public CncManufacturingProcess Process { get; set; }
        public double MaterialThicknessMm { get; set; } = 1.0;
        public double KerfWidthMm { get; set; } = 0.150000000000000;
        public double MinimumSegmentLengthMm { get; set; } = 0.050000000000000;
        /// <summary>
        /// -1 is a sentinel: Analyze uses the result's own MinimumWebMm whenever this is negative,
        /// so any value in [-1, 0) behaves the same; an explicit 0 switches clearance from web
        /// checking to overlap detection.
        /// </summary>
        public double MinimumWebMm { get; set; } = -1;
        /// <summary>
        /// Same sentinel rule as MinimumWebMm, resolved against the result's EdgeMarginMm.
        /// </summary>
        public double EdgeMarginMm { get; set; } = -1;
        /// <summary>
        /// Decimals used when rounding coordinates for the DXF recheck; Validate limits it to 3
        /// through 9.
        /// </summary>
        public int CoordinateDecimals { get; set; } = 6;
        public bool OptimizeCutOrder { get; set; } = true;
        public bool IncludePanelBoundary { get; set; } = true;
        /// <summary>
        /// When set, primitives needing a custom punch tool make CUSTOM_PUNCH_TOOL an error instead
        /// of a warning, which blocks export.
        /// </summary>
        public bool RequireStandardPunchTool { get; set; }

        /// <summary>
        /// Throws ArgumentOutOfRangeException on the first bad setting. Thickness, kerf and minimum
        /// segment length must be finite and above zero, while web and edge margin only need to be
        /// finite and at least -1.
        /// </summary>
        public void Validate()
        {
            RequirePositive(MaterialThicknessMm, nameof(MaterialThicknessMm));
            RequirePositive(KerfWidthMm, nameof(KerfWidthMm));
            RequirePositive(MinimumSegmentLengthMm, nameof(MinimumSegmentLengthMm));
            if (CoordinateDecimals < 3 || CoordinateDecimals > 9)
                throw new ArgumentOutOfRangeException(nameof(CoordinateDecimals), "CoordinateDecimals must be in [3, 9].");
            if (!ImageCncOptions.IsFinite(MinimumWebMm) || MinimumWebMm < -1)
                throw new ArgumentOutOfRangeException(nameof(MinimumWebMm));
            if (!ImageCncOptions.IsFinite(EdgeMarginMm) || EdgeMarginMm < -1)
                throw new ArgumentOutOfRangeException(nameof(EdgeMarginMm));
        }

        static void RequirePositive(double value, string name)
        {
            if (!ImageCncOptions.IsFinite(value) || value <= 0)
                throw new ArgumentOutOfRangeException(name, "Value must be finite and positive.");
        }
    }

    /// <summary>
    /// One finding of the analysis; EntityIndex and RelatedEntityIndex are primitive indices, left
    /// at -1 when the finding is not tied to a primitive or a pair.
    /// </summary>
    public sealed class CncManufacturingIssue
    {
        internal CncManufacturingIssue(CncManufacturingIssueSeverity severity, string code, string message,
            int entityIndex = -1, int relatedEntityIndex = -1)
        {
            Severity = severity;
            Code = code;
            Message = message;
            EntityIndex = entityIndex;
            RelatedEntityIndex = relatedEntityIndex;
        }

        public CncManufacturingIssueSeverity Severity { get; }
        public string Code { get; }
        public string Message { get; }
        public int EntityIndex { get; }
        public int RelatedEntityIndex { get; }
    }

    public sealed class ImageCncManufacturingReport
    {
        internal ImageCncManufacturingReport(CncManufacturingProcess process,
            IReadOnlyList<CncManufacturingIssue> issues, IReadOnlyList<int> cutOrder, double totalCutLengthMm,
            double originalRapidTravelMm, double optimizedRapidTravelMm,
            int standardPunchEntityCount, int customToolEntityCount, bool panelBoundaryLast)
        {
            Process = process;
            Issues = issues;
            CutOrder = cutOrder;
            TotalCutLengthMm = totalCutLengthMm;
            OriginalRapidTravelMm = originalRapidTravelMm;
            OptimizedRapidTravelMm = optimizedRapidTravelMm;
            StandardPunchEntityCount = standardPunchEntityCount;
            CustomToolEntityCount = customToolEntityCount;
            PanelBoundaryLast = panelBoundaryLast;

            // Tallies only Error and Warning severities; any other severity is counted in neither,
            // so it affects neither CanExport nor Readiness.
            int err = 0, warn = 0;
            for (int index = 0; index < issues.Count; index++)
            {
                if (issues[index].Severity == CncManufacturingIssueSeverity.Error)
                    err++;
                else if (issues[index].Severity == CncManufacturingIssueSeverity.Warning)
                    warn++;
            }
            ErrorCount = err;
            WarningCount = warn;
        }

        public CncManufacturingProcess Process { get; }
        public IReadOnlyList<CncManufacturingIssue> Issues { get; }
        public IReadOnlyList<int> CutOrder { get; }
        public double TotalCutLengthMm { get; }
        public double OriginalRapidTravelMm { get; }
        public double OptimizedRapidTravelMm { get; }
        /// <summary>
        /// Clamped at zero; Analyze lets the optimized travel exceed the original by at most about
        /// 1e-9, and the clamp absorbs that tolerance.
        /// </summary>
        public double RapidTravelSavingMm =>
            Math.Max(0.0, OriginalRapidTravelMm - OptimizedRapidTravelMm);
        /// <summary>
        /// One pierce per ordered primitive, plus one when the panel boundary is included: 10
        /// primitives with the boundary on give 11.
        /// </summary>
        public int PierceCount =>
            CutOrder.Count + (PanelBoundaryLast ? 1 : 0);
        public int StandardPunchEntityCount { get; }
        public int CustomToolEntityCount { get; }
        public bool PanelBoundaryLast { get; }
        public int ErrorCount { get; }
        public int WarningCount { get; }
        public bool CanExport => ErrorCount == 0;
        /// <summary>
        /// Any error rejects, otherwise any warning asks for review; 0 errors and 2 warnings give
        /// Review.
        /// </summary>
        public CncReadiness Readiness => ErrorCount > 0 ? CncReadiness.Rejected :
            WarningCount > 0 ? CncReadiness.Review : CncReadiness.Ready;
    }

    public static class ImageCncManufacturingValidator
    {
        // Caps the number of pair issues reported for dense inputs.
        const int MaximumReportedPairIssues = 200;

        /// <summary>
        /// A null options argument means defaults. Order matters here: checks on the unrounded
        /// geometry run first, so their findings can suppress duplicates found again after
        /// rounding.
        /// </summary>
        public static ImageCncManufacturingReport Analyze(ImageCncResult result,
            ImageCncManufacturingOptions options = null)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));
            if (options == null) options = new ImageCncManufacturingOptions();
            options.Validate();

            // Resolves the sentinel: a negative option falls back to the value stored on the
            // result.
            double minWeb = options.MinimumWebMm < 0 ? result.MinimumWebMm : options.MinimumWebMm;
            double edge = options.EdgeMarginMm < 0 ? result.EdgeMarginMm : options.EdgeMarginMm;
            List<CncManufacturingIssue> issues = new List<CncManufacturingIssue>();

            // Every geometry validation message becomes an error tagged with the validator's
            // entity index.
            IReadOnlyList<ImageCncValidationIssue> geometryIssues = ImageCncValidator.Validate(
                result.Primitives, result.PanelWidthMm, result.PanelHeightMm, edge);
            for (int i = 0; i < geometryIssues.Count; i++)
                issues.Add(Error("GEOMETRY", geometryIssues[i].Message, geometryIssues[i].EntityIndex));

            double cutLength = 0;
            int punchCompatible = 0;
            int customTool = 0;
            // Smallest feature treated as cuttable by laser. With the defaults, kerf 0.15 mm gives
            // 0.3 and thickness 1.0 mm gives 0.5, so 0.5 mm is used.
            double minimumDetail = Math.Max(options.KerfWidthMm * 2.0, options.MaterialThicknessMm * 0.5);
            for (int i = 0; i < result.Primitives.Count; i++)
            {
                CncPrimitive primitive = result.Primitives[i];
                // Cut length sums the perimeters of all primitives, whatever checks they fail.
                cutLength += Geometry2d.Perimeter(primitive);

                CncPolygon polygon = primitive as CncPolygon;
                if (polygon != null)
                {
                    // Only polygons get the self-intersection and segment-length checks; circles
                    // skip them.
                    if (Geometry2d.HasSelfIntersection(polygon.Points))
                        issues.Add(Error("SELF_INTERSECTION", "Contour " + i + " tự giao và không thể cắt an toàn.", i));
                    // The 1e-9 tolerance keeps a segment that equals the minimum, up to rounding
                    // noise, from being flagged.
                    if (Geometry2d.MinimumSegmentLength(polygon.Points) + 1e-9 < options.MinimumSegmentLengthMm)
                        issues.Add(Error("SHORT_SEGMENT", "Contour " + i + " có đoạn ngắn hơn " + options.MinimumSegmentLengthMm.ToString("0.###") + " mm.", i));
                }

                // Undersized detail is only a laser warning, so it lowers readiness to Review
                // without blocking export.
                if (options.Process == CncManufacturingProcess.Laser &&
                    primitive.FeatureSizeMm + 1e-9 < minimumDetail)
                    issues.Add(Warning("LASER_DETAIL", "Contour " + i + " nhỏ hơn ngưỡng tham khảo " +
                        minimumDetail.ToString("0.###") + " mm cho kerf/chiều dày đã nhập; cần duyệt CAM.", i));

                // Each primitive lands in exactly one of the two counts whatever the process; the
                // counts only become an issue for punching.
                if (IsStandardPunchCompatible(result, primitive)) punchCompatible++;
                else customTool++;
            }

            // Pairwise clearance on the unrounded geometry, using the resolved web.
            AddClearanceIssues(result.Primitives, minWeb, issues);

            // Rounds coordinates to the requested decimals so the checks below see the geometry as
            // DXF export will write it.
            IReadOnlyList<CncPrimitive> exported = QuantizeForDxf(result.Primitives, options.CoordinateDecimals);
            IReadOnlyList<ImageCncValidationIssue> exportedIssues = ImageCncValidator.Validate(
                exported, result.PanelWidthMm, result.PanelHeightMm, edge);
            // Entities already holding an error are collected so the rounded recheck does not
            // report them twice; errors with no entity add -1 here.
            HashSet<int> alreadyError = new HashSet<int>();
            for (int i = 0; i < issues.Count; i++)
                if (issues[i].Severity == CncManufacturingIssueSeverity.Error)
                    alreadyError.Add(issues[i].EntityIndex);
            for (int i = 0; i < exportedIssues.Count; i++)
            {
                ImageCncValidationIssue issue = exportedIssues[i];
                // Issues with no entity are always re-reported, because -1 cannot show which
                // problem they duplicate. Each newly reported entity is added to the set, so a
                // second message for it is dropped.
                if (issue.EntityIndex < 0 || !alreadyError.Contains(issue.EntityIndex))
                {
                    issues.Add(Error("DXF_PRECISION", "Sau khi làm tròn tọa độ DXF: " + issue.Message,
                        issue.EntityIndex));
                    alreadyError.Add(issue.EntityIndex);
                }
            }

            // Clearance is rerun on the rounded geometry into a separate list, so only findings
            // that are new after rounding get added.
            List<CncManufacturingIssue> exportedClearanceIssues = new List<CncManufacturingIssue>();
            AddClearanceIssues(exported, minWeb, exportedClearanceIssues);
            // Keys are (code, entity, related entity). A MINIMUM_WEB between 3 and 7 found both
            // before and after rounding is therefore reported only once.
            HashSet<Tuple<string, int, int>> unique = new HashSet<Tuple<string, int, int>>();
            for (int i = 0; i < issues.Count; i++)
                unique.Add(new Tuple<string, int, int>(issues[i].Code, issues[i].EntityIndex, issues[i].RelatedEntityIndex));
            for (int i = 0; i < exportedClearanceIssues.Count; i++)
            {
                CncManufacturingIssue issue = exportedClearanceIssues[i];
                Tuple<string, int, int> key = new Tuple<string, int, int>(issue.Code, issue.EntityIndex, issue.RelatedEntityIndex);
                if (unique.Contains(key)) continue;
                issues.Add(Error("DXF_PRECISION", "Sau khi làm tròn tọa độ DXF: " + issue.Message,
                    issue.EntityIndex, issue.RelatedEntityIndex));
                unique.Add(new Tuple<string, int, int>("DXF_PRECISION", issue.EntityIndex, issue.RelatedEntityIndex));
            }

            // For laser, a web no wider than the kerf cannot survive cutting: a 0.15 mm web with a
            // 0.15 mm kerf is rejected, and the 1e-9 tolerance makes equality count.
            if (options.Process == CncManufacturingProcess.Laser && minWeb <= options.KerfWidthMm + 1e-9)
                issues.Add(Error("KERF_WEB", "Khoảng vật liệu tối thiểu " + minWeb.ToString("0.###") +
                    " mm không đủ lớn so với kerf " + options.KerfWidthMm.ToString("0.###") +
                    " mm; giảm kerf hoặc tăng Min Web trước khi cắt."));

            // One summary issue for the whole panel, with no entity index, rather than one issue
            // per primitive.
            if (options.Process == CncManufacturingProcess.Punch && customTool > 0)
            {
                CncManufacturingIssueSeverity severity = options.RequireStandardPunchTool
                    ? CncManufacturingIssueSeverity.Error
                    : CncManufacturingIssueSeverity.Warning;
                issues.Add(new CncManufacturingIssue(severity, "CUSTOM_PUNCH_TOOL",
                    customTool + " contour cần khuôn đột riêng hoặc nibbling; " +
                    punchCompatible + " contour phù hợp nhóm khuôn tiêu chuẩn."));
            }

            // The input order serves both as the baseline for rapid travel and as the fallback
            // order.
            IReadOnlyList<int> identity = Enumerable.ToArray(Enumerable.Range(0, result.Primitives.Count));
            IReadOnlyList<int> order = options.OptimizeCutOrder
                ? CutPathOptimizer.NearestNeighbor(result.Primitives)
                : identity;
            double originalRapid = CutPathOptimizer.RapidTravel(result.Primitives, identity, options.IncludePanelBoundary);
            double optimizedRapid = CutPathOptimizer.RapidTravel(result.Primitives, order, options.IncludePanelBoundary);
            // The greedy order is not guaranteed to be shorter. If it travels farther than the
            // input order, the input order is kept and both travel figures become equal.
            if (optimizedRapid > originalRapid + 1e-9)
            {
                order = identity;
                optimizedRapid = originalRapid;
            }
            return new ImageCncManufacturingReport(
                options.Process, issues, order, cutLength, originalRapid, optimizedRapid,
                punchCompatible, customTool, options.IncludePanelBoundary);
        }

        /// <summary>
        /// Appends MINIMUM_WEB errors for pairs closer than a positive web, or OVERLAP errors for
        /// touching pairs when the web is zero or less. Each unordered pair is examined at most
        /// once in left-edge order, and bounding boxes prune pairs before the exact MinimumDistance
        /// call.
        /// </summary>
        static void AddClearanceIssues(IReadOnlyList<CncPrimitive> primitives, double minimumWeb,
            List<CncManufacturingIssue> issues)
        {
            // Fewer than two primitives cannot form a pair.
            if (primitives.Count < 2) return;
            Bounds2d[] bounds = new Bounds2d[primitives.Count];
            for (int index = 0; index < bounds.Length; index++)
                bounds[index] = primitives[index].Bounds;

            // Sorted by left edge, so the scan can stop once a candidate
            // starts beyond reach.
            int[] orderValues = Enumerable.ToArray(Enumerable.OrderBy(Enumerable.Range(0, primitives.Count), i => bounds[i].MinX));
            double reach = Math.Max(0.0, minimumWeb) + 1e-8;
            // The grid only narrows the candidate list; when it is skipped, or TryCreate returns
            // null, every later rank is a candidate.
            ClearanceGrid grid = orderValues.Length >= ClearanceGrid.MinimumCount
                ? ClearanceGrid.TryCreate(bounds, orderValues, reach)
                : null;
            List<int> candidates = new List<int>();
            int reported = 0;
            for (int rank = 0; rank < orderValues.Length; rank++)
            {
                int a = orderValues[rank];
                Bounds2d first = bounds[a];
                int candidateCount;
                if (grid != null)
                {
                    grid.Collect(rank, candidates);
                    candidateCount = candidates.Count;
                }
                else
                {
                    // Without a grid the candidates are all later ranks, reached as rank + 1 +
                    // candidateRank.
                    candidateCount = orderValues.Length - rank - 1;
                }

                for (int candidateRank = 0; candidateRank < candidateCount; candidateRank++)
                {
                    // Grid candidates arrive in ascending rank, so left edges still ascend and the
                    // break below stays valid on both paths.
                    int secondRank = grid != null ? candidates[candidateRank] : rank + 1 + candidateRank;
                    int b = orderValues[secondRank];
                    Bounds2d second = bounds[b];
                    double envelopeReach = Math.Max(0.0, minimumWeb);
                    // Once a candidate's left edge is out of reach of this box's right edge, all
                    // later ranks are too, so the scan for this primitive ends.
                    if (second.MinX - first.MaxX > envelopeReach + 1e-8) break;
                    // A vertical gap wider than the web rules out only this pair; later candidates
                    // may still be close, so this skips rather than stops.
                    if (second.MinY - first.MaxY > envelopeReach + 1e-8 ||
                        first.MinY - second.MaxY > envelopeReach + 1e-8) continue;

                    double distance = Geometry2d.MinimumDistance(primitives[a], primitives[b]);
                    // A 0.3 mm web with a measured distance of 0.25 mm gives MINIMUM_WEB; a
                    // distance of exactly 0.3 mm does not.
                    if (minimumWeb > 0 && distance + 1e-8 < minimumWeb)
                        issues.Add(Error("MINIMUM_WEB", "Contour " + a + " và " + b + " chỉ cách " +
                            distance.ToString("0.###") + " mm; yêu cầu " + minimumWeb.ToString("0.###") + " mm.", a, b));
                    else if (minimumWeb <= 0 && distance <= 1e-8)
                        issues.Add(Error("OVERLAP", "Contour " + a + " và " + b +
                            " chồng lấn hoặc chạm nhau; đường cắt không tách được vật liệu.", a, b));
                    else
                        continue;

                    // Counts reported pairs across the whole call. Reaching the cap appends one
                    // MINIMUM_WEB_LIMIT error and abandons the remaining pairs, so one call yields
                    // at most 200 pair errors.
                    reported++;
                    if (reported >= MaximumReportedPairIssues)
                    {
                        issues.Add(Error("MINIMUM_WEB_LIMIT",
                            "Có thêm lỗi khoảng vật liệu; danh sách đã giới hạn ở 200 cặp."));
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Depends on result-wide source settings, not the primitive's own outline. Only
        /// binary-pattern results qualify; within them circles always do, and polygons only when
        /// the source shape is square, diamond or slot.
        /// </summary>
        static bool IsStandardPunchCompatible(ImageCncResult result, CncPrimitive primitive)
        {
            if (result.SourcePattern != ImageCncPattern.Binary) return false;
            if (primitive is CncCircle) return true;
            return result.SourceShape == CncShapeKind.Square ||
                result.SourceShape == CncShapeKind.Diamond ||
                result.SourceShape == CncShapeKind.Slot;
        }

        /// <summary>
        /// Builds new circles and polygons with rounded coordinates, radius and polygon center,
        /// keeping the tone; primitives of any other kind are not copied into the output.
        /// </summary>
        static IReadOnlyList<CncPrimitive> QuantizeForDxf(IReadOnlyList<CncPrimitive> primitives, int decimals)
        {
            List<CncPrimitive> output = new List<CncPrimitive>(primitives.Count);
            for (int index = 0; index < primitives.Count; index++)
            {
                CncPrimitive primitive = primitives[index];
                CncCircle circle = primitive as CncCircle;
                if (circle != null)
                {
                    output.Add(new CncCircle(new Point2d(Quantize(circle.Center.X, decimals), Quantize(circle.Center.Y, decimals)),
                        Quantize(circle.RadiusMm, decimals), circle.Tone));
                    continue;
                }
                CncPolygon polygon = primitive as CncPolygon;
                if (polygon != null)
                {
                    Point2d[] points = new Point2d[polygon.Points.Count];
                    for (int point = 0; point < points.Length; point++)
                        points[point] = new Point2d(Quantize(polygon.Points[point].X, decimals),
                            Quantize(polygon.Points[point].Y, decimals));
                    output.Add(new CncPolygon(new Point2d(Quantize(polygon.Center.X, decimals), Quantize(polygon.Center.Y, decimals)), points, polygon.Tone));
                }
            }
            return output;
        }

        /// <summary>
        /// Rounds on a decimal grid by scaling: with 6 decimals, 1.23456789 becomes 1234567.89,
        /// rounds to 1234568, and divides back to 1.234568.
        /// </summary>
        static double Quantize(double value, int decimals)
        {
            double scale = Math.Pow(10.0, decimals);
            return Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
        }

        static CncManufacturingIssue Error(string code, string message, int entity = -1, int related = -1)
        {
            return new CncManufacturingIssue(CncManufacturingIssueSeverity.Error, code, message, entity, related);
        }

        /// <summary>
        /// Warnings carry at most one entity and never a related one.
        /// </summary>
        static CncManufacturingIssue Warning(string code, string message, int entity = -1)
        {
            return new CncManufacturingIssue(CncManufacturingIssueSeverity.Warning, code, message, entity, -1);
        }
    }

    // Uniform grid spatial hash driving the clearance analysis. Each cell
    // bucket holds the ranks of the items whose boxes touch it, and the query
    // stamps are deduplicated so an item spanning several cells is reported
    // once. `Geometry2d.MinimumDistance` remains the only arbiter of whether a
    // pair is an issue.
    internal sealed class ClearanceGrid
    {
        // Below this count the cell-build overhead exceeds the saving, so the
        // linear sweep is used instead.
        internal const int MinimumCount = 64;
        // Items whose box spans more cells than this are kept aside and
        // paired linearly.
        const long MaximumCellsPerItem = 16;
        // A query whose envelope spans more cells than this falls back to the
        // linear continuation.
        const long MaximumQueryCells = 4096;

        /// <summary>
        /// Bounds are indexed by primitive, and _order maps rank to primitive index; everything the
        /// grid stores and returns is a rank.
        /// </summary>
        readonly Bounds2d[] _bounds;
        readonly int[] _order;
        readonly double _reach;
        readonly double _slack;
        readonly double _cell;
        readonly double _originX;
        readonly double _originY;
        readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        readonly List<int> _largeRanks = new List<int>();
        /// <summary>
        /// Per-rank large flags and deduplication stamps, both sized to the number of ranks.
        /// </summary>
        readonly bool[] _large;
        readonly int[] _stamp;

        /// <summary>
        /// Buckets each rank into every cell its box overlaps, except boxes covering more than 16
        /// cells, which go to _largeRanks. Ranks are visited in ascending order, so each bucket
        /// list is in ascending rank.
        /// </summary>
        ClearanceGrid(Bounds2d[] bounds, int[] order, double reach, double cell,
            double originX, double originY, double scale)
        {
            _bounds = bounds;
            _order = order;
            _reach = reach;
            _cell = cell;
            _originX = originX;
            _originY = originY;
            // Widens the query box slightly so rounding cannot drop a
            // neighbour at the edge of the reach.
            _slack = 1e-9 * (1.0 + scale);
            _large = new bool[order.Length];
            _stamp = new int[order.Length];
            for (int rank = 0; rank < order.Length; rank++)
            {
                Bounds2d b = bounds[order[rank]];
                long minX = CellX(b.MinX);
                long maxX = CellX(b.MaxX);
                long minY = CellY(b.MinY);
                long maxY = CellY(b.MaxY);
                // A box 3 cells wide and 6 high covers 18 cells, more than 16, so it is marked
                // large instead of being inserted 18 times.
                if ((maxX - minX + 1) * (maxY - minY + 1) > MaximumCellsPerItem)
                {
                    _large[rank] = true;
                    _largeRanks.Add(rank);
                    continue;
                }
                for (long cx = minX; cx <= maxX; cx++)
                    for (long cy = minY; cy <= maxY; cy++)
                    {
                        long key = Key(cx, cy);
                        List<int> list;
                        if (!_cells.TryGetValue(key, out list))
                        {
                            list = new List<int>();
                            _cells.Add(key, list);
                        }
                        list.Add(rank);
                    }
            }
        }

        // Null means the grid cannot be built soundly — odd envelopes or a
        // design so spread out the cell size would be meaningless — and the
        // caller must keep the linear sweep.
        internal static ClearanceGrid TryCreate(Bounds2d[] bounds, int[] order, double reach)
        {
            // Reach must be finite and non-negative, and every box must be finite and not
            // inverted; otherwise the result is null.
            if (bounds.Length == 0 || !ImageCncOptions.IsFinite(reach) || reach < 0) return null;
            double[] extents = new double[bounds.Length];
            double originX = double.MaxValue, originY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < bounds.Length; i++)
            {
                Bounds2d b = bounds[i];
                if (!ImageCncOptions.IsFinite(b.MinX) || !ImageCncOptions.IsFinite(b.MinY) ||
                    !ImageCncOptions.IsFinite(b.MaxX) || !ImageCncOptions.IsFinite(b.MaxY) ||
                    b.MaxX < b.MinX || b.MaxY < b.MinY) return null;
                // The larger side of each box feeds the cell size.
                extents[i] = Math.Max(b.MaxX - b.MinX, b.MaxY - b.MinY);
                if (b.MinX < originX) originX = b.MinX;
                if (b.MinY < originY) originY = b.MinY;
                if (b.MaxX > maxX) maxX = b.MaxX;
                if (b.MaxY > maxY) maxY = b.MaxY;
            }
            Array.Sort(extents);
            // Cell size is the median box extent plus the reach, so a typical item covers few
            // cells: extents 1, 2, 3, 4, 100 with reach 0.5 give 3.5. For an even count, the upper
            // of the two middle values is taken.
            double cell = extents[extents.Length / 2] + reach;
            if (!ImageCncOptions.IsFinite(cell) || cell <= 1e-9) return null;
            // Refuses layouts more than 1e8 cells across, which keeps cell indices well inside the
            // 32 bits each gets in Key.
            if ((maxX - originX) / cell > 1e8 || (maxY - originY) / cell > 1e8) return null;
            // Largest coordinate magnitude plus one cell, used to scale the rounding slack;
            // coordinates up to 1000 with a 3.5 cell give 1003.5 and a slack near 1e-6.
            double scale = Math.Max(Math.Max(Math.Abs(originX), Math.Abs(maxX)),
                Math.Max(Math.Abs(originY), Math.Abs(maxY))) + cell;
            if (!ImageCncOptions.IsFinite(scale)) return null;
            return new ClearanceGrid(bounds, order, reach, cell, originX, originY, scale);
        }

        // `result` receives the later-ranked neighbours in ascending rank
        // order.
        internal void Collect(int rank, List<int> result)
        {
            // Cleared first, so the caller can reuse one list across queries.
            result.Clear();
            int end = _order.Length;
            Bounds2d b = _bounds[_order[rank]];
            double reach = _reach + _slack;
            long minCellX = CellX(b.MinX - reach);
            long maxCellX = CellX(b.MaxX + reach);
            long minCellY = CellY(b.MinY - reach);
            long maxCellY = CellY(b.MaxY + reach);
            // A large item, or a query box spanning more than 4096 cells, returns every later
            // rank, the same as the linear sweep.
            if (_large[rank] ||
                (maxCellX - minCellX + 1) * (maxCellY - minCellY + 1) > MaximumQueryCells)
            {
                for (int candidate = rank + 1; candidate < end; candidate++) result.Add(candidate);
                return;
            }
            // rank + 1 differs for each queried rank and is never 0, the stamps' initial value, so
            // stamps need no reset as long as each rank is queried once.
            int stamp = rank + 1;
            for (long cx = minCellX; cx <= maxCellX; cx++)
                for (long cy = minCellY; cy <= maxCellY; cy++)
                {
                    List<int> ranks;
                    if (!_cells.TryGetValue(Key(cx, cy), out ranks)) continue;
                    for (int i = 0; i < ranks.Count; i++)
                    {
                        int candidate = ranks[i];
                        // Only later ranks are returned, so each pair is examined once, from its
                        // lower rank.
                        if (candidate <= rank || _stamp[candidate] == stamp) continue;
                        _stamp[candidate] = stamp;
                        result.Add(candidate);
                    }
                }
            // Large items are kept out of the cells, so they are appended
            // here; Sort keeps the neighbours in ascending rank order.
            for (int i = 0; i < _largeRanks.Count; i++)
                if (_largeRanks[i] > rank) result.Add(_largeRanks[i]);
            result.Sort();
        }

        long CellX(double x) { return (long)Math.Floor((x - _originX) / _cell); }

        long CellY(double y) { return (long)Math.Floor((y - _originY) / _cell); }

        /// <summary>
        /// Puts the cell x index in the high 32 bits and the low 32 bits of y below it, giving one
        /// dictionary key per cell.
        /// </summary>
        static long Key(long x, long y) { return (x << 32) ^ (y & 0xFFFFFFFFL); }
    }

    /// <summary>
    /// Orders primitives greedily by nearest entry point, starting from the origin, and measures
    /// rapid travel between entry points.
    /// </summary>
    internal static class CutPathOptimizer
    {
        // Below this count the spatial sweep's fixed cost exceeds the linear
        // scan, so the linear scan is used instead.
        const int SweepMinimumCount = 64;

        /// <summary>
        /// The sweep is used only for 64 or more entries that are all finite and within 1e150,
        /// which keeps squared gaps and distances below double overflow. It runs along whichever
        /// axis has the wider spread.
        /// </summary>
        internal static IReadOnlyList<int> NearestNeighbor(IReadOnlyList<CncPrimitive> primitives)
        {
            int count = primitives.Count;
            Point2d[] entries = new Point2d[count];
            bool useSweep = count >= SweepMinimumCount;
            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                Point2d entry = Geometry2d.EntryPoint(primitives[i]);
                entries[i] = entry;
                if (!ImageCncOptions.IsFinite(entry.X) || !ImageCncOptions.IsFinite(entry.Y) ||
                    Math.Abs(entry.X) > 1e150 || Math.Abs(entry.Y) > 1e150)
                {
                    useSweep = false;
                    continue;
                }
                if (entry.X < minX) minX = entry.X;
                if (entry.X > maxX) maxX = entry.X;
                if (entry.Y < minY) minY = entry.Y;
                if (entry.Y > maxY) maxY = entry.Y;
            }
            if (!useSweep) return NearestNeighborBruteForce(entries);
            return NearestNeighborSweep(entries, maxX - minX >= maxY - minY);
        }

        // Linear scan, used for small inputs and for inputs with non-finite
        // or very large entry points.
        static IReadOnlyList<int> NearestNeighborBruteForce(Point2d[] entries)
        {
            // RemoveAt keeps remaining in ascending index order, so the strict comparison picks
            // the lowest index among equal distances. Written as !(d >= best), it also lets a NaN
            // distance become the best; the scan is quadratic in the count.
            List<int> remaining = new List<int>(Enumerable.Range(0, entries.Length));
            List<int> ordered = new List<int>(entries.Length);
            Point2d current = new Point2d(0, 0);
            while (remaining.Count > 0)
            {
                int bestRank = 0;
                double best = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double d = Geometry2d.DistanceSquared(current, entries[remaining[i]]);
                    if (!(d >= best)) { best = d; bestRank = i; }
                }
                int selected = remaining[bestRank];
                remaining.RemoveAt(bestRank);
                ordered.Add(selected);
                current = entries[selected];
            }
            return ordered;
        }

        // Walks the remaining entries outwards from the current one along the
        // wider axis, stopping each direction once the axis gap alone exceeds
        // the best distance found. Ties go to the lowest index, as in the
        // linear scan.
        static IReadOnlyList<int> NearestNeighborSweep(Point2d[] entries, bool alongX)
        {
            int count = entries.Length;
            double[] primary = new double[count];
            int[] rank = new int[count];
            for (int i = 0; i < count; i++)
            {
                primary[i] = alongX ? entries[i].X : entries[i].Y;
                rank[i] = i;
            }
            // Sorts primary coordinates together with their indices; rank maps a sorted position
            // to an entry index, and sortRank gives the reverse.
            Array.Sort(primary, rank);
            int[] sortRank = new int[count];
            // prev and next form a doubly linked list over sorted positions; visited entries are
            // unlinked so later scans skip them.
            int[] prev = new int[count];
            int[] next = new int[count];
            for (int i = 0; i < count; i++)
            {
                sortRank[rank[i]] = i;
                prev[i] = i - 1;
                next[i] = i + 1 < count ? i + 1 : -1;
            }
            List<int> ordered = new List<int>(count);
            Point2d current = new Point2d(0, 0);
            // Nearest to (0, 0), lowest index on ties.
            int first = 0;
            double best = double.MaxValue;
            for (int i = 0; i < count; i++)
            {
                double d = Geometry2d.DistanceSquared(current, entries[i]);
                if (d < best) { best = d; first = i; }
            }
            while (true)
            {
                ordered.Add(first);
                current = entries[first];
                // Unlinks the chosen entry in constant time through its sorted position.
                int n = sortRank[first];
                int left = prev[n], right = next[n];
                if (left >= 0) next[left] = right;
                if (right >= 0) prev[right] = left;
                // Stops once the last entry is placed; until then at least one entry stays linked,
                // so a match is always found below.
                if (ordered.Count == count) break;

                // Nearest remaining entry to `current`, by the same comparison.
                double bestValue = double.MaxValue;
                int match = int.MaxValue;
                double currentPrimary = alongX ? current.X : current.Y;
                int p = right;
                while (p >= 0)
                {
                    int idx = rank[p];
                    double gap = currentPrimary - primary[p];
                    // The break is strict, so entries whose axis gap alone equals the best
                    // distance are still compared and the lower-index tie rule holds.
                    if (gap * gap > bestValue) break;
                    double d = Geometry2d.DistanceSquared(current, entries[idx]);
                    if (d < bestValue || (d == bestValue && idx < match)) { bestValue = d; match = idx; }
                    p = next[p];
                }
                // The left scan mirrors the right one, so ties found on either side resolve to the
                // lower index.
                p = left;
                while (p >= 0)
                {
                    int idx = rank[p];
                    double gap = currentPrimary - primary[p];
                    if (gap * gap > bestValue) break;
                    double d = Geometry2d.DistanceSquared(current, entries[idx]);
                    if (d < bestValue || (d == bestValue && idx < match)) { bestValue = d; match = idx; }
                    p = prev[p];
                }
                first = match;
            }
            return ordered;
        }

        /// <summary>
        /// Sums straight moves from the origin through each entry point in order. Entries at (3,4)
        /// then (3,10) give 5 + 6 = 11, plus about 10.44 back to the origin when the boundary is
        /// included.
        /// </summary>
        internal static double RapidTravel(IReadOnlyList<CncPrimitive> primitives,
            IReadOnlyList<int> order, bool includePanelBoundary)
        {
            double total = 0;
            Point2d current = new Point2d(0, 0);
            for (int i = 0; i < order.Count; i++)
            {
                Point2d entry = Geometry2d.EntryPoint(primitives[order[i]]);
                total += Math.Sqrt(Geometry2d.DistanceSquared(current, entry));
                current = entry;
            }
            if (includePanelBoundary)
                total += Math.Sqrt(Geometry2d.DistanceSquared(current, new Point2d(0, 0)));
            return total;
        }
    }
}
