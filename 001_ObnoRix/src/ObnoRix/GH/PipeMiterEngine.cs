/*
 * Turns a set of centre-line curves into solid pipe Breps whose ends are mitred, squared or coped
 * where they meet, and can hollow them to a wall thickness. Run checks each curve and builds a
 * plain pipe and a lengthened one, then finds joints with two RTrees. It records, per pipe,
 * half-space cut planes and solid cutters. Equal-radius end pairs share a bisecting plane; in
 * unequal pairs the larger pipe is the body that the smaller arm is later cut against; ends
 * landing on another pipe's side are coped against it. Pipes are cut largest radius first, and a
 * failed Boolean returns the uncut pipe with a log line.
 */
using Rhino;
using Rhino.Geometry;

namespace ObnoRix.GH;

/// <summary>
/// Holds no state: each call builds its own arrays and reports through the returned result's Pipes,
/// Cutters and Log lists.
/// </summary>
internal static class PipeMiterEngine
{
    /// <summary>
    /// Overload without wall thickness; it passes an empty thickness list, so every pipe stays
    /// solid.
    /// </summary>
    public static PipeMiterResult Run(
        IReadOnlyList<Curve> inputCurves,
        IReadOnlyList<double> inputRadii,
        double requestedExtension,
        bool trimFreeEnds,
        double weldGap,
        double tolerance,
        double angleTolerance)
        => Run(inputCurves, inputRadii, Array.Empty<double>(), requestedExtension,
            trimFreeEnds, weldGap, tolerance, angleTolerance);

    /// <summary>
    /// Pipes[i] in the result matches inputCurves[i], and rejected inputs leave a null entry there.
    /// The radius and thickness lists may be shorter than the curve list, in which case their last
    /// value is reused.
    /// </summary>
    public static PipeMiterResult Run(
        IReadOnlyList<Curve> inputCurves,
        IReadOnlyList<double> inputRadii,
        IReadOnlyList<double> inputThicknesses,
        double requestedExtension,
        bool trimFreeEnds,
        double weldGap,
        double tolerance,
        double angleTolerance)
    {
        var result = new PipeMiterResult();
        int count = inputCurves.Count;
        // Tolerances are raised to small floors so the later multiples of them stay positive; the
        // angle floor is 0.1 degrees.
        tolerance = Math.Max(tolerance, 2.3283064365386963e-08);
        angleTolerance = Math.Max(angleTolerance, RhinoMath.ToRadians(0.1));
        requestedExtension = Math.Max(0.0, requestedExtension);
        // A NaN or infinite gap becomes 0, which turns off every weld-gap branch below.
        weldGap = double.IsFinite(weldGap) ? Math.Max(0.0, weldGap) : 0.0;

        // Every per-pipe array is indexed by input position; a null curve marks a pipe that failed
        // validation, and later stages skip it.
        var curves = new Curve?[count];
        var radii = new double[count];
        var fullPipes = new Brep?[count];
        var extendedPipes = new Brep?[count];
        // CutAxis is the direction to keep, pointing into the pipe. combinedCuts holds solids to
        // subtract, and completed[i][0] and [1] record whether the start or the end already has a
        // joint treatment.
        var cutPlanes = Enumerable.Range(0, count).Select(_ => new List<(Plane Plane, Vector3d CutAxis)>()).ToArray();
        var extensions = new double[count];
        var thicknesses = new double[count];
        var processedPipes = new Brep?[count];
        var combinedCuts = Enumerable.Range(0, count).Select(_ => new List<Brep>()).ToArray();
        var completed = Enumerable.Range(0, count).Select(_ => new bool[2]).ToArray();
        // Each entry means Arm must be cut against the processed Body pipe.
        var rigidConnections = new List<(int Body, int Arm)>();

        for (int i = 0; i < count; i++)
        {
            var source = inputCurves[i];
            // Example: with radii {5, 3} and four curves, pipes 1 to 3 all get radius 3; an empty
            // list gives 0, which the radius check rejects.
            double radius = inputRadii.Count == 0
                ? 0.0
                : inputRadii[Math.Min(i, inputRadii.Count - 1)];
            // Stored before validation, so a pipe skipped for a bad curve still counts toward
            // maxRadius below.
            radii[i] = radius;
            thicknesses[i] = inputThicknesses == null || inputThicknesses.Count == 0
                ? 0.0
                : inputThicknesses[Math.Min(i, inputThicknesses.Count - 1)];
            // The ten-tolerance length floor keeps near-degenerate curves away from pipe creation.
            if (source is null || !source.IsValid || source.IsClosed
                || source.GetLength() <= tolerance * 10.0)
            {
                result.Log.Add($"Pipe {i}: center line rỗng, đóng hoặc quá ngắn.");
                continue;
            }
            if (!double.IsFinite(radius) || radius <= tolerance)
            {
                result.Log.Add($"Pipe {i}: bán kính phải lớn hơn tolerance ({tolerance:G4}).");
                continue;
            }

            // Copied so extension and cutting never touch the caller's curve.
            curves[i] = source.DuplicateCurve();
            fullPipes[i] = CreatePipe(curves[i]!, radius, tolerance, angleTolerance);
            if (fullPipes[i] is null)
            {
                result.Log.Add($"Pipe {i}: Rhino không tạo được pipe gốc.");
                continue;
            }

            // Example: radius 5, tolerance 0.01 and requested 10 give max(10, max(20, 0.2)) = 20,
            // so the extension is always at least four radii.
            double extension = Math.Max(requestedExtension, Math.Max(radius * 4.0, tolerance * 20.0));
            extensions[i] = extension;
            var extended = ExtendCurve(curves[i]!, extension, tolerance);
            extendedPipes[i] = CreatePipe(extended, radius, tolerance, angleTolerance);
            if (extendedPipes[i] is null)
            {
                // With this fallback the cuts still run, but on the unextended solid.
                extendedPipes[i] = fullPipes[i]!.DuplicateBrep();
                result.Log.Add($"Pipe {i}: không extend được; dùng pipe gốc làm fallback.");
            }
        }

        // Example: a largest curve box diagonal of 100, max radius 5, requested 10 and tolerance
        // 0.01 give a cutter size of max(max(200, 120), max(40, 2)) = 200.
        double maxCutterLength = curves.Where(curve => curve is not null).Select(curve => curve!.GetBoundingBox(true).Diagonal.Length)
            .DefaultIfEmpty(1.0).Max();
        double maxRadius = radii.Where(radius => radius > 0.0).DefaultIfEmpty(tolerance).Max();
        double cutterSize = Math.Max(
            Math.Max(maxCutterLength * 2.0, maxRadius * 24.0),
            Math.Max(requestedExtension * 4.0, tolerance * 200.0));
        // Endpoints closer than this are treated as one node; tolerance 0.01 with max radius 5
        // gives max(0.05, 0.0005) = 0.05.
        double jointNodeTolerance = Math.Max(tolerance * 5.0, maxRadius * 0.0001);
        var nearNeighbors = new List<int>[count];
        var bodyPipeCandidates = new List<int>[count];
        // endTree stores both endpoints of each pipe. bodyTree stores each centre-line box grown
        // by the radius plus node tolerance, so a box hit means the pipe might be touched.
        using (var endTree = new RTree())
        using (var bodyTree = new RTree())
        {
            for (int index = 0; index < count; index++)
            {
                if (curves[index] is null)
                    continue;
                endTree.Insert(curves[index]!.PointAtStart, index);
                endTree.Insert(curves[index]!.PointAtEnd, index);
                var box = curves[index]!.GetBoundingBox(true);
                box.Inflate(radii[index] + jointNodeTolerance);
                bodyTree.Insert(box, index);
            }

            for (int source = 0; source < count; source++)
            {
                if (curves[source] is null)
                    continue;
                var near = new SortedSet<int>();
                foreach (var point in new[] { curves[source]!.PointAtStart, curves[source]!.PointAtEnd })
                {
                    // The box search is coarse; the exact distance test is done in the joint loop.
                    var search = new BoundingBox(point, point);
                    search.Inflate(2.0 * jointNodeTolerance);
                    // Only higher indices are kept, so each pair is visited once from its lower
                    // index and a pipe never pairs with itself.
                    endTree.Search(search, (_, args) =>
                    {
                        if (args.Id > source)
                            near.Add(args.Id);
                    });
                }
                nearNeighbors[source] = near.ToList();

                var bodies = new SortedSet<int>();
                foreach (var point in new[] { curves[source]!.PointAtStart, curves[source]!.PointAtEnd })
                {
                    var search = new BoundingBox(point, point);
                    // Grown by the source radius so a side-on touch against another pipe's grown
                    // box is found; the real distance test is in the cope loop.
                    search.Inflate(radii[source] + jointNodeTolerance);
                    bodyTree.Search(search, (_, args) =>
                    {
                        if (args.Id != source)
                            bodies.Add(args.Id);
                    });
                }
                bodyPipeCandidates[source] = bodies.ToList();
            }
        }

        // Equal-size joints are handled in the first pass, size changes in the second.
        for (int pass = 0; pass < 2; pass++)
        for (int source = 0; source < count; source++)
        {
            if (curves[source] is null)
                continue;
            foreach (int joinedIndex in nearNeighbors[source])
            {
                // Because <= binds tighter than !=, a pair is skipped when "radii equal" differs
                // from "first pass": equal sizes run only in pass 0, unequal ones only in pass 1.
                if (curves[joinedIndex] is null
                    || Math.Abs(radii[source] - radii[joinedIndex]) <= tolerance != (pass == 0))
                    continue;
                // A per-pair node tolerance taken from the larger of the two radii.
                double nodeTolerance = Math.Max(tolerance * 5.0,
                    Math.Max(radii[source], radii[joinedIndex]) * 0.0001);
                for (int sourceEnd = 0; sourceEnd < 2; sourceEnd++)
                {
                    var sourcePoint = EndPoint(curves[source]!, sourceEnd);
                    for (int joinedEnd = 0; joinedEnd < 2; joinedEnd++)
                    {
                        var joinedPoint = EndPoint(curves[joinedIndex]!, joinedEnd);
                        if (sourcePoint.DistanceTo(joinedPoint) > nodeTolerance)
                            continue;

                        // At an unequal node the larger pipe is the body and the smaller the arm.
                        // Each end not yet done gets a square cut at its own endpoint that keeps
                        // the pipe side; the arm is coped by the finished body in the cutting
                        // loop.
                        if (Math.Abs(radii[source] - radii[joinedIndex]) > tolerance)
                        {
                            int body = radii[source] > radii[joinedIndex] ? source : joinedIndex;
                            int arm = body == source ? joinedIndex : source;
                            int bodyEnd = body == source ? sourceEnd : joinedEnd;
                            int armEnd = body == source ? joinedEnd : sourceEnd;
                            foreach (var target in new[] { (Body: body, End: bodyEnd), (Body: arm, End: armEnd) })
                            {
                                // Ends already handled are skipped, so an end that got a mitre in
                                // pass 0 keeps it.
                                if (completed[target.Body][target.End])
                                    continue;
                                var endPlane = new Plane(
                                    EndPoint(curves[target.Body]!, target.End),
                                    DirectionAwayFromJoint(curves[target.Body]!, target.End));
                                var endCutter = CreateCutterSurface(endPlane, cutterSize);
                                cutPlanes[target.Body].Add((endPlane, DirectionAwayFromJoint(curves[target.Body]!, target.End)));
                                result.Cutters.Add(endCutter);
                                completed[target.Body][target.End] = true;
                            }
                            // Added even when both ends were already done, so the arm is still
                            // coped by the body; repeated pairs are removed later with Distinct.
                            rigidConnections.Add((body, arm));
                            result.Log.Add($"Joint {source}-{joinedIndex}: ống chính {body}, nhánh {arm}; " +
                                "miter cùng cỡ trước, cope theo ống chính đã xử lý.");
                            // Leaves this end pair, because the mitre below applies only to equal
                            // radii.
                            continue;
                        }

                        // Both directions point from the node into their own pipe. A zero-length
                        // tangent fails Unitize, and the pair is logged and skipped.
                        var sourceDirection = DirectionAwayFromJoint(curves[source]!, sourceEnd);
                        var joinedDirection = DirectionAwayFromJoint(curves[joinedIndex]!, joinedEnd);
                        if (!sourceDirection.Unitize() || !joinedDirection.Unitize())
                        {
                            result.Log.Add($"Joint {source}-{joinedIndex}: không xác định được tangent.");
                            continue;
                        }

                        // The difference of the two unit directions is the normal of the bisecting
                        // plane. Directions (1,0,0) and (0,1,0) give (1,-1,0)/√2, the 45° plane of
                        // a right-angle elbow, while (1,0,0) and (-1,0,0) give a square cut.
                        // Identical directions give a zero vector and no mitre.
                        var miterAxis = sourceDirection - joinedDirection;
                        if (!miterAxis.Unitize())
                        {
                            result.Log.Add($"Joint {source}-{joinedIndex}: hai center line trùng hướng; bỏ miter không xác định.");
                            continue;
                        }

                        // The midpoint of the two endpoints, which may differ by up to the node
                        // tolerance.
                        var origin = new Point3d(
                            (sourcePoint.X + joinedPoint.X) * 0.5,
                            (sourcePoint.Y + joinedPoint.Y) * 0.5,
                            (sourcePoint.Z + joinedPoint.Z) * 0.5);
                        var plane = new Plane(origin, miterAxis);
                        var cutter = CreateCutterSurface(plane, cutterSize);
                        // Both pipes get the same plane, and each keeps its own side through its
                        // own direction. completed is not checked here, so an end shared with
                        // several equal pipes gets one plane per pair.
                        cutPlanes[source].Add((plane, sourceDirection));
                        cutPlanes[joinedIndex].Add((plane, joinedDirection));
                        result.Cutters.Add(cutter);
                        completed[source][sourceEnd] = true;
                        completed[joinedIndex][joinedEnd] = true;
                    }
                }
            }
        }

        // Open ends that land on the body of another pipe are coped against that pipe.
        var singleTargetBoreBodies = new Dictionary<int, Brep>();
        for (int source = 0; source < count; source++)
        {
            if (curves[source] is null)
                continue;
            for (int sourceEnd = 0; sourceEnd < 2; sourceEnd++)
            {
                if (completed[source][sourceEnd])
                    continue;
                var sourcePoint = EndPoint(curves[source]!, sourceEnd);
                int target = -1;
                double bestDistance = double.MaxValue;
                // Candidates come in ascending index order; because the distance test is strict,
                // the first of several equally near pipes wins.
                foreach (int candidate in bodyPipeCandidates[source])
                {
                    if (candidate == source || curves[candidate] is null
                        || !curves[candidate]!.ClosestPoint(sourcePoint, out double parameter))
                        continue;
                    double targetNodeTolerance = Math.Max(tolerance * 5.0,
                        Math.Max(radii[source], radii[candidate]) * 0.0001);
                    var targetPoint = curves[candidate]!.PointAt(parameter);
                    double distance = sourcePoint.DistanceTo(targetPoint);
                    // Straight-line distance from the foot point to the target's endpoints; a foot
                    // at an end means an end-to-end joint rather than a side landing, so it is
                    // rejected below.
                    double arcSeparation = Math.Min(targetPoint.DistanceTo(curves[candidate]!.PointAtStart),
                        targetPoint.DistanceTo(curves[candidate]!.PointAtEnd));
                    // A target is accepted only if the end lies within both radii plus node
                    // tolerance of its centre line. Radii 3 and 5 with tolerance 0.01 give node
                    // tolerance 0.05, so the limit is 8.05.
                    if (distance > radii[source] + radii[candidate] + targetNodeTolerance
                        || arcSeparation <= targetNodeTolerance
                        || distance >= bestDistance)
                        continue;
                    bestDistance = distance;
                    target = candidate;
                }
                if (target < 0)
                    continue;

                // One bore body per target, cached and shared by every pipe landing on it. A
                // failed build is cached as null, so later ends for that target log the failure
                // without retrying.
                bool createdTargetCutter = !singleTargetBoreBodies.TryGetValue(target, out var targetBody);
                if (createdTargetCutter)
                    singleTargetBoreBodies[target] = targetBody = CreatePipe(
                        curves[target]!, radii[target] + weldGap, tolerance, angleTolerance);
                if (targetBody is null)
                {
                    result.Log.Add($"Cope {source}-{target}: không dựng được ống cắt; bỏ mối nối chữ T này.");
                    continue;
                }

                // Only this pipe gains a cutter; the cope leaves the target pipe unchanged.
                combinedCuts[source].Add(targetBody);
                completed[source][sourceEnd] = true;
                // Only curved faces are added to Cutters, so flat caps are left out. The first use
                // adds the surfaces themselves and later uses add copies.
                foreach (var face in targetBody.Faces)
                {
                    if (!face.IsPlanar(tolerance))
                    {
                        var cutter = face.UnderlyingSurface();
                        result.Cutters.Add(createdTargetCutter ? cutter : (Surface)cutter.Duplicate());
                    }
                }
                if (weldGap > 0.0)
                    result.Log.Add($"Cope {source}-{target}: chừa khe hàn {weldGap:G4}.");
            }
        }

        // The plane's normal direction does not matter here, because the half-space cutter is
        // oriented by the keep direction.
        if (trimFreeEnds)
        {
            for (int index = 0; index < count; index++)
            {
                if (curves[index] is null)
                    continue;
                var curve = curves[index]!;
                for (int end = 0; end < 2; end++)
                {
                    if (completed[index][end])
                        continue;
                    var tangent = end == 0 ? curve.TangentAtStart : curve.TangentAtEnd;
                    if (!tangent.Unitize())
                    {
                        result.Log.Add($"Pipe {index}: không tạo được trim plane ở đầu {(end == 0 ? "Start" : "End")}.");
                        continue;
                    }
                    var plane = new Plane(EndPoint(curve, end), tangent);
                    var cutter = CreateCutterSurface(plane, cutterSize);
                    cutPlanes[index].Add((plane, DirectionAwayFromJoint(curve, end)));
                    result.Cutters.Add(cutter);
                }
            }
        }

        // Filled with nulls first so results can be stored by input index while pipes are
        // processed out of order.
        result.Pipes.AddRange(Enumerable.Repeat<Brep?>(null, count));
        // Largest radius first: a body is always larger than its arms, so each dependency has
        // already been processed, or stays null if it failed. OrderByDescending is stable, so
        // equal radii keep input order.
        foreach (int index in Enumerable.Range(0, count).OrderByDescending(index => radii[index]))
        {
            if (curves[index] is null || fullPipes[index] is null || extendedPipes[index] is null)
                continue;

            bool cutterUnavailable = false;
            // These are the bodies this arm is coped by, largest first; an unusable cutter from
            // any of them stops the loop and returns the arm uncut.
            foreach (int dependency in rigidConnections
                .Where(pair => pair.Arm == index)
                .Select(pair => pair.Body)
                .Distinct()
                .OrderByDescending(item => radii[item]))
            {
                // A copy, so offsetting or Boolean use never changes the body's stored result.
                var providedCutter = processedPipes[dependency]?.DuplicateBrep();
                // With a weld gap the processed main pipe is grown by the gap before cutting.
                if (providedCutter is not null && weldGap > 0.0)
                {
                    try
                    {
                        // A body cut only by planes is rebuilt with radius plus gap and each plane
                        // pushed out by the gap. Any other body is offset outward by the gap;
                        // SingleOrDefault throws if more than one valid solid comes back, and the
                        // catch treats that as failure.
                        providedCutter = combinedCuts[dependency].Count == 0 && cutPlanes[dependency].Count > 0
                            ? CreateExpandedPlanarPipe(
                                curves[dependency]!, radii[dependency], requestedExtension,
                                cutPlanes[dependency], weldGap, cutterSize, tolerance, angleTolerance)
                            : Brep.CreateOffsetBrep(providedCutter, weldGap, false, true, tolerance,
                                out _, out _)?.SingleOrDefault(piece =>
                                    piece.IsValid && piece.IsSolid);
                    }
                    catch
                    {
                        providedCutter = null;
                    }
                }
                if (providedCutter is null || !providedCutter.IsValid || !providedCutter.IsSolid)
                {
                    cutterUnavailable = true;
                    result.Log.Add($"Pipe {index}: không dựng được cutter từ ống chính {dependency} " +
                        "đã xử lý; trả về pipe gốc an toàn.");
                    break;
                }
                // The body-shaped cutter joins any cope cutters, and all its faces go to Cutters.
                combinedCuts[index].Add(providedCutter);
                foreach (var face in providedCutter.Faces)
                    result.Cutters.Add(face.UnderlyingSurface());
            }

            if (cutterUnavailable)
            {
                result.Pipes[index] = processedPipes[index] = fullPipes[index]!.DuplicateBrep();
                continue;
            }

            // With nothing to cut and no bore, the plain unextended pipe is returned.
            if (cutPlanes[index].Count == 0 && combinedCuts[index].Count == 0
                && thicknesses[index] <= tolerance)
            {
                result.Pipes[index] = processedPipes[index] = fullPipes[index]!.DuplicateBrep();
                continue;
            }

            // Cuts are applied to the extended pipe, so each plane or cope cuts through the whole
            // end and leaves no sliver of the original cap. Without trimFreeEnds a free end is
            // still cut square at the line's end, where the unextended pipe ends, so it does not
            // keep the temporary extension.
            if (!trimFreeEnds)
            {
                // These planes are added after the check above, so they alone never trigger
                // cutting, and they are not sent to Cutters.
                for (int end = 0; end < 2; end++)
                {
                    if (completed[index][end])
                        continue;
                    var away = DirectionAwayFromJoint(curves[index]!, end);
                    cutPlanes[index].Add((new Plane(EndPoint(curves[index]!, end), away), away));
                }
            }
            // Each half-space keeps the plane side that contains the pipe, and SubtractSolid keeps
            // the piece nearest the centre line.
            var cutSolid = extendedPipes[index]!.DuplicateBrep();
            bool operationFailed = false;
            foreach (var cutPlane in cutPlanes[index])
            {
                var plane = cutPlane.Plane;
                var cutAxis = cutPlane.CutAxis;
                var cutter = CreateHalfSpaceCutter(plane, cutAxis, cutterSize);
                cutSolid = SubtractSolid(cutSolid, cutter, curves[index]!, tolerance);
                if (cutSolid is null)
                {
                    operationFailed = true;
                    result.Log.Add($"Pipe {index}: một mặt cắt không trừ được; trả về pipe gốc an toàn.");
                    break;
                }
            }

            if (!operationFailed && combinedCuts[index].Count > 0)
            {
                // Openings left by the plane cuts are capped before coping; if capping fails, the
                // uncapped solid is kept.
                var capped = cutSolid.CapPlanarHoles(tolerance);
                if (capped is not null && capped.IsValid)
                    cutSolid = capped;
                Brep[] subtractedCutters = combinedCuts[index].ToArray();
                if (subtractedCutters.Length > 1)
                {
                    // Use the union of all cutters when it succeeds;
                    // otherwise subtract each cutter in turn.
                    try
                    {
                        // A union containing any invalid or open piece is ignored without a log
                        // line; only an exception is logged.
                        var union = Brep.CreateBooleanUnion(subtractedCutters, tolerance);
                        if (union is not null && union.Length > 0 && union.All(piece =>
                                piece.IsValid && piece.IsSolid))
                            subtractedCutters = union;
                    }
                    catch
                    {
                        result.Log.Add($"Pipe {index}: không ghép được cutter; thử cope từng ống chính.");
                    }
                }

                foreach (var cutter in subtractedCutters)
                {
                    cutSolid = SubtractSolid(cutSolid, cutter, curves[index]!, tolerance);
                    if (cutSolid is null)
                    {
                        operationFailed = true;
                        result.Log.Add($"Pipe {index}: không cope được vào ống chạy; trả về pipe gốc an toàn.");
                        break;
                    }
                }
            }

            // Any failed or invalid result gives a copy of the plain pipe, and that copy is also
            // stored as the body for this pipe's arms.
            if (operationFailed || !cutSolid!.IsValid)
            {
                result.Pipes[index] = processedPipes[index] = fullPipes[index]!.DuplicateBrep();
                continue;
            }

            if (!cutSolid.IsSolid)
            {
                var capped = cutSolid.CapPlanarHoles(tolerance);
                if (capped is not null && capped.IsValid)
                    cutSolid = capped;
            }
            // Saved before hollowing, so arms are coped against this body's outer shape rather
            // than its bore.
            processedPipes[index] = cutSolid.DuplicateBrep();

            if (thicknesses[index] > tolerance)
            {
                // A null result, from too thick a wall or a failed Boolean, keeps the solid; the
                // reason is already logged.
                cutSolid = ApplyWallThickness(cutSolid, curves[index]!, radii[index],
                    thicknesses[index], extensions[index], index, result, tolerance, angleTolerance)
                    ?? cutSolid;
            }

            if (!cutSolid.IsSolid)
                result.Log.Add($"Pipe {index}: không khép được thành solid; xuất ra open polysurface.");
            result.Pipes[index] = cutSolid;
        }

        return result;
    }

    /// <summary>
    /// Builds a grown body: a pipe of radius plus gap, cut by the same planes, each moved outward
    /// by the gap. The resulting cutter clears the processed body by the gap on its sides and cut
    /// faces.
    /// </summary>
    private static Brep? CreateExpandedPlanarPipe(
        Curve curve,
        double radius,
        double extension,
        IEnumerable<(Plane Plane, Vector3d CutAxis)> cuts,
        double gap,
        double cutterSize,
        double tolerance,
        double angleTolerance)
    {
        // Example: extension 10, radius 5 and gap 1 give max(10, 24) = 24, so the extension stays
        // at least four grown radii.
        double localExtension = Math.Max(
            extension, Math.Max((radius + gap) * 4.0, tolerance * 20.0));
        var shell = CreatePipe(ExtendCurve(curve, localExtension, tolerance),
            radius + gap, tolerance, angleTolerance);
        if (shell is null)
            return null;

        foreach (var cut in cuts)
        {
            var shifted = new Plane(cut.Plane);
            // The signed distance of the curve's length midpoint tells which side of the plane is
            // kept.
            double side = shifted.DistanceTo(Sample(curve, 0.5));
            // Example: if the midpoint lies 7 units on the normal side and the gap is 1, the
            // origin moves 1 unit against the normal, widening the kept side by 1. A midpoint on
            // the plane gives sign 0 and no shift.
            shifted.Origin -= Math.Sign(side) * gap * shifted.Normal;
            shell = SubtractSolid(shell, CreateHalfSpaceCutter(shifted, cut.CutAxis, cutterSize),
                curve, tolerance);
            if (shell is null)
                return null;
        }
        return shell;
    }

    /// <summary>
    /// Returns a box on the side of the plane away from keepDirection, reaching ±size in the plane
    /// and size deep. The plane is flipped when its normal leans toward keepDirection; a
    /// perpendicular keepDirection gives a dot product of 0, so no flip happens.
    /// </summary>
    private static Brep? CreateHalfSpaceCutter(Plane plane, Vector3d keepDirection, double size)
    {
        var p = new Plane(plane);
        if (Vector3d.Multiply(p.ZAxis, keepDirection) > 0.0)
            p.Flip();
        var side = new Interval(-size, size);
        var forward = new Interval(0.0, size);
        return new Box(p, side, side, forward).ToBrep();
    }

    private static Brep? SubtractSolid(Brep target, Brep cutter, Curve axis, double tolerance)
    {
        // Retry with looser Boolean tolerances; the caller handles failure.
        foreach (double scale in new[] { 1.0, 4.0, 16.0 })
        {
            Brep[] raw;
            try
            {
                // A null result and an exception are both handled as producing no pieces.
                raw = Brep.CreateBooleanDifference(target, cutter, tolerance * scale) ?? Array.Empty<Brep>();
            }
            catch
            {
                raw = Array.Empty<Brep>();
            }
            var pieces = raw.Where(piece => piece is not null && piece.IsValid).ToArray();
            if (pieces.Length > 0)
                return SelectBodyPiece(pieces, axis, tolerance);
        }
        return null;
    }

    /// <summary>
    /// Hollows the solid by subtracting a pipe of radius minus thickness; it returns null on any
    /// failure so the caller keeps the solid.
    /// </summary>
    private static Brep? ApplyWallThickness(
        Brep solid, Curve curve, double radius, double thickness,
        double outerExtension, int index, PipeMiterResult result,
        double tolerance, double angleTolerance)
    {
        // Example: radius 10 and thickness 2 give a bore radius of 8; thickness 10 gives 0, which
        // is rejected.
        double innerRadius = radius - thickness;
        if (innerRadius <= tolerance)
        {
            result.Log.Add($"Pipe {index}: bề dày {thickness:G4} không nhỏ hơn bán kính {radius:G4}; giữ ống đặc.");
            return null;
        }
        // The bore line is extended by the outer extension plus four radii, so it is longer than
        // the extended solid and opens both cut ends.
        var innerCutter = CreatePipe(
            ExtendCurve(curve, outerExtension + radius * 4.0, tolerance),
            innerRadius, tolerance, angleTolerance);
        if (innerCutter is null)
        {
            result.Log.Add($"Pipe {index}: không dựng được lõi khoan; giữ ống đặc.");
            return null;
        }
        var hollowed = SubtractSolid(solid, innerCutter, curve, tolerance);
        if (hollowed is null)
        {
            result.Log.Add($"Pipe {index}: không khoan được lòng ống; giữ ống đặc.");
            return null;
        }
        return hollowed;
    }

    /// <summary>
    /// Extends both ends along straight tangents. If that fails, a linear curve is rebuilt as a
    /// line and extended; otherwise an unextended copy is returned, so a curve always comes back.
    /// </summary>
    private static Curve ExtendCurve(Curve curve, double distance, double tolerance)
    {
        var extended = curve.Extend(CurveEnd.Both, distance, CurveExtensionStyle.Line);
        if (extended is not null && extended.IsValid)
            return extended;
        if (curve.IsLinear(tolerance))
        {
            var line = new Line(curve.PointAtStart, curve.PointAtEnd);
            if (line.IsValid && line.Extend(distance, distance))
                return line.ToNurbsCurve();
        }
        return curve.DuplicateCurve();
    }

    /// <summary>
    /// Builds a flat-capped pipe, keeps the valid piece with the largest box diagonal, and returns
    /// null when there is none.
    /// </summary>
    private static Brep? CreatePipe(Curve curve, double radius, double tolerance, double angleTolerance)
    {
        return (Brep.CreatePipe(curve, radius, false, PipeCapMode.Flat,
                true, tolerance, angleTolerance) ?? Array.Empty<Brep>())
            .Where(pipe => pipe is not null && pipe.IsValid)
            .OrderByDescending(pipe => pipe.GetBoundingBox(true).Diagonal.Length)
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks the piece with the smallest summed closest-point distance to the centre line at 20%,
    /// 50% and 80% of its length; ties go to the larger piece.
    /// </summary>
    private static Brep SelectBodyPiece(IEnumerable<Brep> pieces, Curve original, double tolerance)
    {
        var samples = new[] { Sample(original, 0.2), Sample(original, 0.5), Sample(original, 0.8) };
        return pieces.Where(piece => piece is not null && piece.IsValid).OrderBy(piece =>
                samples.Sum(sample => piece.ClosestPoint(sample).DistanceTo(sample)))
            .ThenByDescending(piece => piece.GetBoundingBox(true).Diagonal.Length)
            .FirstOrDefault() ?? throw new InvalidOperationException("Split không tạo mảnh Brep hợp lệ.");
    }

    /// <summary>
    /// If length-normalised evaluation fails, the same fraction of the domain is used, so 0.5 gives
    /// the mid-domain parameter.
    /// </summary>
    private static Point3d Sample(Curve curve, double normalized)
    {
        if (curve.NormalizedLengthParameter(normalized, out double parameter))
            return curve.PointAt(parameter);
        return curve.PointAt(curve.Domain.ParameterAt(normalized));
    }

    /// <summary>
    /// 0 means the start; any other value means the end.
    /// </summary>
    private static Point3d EndPoint(Curve curve, int end) => end == 0 ? curve.PointAtStart : curve.PointAtEnd;
    /// <summary>
    /// Points from the end into the curve: the start tangent as it is, the end tangent reversed.
    /// The vector is not unitized.
    /// </summary>
    private static Vector3d DirectionAwayFromJoint(Curve curve, int end)
        => end == 0 ? curve.TangentAtStart : -curve.TangentAtEnd;

    /// <summary>
    /// A flat square of side 2×size that only goes to the result's Cutters list; the Booleans use
    /// CreateHalfSpaceCutter instead.
    /// </summary>
    private static PlaneSurface CreateCutterSurface(Plane plane, double size)
    {
        var side = new Interval(-size, size);
        return new PlaneSurface(plane, side, side);
    }
}
