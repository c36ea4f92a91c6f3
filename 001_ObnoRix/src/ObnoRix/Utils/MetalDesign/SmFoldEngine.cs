using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils.MetalDesign;

/// <summary>
/// Phần dựng hình chung của lệnh gập thủ công (Sketched Bend / Jog) và SM Unfold / SM Fold.
/// </summary>
public static class SmFoldEngine
{
	/// <summary>The face is the planar face of the part nearest the line (both line ends must lie on its plane), turned to face
	/// outward; the thickness is the median depth of material below that face along the outward normal, sampled along the line.
	/// If the line does not lie on the sheet surface, an error message is returned.</summary>
	internal static bool TryFace(Brep brep, Line line, double tol, out Plane plane, out double t, out string error)
	{
		plane = Plane.Unset;
		t = double.NaN;
		error = "";
		BrepFace face = null;
		double best = double.MaxValue;
		// The midpoint picks the nearest face; both ends together may sit off the plane by at most
		// 20·tol in summed distance.
		Point3d mid = line.PointAt(0.5);
		foreach (BrepFace f in brep.Faces)
		{
			if (f.TryGetPlane(out Plane pl, tol) && !(Math.Abs(pl.DistanceTo(line.From)) + Math.Abs(pl.DistanceTo(line.To)) > 20.0 * tol) && f.ClosestPoint(mid, out double u, out double v))
			{
				double d = f.PointAt(u, v).DistanceTo(mid);
				if (d < best)
				{
					best = d;
					face = f;
					plane = pl;
				}
			}
		}
		if (face == null)
		{
			error = "Đường gập phải nằm trên một MẶT PHẲNG của tấm (vẽ lên mặt tấm).";
			return false;
		}
		// The plane from TryGetPlane may point either way, so it is rebuilt on the outward normal;
		// MakeFrame and Strip rely on Z being outward.
		Vector3d outward = SmFlangeEngine.Outward(brep, face, mid);
		plane = new Plane(plane.Origin, outward);
		double span = brep.GetBoundingBox(true).Diagonal.Length;
		List<double> depths = new List<double>();
		// Seventeen samples at i/16 along the line; samples off the face interior or more than
		// 20·tol from it are skipped.
		for (int i = 0; i <= 16; i++)
		{
			Point3d p = line.PointAt(i / 16.0);
			if (!face.ClosestPoint(p, out double u, out double v) || face.IsPointOnFace(u, v) != PointFaceRelation.Interior)
			{
				continue;
			}
			Point3d start = face.PointAt(u, v);
			if (start.DistanceTo(p) > 20.0 * tol)
			{
				continue;
			}
			// The ray starts 10·tol inside the material so the face itself is not hit, and runs a
			// bounding-box diagonal so it always crosses the far side.
			if (!Intersection.CurveBrep(new LineCurve(start - outward * (10.0 * tol), start - outward * span), brep, tol, out _, out Point3d[] hits) || hits == null)
			{
				continue;
			}
			// Hits within 20·tol of the start are ignored; with no hit left, Min returns NaN,
			// which fails the tol test and drops the sample.
			double below = hits.Select(h => h.DistanceTo(start)).Where(d => d > 20.0 * tol).DefaultIfEmpty(double.NaN).Min();
			if (below > tol)
			{
				depths.Add(below);
			}
		}
		if (depths.Count == 0)
		{
			error = "Không đo được bề dày dưới đường gập (đường không nằm trên mặt tấm?).";
			return false;
		}
		// Median of the samples: with depths 2, 2, 2, 5 (one sample crossing a flange) the index
		// 4/2 picks 2, not the outlier.
		depths.Sort();
		t = depths[depths.Count / 2];
		return true;
	}

	/// <summary>Sketch frame: origin on the face at the line's start, U across the line within the face, N the outward sheet normal,
	/// E along the line. The fixed point defaults to the part's centroid.</summary>
	private sealed class SketchFrame
	{
		public Point3d O;
		public Vector3d U;
		public Vector3d N;
		public Vector3d E;
		public double FixedU;
		public double T;
		public Point3d FixedPoint;
	}

	private static SketchFrame MakeFrame(Brep part, Plane face, double t, Line line, Point3d fixedPoint)
	{
		Vector3d chord = line.Direction;
		chord.Unitize();
		Vector3d outward = face.ZAxis; // TryFace oriented it outside
		// U = N × E lies in the face, across the line; its sign is arbitrary, which is why Strip
		// picks direction from FixedU.
		Vector3d u = Vector3d.CrossProduct(outward, chord);
		u.Unitize();
		Point3d fixedPt;
		if (!fixedPoint.IsValid)
		{
			// With no fixed point given, the part's centroid is used, or the world origin if the
			// mass properties cannot be computed.
			VolumeMassProperties vmp = VolumeMassProperties.Compute(part, true, true, false, false);
			fixedPt = vmp != null ? vmp.Centroid : Point3d.Origin;
		}
		else
		{
			fixedPt = fixedPoint;
		}

		// FixedU is the fixed point's signed position across the line, measured from the line
		// start along U.
		return new SketchFrame { O = face.ClosestPoint(line.From), U = u, N = outward, E = chord, T = t, FixedPoint = fixedPt, FixedU = (fixedPt - face.ClosestPoint(line.From)) * u };
	}
	/// <summary>One strip at lineU across the line, starting at startOffset from the sketch line. dir: +1 = bent outward, -1 = inward.</summary>
	private static SmFlatBend Strip(SketchFrame f, double lineU, double startOffset, double angleDeg, double radius, double k, int dir)
	{
		// The strip grows away from the fixed side, so the part containing the fixed point stays
		// put and the far side moves.
		int along = lineU > f.FixedU ? 1 : -1; // away from the fixed side
		Vector3d v = f.U * along;
		Point3d origin = f.O + f.U * lineU + v * startOffset;
		return new SmFlatBend
		{
			O = dir > 0 ? origin : origin - f.N * f.T,
			U = v,
			V = dir > 0 ? f.N : -f.N,
			E = f.E * along,
			AngleDeg = angleDeg,
			Radius = radius,
			KFactor = k,
			Thickness = f.T
		};
	}

	/// <summary>Start of the strip relative to the sketched line, for the chosen bend line position.</summary>
	private static double Offset(SmBendLinePosition p, double alpha, double r, double t, double ba) => p switch
	{
		SmBendLinePosition.Centerline => -ba / 2.0,
		SmBendLinePosition.MaterialInside => -(r + t) * Math.Tan(alpha / 2.0),
		SmBendLinePosition.MaterialOutside => -r * Math.Tan(alpha / 2.0),
		_ => 0.0,
	};

	private static string CheckCommon(Brep part, double angleDeg, double radius, double k)
	{
		if (part == null || !part.IsValid || !part.IsSolid)
		{
			return "Cần KHỐI tôn kín.";
		}
		// Written as negated comparisons so NaN also fails.
		if (!(angleDeg > 0.0) || !(angleDeg < 180.0))
		{
			return "Angle (góc gập) phải trong (0°; 180°).";
		}
		if (radius < 0.0 || !double.IsFinite(radius))
		{
			return "Radius phải ≥ 0.";
		}
		if (!(k > 0.0) || !(k < 1.0))
		{
			return "K-factor phải trong (0; 1).";
		}
		return null;
	}

	/// <summary>Error when the fixed point lies inside one of the bend strips.</summary>
	private static string FixedInsideStrip(SketchFrame f, IEnumerable<SmFlatBend> strips)
	{
		foreach (SmFlatBend s in strips)
		{
			double d = (f.FixedPoint - s.O) * s.U;
			// The fixed point is measured across each strip from its origin; anything from 0 to
			// BA, with 1e-9 slack, counts as inside.
			if (d > -1e-9 && d < s.Ba + 1e-9)
			{
				return "Điểm cố định nằm trong dải gập — chọn điểm xa đường gập hơn.";
			}
		}
		return null;
	}

	private static SmBuildResult Finish(SmBuildResult r, Brep solid, List<(SmFlatBend S, Line Axis)> made, string error, Func<SmFlatBend, string> note)
	{
		if (solid == null)
		{
			return SmFlangeEngine.Fail(r, error);
		}

		r.Solid = solid;
		foreach ((SmFlatBend s, Line axis) in made)
		{
			r.Bends.Add(new SmBuiltBend { AngleDeg = s.AngleDeg, InsideRadius = s.Radius, Axis = axis, Note = note(s) });
		}
		return r;
	}

	/// <summary>Sketched Bend: any number of parallel lines on one face, one bend each.</summary>
	public static SmBuildResult SketchedBend(Brep part, IList<Line> lines, Point3d fixedPoint, double angleDeg, double radius, double kFactor, SmBendLinePosition position, bool flip, double tol)
	{
		SmBuildResult r = new SmBuildResult();
		CultureInfo ci = CultureInfo.CurrentCulture;
		string error = CheckCommon(part, angleDeg, radius, kFactor);
		if (error != null)
		{
			return SmFlangeEngine.Fail(r, error);
		}
		if (lines == null || lines.Count == 0)
		{
			return SmFlangeEngine.Fail(r, "Chưa có đường gập.");
		}

		if (!TryFace(part, lines[0], tol, out Plane faceP, out double t, out error))
		{
			return SmFlangeEngine.Fail(r, error);
		}
		// The first line sets face and thickness; the rest must lie on that plane and be parallel
		// to it, since all strips share one frame.
		foreach (Line l in lines.Skip(1))
		{
			if (Math.Abs(faceP.DistanceTo(l.From)) > 20.0 * tol || Math.Abs(faceP.DistanceTo(l.To)) > 20.0 * tol)
			{
				return SmFlangeEngine.Fail(r, "Mọi đường gập trong một lệnh phải nằm trên CÙNG một mặt tấm.");
			}
			// Normalised cross product: a sine of angle above 1e-6 rejects the line.
			if (Vector3d.CrossProduct(l.Direction / l.Length, lines[0].Direction / lines[0].Length).Length > 1e-6)
			{
				return SmFlangeEngine.Fail(r, "Các đường gập trong một lệnh phải SONG SONG — đường không song song thì dùng nhiều lệnh nối tiếp.");
			}
		}

		SketchFrame f = MakeFrame(part, faceP, t, lines[0], fixedPoint);
		double a = angleDeg * Math.PI / 180.0;
		// Bend allowance on the neutral layer: 90°, r = 2, K = 0.4, t = 1 gives (π/2)(2.4) ≈
		// 3.770.
		double ba = a * (radius + kFactor * t);
		List<SmFlatBend> strips = new List<SmFlatBend>();
		foreach (Line l in lines)
		{
			double u = (l.From - f.O) * f.U;
			strips.Add(Strip(f, u, Offset(position, a, radius, t, ba), angleDeg, radius, kFactor, flip ? -1 : 1));
		}
		error = FixedInsideStrip(f, strips);
		if (error != null)
		{
			return SmFlangeEngine.Fail(r, error);
		}
		Brep result = SmBendCore.Fold(part, strips, f.FixedPoint, tol, out List<(SmFlatBend, Line)> made, out error);
		r = Finish(r, result, made, error, b => (b.V * f.N > 0 ? "lên" : "xuống") + string.Format(ci, " · BA {0:0.####}", b.Ba));
		if (r.Ok)
		{
			r.Report = SmFlangeEngine.Summary(r, "Sketched Bend", t, ci) + string.Format(ci, "\nK {0:0.###} → dải gập BA {1:0.####}; trải lại bằng cùng K cho đúng phôi cũ. Vị trí: {2}.", kFactor, ba, position);
		}
		return r;
	}

	/// <summary>Jog: two opposite bends of the same angle (at most 90°) at one line, with a flat middle whose length is solved so the
	/// legs end up offset by the requested dimension. The BA is not adjusted.</summary>
	/// <param name="dimension">How the offset is measured; <see cref="SmJogDimension.Overall"/> subtracts the thickness from it and
	/// <see cref="SmJogDimension.Inside"/> adds it, any other choice uses the offset as given.</param>
	public static SmBuildResult Jog(Brep part, Line line, Point3d fixedPoint, double offset, SmJogDimension dimension, double angleDeg, double radius, double kFactor, SmBendLinePosition position, bool flip, double tol)
	{
		CultureInfo ci = CultureInfo.CurrentCulture;
		SmBuildResult r = new SmBuildResult();
		string error = CheckCommon(part, angleDeg, radius, kFactor);
		if (error != null)
		{
			return SmFlangeEngine.Fail(r, error);
		}
		if (angleDeg > 90.0 + 1e-9)
		{
			return SmFlangeEngine.Fail(r, "Góc Jog phải ≤ 90°.");
		}

		if (!TryFace(part, line, tol, out Plane faceP, out double t, out error))
		{
			return SmFlangeEngine.Fail(r, error);
		}

		// Overall offset includes one thickness and Inside excludes one, so both are reduced to
		// the same skin-to-skin measure.
		double gap = dimension switch
		{
			SmJogDimension.Overall => offset - t,
			SmJogDimension.Inside => offset + t,
			_ => offset,
		};
		if (!(gap > tol))
		{
			return SmFlangeEngine.Fail(r, "Offset quá nhỏ so với bề dày cho cách đo đã chọn.");
		}

		SketchFrame f = MakeFrame(part, faceP, t, line, fixedPoint);
		double a = angleDeg * Math.PI / 180.0;
		double ba = a * (radius + kFactor * t);
		double x = (line.From - f.O) * f.U;
		int dir = flip ? -1 : 1;
		double start = Offset(position, a, radius, t, ba);
		// Apex measures how far a probe point 1 unit past both bends rises along N after both
		// folds are applied; with a zero middle this is the smallest offset two bends can make.
		double Apex(List<SmFlatBend> s)
		{
			Point3d k = f.O + f.U * x + s[0].U * (start + 2.0 * ba + 1.0);
			// The two fold transforms are combined as a product; the order must match how
			// SmBendCore.Fold applies the strips.
			k.Transform(s[0].FoldStep() * s[1].FoldStep());
			return Math.Abs((k - f.O) * f.N);
		}
		List<SmFlatBend> Strips(double m) => new List<SmFlatBend> { Strip(f, x, start, angleDeg, radius, kFactor, dir), Strip(f, x, start + ba + m, angleDeg, radius, kFactor, -dir) };
		List<SmFlatBend> base0 = Strips(0.0);
		double tab = Apex(base0);
		// The flat middle runs at the bend angle, so each unit of its length adds sin(a) to the
		// offset; the 90° limit keeps sin(a) > 0.
		double middle = (gap - tab) / Math.Sin(a);
		if (middle < -1e-9)
		{
			return SmFlangeEngine.Fail(r, string.Format(ci, "Offset {0:0.###} nhỏ hơn mức tối thiểu hai chỗ gập cho phép ({1:0.###} theo cùng da).", offset, tab));
		}
		// Small negative middles from rounding within 1e-9 are clamped to zero.
		List<SmFlatBend> strips = Strips(Math.Max(middle, 0.0));
		error = FixedInsideStrip(f, strips);
		if (error != null)
		{
			return SmFlangeEngine.Fail(r, error);
		}

		Brep result = SmBendCore.Fold(part, strips, f.FixedPoint, tol, out List<(SmFlatBend, Line)> made, out error);
		r = Finish(r, result, made, error, s => (s.V * f.N > 0 ? "lên" : "xuống") + string.Format(ci, " · BA {0:0.####}", s.Ba));
		if (r.Ok)
		{
			r.Report = SmFlangeEngine.Summary(r, "Jog", t, ci) + string.Format(ci, "\nĐộ lệch {0:0.###} ({1}); đoạn giữa phẳng dài {2:0.###}; K {3:0.###} → BA {4:0.####}.", offset, dimension, Math.Max(middle, 0.0), kFactor, ba);
		}
		return r;
	}

	/// <summary>SM Unfold: flattens the round bends found on a solid — all of them, or for each hint point the nearest one — with the
	/// given K-factor. The flat bend records come back so SM Fold can fold the part again.</summary>
	public static SmBuildResult UnfoldBends(Brep part, IList<Point3d> bendHints, Point3d fixedPoint, double kFactor, double tol, out List<SmFlatBend> records)
	{
		records = new List<SmFlatBend>();
		CultureInfo ci = CultureInfo.CurrentCulture;
		SmBuildResult r = new SmBuildResult();
		if (part == null || !part.IsValid || !part.IsSolid)
		{
			return SmFlangeEngine.Fail(r, "Cần KHỐI tôn kín.");
		}
		if (!(kFactor > 0.0) || !(kFactor < 1.0))
		{
			return SmFlangeEngine.Fail(r, "K-factor phải trong (0; 1).");
		}

		double t = SmCornerEngine.MeasureThickness(part, tol);
		if (!(t > tol))
		{
			return SmFlangeEngine.Fail(r, "Không đo được bề dày.");
		}

		List<SmBendCore.FoundBend> found = SmBendCore.FindBends(part, t, tol);
		if (found.Count == 0)
		{
			return SmFlangeEngine.Fail(r, "Không thấy chỗ gập có bán kính nào (cặp mặt trụ r / r + t) — góc sắc thì dùng Sheet Metal Unfold.");
		}

		List<SmBendCore.FoundBend> targets = new List<SmBendCore.FoundBend>();
		if (bendHints == null || bendHints.Count == 0)
		{
			targets.AddRange(found);
		}
		else
		{
			foreach (Point3d p in bendHints.Where(h => h.IsValid))
			{
				// Each hint takes its nearest found bend; duplicates from several hints near one
				// bend are kept once.
				SmBendCore.FoundBend b = found.OrderBy(b => b.Mid.DistanceTo(p)).First();
				if (!targets.Contains(b))
				{
					targets.Add(b);
				}
			}
		}

		Brep result = SmBendCore.Unfold(part, targets, fixedPoint, kFactor, tol, out records, out string error);
		if (result == null)
		{
			return SmFlangeEngine.Fail(r, error);
		}

		r.Solid = result;
		foreach (SmFlatBend s in records)
		{
			// Infinite extents along the bend line are drawn as a zero-length axis at the strip
			// middle.
			double e0 = double.IsInfinity(s.E0) ? 0.0 : s.E0;
			double e1 = double.IsInfinity(s.E1) ? 0.0 : s.E1;
			Point3d mid = s.O + s.U * (s.Ba / 2.0);
			r.Bends.Add(new SmBuiltBend { AngleDeg = s.AngleDeg, InsideRadius = s.Radius, Axis = new Line(mid + s.E * e0, mid + s.E * e1), Note = string.Format(ci, "đã trải · BA {0:0.####}", s.Ba) });
		}
		r.Report = SmFlangeEngine.Summary(r, "Unfold", t, ci) + string.Format(ci, "\nTrải {0}/{1} chỗ gập, K {2:0.###}; trục = ĐƯỜNG GẬP giữa dải trên mặt trong. Gập lại bằng SM Fold (cùng Fold data).", targets.Count, found.Count, kFactor);
		return r;
	}

	/// <summary>SM Fold: folds a flattened solid again along the records from SM Unfold. Without a fixed point, a point just before
	/// the first strip, mid-thickness and mid-length along its bend line, stays in place.</summary>
	public static SmBuildResult FoldBends(Brep part, IList<SmFlatBend> records, Point3d fixedPoint, double tol)
	{
		SmBuildResult r = new SmBuildResult();
		CultureInfo ci = CultureInfo.CurrentCulture;
		if (part == null || !part.IsValid || !part.IsSolid)
		{
			return SmFlangeEngine.Fail(r, "Cần KHỐI tôn kín.");
		}
		if (records == null || records.Count == 0)
		{
			return SmFlangeEngine.Fail(r, "Chưa có Fold data (từ SM Unfold).");
		}

		SmFlatBend first = records[0];
		// The default point sits just before the first strip (at least 20·tol or half a
		// thickness), at mid-thickness, and mid-length when the extent is finite.
		Point3d fixedPt = fixedPoint.IsValid
			? fixedPoint
			: first.O - first.U * Math.Max(20.0 * tol, 0.5 * first.Thickness) - first.V * (0.5 * first.Thickness) + first.E * (double.IsInfinity(first.E0) ? 0.0 : 0.5 * (first.E0 + first.E1));
		Brep result = SmBendCore.Fold(part, records, fixedPt, tol, out List<(SmFlatBend, Line)> made, out string error);
		r = Finish(r, result, made, error, b => string.Format(ci, "gập lại · BA {0:0.####}", b.Ba));
		if (r.Ok)
		{
			r.Report = SmFlangeEngine.Summary(r, "Fold", first.Thickness, ci);
		}
		return r;
	}
}
