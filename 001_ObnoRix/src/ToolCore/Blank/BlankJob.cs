using System;
using FormingMaterialRow = ToolCore.SheetMetal.FormingPropertiesRow;

namespace ToolCore.Blank;

/// <summary>
/// Blank job: the single entry point that ties the input statement, the membrane solve, the bending/planar
/// refinement, the multi-step draw fallback and the checks together.
/// </summary>
public static class BlankJob
{
    /// <summary>EN — Max permitted thickness mismatch between the multi-step 1D draw and the 3D mesh it is mapped onto.
    /// VI — Lệch bề dày tối đa giữa nghiệm vuốt nhiều bước 1D và lưới 3D được đặt về; quá thì Reject.</summary>
    internal const double MultiStepThicknessTolerance = 0.03;

    /// <summary>
    /// EN — Runs one job. Overlays from the caller's options are dropped; when a sheet face is given, the middle
    /// layer is built here before the membrane solve, and the refinement runs only when bending or a rolling
    /// direction is requested.
    /// VI — Chạy một job. Bỏ lớp phủ có sẵn trong option; nếu khai mặt tấm thì dựng lớp giữa trước khi giải màng,
    /// pha tinh chỉnh chỉ chạy khi yêu cầu uốn hoặc hướng cán.
    /// </summary>
    /// <param name="mesh">EN — Sheet mesh. VI — Lưới tấm.</param>
    /// <param name="material">EN — Forming row. VI — Dòng tạo hình.</param>
    /// <param name="options">EN — Every parameter of this one solve. VI — Mọi tham số của lần giải này.</param>
    public static BlankResult Run(TriMesh mesh, FormingMaterialRow material, BlankJobOptions options)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (options == null) throw new ArgumentNullException(nameof(options));

        // A Run does not inherit overlays from the caller; the reference layer is rebuilt below when a face is given.
        if (options.Bending != null || options.Planar != null || options.Reference != null)
            options = options.WithBending(null).WithPlanar(null, null).WithReference(null, null);

        // A Middle face needs no offset. An empty mesh or a non-positive thickness skips the build
        // so that RunOnce reports the problem itself.
        if (options.SheetFace != StampingFace.Middle && mesh.TriangleCount > 0 && options.ThicknessMm > 0)
        {
            TriMesh? reference = ReferenceSurface.Build(mesh, options.CornerNormals?.Invoke(mesh), options.SheetFace, options.ThicknessMm, options.FormingDirection,
                out ReferenceSurfaceReport referenceReport, out string referenceReason);
            // A failed middle-layer build returns a result with only this warning. No solve runs
            // on the unoffset face.
            if (reference == null)
                return new BlankResult { Warnings = { "Mặt đưa vào: " + referenceReason } };
            options = options.WithReference(reference, referenceReport);
        }

        BlankResult membrane = RunMembrane(mesh, material, options);
        // The refined pass is reached only when bending or a rolling direction is requested.
        // Otherwise the membrane result is final.
        if (!options.BendingInEnergy && !options.RollingDirection.HasValue)
            return membrane;

        return RunRefined(mesh, material, options, membrane);
    }

    /// <summary>EN — Refined re-run after the membrane base: seeds the mesh with the membrane positions, runs RunOnce
    /// again with the Bending/Planar overlay, and falls back to the membrane result when that pass is not usable.
    /// VI — Chạy lại tinh chỉnh sau nền màng: đặt vị trí bằng nghiệm màng, RunOnce lần nữa với Bending/Planar, không dùng được thì trả nghiệm màng.</summary>
    private static BlankResult RunRefined(TriMesh mesh, FormingMaterialRow material, BlankJobOptions options, BlankResult membrane)
    {
        var refinedRequested = options.BendingInEnergy;
        var planarRequested = options.RollingDirection.HasValue;

        string layerBlock;

        // The checks are ordered so that only a converged, trustworthy, non-developable, one-step
        // membrane result reaches the refinement. Any earlier match sets layerBlock and returns
        // the membrane result unchanged.
        if (!membrane.Trustworthy || membrane.Solve == null || !membrane.Solve.Converged)
            layerBlock = "nghiệm màng chưa tin được";
        else if (membrane.Quality == BlankQuality.Developable)
            layerBlock = "chi tiết khai triển được — nhãn quyết ở lớp giữa của nghiệm màng";
        else if (membrane.MultiStepApplied)
        {
            // Only this branch adds a warning. The other blocks are recorded in the
            // Bending/Anisotropy text below.
            layerBlock = "nghiệm là VUỐT NHIỀU BƯỚC (R3a/R3b) — mô hình vuốt là màng r̄, chưa có uốn qua bề dày / dị hướng phẳng";
            membrane.Warnings.Add("Pha tinh chỉnh (" + (refinedRequested ? "uốn" : "") + (refinedRequested && planarRequested ? " + " : "")
                + (planarRequested ? "dị hướng phẳng" : "") + ") KHÔNG chạy: " + layerBlock + ".");
        }
        else
        {
            layerBlock = "";
        }

        if (layerBlock.Length > 0)
        {
            if (refinedRequested) membrane.Bending = "không đưa uốn vào thế năng: " + layerBlock;
            if (planarRequested) membrane.Anisotropy = "không dùng dị hướng phẳng: " + layerBlock;
            return membrane;
        }

        // EN — Warm start: copy the membrane solution into the mesh's node positions before the refined RunOnce.
        Array.Copy(membrane.FlatNodes, mesh.Flat, mesh.NodeCount);

        ThroughThickness? through = null;

        // EN — Uốn: F_bend over the bending middle layer (Reference when set, else mesh) — otherwise ignored.
        if (refinedRequested)
        {
            // The bending layer is the middle layer when one was built, else the mesh itself, so
            // through-thickness bending is measured on the same surface as the membrane solve.
            through = ThroughThickness.Create(options.Reference ?? mesh, options.ThicknessMm,
                material.NormalAnisotropy, options.CornerNormals?.Invoke(mesh), options.BendingPointsPerSegment, out string bendingReason);
            if (through == null)
            {
                membrane.Bending = "không đưa uốn vào thế năng: " + bendingReason;
                membrane.Warnings.Add("Uốn trong thế năng: " + bendingReason + " Kết quả là nghiệm MÀNG (không có uốn).");
            }
        }

        // EN — Dị hướng phẳng: r₀/r₄₅/r₉₀ + hướng cán; r₀ = r₄₅ = r₉₀ (dị hướng pháp tuyến) thì giữ r̄, báo cáo.
        PlanarAnisotropy? planar = null;
        RollingFrame? frame = null;
        if (planarRequested)
        {
            planar = PlanarAnisotropy.Create(material.R0, material.R45, material.R90, out string planarReason);
            // With r₀ = r₄₅ = r₉₀ the rolling direction cannot change the blank, so the planar
            // overlay is dropped and r̄ is kept.
            if (planar != null && planar.IsNormal)
            {
                membrane.Anisotropy = "r₀ = r₄₅ = r₉₀ — dị hướng pháp tuyến, hướng cán không đổi phôi";
                planar = null;
            }
            else if (planar != null)
            {
                // The rolling frame needs a forming direction. When none is given, the one guessed
                // from the mesh is used.
                V3 direction = options.FormingDirection ?? InitialGuess.GuessDirection(mesh);
                frame = RollingFrame.Create(mesh, direction, options.RollingDirection!.Value, out planarReason);
                if (frame == null) planar = null;
            }

            // The IsNormal branch has already written its own Anisotropy text, so this failure
            // text is only written when that branch did not run.
            if (planar == null && membrane.Anisotropy.Length == 0)
            {
                membrane.Anisotropy = "không dùng dị hướng phẳng: " + planarReason;
                membrane.Warnings.Add("Dị hướng phẳng: " + planarReason + " Kết quả dùng r̄.");
            }
        }

        // If both overlays fell away there is nothing to refine, and the membrane result stands.
        if (through == null && planar == null)
            return membrane;

        // RefinedOptions turns multi-step off, so this pass stays in the one-step base geometry.
        BlankResult candidate = RunOnce(mesh, material, RefinedOptions(options, through, planar, frame));

        // EN — A refined pass is accepted only when it is trustworthy, converged and did not fall into multi-step.
        if (!candidate.Trustworthy || candidate.Solve == null || !candidate.Solve.Converged || candidate.MultiStepApplied)
        {
            // The failed refined pass has moved mesh.Flat. The membrane nodes are copied back so
            // the mesh matches the membrane result that is returned.
            Array.Copy(membrane.FlatNodes, mesh.Flat, mesh.NodeCount);
            // Multi-step is checked first because a multi-step result is reported converged. After
            // that comes non-convergence, then the candidate's own failure reason.
            string why = candidate.MultiStepApplied
                ? "rơi vào vuốt nhiều bước (mô hình màng r̄, không có uốn / dị hướng phẳng)"
                : candidate.Solve != null && !candidate.Solve.Converged
                    ? "không hội tụ"
                    : candidate.FailureReason;
            if (through != null) membrane.Bending = through.Summary() + " — " + why + ", trả nghiệm MÀNG";
            if (planar != null) membrane.Anisotropy = planar.Summary() + " — " + why + ", trả nghiệm r̄";
            membrane.Warnings.Add("Pha tinh chỉnh (" + (through != null ? "uốn" : "") + (through != null && planar != null ? " + " : "")
                + (planar != null ? "dị hướng phẳng" : "") + ") " + why + " — kết quả là nghiệm màng r̄.");
            return membrane;
        }

        // The refined pass ran with a provided guess, so it built no guess of its own. Hardening
        // text, guess and guess flag are carried over from the membrane pass.
        candidate.Hardening = membrane.Hardening;
        candidate.Guess = membrane.Guess;
        candidate.UsedProvidedGuess = membrane.UsedProvidedGuess;

        // EN — Keep the membrane area and thinning for comparison with the refined result.
        candidate.MembraneFlatAreaMm2 = membrane.FlatAreaMm2;
        candidate.MembraneMaxThinning = membrane.MaxThinning;
        // The area change is a signed percent. For example, a refined area of 1010 mm² against a
        // membrane area of 1000 mm² gives "+1.000%".
        string cmp = string.Format(
            "so với màng r̄: diện tích phôi {0:+0.000;-0.000}%, mỏng lớn nhất {1:P2} → {2:P2}",
            100.0 * (candidate.FlatAreaMm2 / membrane.FlatAreaMm2 - 1.0), membrane.MaxThinning, candidate.MaxThinning);
        if (through != null)
        {
            candidate.BendingApplied = true;
            candidate.Bending = through.Summary() + "; " + cmp;
        }
        else if (refinedRequested)
        {
            // Bending was requested but could not be built, so the membrane's explanation is kept.
            candidate.Bending = membrane.Bending;
        }

        if (planar != null && frame != null)
        {
            candidate.PlanarApplied = true;
            candidate.Anisotropy = planar.Summary() + "; " + frame.Summary()
                + string.Format("; hướng cán trên phôi {0:0.##}° so với trục X của phôi", candidate.RollingAngleOnBlankDeg)
                + (through == null ? "; " + cmp : "");
        }
        else if (planarRequested)
        {
            candidate.Anisotropy = membrane.Anisotropy;
        }

        // Only the overlay and multi-step warnings from the membrane pass are carried over,
        // selected by their Vietnamese prefix. Changing those message openings breaks this filter.
        // Duplicates are skipped.
        foreach (string warning in membrane.Warnings)
        {
            if (warning.StartsWith("Uốn trong thế năng", StringComparison.Ordinal)
                || warning.StartsWith("Dị hướng phẳng", StringComparison.Ordinal)
                || warning.StartsWith("Vuốt nhiều bước", StringComparison.Ordinal))
            {
                if (!candidate.Warnings.Contains(warning)) candidate.Warnings.Add(warning);
            }
        }

        // The refined pass never runs multi-step, so any multi-step text from the membrane pass is
        // kept.
        if (candidate.MultiStep.Length == 0) candidate.MultiStep = membrane.MultiStep;
        return candidate;
    }

    /// <summary>EN — Builds the bending/planar refinement options; the single place that inserts the
    /// provided-guess warm start and fixes multi-step off (refinement re-runs in the base geometry).
    /// VI — Dựng option tinh chỉnh uốn/phẳng; điểm duy nhất chèn warm-start nghiệm cung cấp và tắt đa bước (tinh chỉnh chạy lại trong hình học gốc).</summary>
    internal static BlankJobOptions RefinedOptions(BlankJobOptions options, ThroughThickness? bending, PlanarAnisotropy? planar, RollingFrame? frame)
        => options.WithProvidedInitialGuess(true).WithBending(bending).WithPlanar(planar, frame).WithMultiStep(MultiStepMode.Off);

    /// <summary>EN — Solves the membrane problem; when the hardening law needs it, a Swift warm-up pass seeds the
    /// final pass with its positions.
    /// VI — Giải bài toán màng; khi luật hoá bền cần, một lần khởi động Swift cho vị trí ban đầu của lần giải cuối.</summary>
    private static BlankResult RunMembrane(TriMesh mesh, FormingMaterialRow? material, BlankJobOptions options)
    {
        // A provided guess is already a warm start. A missing or unsolvable material goes straight
        // to RunOnce, which reports it.
        if (options.UseProvidedInitialGuess || material == null || !material.IsSolvable)
            return RunOnce(mesh, material, options);
        HardeningLaw work = options.Hardening ?? FormingMaterialLookup.ToMaterial(material).Hardening;
        if (!HardeningLaw.NeedsWarmup(work)) return RunOnce(mesh, material, options);

        // EN — The warm-up pass runs with the Swift law and multi-step off.
        HardeningLaw swift = HardeningLaw.WarmupSwift(work);
        // Multi-step is off in the warm-up so that it produces one-step positions only.
        BlankJobOptions warm = options.WithHardening(swift).WithMultiStep(MultiStepMode.Off);
        BlankResult first = RunOnce(mesh, material, warm);

        // EN — First pass unconverged: the cold solve is the honest fallback, stamped "giải lạnh" so a reader
        // sees the warm-up did not take.
        // VI — Không hội tụ: giải trực tiếp là nhánh quay về trung thực, đóng dấu "giải lạnh".
        if (first.Solve == null || !first.Solve.Converged)
        {
            // The cold solve reruns from the current mesh.Flat after the failed warm-up moved it.
            // The stamp tells the reader the warm-up did not take.
            BlankResult cold = RunOnce(mesh, material, options);
            cold.Hardening += " — giải lạnh (khởi động bằng " + swift.Summary() + " không hội tụ)";
            return cold;
        }

        // EN — Second pass: the original law, warm-started from the first pass's positions, with the first pass's
        // guess kept.
        // VI — Lần hai: luật gốc, khởi động từ vị trí của lần đầu, giữ guess của lần đầu.
        BlankResult refined = RunOnce(mesh, material, options.WithProvidedInitialGuess(true));
        refined.Hardening += " — khởi động từ nghiệm " + swift.Summary();
        refined.Guess = first.Guess;
        // The provided guess here is internal, not one the caller supplied, so the flag is
        // reported as false.
        refined.UsedProvidedGuess = false;
        return refined;
    }

    /// <summary>EN — One forming pass; the internal body, <see cref="Run"/> is the public entry.
    /// VI — Một pha tạo hình; thân trong, cổng công khai là <see cref="Run"/>.</summary>
    private static BlankResult RunOnce(TriMesh mesh, FormingMaterialRow? material, BlankJobOptions options)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (options == null) throw new ArgumentNullException(nameof(options));

        var result = new BlankResult();

        if (options.ThicknessMm <= 0) { result.Warnings.Add("Bề dày phôi phải dương."); return result; }
        // NaN fails every comparison, so it is tested explicitly alongside negative and infinite
        // values.
        if (options.BlankHolderTensionNPerMm < 0 || double.IsNaN(options.BlankHolderTensionNPerMm) || double.IsInfinity(options.BlankHolderTensionNPerMm))
        { result.Warnings.Add("Sức căng biên của blank-holder phải là số hữu hạn không âm."); return result; }
        if (!Finite(options.HolderForceN) || options.HolderForceN < 0 || !Finite(options.DrawbeadNPerMm) || options.DrawbeadNPerMm < 0
            || !Finite(options.HolderFriction) || options.HolderFriction < 0 || options.HolderFriction > 1)
        { result.Warnings.Add("Lực chặn phôi, lực cản gân kéo phải hữu hạn không âm; hệ số ma sát trong [0; 1]."); return result; }
        // With zero friction a holder force restrains nothing, so the combination is refused
        // instead of silently ignored.
        if (options.HolderForceN > 0 && options.HolderFriction <= 0)
        { result.Warnings.Add("Có lực chặn phôi mà hệ số ma sát bằng 0 — lực chặn không cản gì; nhập μ (thép bôi trơn ≈ 0,1)."); return result; }
        // !(x > 0) also catches NaN. Unlike the checks above, this failure is a Reject, not just a
        // warning.
        if (!(options.MaximumBoundaryLogStrain > 0) || !Finite(options.MaximumBoundaryLogStrain))
        { result.Reject("Trần biến dạng chiều dài biên phải là số hữu hạn dương.", false); return result; }
        if (material == null || !material.IsSolvable) { result.Warnings.Add("Thiếu thuộc tính tạo hình của vật liệu — không giải được."); return result; }
        if (mesh.TriangleCount < 1) { result.Warnings.Add("Lưới rỗng."); return result; }

        MeshCheck check = MeshValidation.Check(mesh);
        if (!check.CanUnfold) { result.Warnings.Add(check.Message); return result; }

        // EN — The geometry the guess and the curvature work on: the reference (middle) layer when set, else the mesh.
        TriMesh geometry = options.Reference ?? mesh;
        // The middle layer must be built triangle for triangle on this mesh, because element data
        // are shared by index.
        if (!ReferenceEquals(geometry, mesh) && geometry.TriangleCount != mesh.TriangleCount)
            throw new ArgumentException("Lớp giữa dựng cho lưới khác.", nameof(options));

        string geometryText = "";
        // In every branch the mesh's local frames are set for this pass. They come from the curved
        // geometry, from the middle layer's chords, or are cleared (null) when the mesh is its own
        // geometry.
        if (options.CurvedGeometry)
        {
            geometryText = CurvedGeometry.Apply(geometry, options.CornerNormals?.Invoke(mesh)).Summary();
            if (!ReferenceEquals(geometry, mesh))
                mesh.SetFinalLocal(geometry.FinalLocal);
        }
        else if (!ReferenceEquals(geometry, mesh))
        {
            mesh.SetFinalLocal(ChordLocal(geometry));
        }
        else
        {
            mesh.SetFinalLocal(null);
        }

        // EN — Holder restraint q from the blank holder force, friction and drawbead over the outer die contour.
        double holderQ = 0.0;
        double holderLength = 0.0;
        if (options.HolderForceN > 0 || options.DrawbeadNPerMm > 0)
        {
            holderLength = HolderRestraint.OuterContourLength(mesh);
            holderQ = HolderRestraint.Restraint(options.HolderForceN, options.HolderFriction, options.DrawbeadNPerMm, holderLength);
            // !(… > 0) also rejects NaN, so a missing or open die contour stops the solve.
            if (!(holderLength > 0) || !(holderQ > 0))
            {
                result.Warnings.Add("Không tìm được mép khuôn (vòng biên ngoài kín) để đặt lực chặn phôi.");
                return result;
            }
        }

        // The middle layer is given the mesh's current flat positions. A provided guess (warm
        // start) therefore survives into the geometry the untangler works on.
        if (!ReferenceEquals(geometry, mesh))
            Array.Copy(mesh.Flat, geometry.Flat, mesh.NodeCount);

        // With a provided guess no guess is built, and the flat positions already in place are
        // used.
        InitialGuess.GuessReport? guess = options.UseProvidedInitialGuess ? null : InitialGuess.BuildBest(geometry, options.FormingDirection);
        int flippedBefore = InitialGuess.FlippedCount(geometry, geometry.Flat);
        // The flip count is taken before and after untangling so both are reported on the result.
        UntangleReport untangle = Untangler.Run(geometry, Untangler.DefaultOuterIterations, Untangler.DefaultInnerIterations);
        int flippedAfter = InitialGuess.FlippedCount(geometry, geometry.Flat);
        double minimumQuality = InitialGuess.MinimumTriangleQuality(geometry);

        // EN — Optional punch-contact anchoring: the largest flat region is seeded isometrically and pinned,
        // unless the seed flips more triangles than before.
        int[] anchored = Array.Empty<int>();
        PunchContact.FlatRegion? punchRegion = null;
        if (options.AnchorPunchContact)
        {
            punchRegion = PunchContact.FindLargestFlatRegion(geometry, 1.0, 0.001);
            if (punchRegion != null && punchRegion.Nodes.Length != 0)
            {
                V2[] beforeSeed = (V2[])geometry.Flat.Clone();
                int flippedBeforeSeed = InitialGuess.FlippedCount(geometry, geometry.Flat);
                PunchContact.MatchGuessScale(geometry, punchRegion);
                PunchContact.ApplyIsometricSeed(geometry, punchRegion);
                // The isometric seed is accepted only if it flips no more triangles than before.
                // Otherwise the previous positions are restored and nothing is pinned.
                if (InitialGuess.FlippedCount(geometry, geometry.Flat) <= flippedBeforeSeed)
                {
                    anchored = punchRegion.Nodes;
                }
                else
                {
                    Array.Copy(beforeSeed, geometry.Flat, geometry.NodeCount);
                    punchRegion = null;
                }
            }
        }

        // The solver runs on the mesh, so the guessed and untangled positions are copied back from
        // the middle layer.
        if (!ReferenceEquals(geometry, mesh))
            Array.Copy(geometry.Flat, mesh.Flat, mesh.NodeCount);

        // This is a snapshot of the starting positions. The multi-step draw and the
        // loop-compression diagnostic both use it after the solver has moved mesh.Flat.
        V2[] guessFlat = (V2[])mesh.Flat.Clone();
        HillMaterial hill = options.Hardening == null ? FormingMaterialLookup.ToMaterial(material) : new HillMaterial(material.NormalAnisotropy, options.Hardening);
        BlankEnergy energy = new BlankEnergy(mesh, hill, options.ThicknessMm, options.StrainRegularization, options.BlankHolderTensionNPerMm,
            options.Bending, options.Planar, options.Frame, holderQ, options.FormingDirection);
        // With smoothing continuation this solver is not used; the continuation builds its own
        // solvers and turns free-edge correction on only at its last step.
        var solver = new InverseSolver(mesh, energy)
        {
            MaxIterations = options.MaxIterations,
            StallCheckIteration = options.StallCheckIteration,
            StallResidualRatio = options.StallResidualRatio,
            StallThinning = options.StallThinning,
            DevelopableStrainThreshold = options.DevelopableStrainThreshold,
            AnchoredNodes = anchored,
            UseAdaptiveNormalDirectSolver = true,
            UseLargeSystemExactTangent = options.UseLargeSystemExactTangent,
            UseEnergyNewton = options.UseEnergyNewton,
            UseFreeEdgeCorrection = options.FreeEdgeCorrection && !(options.SmoothingSteps > 1)
        };
        SolveReport solve = options.SmoothingSteps > 1
            ? RunSmoothingContinuation(mesh, hill, options, anchored, holderQ, out energy)
            : solver.Solve();

        // EN — Multi-step draw: forced, or automatic when the one-step energy solve gives no stable minimum.
        SolveReport? oneStep = null;
        AxisymmetricDrawResult? draw = null;
        AxisymmetricPart? part = null;
        DrawBlankResult? draw3d = null;
        string multiStep = "";
        // An energy failure is recognised only when the energy Newton ran. Without it, Auto never
        // triggers multi-step.
        bool energyFailed = solve.UsedEnergyNewton && (!solve.Converged || solve.EnergyNewtonFellBack || !solve.EnergyNewtonPositiveDefinite);
        if (options.MultiStep == MultiStepMode.Force || (options.MultiStep == MultiStepMode.Auto && energyFailed))
        {
            multiStep = RunMultiStep(mesh, geometry, hill, material, options, holderQ, guessFlat, out draw, out part, out draw3d, out V2[]? multiStepFlat);
            if (multiStepFlat != null)
            {
                // The multi-step flat map is used only when a draw result exists. It replaces
                // mesh.Flat, and the one-step report is kept as oneStep.
                if (draw != null || draw3d != null)
                {
                    Array.Copy(multiStepFlat, mesh.Flat, mesh.NodeCount);
                    oneStep = solve;
                    // This synthetic report is always converged, so the convergence checks below
                    // see the draw as solved. The one-step initial residual is kept for
                    // comparison.
                    solve = new SolveReport
                    {
                        Converged = true,
                        Iterations = draw != null ? draw.NewtonIterations : draw3d!.NewtonIterations,
                        InitialResidualNorm = oneStep.InitialResidualNorm,
                        Message = draw?.Summary() ?? draw3d!.Summary()
                    };
                }
            }
        }

        FormingLimitCurve flc = ResolveFlc(material, options, out string flcSource, out string flcNote);
        BlankResult blank = BlankAnalysis.Build(mesh, energy, solve, flc, options.ThicknessMm, options.DevelopableStrainThreshold);
        blank.Flc = flc;
        blank.FlcSource = flcSource;
        if (energy.Planar != null)
        {
            // The orientation is refreshed on the final positions before the rolling angle and
            // torque are read.
            energy.RefreshOrientation();
            blank.RollingAngleOnBlankDeg = energy.RollingAngleInFlat * 180.0 / Math.PI;
            blank.OrientationTorque = energy.LastOrientationTorque;
        }
        if (flcNote.Length > 0) blank.Warnings.Add(flcNote);

        blank.AnchoredNodeCount = anchored.Length;
        blank.AnchoredAreaMm2 = punchRegion != null ? punchRegion.AreaMm2 : 0.0;
        blank.BlankHolderTensionNPerMm = energy.BoundaryTensionNPerMm;
        blank.HolderRestraintNPerMm = energy.HolderRestraintNPerMm;
        blank.HolderContourLengthMm = energy.HolderContourLengthMm;
        if (holderQ > 0)
        {
            blank.Holder = string.Format(
                "lực chặn phôi q = {0:0.###} N/mm trên mép khuôn {1:0.#} mm (F_BH {2:0.#} N, μ {3:0.###}, gân kéo {4:0.###} N/mm) — điều kiện công nghệ do người dùng khai",
                holderQ, holderLength, options.HolderForceN, options.HolderFriction, options.DrawbeadNPerMm);
        }
        blank.LoadedBoundaryLengthMm = energy.LoadedBoundaryLengthMm;
        blank.LoadedBoundaryEdgeCount = energy.LoadedBoundaryEdgeCount;
        blank.Hardening = hill.Hardening.Summary();
        blank.Geometry = geometryText;

        // Middle-layer data are reported only when both the layer and its report are present.
        if (options.ReferenceReport != null && options.Reference != null)
        {
            blank.ReferenceLayer = options.ReferenceReport.Summary();
            blank.ReferenceNodes = (V3[])options.Reference.Final.Clone();
            blank.DirectionSuspect = options.ReferenceReport.DirectionSuspect;
            if (options.ReferenceReport.DirectionSuspect)
            {
                blank.Warnings.Add("Hướng dập có vẻ NGƯỢC: chi tiết lõm về phía chày đi tới (+Direction), trong khi chày thường tì vào phía lõm. Sai hướng thì phía chày/cối đổi chỗ và lớp giữa lệch cả một bề dày — kiểm tra Direction (chiều CHÀY ĐI) và mặt đưa vào.");
            }
        }

        blank.BoundaryDeformation = BoundaryDeformationCheck.Check(mesh, blank.Elements, blank.Boundaries, options.MaximumBoundaryLogStrain);
        blank.Audit = DeformationAudit.Check(mesh, blank.Elements, options.ThicknessMm, blank.Boundaries, options.CheckFlatOverlap);
        blank.Outline = FlatOutline.Build(blank.Boundaries, blank.FlatAreaMm2, options.OutlineToleranceMm, options.OutlineCornerAngleDeg);
        blank.Guess = guess;
        blank.UsedProvidedGuess = options.UseProvidedInitialGuess;
        blank.MultiStep = multiStep;
        blank.MultiStepApplied = oneStep != null;
        blank.Draw = draw;
        blank.Draw3D = draw3d;
        blank.OneStepSolve = oneStep;

        if (oneStep != null && draw != null && part != null)
        {
            double mismatch = MultiStepThicknessMismatch(mesh, blank, draw, part, options.ThicknessMm);
            blank.MultiStep += string.Format("; bề dày lưới 3D (trung bình quanh nút) lệch nghiệm 1D tối đa {0:P1}", mismatch);
            blank.Warnings.Add("Nghiệm VUỐT NHIỀU BƯỚC đối xứng trục (R3a): " + MultiStepTrigger(oneStep, energyFailed)
                + "; phôi và bản đồ biến dạng lấy từ mô phỏng vuốt theo hành trình chày, vật liệu đàn–dẻo gia số. Bán kính mép cối và ma sát dụng cụ là GIẢ THIẾT của mô hình — đối chiếu với khuôn thật. "
                + (options.HolderForceN > 0 ? "" : "Không khai lực chặn phôi: mô hình giữ vành phôi PHẲNG, ngoài thực tế vuốt sâu không chặn phôi sẽ NHĂN vành. ")
                + blank.MultiStep);
            // !(x <= tol) also rejects a NaN or infinite mismatch. For example, 3.5% is above the
            // 3% tolerance and rejects the blank.
            if (!(mismatch <= MultiStepThicknessTolerance))
            {
                blank.Reject(string.Format(
                    "KHÔNG DÙNG ĐƯỢC: nghiệm vuốt nhiều bước đặt về lưới 3D lệch bề dày {0:P1} so với nghiệm 1D (> {1:P0}) — ánh xạ kinh tuyến hỏng, báo lại cho người phát triển.",
                    mismatch, MultiStepThicknessTolerance), false);
            }
        }
        else if (oneStep != null && draw3d != null)
        {
            blank.Warnings.Add("Nghiệm VUỐT NHIỀU BƯỚC 3D (R3b): chi tiết không tròn xoay, " + MultiStepTrigger(oneStep, energyFailed)
                + "; phôi lấy từ mô phỏng vuốt 3D theo hành trình chày, vật liệu đàn–dẻo gia số, biên phôi tìm bằng bắn lặp. Mô hình ĐƠN GIẢN HOÁ: mép cối SẮC (không đoạn tự do), tôn dính chày sau khi qua mép cối, lực chặn phôi dồn thành lực cản ở mép cối — đo trên cốc tròn xoay cùng mô hình 1D lệch cỡ phôi ≤ 2 %, đối chiếu với khuôn thật. "
                + (options.HolderForceN > 0 ? "" : "Không khai lực chặn phôi: mô hình giữ vành phôi PHẲNG, ngoài thực tế vuốt sâu không chặn phôi sẽ NHĂN vành. ")
                + blank.MultiStep);
            // The snap tolerance is a quarter of the median edge, with a floor of 0.5 mm. A 4 mm
            // median edge allows 1 mm; a 1 mm median edge allows 0.5 mm.
            double snapLimit = Math.Max(0.25 * draw3d.MedianEdgeMm, 0.5);
            if (!(draw3d.MaxSnapDistanceMm <= snapLimit))
            {
                blank.Reject(string.Format(
                    "KHÔNG DÙNG ĐƯỢC: nút chi tiết cách mặt phôi đã tạo hình tới {0:0.###} mm (> {1:0.###} mm) — ánh xạ nghiệm vuốt 3D về nút chi tiết hỏng.",
                    draw3d.MaxSnapDistanceMm, snapLimit), false);
            }
        }
        else if (multiStep.Length > 0)
        {
            // A multi-step message with no applied draw is surfaced only when multi-step mattered:
            // an axisymmetric part was found, it was forced, or the energy solve failed.
            if (part != null || options.MultiStep == MultiStepMode.Force || energyFailed)
                blank.Warnings.Add("Vuốt nhiều bước đối xứng trục (R3a) không dùng được: " + multiStep);
        }

        // EN — Stability of the one-step minimum: a saddle point of the energy is not a physical blank.
        if (solve.Converged && blank.Quality != BlankQuality.Developable && oneStep == null)
        {
            // A clean energy Newton already knows whether its tangent was positive definite.
            // Otherwise a separate stability check runs with the same anchors.
            if (solve.UsedEnergyNewton && !solve.EnergyNewtonFellBack)
                blank.StableEquilibrium = solve.EnergyNewtonPositiveDefinite;
            else
                blank.StableEquilibrium = new InverseSolver(mesh, energy) { AnchoredNodes = anchored }.IsStableEquilibrium();

            if (blank.StableEquilibrium == false)
            {
                blank.Reject("KHÔNG DÙNG ĐƯỢC: nghiệm là ĐIỂM YÊN NGỰA của thế năng (cân bằng không ổn định), không phải cực tiểu — phôi không phải phôi vật lý. Thử ghim vùng bám chày, tăng lực chặn biên, hoặc chia lưới mịn hơn.", false);
            }
        }

        blank.FlippedBeforeUntangle = flippedBefore;
        blank.FlippedAfterUntangle = flippedAfter;
        // A failed untangle rejects the blank. A successful one only warns, and only if there were
        // inverted triangles to begin with.
        if (!untangle.Success)
            blank.Reject("KHÔNG DÙNG ĐƯỢC: gỡ tam giác lật KHÔNG xong: " + untangle.Message + " Biên phôi bên dưới không tin được.", false);
        else if (untangle.InvertedBefore > 0)
            blank.Warnings.Add(untangle.Message);

        OverlapReport overlap = OverlapCheck.Check(blank.Boundaries);
        if (!overlap.Clean)
            blank.Reject("KHÔNG DÙNG ĐƯỢC: " + overlap.Message, false);
        if (!blank.BoundaryDeformation.Clean)
            blank.Reject("KHÔNG DÙNG ĐƯỢC: kiểm chiều dài biên 3D/phẳng thất bại — " + blank.BoundaryDeformation.Message, false);
        if (check.Defect == MeshDefect.MultipleBoundaryLoops)
            blank.Warnings.Add(check.Message);
        // The quality floor of 0.01 is applied to the minimum triangle quality measured after
        // untangling.
        if (minimumQuality < 0.01)
            blank.Reject("KHÔNG DÙNG ĐƯỢC: lưới phẳng có tam giác rất bẹt (chất lượng " + minimumQuality.ToString("F4") + "). Thường do thành chi tiết gần song song với hướng dập.", false);
        if (!solve.Converged && blank.Quality != BlankQuality.Developable)
            blank.Warnings.Add("Bộ giải chưa hội tụ: " + solve.Message + " Biên phôi là ước lượng thô, đừng cắt theo.");
        if (blank.WorstVolumeError > 1e-6)
            blank.Reject("KHÔNG DÙNG ĐƯỢC: sai lệch bảo toàn thể tích " + blank.WorstVolumeError.ToString("E2") + " — động học có vấn đề, báo lại cho người phát triển.", false);
        // The audit rejection is added only while the blank is still trustworthy, so an earlier
        // rejection reason is not followed by a second one.
        if (blank.Trustworthy && !blank.Audit.Clean)
            blank.Reject("KHÔNG DÙNG ĐƯỢC: soi lại biến dạng sau khi trải thất bại — " + blank.Audit.Message, false);
        if (!blank.Outline.Clean)
            blank.Warnings.Add("Chưa dựng được biên phôi thành đường thẳng/cung: " + blank.Outline.Message + " Bản đồ biến dạng vẫn đọc được, nhưng chưa xuất được MẶT.");

        // EN — One-step model limit: when the energy solve gave no stable minimum, compare the loop compression of
        // the initial guess with the ellipticity limit of the material.
        if (solve.UsedEnergyNewton
            && (!solve.Converged || solve.EnergyNewtonFellBack || blank.StableEquilibrium == false)
            && blank.Quality != BlankQuality.Developable)
        {
            double ellipticityLimit = DrawLimit.EllipticityLimit(hill, options.ThicknessMm, options.StrainRegularization);
            double compression = DrawLimit.LoopCompression(mesh, guessFlat);
            blank.DrawEllipticityLimit = ellipticityLimit;
            blank.DrawCompression = compression;
            // An infinite or NaN limit means no limit could be found, and the comparison is
            // skipped. Log compression 0.69 is shown as a loop shrink of 1 − e^(−0.69) ≈ 50%.
            if (Finite(ellipticityLimit) && compression >= ellipticityLimit)
            {
                blank.DrawLimitExceeded = true;
                blank.Warnings.Add(string.Format(
                    "Chẩn đoán GIỚI HẠN CỦA MÔ HÌNH MỘT BƯỚC: biên phôi phải co vòng khoảng {0:P0} (ln {1:0.00}, ước từ lời giải đầu), quá ngưỡng {2:0.00} (co {3:P0}) mà từ đó thế năng biến dạng toàn phần của vật liệu này mất ổn định vật liệu ở trạng thái vuốt. Nếu thử lại (lưới khác) vẫn không ra cực tiểu thì nhiều khả năng chi tiết vuốt quá sâu cho mô hình một bước — cần tính nhiều nguyên công; lưới mịn hơn không giúp (lưới mịn mất ổn định sớm hơn).",
                    1.0 - Math.Exp(-compression), compression, ellipticityLimit, 1.0 - Math.Exp(-ellipticityLimit)));
            }
        }

        return blank;
    }

    /// <summary>
    /// This is true only for values that are neither NaN nor ±∞.
    /// </summary>
    private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);

    /// <summary>EN — Why the multi-step draw was run. VI — Lý do chạy vuốt nhiều bước.</summary>
    private static string MultiStepTrigger(SolveReport oneStep, bool energyFailed)
    {
        // Convergence is judged first. A forced run then reports whether one-step stability was
        // checked at all.
        if (energyFailed || !oneStep.Converged)
            return "bộ giải một bước không cho cực tiểu ổn định ở chi tiết này (vuốt sâu)";
        if (!oneStep.UsedEnergyNewton)
            return "chạy theo yêu cầu (MultiStep = Force) — bộ giải một bước hội tụ, CHƯA kiểm ổn định";
        return "chạy theo yêu cầu (MultiStep = Force) — bộ giải một bước vẫn cho cực tiểu ổn định";
    }

    /// <summary>EN — Runs the multi-step draw model; a model that cannot be built is reported as text, not thrown.
    /// VI — Chạy mô hình vuốt nhiều bước; không dựng được thì báo bằng chữ, không ném lỗi.</summary>
    private static string RunMultiStep(TriMesh mesh, TriMesh geometryMesh, HillMaterial hill, FormingMaterialRow material, BlankJobOptions options,
        double holderQ, V2[] guessFlat, out AxisymmetricDrawResult? draw, out AxisymmetricPart? part, out DrawBlankResult? draw3d, out V2[]? flat)
    {
        // The outs are set before the try so that every path leaves them assigned.
        draw = null;
        draw3d = null;
        flat = null;
        part = null;
        try
        {
            return RunMultiStepCore(mesh, geometryMesh, hill, material, options, holderQ, guessFlat, out draw, out part, out draw3d, out flat);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is ArithmeticException
                                   || ex is IndexOutOfRangeException || ex is OutOfMemoryException || ex is AggregateException)
        {
            // Outs that the core may have assigned before throwing are cleared, so the caller
            // applies no partial draw result.
            draw = null;
            draw3d = null;
            flat = null;
            return "không dựng được mô hình vuốt nhiều bước (" + ex.GetType().Name + ": " + ex.Message + ")";
        }
    }

    /// <summary>EN — Axisymmetric draw (R3a) when the part is a body of revolution, else the 3D draw (R3b).
    /// VI — Vuốt đối xứng trục (R3a) nếu chi tiết tròn xoay, ngược lại vuốt 3D (R3b).</summary>
    private static string RunMultiStepCore(TriMesh mesh, TriMesh geometryMesh, HillMaterial hill, FormingMaterialRow material, BlankJobOptions options,
        double holderQ, V2[] guessFlat, out AxisymmetricDrawResult? draw, out AxisymmetricPart? part, out DrawBlankResult? draw3d, out V2[]? flat)
    {
        draw = null;
        draw3d = null;
        flat = null;
        part = AxisymmetricPart.Detect(geometryMesh, options.FormingDirection, options.CornerNormals?.Invoke(mesh), out string notAxisymmetric);
        // A part that is not a body of revolution goes to the 3D draw, which carries the reason it
        // is not axisymmetric.
        if (part == null)
            return RunDraw3D(hill, material, options, holderQ, geometryMesh, guessFlat, notAxisymmetric, out draw3d, out flat);

        string invalid = AxisymmetricDraw.Validate(part.Profile);
        if (invalid.Length > 0)
            return "không áp dụng — " + invalid + " (" + part.Summary() + ")";

        // With no die radius given, six sheet thicknesses are assumed. A 1.5 mm sheet gives 9 mm.
        double dieRadius = options.DieRadiusMm > 0 ? options.DieRadiusMm : 6.0 * options.ThicknessMm;
        ElastoPlasticMembrane membrane = ElastoPlasticMembrane.From(hill, material.YoungModulusMpa, material.PoissonRatio);
        draw = AxisymmetricDraw.Solve(part.Profile, membrane, options.ThicknessMm,
            new AxisymmetricDrawOptions { DieRadiusMm = dieRadius, RestraintNPerMm = holderQ, ToolFriction = options.HolderFriction });
        string assumptions = string.Format("mép cối ảo R {0:0.##} mm, ma sát dụng cụ μ {1:0.###}, lực cản mép cối q {2:0.###} N/mm, E {3:0} MPa",
            dieRadius, options.HolderFriction, holderQ, membrane.YoungMpa);
        if (!draw.Success)
            return draw.Message + " (" + assumptions + ")";

        // A flat map is produced only for a successful draw. On failure flat stays null and the
        // caller keeps the one-step result.
        flat = part.FlatMap(mesh, draw);
        return draw.Summary() + "; " + assumptions + "; " + part.Summary();
    }

    private static string RunDraw3D(HillMaterial hill, FormingMaterialRow material, BlankJobOptions options, double holderQ, TriMesh geometryMesh,
        V2[] guessFlat, string notAxisymmetric, out DrawBlankResult? draw3d, out V2[]? flat)
    {
        flat = null;
        ElastoPlasticMembrane membrane = ElastoPlasticMembrane.From(hill, material.YoungModulusMpa, material.PoissonRatio);
        draw3d = DrawBlankSolver.Solve(geometryMesh, guessFlat, options.FormingDirection, membrane, options.ThicknessMm,
            new DrawBlankOptions { RestraintNPerMm = holderQ });
        string assumptions = string.Format("mép cối SẮC (không đoạn tự do), chày dính, lực cản mép cối q {0:0.###} N/mm, E {1:0} MPa",
            holderQ, membrane.YoungMpa);
        if (!draw3d.Success)
        {
            string failure = draw3d.Message + " (" + assumptions + ")";
            // The failed 3D draw is nulled so the caller does not treat it as applied. Its message
            // survives in the returned text.
            draw3d = null;
            return "không tròn xoay (" + notAxisymmetric + ") → vuốt 3D không áp dụng / không giải được: " + failure;
        }

        flat = draw3d.Flat;
        return draw3d.Summary() + "; " + assumptions;
    }

    /// <summary>EN — Largest relative difference, per node, between the area-weighted mesh thickness and the 1D draw
    /// thickness averaged over each triangle's meridian arc span.
    /// VI — Lệch tương đối lớn nhất theo nút giữa bề dày lưới (trọng số diện tích) và bề dày nghiệm 1D trên đoạn kinh tuyến của tam giác.</summary>
    private static double MultiStepThicknessMismatch(TriMesh mesh, BlankResult result, AxisymmetricDrawResult draw, AxisymmetricPart part, double thickness0)
    {
        int nodeCount = mesh.NodeCount;
        int segmentCount = draw.Thickness.Length;
        double[] meshThickness = new double[nodeCount];
        double[] drawThickness = new double[nodeCount];

        // The loop stops at the smaller of the triangle count and the element count, so a shorter
        // element array is not overrun.
        for (int t = 0; t < mesh.TriangleCount && t < result.Elements.Length; t++)
        {
            Tri tri = mesh.Triangles[t];
            double arcMin = Math.Min(part.Arc[tri.A], Math.Min(part.Arc[tri.B], part.Arc[tri.C]));
            double arcMax = Math.Max(part.Arc[tri.A], Math.Max(part.Arc[tri.B], part.Arc[tri.C]));
            double weightedThickness = 0.0;
            double weight = 0.0;
            for (int s = 0; s < segmentCount; s++)
            {
                // Each triangle's arc span is intersected with each draw segment. The draw
                // thickness is averaged by overlap length.
                double lo = Math.Max(arcMin, draw.FinalArc[s]);
                double hi = Math.Min(arcMax, draw.FinalArc[s + 1]);
                if (hi > lo)
                {
                    weightedThickness += draw.Thickness[s] * (hi - lo);
                    weight += hi - lo;
                }
                else if (arcMax - arcMin < 1e-9 && arcMin >= draw.FinalArc[s] && arcMin <= draw.FinalArc[s + 1])
                {
                    weightedThickness += draw.Thickness[s];
                    weight++;
                }
            }

            double elementThickness = result.Elements[t].Strain.ThicknessMm;
            if (weight > 0)
            {
                // A positive draw thickness against a non-positive element thickness returns
                // infinity, which the caller's tolerance test rejects.
                if (!(elementThickness > 0))
                    return double.PositiveInfinity;
                double area = Cst.Area3d(mesh.Final[tri.A], mesh.Final[tri.B], mesh.Final[tri.C]);
                foreach (int node in new[] { tri.A, tri.B, tri.C })
                {
                    // Both sums use the same triangle areas, so their ratio at each node compares
                    // area-weighted average thicknesses.
                    meshThickness[node] += area * elementThickness;
                    drawThickness[node] += area * weightedThickness / weight;
                }
            }
        }

        double worst = 0.0;
        for (int n = 0; n < nodeCount; n++)
        {
            // Nodes touched by no matched triangle have zero draw thickness and are skipped.
            if (drawThickness[n] > 0)
                worst = Math.Max(worst, Math.Abs(meshThickness[n] / drawThickness[n] - 1.0));
        }
        return worst;
    }

    /// <summary>EN — Local 2D frames of each chord triangle of the mesh. VI — Hệ toạ độ cục bộ của từng tam giác dây cung.</summary>
    private static V2[] ChordLocal(TriMesh mesh)
    {
        // Three local 2D points are stored per triangle, at 3t, 3t+1 and 3t+2.
        V2[] local = new V2[3 * mesh.TriangleCount];
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            Tri tri = mesh.Triangles[t];
            Cst.LocalFrame(mesh.Final[tri.A], mesh.Final[tri.B], mesh.Final[tri.C], out local[3 * t], out local[3 * t + 1], out local[3 * t + 2]);
        }
        return local;
    }

    /// <summary>
    /// EN — Resolves the forming-limit curve and says where it came from: the measured curve of the material row
    /// when it has data, else the Keeler–Brazier estimate when requested (an estimate, valid for low-carbon steel only).
    /// VI — Chọn FLC và nói rõ nguồn: FLC đo của dòng vật liệu nếu có, không thì ước lượng Keeler–Brazier khi được yêu cầu.
    /// </summary>
    internal static FormingLimitCurve ResolveFlc(FormingMaterialRow material, BlankJobOptions options,
        out string source, out string note)
    {
        FormingLimitCurve measured = FormingMaterialLookup.ToFlc(material);
        note = "";
        // A measured curve always wins. A requested estimate is then only mentioned in the note.
        if (measured.HasData)
        {
            source = "đo — " + material.FlcCurve.Count.ToString() + " điểm, ε₂ ∈ [" + measured.MinimumMinor.ToString("0.000") + "; " + measured.MaximumMinor.ToString("0.000") + "]";
            if (options.FlcEstimate != FlcEstimate.None)
                note = "Có FLC đo (" + material.FlcCurve.Count.ToString() + " điểm) — bỏ qua FLC ước lượng Keeler–Brazier.";
            return measured;
        }

        if (options.FlcEstimate == FlcEstimate.KeelerBrazierSteel)
        {
            FormingLimitCurve? estimate = KeelerBrazier.TryBuild(options.ThicknessMm, material.HardeningExponent, material.NormalAnisotropy, out string estimateText);
            if (estimate != null)
            {
                source = estimateText;
                note = "Vùng tạo hình theo FLC ƯỚC LƯỢNG Keeler–Brazier (n = " + material.HardeningExponent.ToString("0.###") + " của dòng vật liệu"
                    + (options.Hardening != null && options.Hardening.Kind != HardeningKind.Swift ? ", không lấy từ luật hoá bền " + options.Hardening.Summary() : "")
                    + ") — KHÔNG phải FLC đo; chỉ đúng cho thép carbon thấp, thử thật trước khi sản xuất.";
                return estimate;
            }

            source = "không có — " + estimateText;
            note = estimateText;
            // When the estimate cannot be built, the measured curve, which has no data, is
            // returned, and the reason goes into source and note.
            return measured;
        }

        // With no data and no estimate requested, the curve has no data and the note stays empty.
        source = "không có — vùng tạo hình Unknown";
        return measured;
    }

    /// <summary>EN — Looks the material up in a manufacturing profile, then runs the job.
    /// VI — Tra vật liệu trong hồ sơ sản xuất rồi chạy job.</summary>
    public static BlankResult RunWithProfile(TriMesh mesh, ToolCore.SheetMetal.ManufacturingProfileDocument profile, string materialName, BlankJobOptions options)
    {
        // Null options look the material up at thickness 0. Run then throws on the null options.
        MaterialLookupResult lookup = FormingMaterialLookup.Resolve(profile, materialName, options != null ? options.ThicknessMm : 0.0);
        if (!lookup.Ok)
            return new BlankResult { Warnings = { lookup.Reason } };

        BlankResult result = Run(mesh, lookup.Row, options!);
        // The material line is inserted first so it heads the warnings.
        result.Warnings.Insert(0, "Vật liệu: " + lookup.MaterialId + " — " + lookup.Reason);
        return result;
    }

    /// <summary>EN — Continuation on the strain regularization: geometric steps from the smoothing start down to the
    /// target, each solve warm-started from the previous one; free-edge correction only on the last step.
    /// VI — Tiếp nối theo hệ số làm trơn: giảm dần theo cấp số nhân tới giá trị đích, bù mép tự do chỉ ở nấc cuối.</summary>
    private static SolveReport RunSmoothingContinuation(TriMesh mesh, HillMaterial hill, BlankJobOptions options, int[] anchored, double holderQ, out BlankEnergy finalEnergy)
    {
        // At least two steps are used, which keeps steps − 1 in the fraction from being zero.
        int steps = Math.Max(2, options.SmoothingSteps);
        double target = options.StrainRegularization;
        // The start is raised to at least the target, so the schedule never increases.
        double start = Math.Max(options.SmoothingStart, target);
        SolveReport report = new SolveReport();
        BlankEnergy? energy = null;
        for (int step = 1; step <= steps; step++)
        {
            double fraction = (step - 1) / (double)(steps - 1);
            // The schedule is geometric. From 1e-2 to 1e-4 in 3 steps it gives 1e-2, 1e-3, 1e-4.
            // The last step uses the target exactly, so no Pow rounding remains.
            double regularization = step == steps ? target : start * Math.Pow(target / start, fraction);
            // Each step builds a fresh energy on the same mesh, so the next solve starts from the
            // previous step's positions.
            energy = new BlankEnergy(mesh, hill, options.ThicknessMm, regularization, options.BlankHolderTensionNPerMm,
                options.Bending, options.Planar, options.Frame, holderQ, options.FormingDirection);
            SolveReport stepReport = new InverseSolver(mesh, energy)
            {
                MaxIterations = options.MaxIterations,
                StallCheckIteration = options.StallCheckIteration,
                StallResidualRatio = options.StallResidualRatio,
                StallThinning = options.StallThinning,
                DevelopableStrainThreshold = options.DevelopableStrainThreshold,
                AnchoredNodes = anchored,
                UseAdaptiveNormalDirectSolver = true,
                UseLargeSystemExactTangent = options.UseLargeSystemExactTangent,
                UseEnergyNewton = options.UseEnergyNewton,
                UseFreeEdgeCorrection = options.FreeEdgeCorrection && step == steps
            }.Solve();
            stepReport.Trace.Insert(0, string.Format("── nấc {0}/{1} (δ={2:E2}): {3} sau {4} vòng, phần dư {5:E2}",
                step, steps, regularization, stepReport.Converged ? "hội tụ" : "KHÔNG hội tụ", stepReport.Iterations, stepReport.ResidualNorm));
            // Only the last step's report is returned. The earlier steps stay visible only through
            // their trace lines.
            report = stepReport;
        }

        // The loop runs at least twice, so energy is assigned here. It is the final-step energy,
        // which later analysis needs.
        finalEnergy = energy!;
        return report;
    }
}
