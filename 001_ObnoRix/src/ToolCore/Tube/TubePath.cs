using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ToolCore.Blank;

namespace ToolCore.Tube
{
	/// <summary>One element of a tube's centreline: a straight piece, or a circular-arc bend.</summary>
	public readonly struct TubeSegment
	{
		private TubeSegment(TubeSegmentKind kind,
		                    V3 start,
		                    V3 end,
		                    V3 centre,
		                    V3 normal,
		                    double radiusMm,
		                    double sweepDeg)
		{
			Kind = kind;
			Start = start;
			End = end;
			Centre = centre;
			Normal = normal;
			RadiusMm = radiusMm;
			SweepDeg = sweepDeg;
		}

		public TubeSegmentKind Kind { get; }

		/// <summary>Where the tube's centreline starts — for an arc this is the point on the
		/// arc, not the centre.</summary>
		public V3 Start { get; }

		public V3 End { get; }

		/// <summary>The arc's centre; the default vector for a line.</summary>
		public V3 Centre { get; }

		/// <summary>The arc's unit plane normal; zero for a line.</summary>
		public V3 Normal { get; }

		/// <summary>Bend radius, measured to the centreline.</summary>
		public double RadiusMm { get; }

		/// <summary>Degrees swept by a bend. Zero for a line.</summary>
		public double SweepDeg { get; }

		public bool IsArc => Kind == TubeSegmentKind.Arc;

		/// <summary>
		/// Arc length for a bend; the straight distance for a line.
		/// </summary>
		public double LengthMm => IsArc
			? RadiusMm * SweepDeg * Math.PI / 180
			: (End - Start).Length;

		/// <summary>
		/// The centreline tangent at the segment's start.
		/// </summary>
		public V3 StartTangent => IsArc ? ArcTangent(Start) : (End - Start).Unit();

		/// <summary>The centreline tangent at the segment's end (see <see cref="StartTangent"/>).</summary>
		public V3 EndTangent => IsArc ? ArcTangent(End) : (End - Start).Unit();

		private V3 ArcTangent(V3 point)
		{
			// Normal × radius vector gives the direction of travel for a counter-clockwise sweep
			// about the normal.
			V3 t = Normal;
			t = t.Cross(point - Centre);
			return t.Unit();
		}

		public static TubeSegment Line(V3 start, V3 end)
		{
			return new TubeSegment(TubeSegmentKind.Line, start, end, default, default, 0, 0);
		}

		public static TubeSegment Arc(V3 start, V3 end, V3 centre, V3 normal, double sweepDeg)
		{
			// The radius comes from the start point alone; the end is not checked against it.
			return new TubeSegment(TubeSegmentKind.Arc, start, end, centre, normal.Unit(),
				(start - centre).Length, sweepDeg);
		}
	}

	/// <summary>
	/// The centreline of one tube, built through <see cref="TubePathBuilder"/>.
	/// </summary>
	public sealed class TubePath
	{
		internal TubePath(IReadOnlyList<TubeSegment> segments, double diameterMm, V3 planeNormal)
		{
			Segments = segments;
			DiameterMm = diameterMm;
			PlaneNormal = planeNormal;
		}

		/// <summary>Connected, each tangent-continuous at its joints.</summary>
		public IReadOnlyList<TubeSegment> Segments { get; }

		public double DiameterMm { get; }

		/// <summary>
		/// Unit normal of the plane the path is drawn in. Passes through <see cref="StartPoint"/>.
		/// </summary>
		public V3 PlaneNormal { get; }

		public V3 StartPoint => Segments[0].Start;
		public V3 EndPoint => Segments[Segments.Count - 1].End;

		/// <summary>Sum of segment lengths, arcs measured along their sweep.</summary>
		public double CentrelineLengthMm => Segments.Sum(s => s.LengthMm);

		/// <summary>Straight-line distance between the ends.</summary>
		public double EndToEndMm => (EndPoint - StartPoint).Length;

		public IEnumerable<TubeSegment> Arcs => Segments.Where(s => s.IsArc);

		/// <summary>The bend with the largest radius; the first one on a tie.</summary>
		public TubeSegment? LargestArc
		{
			get
			{
				TubeSegment? best = null;
				foreach (TubeSegment s in Arcs)
					if (best == null || s.RadiusMm > best.Value.RadiusMm)
						best = s;

				return best;
			}
		}

		public double MaxArcRadiusMm => LargestArc?.RadiusMm ?? 0d;

		/// <summary>The largest bend's sweep.</summary>
		public double MaxArcSweepDeg => LargestArc?.SweepDeg ?? 0d;

		/// <summary>
		/// Rounded to four decimals before Distinct so bends that differ only by floating noise
		/// count as one radius.
		/// </summary>
		public IEnumerable<double> OuterArcRadiiMm => Arcs.Select(a => a.RadiusMm + DiameterMm / 2)
			.Select(r => Math.Round(r, 4))
			.Distinct()
			.OrderBy(r => r);

		/// <summary>
		/// The straight line between the ends of the largest bend, measured on its outside.
		/// </summary>
		public double LongestChordMm
		{
			get {
				TubeSegment? largest = LargestArc;
				if (largest == null)
					return 0;

				double outer = largest.Value.RadiusMm + DiameterMm / 2;
				// The chord is 2·r·sin(sweep/2); for example r = 100 and a 90° sweep give about
				// 141.42.
				return 2 * outer * Math.Sin(largest.Value.SweepDeg * Math.PI / 360);
			}
		}

		/// <summary>The same chord across the centreline.</summary>
		public double CentreChordMm
		{
			get {
				TubeSegment? largest = LargestArc;
				return largest == null
					? 0
					: 2 * largest.Value.RadiusMm * Math.Sin(largest.Value.SweepDeg * Math.PI / 360);
			}
		}

		public string Summary()
		{
			return string.Format(CultureInfo.InvariantCulture,
				"Ø{0:0.##} · L={1:0.#} · R={2:0.#} · dây cung {3:0.#} · {4} đoạn ({5} cung)",
				DiameterMm, CentrelineLengthMm, MaxArcRadiusMm, LongestChordMm, Segments.Count, Arcs.Count());
		}
	}

	/// <summary>The result of building a path: never a half-valid path to inspect.</summary>
	public sealed class TubePathResult
	{
		public TubePath Path;
		public TubeDefect Defect;
		public string Message = "";

		/// <summary>
		/// Both checks are needed: a failed build leaves Path null while Defect says why.
		/// </summary>
		public bool Ok => Path != null && Defect == TubeDefect.None;
	}
}
