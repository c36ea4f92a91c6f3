using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using RalveLio.ClassUseful;

namespace ObnoRix.Utils
{
	/// <summary>Solver cho biến thể Shell of Rib truyền thống: rib lấy theo tiết diện ngang vỏ.</summary>
	internal static class ShellRibEngine
	{
		public const int MaxCount = 10000;
		public const double ChamferMinTurnDegrees = 20;

		internal sealed record Settings(int Count, double RibThickness, double PanelThickness,
			double Chamfer, double EndOffset, double Tolerance);
		internal sealed record Rib(Brep Brep, Plane Plane, double Area);
		internal sealed record Result(IReadOnlyList<Rib> Ribs, IReadOnlyList<string> Warnings,
			int Stations, double Spacing, double RailLength);

		internal static Result Solve(Curve rail, Brep shell, Settings s)
		{
			if (rail is null || shell is null || !rail.IsValid || !shell.IsValid) throw new ArgumentException("Curve hoặc Brep null/không hợp lệ.");
			if (!shell.IsSolid) throw new ArgumentException("Brep phải là khối kín (solid) bao ngoài vỏ; mặt hở không có tiết diện kín.");
			if (s.Count < 1 || s.Count > MaxCount) throw new ArgumentException(FormattableString.Invariant($"Count phải trong khoảng 1..{MaxCount:N0} (số khoảng chia; số rib = Count + 1)."));
			if (!(s.RibThickness > 0) || double.IsInfinity(s.RibThickness) || !(s.PanelThickness > 0) || double.IsInfinity(s.PanelThickness) || !(s.Chamfer >= 0) || double.IsInfinity(s.Chamfer) || !double.IsFinite(s.EndOffset))
				throw new ArgumentException("RibThickness và PanelThickness phải lớn hơn 0; Chamfer không âm; End Offset hữu hạn.");
			double tol = s.Tolerance;

			// End Offset: co rail về phía trong hai đầu.
			Curve aRail = UsefulFunctions.ExtendCurve(rail, -s.EndOffset, -s.EndOffset);
			double railLength = rail.GetLength();
			// A null, invalid or near-zero trimmed rail means End Offset used up the whole rail.
			if (aRail is null || !aRail.IsValid || aRail.GetLength() <= tol)
				throw new ArgumentException(FormattableString.Invariant($"Rail dài {railLength:0.###} không đủ để chừa End Offset = {s.EndOffset:0.###} ở hai đầu."));

			// DivideByCount with ends included gives Count + 1 stations. For example, Count 4
			// gives 5 ribs with spacing length / 4.
			double[] divisions = aRail.DivideByCount(s.Count, true);
			if (divisions is null || divisions.Length == 0) throw new ArgumentException("Rhino không chia được rail theo Count.");
			var warnings = new List<string>();
			var ribs = new List<Rib>();
			for (int k = 0; k < divisions.Length; k++)
			{
				ToolCore.Blank.BlankCancellation.ThrowIfRequested();
				string label = $"Rib {k + 1}";
				if (!aRail.PerpendicularFrameAt(divisions[k], out Plane frame) || !frame.IsValid)
				{ warnings.Add(label + ": không dựng được mặt phẳng vuông góc rail."); continue; }
				try
				{
					Rib rib = Station(shell, frame, s, label, warnings);
					if (rib is not null) ribs.Add(rib);
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{ warnings.Add(label + ": lỗi hình học — " + ex.Message); }
			}
			// Spacing is measured on the rail after End Offset. RailLength reports the original
			// rail.
			return new Result(ribs, warnings, divisions.Length, aRail.GetLength() / s.Count, railLength);
		}

		/// <summary>Tiết diện ngang của vỏ tại một điểm chia rail.</summary>
		private static Rib? Station(Brep shell, Plane frame, Settings s, string label, List<string> warnings)
		{
			double tol = s.Tolerance;
			List<Curve> loops = PlateGeometry.SectionLoops(shell, frame, tol);
			if (loops.Count == 0) { warnings.Add(label + ": mặt phẳng tại điểm chia không cắt Brep."); return null; }

			// Vòng ngoài = vòng lớn nhất chứa rail; rib phải bám vào vỏ nên rail phải nằm trong tiết diện.
			var origin = frame.Origin;
			// Only loops that contain the rail point count as the outer loop. The largest of them
			// is taken, so nested loops lose to the outer shell section.
			List<Curve> containing = loops.Where(l => l.Contains(origin, frame, tol) == PointContainment.Inside)
				.OrderByDescending(l => Math.Abs(PlateGeometry.Area(l)))
				.ToList();
			Curve? outer;
			if (containing.Count > 0) outer = containing[0];
			else
			{
				// If no loop contains the rail point, the loop whose closest point lies nearest
				// the rail point is used, and a warning is recorded.
				outer = loops.OrderBy(l => l.ClosestPoint(origin, out double t)
					? l.PointAt(t).DistanceTo(origin) : double.MaxValue).First();
				warnings.Add(label + ": rail nằm ngoài tiết diện; lấy vùng gần rail nhất.");
			}

			// Lỗ bên trong (giếng thang máy, ống) giữ thành vùng rỗng trên rib.
			List<Curve> holes = loops.Where(l => !ReferenceEquals(l, outer) && outer.Contains(l.PointAtStart, frame, tol) == PointContainment.Inside).ToList();

			Curve? boundary = OffsetInside(outer, frame, s.PanelThickness, tol, true);
			if (boundary is null)
			{
				warnings.Add(FormattableString.Invariant($"{label}: tiết diện quá hẹp để chừa PanelThickness = {s.PanelThickness:0.###} (offset vào trong không còn vùng)."));
				return null;
			}

			if (s.Chamfer > tol)
			{
				// Vát sau offset: mép vát tính trên biên ngoài thực tế của rib.
				Curve? chamfered = ChamferConvexCorners(boundary, frame, s.Chamfer, tol, out int corners, out bool clamped);
				if (chamfered is null) warnings.Add(label + ": vát góc thất bại; trả rib chưa vát.");
				else boundary = chamfered;
				if (clamped) warnings.Add($"{label}: Chamfer lớn hơn nửa cạnh ngắn ở {corners} góc — đã giới hạn để không mất cạnh.");
			}

			var faces = new List<Curve> { boundary };
			foreach (Curve hole in holes)
			{
				// Holes are grown outward by the panel thickness, as the cavity lining takes up
				// rib space. A hole that stops fitting inside the boundary is dropped.
				Curve? inner = OffsetInside(hole, frame, s.PanelThickness, tol, false);
				if (inner is null || boundary.Contains(inner.PointAtStart, frame, tol) != PointContainment.Inside)
				{ warnings.Add(label + ": lỗ trong tiết diện chạm vòng ngoài sau khi chừa PanelThickness; bỏ qua lỗ này."); continue; }
				faces.Add(inner);
			}

			// Net area is the boundary area minus the area of every hole kept.
			double area = Math.Abs(PlateGeometry.Area(boundary)) - faces.Skip(1).Sum(h => Math.Abs(PlateGeometry.Area(h)));
			List<Brep> solids = PlateGeometry.ExtrudeSymmetric(faces, s.RibThickness, tol);
			if (solids.Count != 1) { warnings.Add(FormattableString.Invariant($"{label}: không đùn được rib dày {s.RibThickness:0.###}.")); return null; }
			return new Rib(solids[0], frame, area);
		}

		/// <summary>Offset vòng kín vào trong (hoặc ra ngoài) một khoảng; trả null nếu không có vòng phù hợp.</summary>
		internal static Curve? OffsetInside(Curve loop, Plane plane, double distance, double tol, bool inward)
		{
			double area = Math.Abs(PlateGeometry.Area(loop));
			Curve? best = null;
			// Thử cả hai dấu offset; lấy vòng lớn/nhỏ nhất tùy phía.
			foreach (double sign in new[] { 1.0, -1.0 })
			{
				// Offset direction depends on the curve's orientation. Trying both signs, and then
				// filtering by area and containment, finds the wanted side either way.
				Curve?[]? o = loop.Offset(plane, sign * distance, tol, CurveOffsetCornerStyle.Sharp);
				if (o is null) continue;
				foreach (Curve? c in o.Where(c => c is not null && c.IsValid && c.IsClosed))
				{
					double ca = Math.Abs(PlateGeometry.Area(c));
					if (!((ca < area) == inward)) continue; // Vào trong thì nhỏ hơn; ra ngoài thì lớn hơn.
					// Vào trong: vòng kết quả nằm trong vòng gốc; ra ngoài: vòng gốc nằm trong vòng kết quả.
					if ((inward ? loop.Contains(c.PointAtStart, plane, tol) : c.Contains(loop.PointAtStart, plane, tol)) != PointContainment.Inside) continue;
					// For an inward offset the largest valid candidate is kept. For an outward
					// offset the smallest is kept, which is the loop nearest to the original.
					if (best is null || (inward ? ca > Math.Abs(PlateGeometry.Area(best)) : ca < Math.Abs(PlateGeometry.Area(best)))) best = c;
				}
			}
			return best;
		}

		/// <summary>Vát đỉnh lồi theo Chamfer đồng nhất. Góc gần thẳng tạo đoạn rất ngắn nên bỏ qua.</summary>
		internal static Curve? ChamferConvexCorners(Curve loop, Plane plane, double size, double tol, out int corners, out bool clamped)
		{
			corners = 0; clamped = false;
			Curve aCopy = loop.DuplicateCurve();
			// The convexity test at each corner assumes counter-clockwise orientation, so a
			// clockwise loop is reversed first.
			if (aCopy.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise) aCopy.Reverse();
			List<Curve>? pieces = PlateGeometry.SplitAtKinks(aCopy);
			int edgeCount = pieces.Count;
			if (edgeCount < 2) return aCopy;

			// Cos góc giữa hai tiếp tuyến; > cos(20°) ⇒ coi gần thẳng.
			double cosMin = Math.Cos(ChamferMinTurnDegrees * Math.PI / 180.0);
			var trim = new double[edgeCount];
			var cut = new double[edgeCount];
			for (int k = 0; k < edgeCount; k++)
			{
				Curve a = pieces[k];
				Curve b = pieces[(k + 1) % edgeCount];
				Vector3d out1 = a.TangentAtEnd, out2 = b.TangentAtStart;
				// On a counter-clockwise loop, a positive cross product along the plane normal
				// marks a convex corner. The dot product of the unit tangents equals cos(turn), so
				// values above cos 20° ≈ 0.94 are treated as nearly straight.
				if (Vector3d.CrossProduct(out1, out2) * plane.Normal <= 0 || out1 * out2 > cosMin) continue; // Đỉnh lõm hoặc gần thẳng.
				// Both neighbouring edges lose at most half their length minus tol. With edges 3
				// and 5 and tol 0.01, the cut is capped at 1.49, so no edge shrinks to nothing.
				double max = 0.5 * Math.Min(a.GetLength(), b.GetLength()) - tol;
				double s = size;
				if (s > max) { s = Math.Max(0, max); clamped = true; }
				if (s <= tol) continue;
				cut[k] = s;
				// The chamfer at corner k shortens the end of edge k and the start of edge k+1.
				// The last corner wraps around to edge 0.
				trim[(k + 1) % edgeCount] = s;
				corners++;
			}
			if (corners == 0) return aCopy;

			var pieces2 = new List<Curve>();
			for (int k = 0; k < edgeCount; k++)
			{
				Curve pc = pieces[k];
				double L = pc.GetLength();
				// Each edge keeps its length from trim[k] to L - cut[k]. trim[k] is what the
				// corner before it removes and cut[k] is what the corner after it removes, so a
				// fully cut edge shrinks by 2 × Chamfer.
				if (!pc.LengthParameter(trim[k], out double tlo)) return null;
				if (!pc.LengthParameter(L - cut[k], out double thi)) return null;
				Curve? seg = pc.Trim(tlo, thi);
				if (seg is null) return null;
				pieces2.Add(seg);
			}
			for (int k = 0; k < edgeCount; k++)
				if (cut[k] > 0) pieces2.Add(new LineCurve(pieces2[k].PointAtEnd, pieces2[(k + 1) % edgeCount].PointAtStart));
			// Any failed join, or a join that is open or split into several pieces, returns null.
			// The caller then keeps the unchamfered boundary.
			Curve[]? joined = Curve.JoinCurves(pieces2, tol * 2);
			if (joined is null || joined.Length != 1 || !joined[0].IsClosed) return null;
			return joined[0];
		}
	}
}
