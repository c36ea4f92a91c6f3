using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Pure compute core for PatternArrange: flatten parts to their minimum flat bounding boxes,
    /// run the row-major grid layout, and place each part in its cell, producing ready-to-bake
    /// transforms. Static and free of document access, so it is unit-testable without a doc.
    ///
    /// Measurement reuses <see cref="FlatBoundingBoxEngine"/>.
    /// </summary>
    internal static class PatternArrangeEngine
    {
        /// <summary>Orientation tie tolerance passed to the flat bounding box solver: 1e-9.</summary>
        public const double OrientationTieTolerance = 1e-09;

        /// <summary>
        /// Solve the arrangement. <paramref name="textHeight"/> and <paramref name="spacing"/> must be
        /// finite and non-negative; pass 0 to use the engine's automatic defaults. <paramref name="tolerance"/>
        /// is the explicit plane-fit tolerance (validated &gt; 0, finite), passed to
        /// TryGetPlane and the flat bounding box solver. Returns ready-to-bake placements + layout + warnings.
        /// </summary>
        public static Arrangement Solve(IReadOnlyList<Brep> parts, int perRow, double spacing, Plane plane, double textHeight, bool uniform, string prefix, double tolerance)
        {
            if (parts == null || parts.Count == 0)
            {
                throw new ArgumentException("Chưa có tấm nào để xếp.");
            }

            // Hard cap on the input count, checked before any measuring so an oversized list fails
            // fast.
            if (parts.Count > 20000)
            {
                throw new ArgumentException(string.Create(CultureInfo.InvariantCulture, $"Số tấm vượt giới hạn an toàn {20000:N0}."));
            }

            if (perRow < 1)
            {
                throw new ArgumentException($"Per Row phải từ 1 trở lên; hiện là {perRow}.");
            }

            if (!double.IsFinite(spacing) || spacing < 0)
            {
                throw new ArgumentException("Spacing phải là số hữu hạn không âm.");
            }

            if (!double.IsFinite(textHeight) || textHeight < 0)
            {
                throw new ArgumentException("Text Height phải là số hữu hạn không âm.");
            }

            if (!plane.IsValid)
            {
                throw new ArgumentException("Plane không hợp lệ.");
            }

            if (!double.IsFinite(tolerance) || tolerance <= 0)
            {
                throw new ArgumentException("Tolerance phải lớn hơn 0 và hữu hạn.");
            }

            // 1. Flatten + measure every valid input; record skips with reasons for the remainder.
            var measured = new List<Measured>(parts.Count);
            var skipped = new List<string>();
            for (var i = 0; i < parts.Count; i++)
            {
                // The label is taken from the input index, not the measured position, so labels
                // stay tied to the original parts even when earlier parts are skipped; numbers can
                // therefore have gaps.
                var label = Label(prefix, i);
                var brep = parts[i];
                if (brep == null || !brep.IsValid)
                {
                    skipped.Add($"[{label}] BỎ QUA: Brep rỗng hoặc không hợp lệ.");
                    continue;
                }

                try
                {
                    measured.Add(Measure(i, label, brep, plane, tolerance));
                }
                catch (ArgumentException ex)
                {
                    skipped.Add($"[{label}] BỎ QUA: {ex.Message}");
                }
                catch (InvalidOperationException ex)
                {
                    skipped.Add($"[{label}] BỎ QUA: {ex.Message}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    skipped.Add($"[{label}] BỎ QUA: lỗi hình học — {ex.Message}");
                }
            }

            // Skips alone are not a usable result: with nothing measured there is nothing to lay
            // out, so the whole solve fails.
            if (measured.Count == 0)
            {
                throw new ArgumentException("Không tấm nào đo được khung bao nhỏ nhất.");
            }

            // 2. Layout in the flat XY frame.
            var sizes = new List<PatternLayoutEngine.PartSize>(measured.Count);
            foreach (var m in measured)
            {
                sizes.Add(new PatternLayoutEngine.PartSize(m.Length, m.Width));
            }

            // Defaults are chosen from the measured sizes only, so skipped parts do not affect
            // them. Zero means "auto"; negatives were already rejected above.
            if (textHeight <= 0)
            {
                textHeight = PatternLayoutEngine.SuggestTextHeight(sizes);
            }

            // Spacing is resolved before the layout solve because the grid needs its final value.
            if (spacing <= 0)
            {
                spacing = PatternLayoutEngine.SuggestSpacing(sizes);
            }

            var layout = PatternLayoutEngine.Solve(sizes, perRow, spacing, uniform);

            // 3. Build ready-to-bake placement transforms: flat-frame transform → translate to the
            //    cell position in XY → lift from XY into the target plane (PlaneToPlane).
            var worldMap = Transform.PlaneToPlane(Plane.WorldXY, plane);
            var placements = new List<Placement>(measured.Count);
            for (var i = 0; i < measured.Count; i++)
            {
                var m = measured[i];
                // Cells, sizes and measured share one index, because sizes were built from
                // measured in order; layout.Cells is expected to hold one cell per size.
                var cell = layout.Cells[i];
                var size = sizes[i];
                var (tx, ty) = PatternLayoutEngine.Place(in cell, in size);
                // Transforms apply right to left: ToXY lays the part flat in XY first, the
                // translation moves it to its cell, and worldMap lifts the result into the target
                // plane. Reordering would translate in the wrong frame.
                var transform = worldMap * Transform.Translation(tx, ty, 0.0) * m.ToXY;
                placements.Add(new Placement(m.Index, m.Label, m.Brep, transform, m.Length, m.Width, tx, ty, cell));
            }

            return new Arrangement(placements, skipped, layout, plane, textHeight, spacing);
        }

        /// <summary>Sequential label (1-based): "prefix-N" with a non-blank prefix, else just the number.</summary>
        public static string Label(string prefix, int index)
        {
            // Index is 0-based; the label is 1-based. With prefix " A " and index 0 the label is
            // "A-1"; with a blank or null prefix it is "1".
            return string.IsNullOrWhiteSpace(prefix) ? (index + 1).ToString() : $"{prefix.Trim()}-{index + 1}";
        }

        private static Measured Measure(int index, string label, Brep brep, Plane target, double tolerance)
        {
            // Only edge curves are measured, so the box comes from the outline; a Brep with no
            // edges cannot be sized.
            var edges = brep.DuplicateEdgeCurves();
            if (edges == null || edges.Length == 0)
            {
                throw new ArgumentException("Brep không có cạnh nào để đo khung bao.");
            }

            var obstacles = new List<GeometryBase>(edges.Length);
            foreach (var edgeCurve in edges)
            {
                // Null or invalid edges are dropped rather than failing the part; the part fails
                // only when none are left.
                if (edgeCurve != null && edgeCurve.IsValid)
                {
                    obstacles.Add(edgeCurve);
                }
            }

            if (obstacles.Count == 0)
            {
                throw new ArgumentException("Cạnh của Brep không hợp lệ.");
            }

            // The part plane fixes the frame the bounding box is measured in, so it must be
            // resolved before the solve.
            var partPlane = ResolvePartPlane(brep, obstacles, target, tolerance);

            var flat = FlatBoundingBoxEngine.Solve(obstacles, partPlane, tolerance, OrientationTieTolerance);

            // X = length (box width, local X), Y = width (box height, local Y) — orientation-free labels.
            return new Measured(index, label, brep, flat.ToXY, flat.Box.Width, flat.Box.Height);
        }

        /// <summary>
        /// Best part plane: the first face plane via TryGetPlane, else a least-squares plane fit of the
        /// Brep's vertices (plus the edges' endpoints when there are fewer than three vertices), all with
        /// the explicit tolerance. The plane is flipped only when its normal points opposite the target
        /// plane's Z axis.
        /// </summary>
        private static Plane ResolvePartPlane(Brep brep, List<GeometryBase> edges, Plane target, double tolerance)
        {
            var source = Plane.Unset;
            var haveFacePlane = false;
            // The first planar face wins; other faces are not checked, so a multi-face part uses
            // its first planar face.
            foreach (var face in brep.Faces)
            {
                if (face.TryGetPlane(out var p, tolerance))
                {
                    source = p;
                    haveFacePlane = true;
                    break;
                }
            }

            if (!haveFacePlane)
            {
                var points = new List<Point3d>(brep.Vertices.Count);
                foreach (var v in brep.Vertices)
                {
                    points.Add(v.Location);
                }

                // Fewer than three vertices cannot define a plane, so edge endpoints are added.
                // Duplicated endpoints still count, and the fit itself decides whether the points
                // span a plane.
                if (points.Count < 3)
                {
                    foreach (var g in edges)
                    {
                        if (g is Curve c)
                        {
                            points.Add(c.PointAtStart);
                            points.Add(c.PointAtEnd);
                        }
                    }
                }

                // Too few points or a failed fit means the part may not be flat; it is skipped
                // with this message.
                if (points.Count < 3 || Plane.FitPlaneToPoints(points, out source) != PlaneFitResult.Success)
                {
                    throw new ArgumentException("Không xác định được mặt phẳng của tấm; tấm chưa trải phẳng?");
                }
            }

            // A face plane can still come back invalid, so both paths are checked here.
            if (!source.IsValid)
            {
                throw new ArgumentException("Mặt phẳng của tấm không hợp lệ.");
            }

            // Re-lift flipped only when the part's normal points opposite the target plane's Z axis.
            if ((source.ZAxis * target.ZAxis) < -0.999999999)
            {
                source.Flip();
            }

            return source;
        }

        /// <summary>
        /// Measured part: flat-frame transform from <see cref="FlatBoundingBoxEngine"/> plus its
        /// minimum flat bounding box dimensions.
        /// </summary>
        private readonly struct Measured
        {
            public Measured(int index, string label, Brep brep, Transform toXY, double length, double width)
            {
                Index = index;
                Label = label;
                Brep = brep;
                ToXY = toXY;
                Length = length;
                Width = width;
            }

            public int Index { get; }

            public string Label { get; }

            public Brep Brep { get; }

            public Transform ToXY { get; }

            public double Length { get; }

            public double Width { get; }
        }

        /// <summary>
        /// One part's placement: a ready-to-bake Transform (part geometry → flat-XY cell
        /// position → target plane), its flat bounding box dimensions, and its grid cell.
        /// </summary>
        internal sealed record Placement(
            int Index,
            string Label,
            Brep Source,
            Transform Transform,
            double Length,
            double Width,
            double X,
            double Y,
            PatternLayoutEngine.Cell Cell);

        /// <summary>Solved arrangement: ready-to-bake placements, skip messages, layout, and settings.</summary>
        internal sealed record Arrangement(
            IReadOnlyList<Placement> Placements,
            IReadOnlyList<string> Skipped,
            PatternLayoutEngine.Layout Layout,
            Plane Plane,
            double TextHeight,
            double Spacing);
    }
}
