using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ToolCore.Blank;

namespace ToolCore.Tube
{
	/// <summary>
	/// One planar element of the tube's drawing: a straight piece of the centreline, or an
	/// arc of it. An arc covers only the sector the tube actually passes through.
	/// </summary>

	public readonly struct Draft2DSegment
	{
		/// <summary>
		/// All fields are filled only through Line and Arc, so an arc's Start and End always agree
		/// with its centre, radius and angles.
		/// </summary>
		private Draft2DSegment(Draft2DKind kind,
		                       V2 start,
		                       V2 end,
		                       V2 centre,
		                       double radiusMm,
		                       double startAngleDeg,
		                       double sweepDeg)
		{
			Kind = kind;
			Start = start;
			End = end;
			Centre = centre;
			RadiusMm = radiusMm;
			StartAngleDeg = startAngleDeg;
			SweepDeg = sweepDeg;
		}

		public Draft2DKind Kind { get; }
		public V2 Start { get; }
		public V2 End { get; }
		public V2 Centre { get; }
		public double RadiusMm { get; }
		public double StartAngleDeg { get; }
		public double SweepDeg { get; }
		public bool IsArc => Kind == Draft2DKind.Arc;

		public static Draft2DSegment Line(V2 a, V2 b)
		{
			// A line keeps a default centre and zero radius, angle and sweep; only Start and End
			// mean anything.
			return new Draft2DSegment(Draft2DKind.Line, a, b, default, 0, 0, 0);
		}

		public static Draft2DSegment Arc(V2 centre, double radiusMm, double startAngleDeg, double sweepDeg)
		{
			return new Draft2DSegment(Draft2DKind.Arc,
				PointOn(centre, radiusMm, startAngleDeg),
				PointOn(centre, radiusMm, startAngleDeg + sweepDeg),
				centre, radiusMm, startAngleDeg, sweepDeg);
		}

		public Draft2DSegment Reversed()
		{
			if (!IsArc)
				return Line(End, Start);

			// Starting at the old end and sweeping back the same amount traces the same arc the
			// other way, so its Start and End swap.
			return Arc(Centre, RadiusMm, StartAngleDeg + SweepDeg, -SweepDeg);
		}

		/// <summary>
		/// Displaces this segment by a drawing-plane vector.
		/// </summary>
		public Draft2DSegment Moved(V2 delta)
		{
			if (!IsArc)
				return Line(Start + delta, End + delta);

			return Arc(Centre + delta, RadiusMm, StartAngleDeg, SweepDeg);
		}

		public static V2 PointOn(V2 centre, double radius, double angleDeg)
		{
			double a = angleDeg * Math.PI / 180;
			return new V2(centre.X + radius * Math.Cos(a), centre.Y + radius * Math.Sin(a));
		}

		/// <summary>Polyline sampling for the bounds.</summary>
		public IEnumerable<V2> Sample(double stepDeg = 5)
		{
			if (!IsArc) {
				yield return Start;
				yield return End;
				yield break;
			}

			// At least two steps so a tiny arc still yields its midpoint; for example a 92° sweep
			// at the default 5° step gives 19 steps and 20 points.
			int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(SweepDeg) / stepDeg));
			for (int i = 0; i <= steps; i++)
				yield return PointOn(Centre, RadiusMm, StartAngleDeg + SweepDeg * i / steps);
		}
	}

	/// <summary>A straight bounding box of the drawing, tracked as segments are produced.</summary>

	public sealed class Bounds2D
	{
		/// <summary>
		/// Starts inverted so the first Add sets all four edges and IsEmpty holds until then.
		/// </summary>
		public double MinX = double.MaxValue;
		public double MinY = double.MaxValue;
		public double MaxX = double.MinValue;
		public double MaxY = double.MinValue;

		public double Width => MaxX - MinX;
		public double Height => MaxY - MinY;
		public V2 Centre => new((MinX + MaxX) / 2, (MinY + MaxY) / 2);
		public bool IsEmpty => MinX > MaxX;

		public void Add(V2 p)
		{
			if (p.X < MinX) MinX = p.X;
			if (p.X > MaxX) MaxX = p.X;
			if (p.Y < MinY) MinY = p.Y;
			if (p.Y > MaxY) MaxY = p.Y;
		}
	}

	/// <summary>
	/// One leader + "R 178" label for a bend, measured to the tube's outside.
	/// </summary>

	public sealed class RadiusDimension
	{
		public V2 Centre;
		public V2 OnArc;
		public V2 LeaderEnd;
		public double RadiusMm;
		public string Text = "";
	}

	/// <summary>
	/// The chord across an arc.
	/// </summary>
	public sealed class ChordDimension
	{
		public V2 From;
		public V2 To;
		public double ValueMm;
		public string Text = "";
	}

	/// <summary>
	/// The drawing of one tube: centreline and outside outline in one plane, a straight
	/// bounding box, and the radii/chords listed separately so each arc is dimensioned once.
	/// </summary>
	public sealed class TubeDraft
	{
		public List<Draft2DSegment> Centreline { get; } = new List<Draft2DSegment>();
		public List<Draft2DSegment> Outline { get; } = new List<Draft2DSegment>();
		public List<RadiusDimension> Radii { get; } = new List<RadiusDimension>();
		public List<ChordDimension> Chords { get; } = new List<ChordDimension>();
		public Bounds2D Bounds { get; } = new Bounds2D();
		public int Quantity = 1;
		public List<string> LabelLines { get; } = new List<string>();

		public TubePath Path;

		public TubeDraft Moved(V2 delta)
		{
			TubeDraft moved = new TubeDraft { Path = Path, Quantity = Quantity };
			moved.Centreline.AddRange(Centreline.Select(s => s.Moved(delta)));
			moved.Outline.AddRange(Outline.Select(s => s.Moved(delta)));
			moved.LabelLines.AddRange(LabelLines);
			moved.Radii.AddRange(Radii.Select(r => new RadiusDimension {
				Centre = r.Centre + delta,
				OnArc = r.OnArc + delta,
				LeaderEnd = r.LeaderEnd + delta,
				RadiusMm = r.RadiusMm,
				Text = r.Text,
			}));
			moved.Chords.AddRange(Chords.Select(c => new ChordDimension {
				From = c.From + delta,
				To = c.To + delta,
				ValueMm = c.ValueMm,
				Text = c.Text,
			}));

			// Bounds are rebuilt from the moved outline rather than shifted, and, as in Create,
			// only the outline feeds them.
			foreach (Draft2DSegment s in moved.Outline)
				foreach (V2 p in s.Sample())
					moved.Bounds.Add(p);

			return moved;
		}
	}

	public static class TubeDrafter
	{
		/// <summary>
		/// Below this the ends are taken as coinciding in the plane, and the first tangent sets the
		/// drawing's X axis instead.
		/// </summary>
		private const double EndToEndFloorMm = 1e-6;

		/// <summary>
		/// Flattens a path into its plane and draws it: the centreline, and an outline offset
		/// by half the diameter on each side, every arc keeping the sweep the path declares.
		/// </summary>
		public static TubeDraft Create(TubePath path)
		{
			if (path == null)
				throw new ArgumentNullException(nameof(path));

			BuildFrame(path, out V3 origin, out V3 axisX, out V3 axisY);

			TubeDraft d = new TubeDraft { Path = path };

			foreach (TubeSegment seg in path.Segments)
				d.Centreline.Add(To2D(seg, path, origin, axisX, axisY));

			double half = path.DiameterMm / 2;

			List<Draft2DSegment> side1 = new List<Draft2DSegment>();
			List<Draft2DSegment> side2 = new List<Draft2DSegment>();
			foreach (Draft2DSegment seg in d.Centreline) {
				// Positive half goes to the left of each piece's direction, negative to the right,
				// so side1 and side2 are the two walls of the tube.
				side1.Add(Offset(seg, half));
				side2.Add(Offset(seg, -half));
			}

			d.Outline.AddRange(side1);
			// The outline is one closed loop: side1 forward, an end cap, side2 backward, and a
			// start cap.
			d.Outline.Add(Draft2DSegment.Line(side1[side1.Count - 1].End, side2[side2.Count - 1].End));
			for (int i = side2.Count - 1; i >= 0; i--)
				d.Outline.Add(side2[i].Reversed());

			d.Outline.Add(Draft2DSegment.Line(side2[0].Start, side1[0].Start));

			// The bounds must be complete before the radius leaders are placed, since
			// ShortenLeader clips against them.
			foreach (Draft2DSegment seg in d.Outline)
				foreach (V2 p in seg.Sample())
					d.Bounds.Add(p);

			foreach (Draft2DSegment arc in d.Centreline.Where(s => s.IsArc)) {
				// The outside radius, labelled at the arc's middle with the leader running
				// toward the centre.
				double outerRadius = arc.RadiusMm + half;
				V2 onArc = Draft2DSegment.PointOn(arc.Centre, outerRadius, arc.StartAngleDeg + arc.SweepDeg / 2);
				d.Radii.Add(new RadiusDimension {
					Centre = arc.Centre,
					OnArc = onArc,
					LeaderEnd = ShortenLeader(onArc, arc.Centre, d.Bounds),
					RadiusMm = outerRadius,
					Text = "R" + Num(outerRadius),
				});

				// The chord across the bend, between the outside arc's two ends.
				V2 from = Draft2DSegment.PointOn(arc.Centre, outerRadius, arc.StartAngleDeg);
				V2 to = Draft2DSegment.PointOn(arc.Centre, outerRadius, arc.StartAngleDeg + arc.SweepDeg);
				d.Chords.Add(new ChordDimension {
					From = from,
					To = to,
					ValueMm = (to - from).Length,
					Text = Num((to - from).Length),
				});
			}

			d.LabelLines.AddRange(Label(path, 1));
			return d;
		}

		/// <summary>
		/// Runs the leader from the arc toward its centre, at most half the drawing's smaller
		/// extent long, and clipped so that it stays inside the drawing's bounds.
		/// </summary>
		private static V2 ShortenLeader(V2 onArc, V2 centre, Bounds2D bounds)
		{
			V2 away = centre - onArc;
			double awayLength = away.Length;
			// The negated test also catches NaN, leaving a zero-length leader.
			if (!(awayLength > 0))
				return onArc;

			V2 toward = new V2(away.X / awayLength, away.Y / awayLength);
			// Half the smaller side of the bounds, not a diagonal; with empty bounds the full
			// arc-to-centre distance is used.
			double halfSmallerSide = 0.5 * Math.Min(
				bounds.IsEmpty ? awayLength : Math.Max(bounds.Width, 1e-9),
				bounds.IsEmpty ? awayLength : Math.Max(bounds.Height, 1e-9));
			double distance = Math.Min(awayLength, Math.Max(halfSmallerSide, 1e-9));
			V2 leaderEnd = onArc + distance * toward;
			if (bounds.IsEmpty)
				return leaderEnd;

			double maximumLength = distance;
			// Each axis can only shorten the leader to where it would leave the box; a negative
			// result is cut to zero below.
			maximumLength = Limit(maximumLength, onArc.X, toward.X, bounds.MinX, bounds.MaxX);
			maximumLength = Limit(maximumLength, onArc.Y, toward.Y, bounds.MinY, bounds.MaxY);
			return onArc + Math.Max(0, maximumLength) * toward;
		}

		private static double Limit(double length, double start, double direction,
			double minimum, double maximum)
		{
			// A leader almost parallel to this axis cannot cross its walls, so this axis sets no
			// limit.
			if (Math.Abs(direction) < 1e-12)
				return length;

			double boundary = (direction > 0 ? maximum : minimum) - start;
			double scaled = boundary / direction;
			return scaled < length ? scaled : length;
		}

		public static IEnumerable<string> Label(TubePath path, int quantity)
		{
			return new[] {
				"R = " + RadiusLabel(path),
				"L = " + Num(path.CentrelineLengthMm),
				"Ø" + Num(path.DiameterMm),
				"SL: " + quantity.ToString(CultureInfo.InvariantCulture),
			};
		}

		private static void BuildFrame(TubePath path, out V3 origin, out V3 axisX, out V3 axisY)
		{
			V3 normal = path.PlaneNormal.Unit();
			origin = path.StartPoint;

			// The across-axis is the projection of the whole run onto the plane, falling back
			// to the first tangent when the ends coincide in the plane.
			V3 chord = path.EndPoint - path.StartPoint;
			V3 across = chord - chord.Dot(normal) * normal;
			// For example a U-tube whose ends touch has no chord, so the X axis follows the first
			// segment instead.
			axisX = across.Length > EndToEndFloorMm ? across.Unit() : path.Segments[0].StartTangent;
			axisY = normal.Cross(axisX).Unit();

			// Flip the second axis so that the tube lies mostly on its positive side.
			double sum = 0;
			int samples = 0;
			foreach (TubeSegment s in path.Segments) {
				foreach (V3 p in new[] { s.Start, s.End }) {
					sum += (p - origin).Dot(axisY);
					samples++;
				}
				if (s.IsArc) {
					V3 mid = TubeMath.RotateAround(s.Start, s.Centre, s.Normal, s.SweepDeg / 2);
					sum += (mid - origin).Dot(axisY);
					samples++;
				}
			}
			// Sums the signed offsets of every end point and arc midpoint; a negative total flips
			// Y so most of the tube has positive Y.
			if (samples > 0 && sum < 0)
				axisY = -1 * axisY;
		}

		private static Draft2DSegment To2D(TubeSegment s, TubePath path,
		                                   V3 origin, V3 axisX, V3 axisY)
		{
			V2 a = Flatten(s.Start, origin, axisX, axisY);

			if (!s.IsArc)
				return Draft2DSegment.Line(a, Flatten(s.End, origin, axisX, axisY));

			V2 centre = Flatten(s.Centre, origin, axisX, axisY);
			// The drawing's own normal; an arc whose normal points against it is drawn with a
			// negative sweep.
			V3 across = axisX.Cross(axisY);

			// The arc sweeps the way its own normal winds relative to the drawing plane.
			double flip = s.Normal.Dot(across) >= 0 ? 1 : -1;

			// The start angle is taken from the flattened start point, so the arc begins exactly
			// where the previous piece ended.
			double start = Math.Atan2(a.Y - centre.Y, a.X - centre.X) * 180 / Math.PI;
			return Draft2DSegment.Arc(centre, s.RadiusMm, start, flip * s.SweepDeg);
		}

		private static V2 Flatten(V3 p, V3 origin, V3 axisX, V3 axisY)
		{
			V3 d = p - origin;
			return new V2(d.Dot(axisX), d.Dot(axisY));
		}

		/// <summary>
		/// One side of the tube's outline: a straight piece shifts sideways, an arc opens or
		/// closes its radius.
		/// </summary>
		private static Draft2DSegment Offset(Draft2DSegment s, double distance)
		{
			if (!s.IsArc) {
				V2 n = s.End - s.Start;
				double len = n.Length;
				if (!(len > 0))
					return s;

				// The left-hand normal of the direction, so a positive distance always shifts to
				// the left.
				V2 normal = new V2(-n.Y / len, n.X / len);
				V2 shift = distance * normal;
				return Draft2DSegment.Line(s.Start + shift, s.End + shift);
			}

			// A counter-clockwise arc has its centre on the left, so a left shift shrinks the
			// radius; a clockwise arc grows instead. The builder's radius check keeps the shrunk
			// radius above zero.
			double radius = s.SweepDeg >= 0 ? s.RadiusMm - distance : s.RadiusMm + distance;
			return Draft2DSegment.Arc(s.Centre, radius, s.StartAngleDeg, s.SweepDeg);
		}

		/// <summary>"R = 178 / 184": every bend's outside radius.</summary>
		private static string RadiusLabel(TubePath path)
		{
			List<double> radii = path.OuterArcRadiiMm.ToList();
			if (radii.Count == 0)
				return "thẳng";

			// The radii come rounded, deduplicated and ascending, so two equal bends print once.
			return string.Join(" / ", radii.Select(Num)) + " (ngoài)";
		}

		internal static string Num(double value)
		{
			// Invariant culture keeps a point as the decimal sign; at most two decimals and no
			// trailing zeros, so 178.0 prints as "178".
			return value.ToString("0.##", CultureInfo.InvariantCulture);
		}
	}
}
