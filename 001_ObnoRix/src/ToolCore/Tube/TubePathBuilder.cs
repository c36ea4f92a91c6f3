using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ToolCore.Blank;

namespace ToolCore.Tube
{
	/// <summary>
	/// Accepts a connected sequence of segments and rejects anything that is not one
	/// planar, tangent-continuous tube.
	/// </summary>
	public sealed class TubePathBuilder
	{
		private readonly List<TubeSegment> _segments = new List<TubeSegment>();

		/// <summary>
		/// How far the next segment's start may sit from the previous one's end, in millimetres;
		/// also the allowed distance of any sampled point from the plane.
		/// </summary>
		public double ToleranceMm { get; set; } = 0.01;

		/// <summary>How far from tangent-continuous a joint may be, in degrees.</summary>
		public double TangentToleranceDeg { get; set; } = 1d;

		public TubePathBuilder AddLine(V3 start, V3 end)
		{
			_segments.Add(TubeSegment.Line(start, end));
			return this;
		}

		public TubePathBuilder AddArc(V3 start, V3 end, V3 centre, V3 normal, double sweepDeg)
		{
			_segments.Add(TubeSegment.Arc(start, end, centre, normal, sweepDeg));
			return this;
		}

		public TubePathResult Build(double diameterMm)
		{
			TubePathResult r = new TubePathResult();

			// The negated test also rejects NaN.
			if (!(diameterMm > 0)) {
				r.Defect = TubeDefect.BadDiameter;
				r.Message = "Đường kính ống phải lớn hơn 0.";
				return r;
			}

			if (_segments.Count == 0) {
				r.Defect = TubeDefect.Empty;
				r.Message = "Đường tâm không có đoạn nào.";
				return r;
			}

			// Gaps are checked before turns so a broken path reports the break, not a spurious
			// kink.
			for (int i = 1; i < _segments.Count; i++) {
				double gap = (_segments[i].Start - _segments[i - 1].End).Length;
				if (gap > ToleranceMm) {
					r.Defect = TubeDefect.Disconnected;
					r.Message = "Đường tâm đứt giữa đoạn " + i + " và " + (i + 1) + ": hở " +
					            gap.ToString("0.###", CultureInfo.InvariantCulture) + " mm.";
					return r;
				}

				V3 a = _segments[i - 1].EndTangent;
				V3 b = _segments[i].StartTangent;
				// A zero-length line has a zero tangent and is exempt from the turn check.
				if (a.Length > 0 && b.Length > 0) {
					// The dot product is clamped to [-1, 1] because rounding can push it just
					// past, where Acos returns NaN.
					double turn = Math.Acos(Math.Max(-1, Math.Min(1, a.Dot(b)))) * 180 / Math.PI;
					if (turn > TangentToleranceDeg) {
						r.Defect = TubeDefect.NotTangent;
						r.Message = "Chỗ nối giữa đoạn " + i + " và " + (i + 1) + " gãy " +
						            turn.ToString("0.#", CultureInfo.InvariantCulture) + "° — ống uốn không có góc gãy, kiểm lại đường tâm.";
						return r;
					}
				}
			}

			// A bend no wider than the tube's own half-diameter would make the inside edge
			// cut itself.
			foreach (TubeSegment a in _segments.Where(s => s.IsArc)) {
				// The 1e-9 margin also rejects a radius equal to the half-diameter within
				// rounding.
				if (a.RadiusMm <= diameterMm / 2 + 1e-9) {
					r.Defect = TubeDefect.RadiusTooSmall;
					r.Message = "Bán kính uốn " + a.RadiusMm.ToString("0.##", CultureInfo.InvariantCulture) +
					            " mm không lớn hơn bán kính ống " + (diameterMm / 2).ToString("0.##", CultureInfo.InvariantCulture) + " mm — biên trong sẽ tự cắt.";
					return r;
				}
			}

			// Planarity is checked last because the candidate normal relies on tangents that the
			// earlier checks have already validated.
			if (!TryPlane(out V3 normal, out double deviation)) {
				r.Defect = TubeDefect.NotPlanar;
				r.Message = "Đường tâm không đồng phẳng (lệch " + deviation.ToString("0.###", CultureInfo.InvariantCulture) +
				            " mm). Ống uốn nhiều mặt phẳng không có bản vẽ 2D nào tả đúng — cần bảng góc uốn/xoay.";
				return r;
			}

			r.Path = new TubePath(_segments.ToList(), diameterMm, normal);
			return r;
		}

		/// <summary>
		/// The plane passes through the first segment's start. Its normal is the first bend's
		/// normal when there is a bend, otherwise the first nonzero cross product of the start
		/// tangent with a segment's end tangent, otherwise any perpendicular of the start tangent.
		/// </summary>
		private bool TryPlane(out V3 normal, out double deviation)
		{
			deviation = 0;
			normal = new V3(0, 0, 1);

			TubeSegment candidate = _segments.FirstOrDefault(s => s.IsArc);
			// FirstOrDefault yields a default line struct when there is no arc, so IsArc tells a
			// real match from none.
			TubeSegment? arc = candidate.IsArc ? candidate : (TubeSegment?)null;
			if (arc.HasValue)
				normal = arc.Value.Normal;
			else {
				V3 first = _segments[0].StartTangent;
				V3 n = default;
				bool found = false;
				foreach (TubeSegment s in _segments) {
					V3 cross = first.Cross(s.EndTangent);
					if (cross.Length > 1e-9) {
						n = cross.Unit();
						found = true;
						break;
					}
				}

				// An all-straight, collinear run has no plane of its own; any plane containing its
				// line fits.
				normal = found ? n : AnyPerpendicular(first);
			}

			if (!(normal.Length > 0))
				return false;

			V3 origin = _segments[0].Start;
			foreach (V3 p in SamplePoints()) {
				double off = Math.Abs((p - origin).Dot(normal));
				if (off > deviation)
					deviation = off;
			}

			return deviation <= ToleranceMm;
		}

		/// <summary>Every centreline point the plane is checked against — both ends of each
		/// segment, plus an arc's centre and midpoint.</summary>
		private IEnumerable<V3> SamplePoints()
		{
			foreach (TubeSegment s in _segments) {
				yield return s.Start;
				yield return s.End;
				if (s.IsArc) {
					yield return s.Centre;
					// The centre and midpoint are sampled because an arc's two ends alone could
					// lie in a plane its body leaves.
					yield return TubeMath.RotateAround(s.Start, s.Centre, s.Normal, s.SweepDeg / 2);
				}
			}
		}

		private static V3 AnyPerpendicular(V3 axis)
		{
			// Avoids a reference almost parallel to the axis, which would give a near-zero cross
			// product.
			V3 reference = Math.Abs(axis.Z) < 0.9 ? new V3(0, 0, 1) : new V3(1, 0, 0);
			V3 perpendicular = axis.Cross(reference);
			return perpendicular.Length > 0 ? perpendicular.Unit() : new V3(0, 0, 1);
		}
	}
}
