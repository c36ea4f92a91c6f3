/*
 * Turns a curved shape (surface, Brep, extrusion, SubD or mesh) into flat pieces for cutting sheet
 * stock. Run scales everything to millimetres, splits and cuts along seams and user curves, and
 * meshes the result. It then flattens each disconnected piece, builds outline curves, a
 * strain-coloured mesh and optional roll lines, and places the pieces side by side on the target
 * plane in document units. The private helpers serve single stages of that path. Errors, warnings
 * and remarks are collected on the outcome rather than thrown, so a partly failed run still
 * returns whatever pieces succeeded, plus a text report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ToolCore.Blank;
using ToolCore.RhinoAdapters;

namespace ObnoRix.Utils;

/// <summary>
/// Trải mặt cong (mặt, Brep, khối đùn, SubD hoặc lưới) thành hình phẳng:
/// chuẩn hoá sang mm, cắt đường nối và đường cắt người dùng, chia lưới, trải
/// từng mảnh, dựng biên phẳng, bản đồ biến dạng, đường lăn, rồi đặt các mảnh
/// lên mặt phẳng đích theo đơn vị tài liệu.
/// </summary>
public static class SurfaceFlattenPipeline
{
    /// <summary>Lưới tự động nhắm ~bao nhiêu tam giác (một mảnh).</summary>
    public const int AutoTargetTriangles = 8000;

    /// <summary>Chặn cứng: vượt thì báo lỗi, không trải.</summary>
    public const double MaximumEstimatedTriangles = 300_000;

    /// <summary>Vượt thì cảnh báo "chậm" — vẫn trải tiếp.</summary>
    public const double SlowEstimatedTriangles = 60_000;

    /// <summary>Chạy trọn đường ống cho một lần giải.</summary>
    public static SurfaceFlattenOutcome Run(SurfaceFlattenRequest request)
    {
        // The outcome is returned on every path; failures are recorded as Error messages on it, so
        // callers must inspect Messages and piece state rather than expect exceptions.
        var outcome = new SurfaceFlattenOutcome();
        if (request is null) { Error(outcome, "Không có yêu cầu."); return outcome; }

        // Kiểm tra tham số sớm để báo lỗi rõ ràng.
        var invalid = Validate(request);
        // Validate returns the first problem it finds as text, and an empty string when the
        // request passes.
        if (invalid.Length != 0) { Error(outcome, invalid); return outcome; }

        // factor converts document units to mm. The tolerance is floored at 1e-6 mm so that the
        // windows derived from it below can never collapse to zero.
        double factor = request.UnitToMm;
        double modelTol = Math.Max(request.ModelTolerance * factor, 1e-6);
        // 1 — Chuẩn hoá sang mm.
        var scaleIn = Transform.Scale(Point3d.Origin, factor);

        // Exactly one of brep and rawMesh is set by the switch below. Later stages branch on
        // whichever one is non-null.
        Brep? brep = null;
        Mesh? rawMesh = null;
        switch (request.Shape)
        {
            case Brep rawBrep:
                // The Brep is duplicated, and the other cases build new objects, so the scaling,
                // repair and splitting below never modify the caller's geometry.
                brep = rawBrep.DuplicateBrep();
                break;
            case Extrusion extrusion:
                brep = extrusion.ToBrep();
                break;
            case Surface surface:
                brep = surface.ToBrep();
                break;
            case SubD subD:
                // SubD conversion is wrapped because it can throw. The message becomes a
                // user-facing error instead of an exception.
                try { brep = subD.ToBrep(SubDToBrepOptions.Default); }
                catch (Exception error)
                { Error(outcome, $"Không đổi được SubD sang Brep: {error.Message}"); return outcome; }
                break;
            case Mesh mesh:
                rawMesh = mesh.DuplicateMesh();
                break;
            default:
                Error(outcome, "Chỉ nhận mặt, Brep, khối đùn, SubD hoặc lưới.");
                return outcome;
        }
        if (brep is null && rawMesh is null)
        { Error(outcome, "Không đọc được hình học đầu vào."); return outcome; }

        // Scaling is skipped when the document is already in mm, within 1e-12.
        if (Math.Abs(factor - 1.0) > 1e-12)
        {
            brep?.Transform(scaleIn);
            rawMesh?.Transform(scaleIn);
        }

        if (brep is not null && !brep.IsValid)
        {
            // Repair is attempted once. If the Brep is still invalid the run continues, with a
            // warning rather than an error.
            brep.Repair(modelTol);
            if (!brep.IsValid)
                Warn(outcome, "Brep không hợp lệ theo Rhino — vẫn thử trải, nhưng nên sửa hình trước (_Check).");
        }

        // The bounding box diagonal sets the scale for the auto clamps and windows computed later.
        var bounds = (brep?.GetBoundingBox(accurate: true)
                      ?? rawMesh!.GetBoundingBox(accurate: true));
        double diagonal = bounds.Diagonal.Length;
        double area = brep is null
            ? AreaMassProperties.Compute(rawMesh!, true, false, false, false)?.Area ?? 0.0
            : AreaMassProperties.Compute(brep, true, false, false, false)?.Area ?? 0.0;
        // The negated comparisons also reject NaN, which a plain "<= 0" test would let through.
        if (!(area > 0.0) || !(diagonal > 0.0))
        { Error(outcome, "Hình đầu vào có diện tích bằng 0."); return outcome; }

        // 2 — Kích thước lưới và sai lệch dây cung; cạnh nhỏ nhất = cạnh/10.
        double elementSize = request.ElementSize > 0
            ? request.ElementSize * factor
            : Math.Sqrt(4.0 * area / (Math.Sqrt(3.0) * AutoTargetTriangles));
        // Only the auto size is clamped, to between diagonal/2000 and diagonal/10. A user-given
        // size is taken as is.
        if (request.ElementSize <= 0)
            elementSize = Math.Min(Math.Max(elementSize, diagonal / 2000.0), diagonal / 10.0);

        // Default chord sag is 1% of the element size, e.g. 0.17 mm for h = 17 mm. The floor of
        // 1e-7 of the diagonal keeps it from being too small for the model's scale.
        double chord = request.Accuracy > 0
            ? request.Accuracy * factor
            : Math.Max(elementSize / 100.0, 1e-7 * diagonal);
        // The chord sag must be strictly below the element size, or the mesher cannot satisfy both
        // limits.
        if (chord >= elementSize)
        {
            Error(outcome, "Accuracy phải nhỏ hơn Element size (sai lệch dây cung lớn hơn cả cạnh lưới).");
            return outcome;
        }

        outcome.ElementSizeMm = elementSize;
        outcome.AccuracyMm = chord;

        // Estimated triangle count is area over equilateral triangle area. Example: 1e6 mm² with h
        // = 5 mm gives about 92,000 triangles, which is above the slow threshold (warning) but
        // under the 300,000 cap (error).
        double estimated = area / (Math.Sqrt(3.0) / 4.0 * elementSize * elementSize);
        if (estimated > MaximumEstimatedTriangles)
        {
            Error(outcome,
                $"Element size {Model(elementSize, factor, request.UnitName)} quá nhỏ: ước tính {estimated:N0} tam giác " +
                $"(trần {MaximumEstimatedTriangles:N0}). Tăng Element size hoặc để 0 (Auto).");
            return outcome;
        }
        if (estimated > SlowEstimatedTriangles)
            Warn(outcome, $"Lưới lớn (~{estimated:N0} tam giác) — có thể mất vài chục giây.");

        MeshPolicy policy;
        MeshPolicy referencePolicy;
        try
        {
            // Both policies grade from h down to h/10, which is why the report prints h-min as
            // h/10. referencePolicy differs only in chord tolerance, which is derived from policy.
            // It is used for the initial meshing and for the weld and chord windows.
            policy = MeshPolicy.Graded(chord, elementSize, elementSize / 10.0);
            referencePolicy = MeshPolicy.Graded(MeshPipeline.ReferenceChordTolerance(policy), elementSize, elementSize / 10.0);
        }
        catch (ArgumentException error) { Error(outcome, $"Thông số lưới không hợp lệ: {error.Message}"); return outcome; }

        // User cut curves are copied and scaled. Null or invalid ones are skipped silently, so
        // CutCount and the "#index" in later warnings count only the kept curves, in their
        // original order.
        var userCuts = new List<Curve>();
        foreach (var source in request.CutCurves)
        {
            if (source is null || !source.IsValid) continue;
            var copy = source.DuplicateCurve()!;
            if (Math.Abs(factor - 1.0) > 1e-12) copy.Transform(scaleIn);
            userCuts.Add(copy);
        }
        outcome.CutCount = userCuts.Count;

        // 3 — Với Brep: tách theo đường cắt người dùng, rồi lấy các đường nối
        //     (seam) cần cắt trên lưới.
        var userPolylines = new List<IList<V3>>();
        // The owner list runs parallel to userPolylines. It stores which user curve each polyline
        // came from, because one curve can yield several on-surface runs.
        var userOwners = new List<int>();                 // chỉ số đường cắt người dùng
        // Seam polylines are held apart from user cut polylines because each seam is cut on its
        // own later.
        var seamPolylines = new List<IList<V3>>();
        // touchWindow is the distance within which a mesh edge counts as lying on a curve: the
        // largest of 4× model tolerance, 20× weld tolerance and 1e-7 of the diagonal. The mark
        // window widens it by two chord sags, since mesh edges may sit that far off the exact
        // surface.
        double touchWindow = Math.Max(Math.Max(4.0 * modelTol, 20.0 * referencePolicy.WeldToleranceMm), 1e-7 * diagonal);
        double markWindow = touchWindow + 2.0 * referencePolicy.ChordToleranceMm;

        if (brep is not null)
        {
            if (userCuts.Count > 0)
            {
                Brep[]? parts = null;
                // If splitting throws or yields nothing, the unsplit Brep is kept. Cutting still
                // happens later on the mesh from the projected polylines.
                try { parts = brep.Split(userCuts, modelTol); }
                catch { parts = null; }
                if (parts is not null && parts.Length > 0)
                {
                    // The split parts are appended into one Brep, so meshing and seam detection
                    // treat them together and the parts stay in a single mesh until the components
                    // are separated.
                    var joined = new Brep();
                    foreach (var part in parts) joined.Append(part);
                    brep = joined;
                }
            }

            if (request.CutSeams)
            {
                // Only edges that IsSeam accepts are sampled. Each seam is converted to a V3
                // polyline, and samples with fewer than two points are dropped.
                foreach (var edge in brep.Edges)
                {
                    if (!IsSeam(brep, edge)) continue;
                    Curve? seam = edge.DuplicateCurve();
                    if (seam is null) continue;
                    var polyline = CurveMapping.Sample(seam, touchWindow, elementSize);
                    if (polyline.Count >= 2)
                        seamPolylines.Add(polyline.Select(p => new V3(p.X, p.Y, p.Z)).ToList());
                }
            }
        }

        // User cuts are projected onto the split Brep when there is one, otherwise onto the raw
        // mesh.
        GeometryBase hostForMapping = (GeometryBase?)brep ?? rawMesh!;
        for (int i = 0; i < userCuts.Count; i++)
        {
            // Points are accepted within at least 4× model tolerance of the host. Each contiguous
            // on-surface run becomes its own polyline, owned by curve i.
            foreach (var part in OnSurfaceRuns(userCuts[i], hostForMapping,
                         Math.Max(touchWindow, 4.0 * modelTol), touchWindow, elementSize))
                AddPolyline(userPolylines, userOwners, part, i);
        }

        // 4 — Chia lưới tam giác.
        RhinoMeshAdapter.Result initial = brep is not null
            ? RhinoMeshAdapter.BrepToTriMesh(brep, referencePolicy)
            : RhinoMeshAdapter.ToTriMesh(rawMesh!, referencePolicy.WeldToleranceMm);
        // A failed initial mesh ends the run, since every later stage works on this mesh.
        if (!initial.Ok) { Error(outcome, $"Chia lưới hỏng: {initial.Failure}"); return outcome; }
        if (initial.DegenerateDropped > 0)
            Remark(outcome, $"Đã bỏ {initial.DegenerateDropped} mặt suy biến sau khi hàn lưới.");

        // cumulative is replaced by each cutting step below. Seams are cut first, then user
        // curves.
        var cumulative = initial.Mesh!;

        // 5 — Cắt đường nối trên lưới.
        int passSeams = 0;
        // Each seam is cut separately with its own report. CutSeamIfNeeded decides whether opening
        // is required at all.
        foreach (var seam in seamPolylines)
        {
            var decisionInfo = new MeshCutReport();
            cumulative = MeshCut.CutSeamIfNeeded(cumulative, seam, touchWindow, markWindow,
                out var decision, decisionInfo);
            switch (decision)
            {
                case SeamDecision.NotFound:
                    Warn(outcome, "Không tìm thấy cạnh lưới dọc một đường nối — mặt kín có thể chưa được mở.");
                    break;
                case SeamDecision.NotNeeded:
                    // NotNeeded seams are only counted. They add to the remark below, not to
                    // SeamCount.
                    passSeams++;
                    break;
                default:
                    outcome.SeamCount += 1;
                    // Coverage(0) refers to the single seam polyline passed in. Below 95% of its
                    // length cut, the piece may stay partly joined.
                    if (decisionInfo.Coverage(0) < 0.95)
                        Warn(outcome, $"Chỉ cắt được {100.0 * decisionInfo.Coverage(0):0.#}% chiều dài một đường nối — hình trải có thể còn dính một phần.");
                    break;
            }
        }
        if (passSeams > 0)
            Remark(outcome, $"{passSeams} đường nối không cần cắt (mặt đã là một tấm liền, đầu mút không phải điểm nón).");

        // Cắt người dùng: đánh dấu cạnh lưới dọc đường cắt rồi tách theo các cạnh ấy.
        if (userPolylines.Count > 0)
        {
            var cutInfo = new MeshCutReport();
            // All user polylines are marked in one pass and cut once. The shared report keeps
            // per-polyline lengths, in the same order as userOwners, for the coverage check.
            var marks = MeshCut.MarkEdgesAlong(cumulative, userPolylines, touchWindow, markWindow, cutInfo);
            cumulative = MeshCut.Cut(cumulative, marks, cutInfo);
            ReportCoverage(outcome, cutInfo, userOwners, userCuts.Count);
        }

        // 6 — Tách mảnh rời rồi trải từng mảnh.
        var pieces = MeshCut.SplitComponents(cumulative);
        // An empty result after cutting is fatal. No piece exists to flatten.
        if (pieces.Count == 0) { Error(outcome, "Lưới rỗng sau khi cắt."); return outcome; }
        if (pieces.Count > 1)
            Remark(outcome, $"Hình gồm {pieces.Count} mảnh rời — trải từng mảnh, xếp từ trái sang phải.");

        // Origin and Direction anchoring are honoured only when the cut mesh forms a single piece.
        bool singlePiece = pieces.Count == 1;
        if (!singlePiece && request.Origin.IsValid)
            Remark(outcome, "Origin/Direction chỉ áp dụng khi có MỘT mảnh — đã bỏ qua.");

        for (int pi = 0; pi < pieces.Count; pi++)
        {
            // The piece is added to the outcome before it is processed, so a piece that fails
            // later still appears, with its Failure text and Ok false.
            var piece = new SurfaceFlattenPiece { Index = pi };
            outcome.Pieces.Add(piece);
            string scope = pieces.Count <= 1 ? "" : $"Mảnh {pi + 1}: ";

            // Preparation uses the finer solving policy, not the reference one, together with the
            // feature curves and exact surface from the initial meshing.
            var prepared = MeshPipeline.Prepare(pieces[pi], policy, null,
                initial.FeatureCurves, initial.ExactSurface);
            piece.Prepared = prepared;
            if (!prepared.Ok)
            {
                piece.Failure = prepared.Failure;
                Error(outcome, $"{scope}{prepared.Failure}{Advice(prepared.Failure!)}");
                continue;
            }
            if (!prepared.GoodForSolver)
            {
                piece.Failure = $"Lưới sau khi sửa vẫn không đủ chất lượng: {prepared.Quality.Verdict}";
                Error(outcome, $"{scope}{piece.Failure}");
                continue;
            }

            // The outline tolerance is 2e-4 of the piece diagonal, clamped to [1e-5, 0.02] mm. For
            // example, a 500 mm piece gives 0.1, which is capped to 0.02 mm.
            double meshDiagonal = Diagonal(prepared.Mesh!);
            var options = new SurfaceFlattenOptions
            {
                StrainLimit = request.StrainLimitPercent / 100.0,
                TimeBudgetSeconds = request.TimeBudgetSeconds,
                PreserveBoundaryLengths = request.PreserveBoundaryLengths,
                Material = request.Material,
                PreserveCorners = request.PreserveCorners,
                OutlineToleranceMm = Math.Min(0.02, Math.Max(2e-4 * meshDiagonal, 1e-5)),
            };
            // Pháp tuyến tại góc tam giác lấy từ mặt CAD (chỉ khi có Brep).
            options.CornerNormals = brep is not null
                ? CornerNormals(brep, prepared.Mesh!, Math.Max(elementSize, 10.0 * chord))
                : null;
            // A Brep whose normals could not be sampled falls back to chord-based edge lengths;
            // this is only remarked, not treated as an error.
            if (brep is not null && options.CornerNormals is null)
                Remark(outcome, $"{scope}Không lấy được pháp tuyến mặt — đo cạnh theo dây cung.");

            // This starts as the prepared mesh and is swapped for the neutral-layer mesh when
            // thickness shifts the nodes. The reference identity check below depends on that swap.
            var trianglesToSolve = prepared.Mesh!;

            // Bề dày: trải trên lớp trung hoà.
            if (request.Thickness > 0.0)
            {
                // Thickness is scaled to mm like the geometry. The neutral layer is built from the
                // same corner normals the solver gets.
                var layer = NeutralLayer.Build(prepared.Mesh!, options.CornerNormals,
                    request.Thickness * factor, request.Face, request.KFactor);
                piece.Layer = layer;
                if (!layer.Ok)
                {
                    piece.Failure = $"Bề dày: {layer.Failure}";
                    Error(outcome, $"{scope}{piece.Failure}");
                    continue;
                }
                // Only a shifted layer changes the mesh to solve. An unshifted layer just adds a
                // remark.
                if (layer.Shifted)
                {
                    trianglesToSolve = layer.Mesh!;
                    if (layer.CreaseNodes > 0)
                        Warn(outcome, $"{scope}{layer.CreaseNodes} nút nằm trên nếp gấp SẮC — lớp trung hoà ở đó dựng theo góc vát (bán kính trong = 0). Tôn gập có bán kính thì vẽ đúng bán kính gập để trải theo cung.");
                }
                else
                    Remark(outcome, $"{scope}{layer.Summary()}.");
            }

            // Origin is a point, so it is scaled into mm. It is then mapped onto the neutral layer
            // when one exists, so the anchor sits on the surface actually being flattened.
            if (singlePiece && request.Origin.IsValid)
            {
                // Neo gốc: điểm Origin (mm), chiếu lên lớp trung hoà nếu có.
                var seed = request.Origin;
                seed.Transform(scaleIn);
                options.Anchor = piece.Layer?.MapPoint(new V3(seed.X, seed.Y, seed.Z))
                                 ?? new V3(seed.X, seed.Y, seed.Z);
                if (request.Direction.IsValid && request.Direction.Length > 0)
                    options.AlignDirection = new V3(request.Direction.X, request.Direction.Y, request.Direction.Z);
            }
            else if (request.Direction.IsValid && request.Direction.Length > 0 && singlePiece)
                Remark(outcome, "Có Direction nhưng thiếu Origin — bỏ qua Direction.");

            // Chiều dài biên CAD chỉ đo khi lưới trải chính là lưới đã chuẩn bị.
            if (ReferenceEquals(trianglesToSolve, prepared.Mesh!))
            {
                // CAD boundary lengths are measured only when the solver runs on the prepared mesh
                // itself. A neutral-layer mesh has different edge lengths, so the measure would
                // not apply.
                options.BoundaryLengths = CadBoundaryLengths.Measure(
                    trianglesToSolve, pieces[pi],
                    initial.FeatureCurves, Math.Max(policy.ChordToleranceMm, chord),
                    out var lengthInfo);
                if (lengthInfo.Unmatched > 0) Remark(outcome, scope + lengthInfo.Summary() + ".");
            }
            SurfaceFlattenResult core;
            // Cancellation is not caught, so it reaches the caller. Any other solver exception
            // fails only this piece.
            try { core = SurfaceFlattener.Run(trianglesToSolve, options); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                piece.Failure = $"Lỗi bộ trải: {error.Message}";
                Error(outcome, $"{scope}{piece.Failure}");
                continue;
            }

            piece.Core = core;
            foreach (var warning in core.Warnings)
            {
                // Warnings about boundary lengths or corners that could not be held are raised to
                // Warning level; all other solver warnings are logged as Remarks.
                if (warning.StartsWith("Không giữ được chiều dài biên", StringComparison.Ordinal) ||
                    warning.StartsWith("Không giữ được góc biên", StringComparison.Ordinal)) Warn(outcome, $"{scope}{warning}");
                else Remark(outcome, $"{scope}{warning}");
            }

            // An untrustworthy result fails the piece with the blank's own failure reason, and no
            // outline or map is built.
            if (!core.Trustworthy)
            {
                piece.Failure = core.Blank.FailureReason;
                Error(outcome, $"{scope}{core.Blank.FailureReason}");
                continue;
            }

            // finalNodes holds the 3D node positions behind the flat map. It is replaced below
            // when auto cuts change the mesh topology.
            V3[] finalNodes = prepared.Mesh!.Final;

            // Tự cắt thêm khi diện tích vượt ngưỡng biến dạng.
            if (request.AutoCuts > 0 && core.AreaOverLimitPercent > 0.1)
            {
                CutSuggestionResult? suggestion = null;
                try { suggestion = CutSuggestion.Run(
                    trianglesToSolve, options, request.AutoCuts, core); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    Warn(outcome, $"{scope}Tự cắt hỏng: {error.Message} — giữ hình trải chưa cắt.");
                }
                if (suggestion is not null)
                {
                    piece.Suggestion = suggestion;
                    // The suggested cut is adopted only if re-solving after it is trustworthy.
                    // Otherwise the uncut result stays, but the suggestion is still recorded and
                    // summarised.
                    if (suggestion.CutMesh is not null && suggestion.After is not null && suggestion.After.Trustworthy)
                    {
                        core = suggestion.After;
                        piece.Core = core;
                        // The prepared mesh is re-cut along the suggested edges, so the map's 3D
                        // nodes match the topology of the new flat blank.
                        finalNodes = MeshCut.Cut(
                            prepared.Mesh!, suggestion.Edges, null).Final;
                        // Auto cut paths are node indices into the prepared mesh. They are turned
                        // into 3D polylines and scaled back to document units, but not moved onto
                        // the target plane.
                        double unscale = 1.0 / factor;
                        var fromMm = Transform.Scale(Point3d.Origin, unscale);
                        var source = prepared.Mesh!.Final;
                        foreach (var path in suggestion.Paths)
                        {
                            var modelCut = new PolylineCurve(path.Select(
                                i => new Point3d(source[i].X, source[i].Y, source[i].Z)));
                            modelCut.Transform(fromMm);
                            piece.AutoCuts.Add(modelCut);
                        }
                    }
                    Remark(outcome, $"{scope}{suggestion.Summary()}");
                }
            }
            else if (request.AutoCuts > 0)
                Remark(outcome, $"{scope}Auto cuts: không cần cắt — biến dạng đã trong ngưỡng.");

            // Biên phẳng → đường thẳng/cung và mặt phẳng.
            double polylineChord = Math.Min(Math.Max(modelTol, 1e-6), 0.01);
            // Outline curves use a chord of max(model tolerance, 1e-6), capped at 0.01 mm.
            var built = RhinoMeshAdapter.FlatOutlineCurves(core.Blank, polylineChord);
            // When no line or arc outline can be fitted, the raw mesh boundary polylines are used,
            // so the piece still has an outline.
            if (built.Count == 0)
            {
                Warn(outcome, $"{scope}Chưa dựng được biên thành đường thẳng/cung ({core.Blank.Outline.Message}) — xuất đường gấp khúc của lưới.");
                built = RhinoMeshAdapter.BoundaryPolylines(core.Blank).Select(p => p.ToPolylineCurve()).ToList<Curve>();
            }
            piece.Outline = built;
            piece.Surface = RhinoMeshAdapter.FlatSurface(core.Blank, polylineChord);
            if (piece.Surface is null)
                Warn(outcome, $"{scope}Chưa dựng được MẶT phẳng từ biên — chỉ có đường.");

            // The strain mesh, outline, roll lines and surface are all built in flat mm. They are
            // moved into place together later.
            piece.StrainMap = StrainMesh(core, request.StrainLimitPercent);
            piece.FaceStrainPercent = new List<double>(core.DominantStrainPercent);
            piece.CornerNormals = options.CornerNormals;

            // Roll lines are built only on request. Their note is always added as a remark,
            // including when the piece is skipped as flat or not developable.
            if (request.RollLines > 0)
            {
                BuildRollLines(piece, built, request.RollLines, elementSize, brep);
                Remark(outcome, $"{scope}{piece.RollNote}");
            }

            // Bản đồ từ mặt 3D sang hình phẳng cho đường người dùng.
            piece.Map = piece.Layer is { Shifted: true }
                ? new FlatMap(finalNodes, core.Blank.FlatNodes, core.Blank.Triangles)
                : FlatMap.From(core.Blank);

            // Worst strain is the larger magnitude of peak stretch and peak compression. The
            // outcome keeps the maximum over all pieces.
            double worstStrain = Math.Max(Math.Abs(core.MaxStretchPercent), Math.Abs(core.MaxCompressionPercent));
            outcome.MaxAbsStrainPercent = Math.Max(outcome.MaxAbsStrainPercent, worstStrain);

            if (core.AreaOverLimitPercent > 0.0)
            {
                Warn(outcome, $"{scope}{core.AreaOverLimitPercent:0.##}% diện tích có biến dạng vượt ±{request.StrainLimitPercent:0.###}% (lớn nhất {worstStrain:0.###}%).");
            }
        }

        // 7 — Về đơn vị tài liệu, đặt lên mặt phẳng đích, xếp các mảnh từ trái sang phải.
        var toModelUnits = Transform.Scale(Point3d.Origin, 1.0 / factor);
        // Plane-to-plane from World XY means flat coordinates become in-plane coordinates of the
        // target plane.
        var toTarget = Transform.PlaneToPlane(Plane.WorldXY, request.Target);
        // Boxes are taken in flat mm before any transform is applied, so the layout works in
        // solver space.
        var boxes = new Dictionary<SurfaceFlattenPiece, BoundingBox>();
        double gap = 0.0;
        foreach (var piece in outcome.Pieces)
        {
            if (!piece.Ok) continue;
            var box = OutlineBox(piece);
            boxes[piece] = box;
            gap = Math.Max(gap, box.Max.Y - box.Min.Y);
        }
        // The gap is 10% of the tallest piece, with a minimum of 10 mm. For example, a 300 mm tall
        // piece gives 30 mm, a 50 mm piece gives 10 mm.
        gap = Math.Max(0.1 * gap, 10.0);
        double offsetX = 0.0;
        foreach (var piece in outcome.Pieces)
        {
            if (!piece.Ok) continue;
            var box = boxes[piece];
            // An anchored piece keeps the position the solver gave it. Any other piece is moved so
            // its box's lower-left corner lies at the origin.
            var toOrigin = piece.Core!.Anchored
                ? Transform.Identity
                : Transform.Translation(-box.Min.X, -box.Min.Y, 0.0);
            // Only multi-piece results are shifted. offsetX still advances by width plus gap on
            // every piece, laying them left to right.
            var shift = singlePiece ? Transform.Identity : Transform.Translation(offsetX, 0.0, 0.0);
            offsetX += box.Max.X - box.Min.X + gap;
            // In RhinoCommon the rightmost transform applies first: to origin, then shift, then
            // back to document units, then onto the target plane.
            piece.ToModel = toTarget * toModelUnits * shift * toOrigin;
            foreach (var curve in piece.Outline) curve.Transform(piece.ToModel);
            foreach (var curve in piece.RollLines) curve.Transform(piece.ToModel);
            piece.Surface?.Transform(piece.ToModel);
            piece.StrainMap?.Transform(piece.ToModel);
        }

        // Map curves accept points up to the largest of 3× chord sag, 5× model tolerance and 1e-4
        // of the diagonal off the surface.
        MapCurves(outcome, request, scaleIn,
            Math.Max(3.0 * chord, Math.Max(5.0 * modelTol, 1e-4 * diagonal)), elementSize);
        // The report is built last, so it sees every message and piece state, including the
        // placement results.
        outcome.Report = BuildReport(outcome, request, factor);
        return outcome;
    }

    /// <summary>Chiếu các đường người dùng lên hình phẳng của mảnh gần nhất.</summary>
    private static void MapCurves(SurfaceFlattenOutcome outcome, SurfaceFlattenRequest request, Transform toMm, double maxDistance, double h)
    {
        // Only successful pieces with a map can receive mapped curves.
        var usable = outcome.Pieces.Where(p => p.Ok && p.Map != null).ToList();
        int outside = 0;
        // Every request curve gets an output list, even an empty one. This keeps MappedCurves
        // index-aligned with request.MapCurves.
        for (int c = 0; c < request.MapCurves.Count; c++)
        {
            var mapped = new List<Curve>();
            outcome.MappedCurves.Add(mapped);
            var source = request.MapCurves[c];
            if (source is null || !source.IsValid || usable.Count == 0) continue;

            // The curve is scaled to mm because the maps are built from mm geometry.
            var curve = source.DuplicateCurve();
            curve.Transform(toMm);
            foreach (var (flat, index) in CurveMapping.Map(curve, p =>
                     {
                         var point = new V3(p.X, p.Y, p.Z);
                         int best = -1;
                         V2 bestFlat = default;
                         double bestDistance = double.MaxValue;
                         for (int m = 0; m < usable.Count; m++)
                         {
                             // Each usable piece is tried. A negative triangle means the point is
                             // not on that piece, and among the hits the smallest distance wins.
                             var candidate = usable[m].Map!.Map(point, out double distance, out int triangle);
                             if (triangle >= 0 && distance < bestDistance)
                             {
                                 bestDistance = distance;
                                 bestFlat = candidate;
                                 best = m;
                             }
                         }
                         // The negated test also rejects a NaN distance. A rejected point returns
                         // index -1 and Point3d.Unset.
                         if (best >= 0 && !(bestDistance > maxDistance))
                             return (best, new Point3d(bestFlat.X, bestFlat.Y, 0.0));
                         return (-1, Point3d.Unset);
                     }, Math.Max(maxDistance / 4.0, 1e-6), 0.5 * h, ref outside))
            {
                // The flat segment is in that piece's solver mm space. It receives the same
                // placement transform as the piece's outline.
                flat.Transform(usable[index].ToModel);
                mapped.Add(flat);
            }
        }
        // outside is accumulated by reference across all curves and reported once as a single
        // warning.
        if (outside > 0)
            Warn(outcome, $"{outside} điểm của Map curves nằm ngoài mặt — các đoạn ấy bị bỏ qua.");
    }

    /// <summary>Dựng đường lăn dọc quỹ đạo uốn trên hình phẳng.</summary>
    private static void BuildRollLines(SurfaceFlattenPiece piece, List<Curve> outline, int count, double h, Brep? brep)
    {
        // Formatting uses the current UI culture, so the note matches the user's number format.
        var culture = CultureInfo.CurrentCulture;
        var core = piece.Core!;
        var blank = core.Blank;
        // Roll lines need straight rulings, which only a developable result provides.
        if (!core.Developable)
        {
            piece.RollNote = "Đường lăn: mảnh KHÔNG khai triển được — không có đường sinh thẳng, không dựng đường lăn.";
            return;
        }

        // Per-triangle curvature and flat directions come from the blank and the CAD corner
        // normals. The map converts between flat points and the final 3D nodes.
        TriangleCurvature[] k = SurfaceStrain.Curvatures(blank, piece.CornerNormals);
        var map = new FlatMap(blank.FinalNodes, blank.FlatNodes, blank.Triangles);

        var flatBox = BoundingBox.Empty;
        foreach (var node in blank.FlatNodes)
            flatBox.Union(new Point3d(node.X, node.Y, 0.0));
        double diagonal = flatBox.Diagonal.Length;
        // Curvature below 1e-5 divided by the flat diagonal counts as flat. For a 1000 mm blank
        // that is 1e-8 per mm.
        double kEps = 1e-5 / Math.Max(diagonal, 1e-9);

        double sumX = 0.0, sumY = 0.0, sumArea = 0.0;
        int largest = -1;
        double largestArea = 0.0;
        // The seed is the area-weighted centroid, in flat space, of curved triangles only. The
        // largest curved triangle is remembered as a fallback seed.
        for (int t = 0; t < blank.Triangles.Length; t++)
        {
            if (!k[t].Valid || Math.Abs(k[t].KMax) <= kEps) continue;
            var tri = blank.Triangles[t];
            var a = blank.FlatNodes[tri.A];
            var b = blank.FlatNodes[tri.B];
            var c = blank.FlatNodes[tri.C];
            double triArea = Math.Abs((b - a).Cross(c - a));
            sumX += triArea * (a.X + b.X + c.X) / 3.0;
            sumY += triArea * (a.Y + b.Y + c.Y) / 3.0;
            sumArea += triArea;
            if (triArea > largestArea)
            {
                largestArea = triArea;
                largest = t;
            }
        }
        // With no curved area the piece is flat, so no roll lines are needed.
        if (!(sumArea > 0.0))
        {
            piece.RollNote = "Đường lăn: mảnh PHẲNG — không cần lăn.";
            return;
        }

        // The trace steps a quarter element size. maxSteps allows a path of four diagonals, plus
        // slack, before giving up.
        double ds = 0.25 * h;
        double inside = 1e-6 * diagonal;
        int maxSteps = (int)Math.Ceiling(4.0 * diagonal / ds) + 10;

        var seed = new V2(sumX / sumArea, sumY / sumArea);
        // The centroid can fall outside a non-convex blank, or on an invalid triangle. The centre
        // of the largest curved triangle is then used instead.
        if (!Inside(seed, out int seedTri) || !k[seedTri].Valid)
        {
            var tri = blank.Triangles[largest];
            seed = (1.0 / 3.0) * (blank.FlatNodes[tri.A] + blank.FlatNodes[tri.B] + blank.FlatNodes[tri.C]);
            seedTri = largest;
        }

        var seedBend = k[seedTri].BendFlat;
        // The bend path is traced both ways from the seed along the bend direction. Each trace's
        // last entry holds its accumulated bend angle in radians.
        var forward = Trace(seed, seedBend);
        var backward = Trace(seed, -1.0 * seedBend);
        double back = backward[backward.Count - 1].Bend;
        double total = back + forward[forward.Count - 1].Bend;

        var track = new List<(V2 Point, double Bend)>();
        // The backward trace is reversed, skipping its seed entry, and rebased so the bend rises
        // from 0 at the far end to "back" at the seed. The forward trace continues from there, so
        // the bend along the track only grows, up to total.
        for (int index = backward.Count - 1; index >= 1; index--)
            track.Add((backward[index].Point, back - backward[index].Bend));
        foreach (var (point, bend) in forward)
            track.Add((point, back + bend));

        // Lines are placed at the middle of equal bend intervals. For example, total 90° with
        // count 3 gives targets of 15°, 45° and 75°, at 30° each.
        double angleEach = total / count * 180.0 / Math.PI;
        var seeds = new List<V2>();
        int exactCount = 0;
        for (int n = 1; n <= count; n++)
        {
            double target = (n - 0.5) * total / count;
            int s = 1;
            while (s < track.Count - 1 && track[s].Bend < target) s++;
            var (p0, b0) = track[s - 1];
            var (p1, b1) = track[s];
            double fraction = b1 > b0 ? (target - b0) / (b1 - b0) : 0.0;
            var at = p0 + fraction * (p1 - p0);
            // Targets that land outside the blank or on an invalid triangle are skipped, so fewer
            // lines than requested may be produced.
            if (!Inside(at, out int atTri) || !k[atTri].Valid) continue;

            // The ruling from the real surface is preferred; the mesh triangle's ruling is used
            // when none is available. A line is clipped to the outline on both sides or dropped.
            var ruling = ExactRuling(map, at, brep, diagonal, out bool exact) ?? k[atTri].RulingFlat;
            if (exact) exactCount++;
            var line = ClipToOutline(at, ruling, outline, 2.0 * diagonal);
            if (line is null) continue;
            piece.RollLines.Add(line);
            piece.RollAnglesDeg.Add(angleEach);
            seeds.Add(at);
        }

        var spacing = new List<double>();
        // Spacing is the straight flat distance between consecutive kept seeds, not the arc length
        // along the track.
        for (int n = 1; n < seeds.Count; n++)
            spacing.Add((seeds[n] - seeds[n - 1]).Length);
        string spacingText = spacing.Count == 0
            ? ""
            : string.Format(culture, " · khoảng cách dọc quỹ đạo {0:0.##}–{1:0.##} mm", spacing.Min(), spacing.Max());
        // The note reports the surface as the ruling source only when every line used it.
        piece.RollNote = string.Format(culture,
            "Đường lăn: {0} đường · tổng góc uốn {1:0.##}° · mỗi đường {2:0.###}°{3} · hướng đường sinh {4}",
            piece.RollLines.Count, total * 180.0 / Math.PI, angleEach, spacingText,
            exactCount == piece.RollLines.Count ? "từ mặt thật" : "ước theo tam giác lưới (sai cỡ h/khoảng cách tới đỉnh nón)");

        bool Inside(V2 p, out int triangle)
        {
            // A point counts as inside only if it lands on a triangle within a millionth of the
            // diagonal.
            map.Unmap(p, out double distance, out triangle);
            return triangle >= 0 && distance <= inside;
        }

        List<(V2 Point, double Bend)> Trace(V2 start, V2 direction)
        {
            var points = new List<(V2 Point, double Bend)> { (start, 0.0) };
            var current = start;
            var heading = direction;
            double bent = 0.0;
            for (int step = 0; step < maxSteps; step++)
            {
                // Leaving the blank stops the trace. A start that is already outside returns just
                // the start entry with zero bend.
                if (!Inside(current, out int here)) break;
                var curvature = k[here];
                double kappa = curvature.Valid ? Math.Abs(curvature.KMax) : 0.0;
                if (curvature.Valid && kappa > kEps)
                {
                    var bendDirection = curvature.BendFlat;
                    // The local bend direction is flipped when needed so it never reverses against
                    // the current heading, keeping the walk going one way.
                    heading = bendDirection.X * heading.X + bendDirection.Y * heading.Y < 0.0
                        ? -1.0 * bendDirection
                        : bendDirection;
                }
                var next = current + ds * heading;
                if (!Inside(next, out _))
                {
                    // When the next step would leave the blank, 30 bisection steps find the
                    // fraction of the step that stays inside. Only that fraction's bend is added.
                    double lo = 0.0, hi = 1.0;
                    for (int iteration = 0; iteration < 30; iteration++)
                    {
                        double mid = 0.5 * (lo + hi);
                        if (Inside(current + mid * ds * heading, out _)) lo = mid;
                        else hi = mid;
                    }
                    bent += kappa * lo * ds;
                    points.Add((current + lo * ds * heading, bent));
                    break;
                }
                // Bend grows by curvature times arc length, so the sum approximates the turning
                // angle in radians.
                bent += kappa * ds;
                current = next;
                points.Add((current, bent));
            }
            return points;
        }
    }

    /// <summary>Hướng đường sinh lấy từ độ cong của mặt Brep thật, chiếu về hình phẳng.</summary>
    private static V2? ExactRuling(FlatMap map, V2 seed, Brep? brep, double diagonal, out bool exact)
    {
        // exact is true only when the ruling really comes from the Brep. Every null return leaves
        // it false.
        exact = false;
        if (brep is null) return null;

        // The flat seed is mapped back onto the 3D surface. A negative triangle means the map
        // could not place it.
        var onSurface = map.Unmap(seed, out double _, out int triangle);
        if (triangle < 0) return null;

        var point = new Point3d(onSurface.X, onSurface.Y, onSurface.Z);
        // The closest point must lie within 0.1% of the diagonal and land on a face interior. Edge
        // or vertex hits give no u, v on a single face.
        if (!brep.ClosestPoint(point, out Point3d _, out ComponentIndex component, out double u, out double v,
                0.001 * diagonal, out Vector3d _)
            || component.ComponentIndexType != ComponentIndexType.BrepFace)
            return null;

        var curvature = brep.Faces[component.Index].CurvatureAt(u, v);
        if (curvature is null) return null;

        // The principal direction with the smaller curvature magnitude is chosen, since along a
        // ruling of a developable surface the normal curvature is near zero.
        var direction = Math.Abs(curvature.Kappa(0)) <= Math.Abs(curvature.Kappa(1))
            ? curvature.Direction(0)
            : curvature.Direction(1);
        if (!direction.IsValid || !direction.Unitize()) return null;

        if (!map.TryMapDirection(onSurface, new V3(direction.X, direction.Y, direction.Z), out V2 flat))
            return null;

        exact = true;
        return flat;
    }

    /// <summary>Cắt đường thẳng qua điểm theo hướng cho đến biên gần nhất hai phía.</summary>
    private static Curve? ClipToOutline(V2 seed, V2 direction, List<Curve> outline, double reach)
    {
        // The probe runs reach in each direction from the seed. It is called with twice the
        // diagonal, so it crosses the whole blank.
        var origin = new Point3d(seed.X, seed.Y, 0.0);
        var along = new Vector3d(direction.X, direction.Y, 0.0);
        var probe = new LineCurve(origin - reach * along, origin + reach * along);
        var hits = new List<double>();
        foreach (var curve in outline)
        {
            var events = Intersection.CurveCurve(probe, curve, 1e-6, 1e-6);
            if (events is null) continue;
            foreach (var hit in events)
                hits.Add(hit.ParameterA);
        }

        // middle is the seed's parameter on the probe. The closest hit below it and the closest
        // hit above it become the ends of the line.
        probe.ClosestPoint(origin, out double middle);
        double before = double.NegativeInfinity;
        double after = double.PositiveInfinity;
        foreach (var t in hits)
        {
            if (t < middle && t > before) before = t;
            if (t > middle && t < after) after = t;
        }
        // If the outline is missed on either side, no line is returned.
        if (double.IsInfinity(before) || double.IsInfinity(after)) return null;
        return new LineCurve(probe.PointAt(before), probe.PointAt(after));
    }

    internal static bool IsSeam(Brep brep, BrepEdge edge)
    {
        // A seam edge has exactly two trims, both of seam type, on the same face, as where a
        // closed surface wraps onto itself.
        int[] trims = edge.TrimIndices();
        if (trims is null || trims.Length != 2) return false;
        var first = brep.Trims[trims[0]];
        var second = brep.Trims[trims[1]];
        return first.TrimType == BrepTrimType.Seam
               && second.TrimType == BrepTrimType.Seam
               && first.Face.FaceIndex == second.Face.FaceIndex;
    }

    /// <summary>Pháp tuyến mặt Brep tại ba góc mỗi tam giác, quay cùng phía với tam giác.</summary>
    internal static V3[]? CornerNormals(Brep brep, TriMesh mesh, double searchDistance)
    {
        // The result holds three normals per triangle, at index 3t+s for corner s. Any failed
        // lookup makes the whole result null.
        int count = mesh.TriangleCount;
        var normals = new V3[3 * count];
        var cache = new Dictionary<(int Node, int Face), Vector3d>();
        for (int t = 0; t < count; t++)
        {
            var tri = mesh.Triangles[t];
            var a = mesh.Final[tri.A];
            var b = mesh.Final[tri.B];
            var c = mesh.Final[tri.C];
            var centre = new Point3d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0, (a.Z + b.Z + c.Z) / 3.0);
            var cross = (b - a).Cross(c - a);
            // facing is the triangle's own winding normal, used below to orient the surface
            // normals.
            var facing = new Vector3d(cross.X, cross.Y, cross.Z);

            int face;
            // A single-face Brep needs no lookup. Otherwise the triangle centre's closest
            // component picks the face: an edge hit takes its first adjacent face, and any other
            // component fails.
            if (brep.Faces.Count == 1)
                face = 0;
            else
            {
                if (!brep.ClosestPoint(centre, out Point3d _, out ComponentIndex component, out double _, out double _,
                        searchDistance, out Vector3d _))
                    return null;
                face = component.ComponentIndexType == ComponentIndexType.BrepFace
                    ? component.Index
                    : component.ComponentIndexType == ComponentIndexType.BrepEdge
                        ? FirstFace(brep.Edges[component.Index])
                        : -1;
                if (face < 0) return null;
            }

            int[] corners = { tri.A, tri.B, tri.C };
            for (int s = 0; s < 3; s++)
            {
                // Normals are cached per node and face, so a node shared by triangles on the same
                // face is evaluated only once.
                if (!cache.TryGetValue((corners[s], face), out var normal))
                {
                    var node = mesh.Final[corners[s]];
                    var brepFace = brep.Faces[face];
                    normal = brepFace.ClosestPoint(new Point3d(node.X, node.Y, node.Z), out double u, out double v)
                        ? brepFace.NormalAt(u, v)
                        : Vector3d.Unset;
                    // A normal that cannot be unitized is stored as Unset, and that corner is
                    // written as NaN rather than failing the whole array.
                    if (normal.IsValid && !normal.Unitize())
                        normal = Vector3d.Unset;
                    cache[(corners[s], face)] = normal;
                }

                if (!normal.IsValid)
                {
                    normals[3 * t + s] = new V3(double.NaN, double.NaN, double.NaN);
                }
                else
                {
                    // Each normal is flipped to the triangle's side, so the Brep face orientation
                    // does not matter.
                    if (normal * facing < 0.0) normal = -normal;
                    normals[3 * t + s] = new V3(normal.X, normal.Y, normal.Z);
                }
            }
        }
        return normals;
    }

    /// <summary>
    /// Returns -1 when the edge has no adjacent faces. CornerNormals then returns null.
    /// </summary>
    private static int FirstFace(BrepEdge edge)
    {
        int[] faces = edge.AdjacentFaces();
        if (faces is null || faces.Length == 0) return -1;
        return faces[0];
    }

    /// <summary>Các đoạn liên tiếp của đường nằm sát mặt (điểm đã chiếu lên mặt).</summary>
    private static List<List<Point3d>> OnSurfaceRuns(Curve curve, GeometryBase host, double distance, double sagitta, double h)
    {
        // Samples within distance of the host are kept as their projected points. Any miss closes
        // the current run, and runs shorter than two points are dropped.
        var runs = new List<List<Point3d>>();
        var run = new List<Point3d>();
        foreach (var sample in CurveMapping.Sample(curve, sagitta, 0.5 * h))
        {
            // A Mesh cast is assumed for any host that is not a Brep. Run only passes a Brep or a
            // Mesh.
            var closest = host is Brep hostBrep
                ? hostBrep.ClosestPoint(sample)
                : ((Mesh)host).ClosestPoint(sample);
            if (closest.IsValid && closest.DistanceTo(sample) <= distance)
            {
                run.Add(closest);
            }
            else
            {
                if (run.Count >= 2) runs.Add(run);
                run = new List<Point3d>();
            }
        }
        if (run.Count >= 2) runs.Add(run);
        return runs;
    }

    private static void AddPolyline(List<IList<V3>> polylines, List<int> owners, List<Point3d> points, int owner)
    {
        // Single-point runs are ignored, so owners stays aligned with polylines.
        if (points.Count < 2) return;
        polylines.Add(points.Select(p => new V3(p.X, p.Y, p.Z)).ToList());
        owners.Add(owner);
    }

    private static void ReportCoverage(SurfaceFlattenOutcome outcome, MeshCutReport report, List<int> owners, int userCurves)
    {
        // Lengths are summed per user curve over all its polylines. The report arrays are indexed
        // like the polylines, and owners maps each one back to its curve.
        var marked = new double[userCurves];
        var total = new double[userCurves];
        for (int i = 0; i < owners.Count; i++)
        {
            marked[owners[i]] += report.MarkedLengthMm[i];
            total[owners[i]] += report.PolylineLengthMm[i];
        }
        for (int c = 0; c < userCurves; c++)
        {
            // Zero total means the curve gave no on-surface run. Below 95% a partial warning
            // follows: a 200 mm curve with 150 mm marked reports 75%.
            if (total[c] <= 0.0)
                Warn(outcome, $"Cut curve #{c} không nằm trên mặt — bỏ qua.");
            else if (marked[c] < 0.95 * total[c])
                Warn(outcome, string.Format(CultureInfo.CurrentCulture,
                    "Cut curve #{0} chỉ áp được {1:0.#}% chiều dài. Đường cắt phải nằm TRÊN mặt và chạy từ mép tới mép (hoặc khép kín); với lưới thì phải đi theo cạnh lưới.",
                    c, 100.0 * marked[c] / total[c]));
        }
    }

    /// <summary>
    /// Maps known words in the failure text to a hint, or returns an empty string.
    /// </summary>
    private static string Advice(string failure)
    {
        if (failure.IndexOf("KÍN", StringComparison.Ordinal) >= 0)
            return " Gợi ý: bật Cut seams, hoặc thêm Cut curves để mở mặt.";
        if (failure.IndexOf("lỗ xuyên", StringComparison.Ordinal) >= 0)
            return " Gợi ý: thêm Cut curves cắt qua từng lỗ xuyên.";
        return "";
    }

    /// <summary>Lưới phẳng tô màu theo biến dạng của từng tam giác.</summary>
    internal static Mesh StrainMesh(SurfaceFlattenResult core, double limitPercent)
    {
        // Each triangle gets three vertices of its own, not shared with neighbours, so each face
        // shows one flat colour without blending.
        var blank = core.Blank;
        var mesh = new Mesh();
        for (int t = 0; t < blank.Triangles.Length; t++)
        {
            var tri = blank.Triangles[t];
            int first = mesh.Vertices.Count;
            mesh.Vertices.Add(blank.FlatNodes[tri.A].X, blank.FlatNodes[tri.A].Y, 0.0);
            mesh.Vertices.Add(blank.FlatNodes[tri.B].X, blank.FlatNodes[tri.B].Y, 0.0);
            mesh.Vertices.Add(blank.FlatNodes[tri.C].X, blank.FlatNodes[tri.C].Y, 0.0);
            mesh.Faces.AddFace(first, first + 1, first + 2);
            var color = StrainColor(core.DominantStrainPercent[t], limitPercent);
            mesh.VertexColors.Add(color);
            mesh.VertexColors.Add(color);
            mesh.VertexColors.Add(color);
        }
        // Normals are computed so the flat mesh shades correctly in the viewport.
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    /// <summary>Màu theo biến dạng: xám nhạt = 0, đỏ = giãn, xanh = nén, đậm khi vượt ngưỡng.</summary>
    public static Color StrainColor(double strainPercent, double limitPercent)
    {
        var neutral = Color.FromArgb(232, 232, 232);
        var stretch = Color.FromArgb(214, 64, 52);
        var compress = Color.FromArgb(48, 104, 214);
        // NaN strain is shown as mid grey, apart from the scale.
        if (double.IsNaN(strainPercent))
            return Color.FromArgb(128, 128, 128);

        // Strain is scaled by the limit. Example: 1% at a 2% limit gives ratio 0.5, blending
        // halfway from light grey to red, RGB(223, 148, 142). A zero limit gives neutral. Beyond
        // ±1 a darker fixed colour is used.
        double ratio = limitPercent > 0.0 ? strainPercent / limitPercent : 0.0;
        if (ratio > 1.0) return Color.FromArgb(140, 20, 20);
        if (ratio < -1.0) return Color.FromArgb(20, 44, 140);

        var end = ratio >= 0.0 ? stretch : compress;
        double f = Math.Abs(ratio);
        return Color.FromArgb(
            (int)Math.Round(neutral.R + (end.R - neutral.R) * f),
            (int)Math.Round(neutral.G + (end.G - neutral.G) * f),
            (int)Math.Round(neutral.B + (end.B - neutral.B) * f));
    }

    private static string BuildReport(SurfaceFlattenOutcome outcome, SurfaceFlattenRequest request, double k)
    {
        var culture = CultureInfo.CurrentCulture;
        var report = new StringBuilder();
        // The headline distinguishes no pieces, all pieces flattened, and a partial result.
        int ok = outcome.Pieces.Count(p => p.Ok);
        report.AppendLine(outcome.Pieces.Count == 0
            ? "KHÔNG TRẢI ĐƯỢC."
            : ok == outcome.Pieces.Count
                ? (outcome.Pieces.Count == 1 ? "Trải xong." : $"Trải xong {ok} mảnh.")
                : $"Trải được {ok}/{outcome.Pieces.Count} mảnh — xem lỗi bên dưới.");

        // The unit line is printed only when the document is not in mm.
        if (Math.Abs(k - 1.0) > 1e-12)
            report.AppendLine(string.Format(culture,
                "Đơn vị tài liệu: {0} — số đo trong báo cáo tính bằng mm (1 {0} = {1:0.######} mm); hình học xuất ra theo {0}.",
                request.UnitName, k));

        // h-min is printed as h/10, matching the grading in the mesh policy.
        report.AppendLine(string.Format(culture,
            "Lưới: h-max {0:0.###} mm · h-min {1:0.###} mm · dây cung {2:0.####} mm{3}",
            outcome.ElementSizeMm, outcome.ElementSizeMm / 10.0, outcome.AccuracyMm,
            request.ElementSize > 0.0 ? "" : " (Auto)"));

        if (outcome.SeamCount > 0 || outcome.CutCount > 0)
            report.AppendLine($"Cắt: {outcome.SeamCount} đường nối tự động · {outcome.CutCount} đường cắt người dùng");

        foreach (var piece in outcome.Pieces)
        {
            report.AppendLine();
            if (outcome.Pieces.Count > 1)
                report.AppendLine($"── Mảnh {piece.Index + 1} ──");
            if (piece.Prepared?.Mesh != null)
                report.AppendLine(string.Format(culture, "Lưới: CAD {0} → trải {1} tam giác · {2}",
                    piece.Prepared.CadMesh?.TriangleCount ?? 0,
                    piece.Prepared.Mesh.TriangleCount,
                    piece.Prepared.Quality.Summary()));
            if (piece.Layer != null)
                report.AppendLine(piece.Layer.Summary());
            if (piece.Suggestion != null)
                report.AppendLine(piece.Suggestion.Summary());
            if (piece.Core != null)
                report.AppendLine(piece.Core.Report());
            // A roll note takes precedence over the failure line, since a piece that reached roll
            // lines succeeded.
            if (piece.RollNote.Length > 0)
                report.AppendLine(piece.RollNote);
            else if (piece.Failure.Length > 0)
                report.AppendLine("KHÔNG TRẢI ĐƯỢC: " + piece.Failure);
        }

        // Only errors and warnings are listed at the end. Remarks are left out of the report.
        var problems = outcome.Messages.Where(m => m.Item1 != FlattenMessageLevel.Remark).ToList();
        if (problems.Count > 0)
        {
            report.AppendLine();
            foreach (var message in problems)
                report.AppendLine((message.Item1 == FlattenMessageLevel.Error ? "✗ " : "! ") + message.Item2);
        }
        return report.ToString().TrimEnd();
    }

    private static string Validate(SurfaceFlattenRequest r)
    {
        if (r.Shape is null)
            return "Chưa nối hình (Shape).";
        if (!Finite(r.ElementSize) || r.ElementSize < 0.0)
            return "Element size phải ≥ 0 (0 = Auto).";
        if (!Finite(r.Accuracy) || r.Accuracy < 0.0)
            return "Accuracy phải ≥ 0 (0 = Auto).";
        if (!Finite(r.StrainLimitPercent) || r.StrainLimitPercent <= 0.0 || r.StrainLimitPercent > 100.0)
            return "Strain limit phải nằm trong (0, 100] %.";
        if (!Finite(r.UnitToMm) || r.UnitToMm <= 0.0)
            return "Hệ số đơn vị không hợp lệ.";
        if (!r.Target.IsValid)
            return "Mặt phẳng đích (Plane) không hợp lệ.";
        if (!(r.TimeBudgetSeconds > 0.0))
            return "Trần thời gian phải dương.";
        if (!Finite(r.Thickness) || r.Thickness < 0.0)
            return "Thickness phải ≥ 0 (0 = trải đúng mặt đưa vào).";
        // Face must be one of the three named sides.
        if (r.Face != SheetFace.Middle && r.Face != SheetFace.Outer && r.Face != SheetFace.Inner)
            return "Side phải là 0 (mặt giữa), 1 (mặt ngoài) hoặc 2 (mặt trong).";
        if (!Finite(r.KFactor) || r.KFactor < 0.0 || r.KFactor > 1.0)
            return "K-factor phải nằm trong [0, 1].";
        if (r.RollLines < 0 || r.RollLines > 1000)
            return "Roll lines phải nằm trong [0, 1000] (0 = không).";
        if (r.AutoCuts < 0 || r.AutoCuts > 64)
            return "Auto cuts phải nằm trong [0, 64] (0 = không).";
        return "";
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// The diagonal of the axis-aligned box around the final 3D nodes, in mm.
    /// </summary>
    private static double Diagonal(TriMesh mesh)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var node in mesh.Final)
        {
            minX = Math.Min(minX, node.X);
            maxX = Math.Max(maxX, node.X);
            minY = Math.Min(minY, node.Y);
            maxY = Math.Max(maxY, node.Y);
            minZ = Math.Min(minZ, node.Z);
            maxZ = Math.Max(maxZ, node.Z);
        }
        return Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY) + (maxZ - minZ) * (maxZ - minZ));
    }

    /// <summary>
    /// The box is in flat mm. If no outline curve gives a valid box, the flat nodes are used
    /// instead.
    /// </summary>
    private static BoundingBox OutlineBox(SurfaceFlattenPiece piece)
    {
        var box = BoundingBox.Empty;
        foreach (var curve in piece.Outline)
            box.Union(curve.GetBoundingBox(true));
        if (box.IsValid) return box;
        foreach (var node in piece.Core!.Blank.FlatNodes)
            box.Union(new Point3d(node.X, node.Y, 0.0));
        return box;
    }

    /// <summary>
    /// Converts mm back to document units for messages, with up to four decimals.
    /// </summary>
    private static string Model(double mm, double k, string unit) =>
        (mm / k).ToString("0.####", CultureInfo.CurrentCulture) + " " + unit;

    /// <summary>
    /// Messages keep insertion order, and the report lists them in that order.
    /// </summary>
    private static void Error(SurfaceFlattenOutcome o, string text) =>
        o.Messages.Add((FlattenMessageLevel.Error, text));

    private static void Warn(SurfaceFlattenOutcome o, string text) =>
        o.Messages.Add((FlattenMessageLevel.Warning, text));

    private static void Remark(SurfaceFlattenOutcome o, string text) =>
        o.Messages.Add((FlattenMessageLevel.Remark, text));
}
