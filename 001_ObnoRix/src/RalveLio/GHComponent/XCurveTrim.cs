/*
 * For each index-matched pair of curves, finds their intersections, splits each curve at the
 * intersection parameters lying strictly inside it, and keeps the longest piece. Pairs that do not
 * intersect return copies, and invalid pairs are skipped. The output therefore holds two curves
 * per kept pair, first curve then second. When the bake latch fires, the results are added to the
 * active Rhino document inside one undo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace RalveLio.GHComponent;

/// <summary>
/// Cắt từng cặp curve tại các giao điểm và giữ lại đoạn dài nhất của mỗi curve.
/// </summary>
public class XCurveTrim : LicensedGHComponent
{
	/// <summary>
	/// Created on the first solve and kept on the instance, so its state persists across solves.
	/// </summary>
	ActionLatch? _bakeLatch;

	public XCurveTrim()
		: base(
			"XCurveTrim",
			"CTrim",
			"Cắt từng cặp curve tại các giao điểm và giữ lại đoạn DÀI NHẤT của mỗi curve; cặp không giao giữ nguyên.",
			"ObnoRix",
			"Geometry")
	{
	}

	protected override void RegisterInputParams(GH_InputParamManager pManager)
	{
		pManager.AddCurveParameter("Curve1", "c1", "Curve thứ nhất của từng cặp.", GH_ParamAccess.list);
		pManager.AddCurveParameter("Curve2", "c2", "Curve thứ hai, cùng số lượng với Curve1.", GH_ParamAccess.list);
		pManager.AddBooleanParameter("bake", "b", "Bật để bake kết quả vào tài liệu Rhino. Tắt rồi bật lại để bake lượt kế tiếp.", GH_ParamAccess.item, false);
		pManager[2].Optional = true;
	}

	protected override void RegisterOutputParams(GH_OutputParamManager pManager)
	{
		pManager.AddCurveParameter("Curves", "cs", "Hai đoạn dài nhất của mỗi cặp, lần lượt Curve1 rồi Curve2.", GH_ParamAccess.list);
	}

	protected override void SolveLicensedInstance(IGH_DataAccess DA)
	{
		var curve1 = new List<Curve>();
		var curve2 = new List<Curve>();
		bool bake = false;

		if (!DA.GetDataList(0, curve1)) return;
		if (!DA.GetDataList(1, curve2)) return;
		if (!DA.GetData(2, ref bake)) return;

		// Fire is called before the lists are checked, so it sees every solve that reads its
		// inputs, including solves that then stop on a count error.
		bool shouldBake = (_bakeLatch ??= CreateLatch()).Fire(DA.Iteration, bake);

		if (curve1.Count != curve2.Count)
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
				"Curve1 and Curve2 must contain the same number of items.");
			return;
		}

		if (curve1.Count == 0)
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curve pairs were supplied.");
			DA.SetDataList(0, Array.Empty<Curve>());
			return;
		}

		double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
		// A missing document, or an infinite, NaN, zero or negative tolerance, falls back to
		// 0.001.
		if (!double.IsFinite(tolerance) || tolerance <= 0) tolerance = 0.001;

		var results = new List<Curve>(curve1.Count * 2);
		for (int i = 0; i < curve1.Count; i++)
		{
			Curve left = curve1[i];
			Curve right = curve2[i];

			// A skipped pair adds nothing, so later outputs shift two places relative to their
			// pair index.
			if (left is null || right is null || !left.IsValid || !right.IsValid)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"Pair {i}: invalid curve; pair was skipped.");
				continue;
			}

			// The same value serves as intersection and overlap tolerance. Only each event's
			// ParameterA and ParameterB are read below, whatever the event kind.
			CurveIntersections? events = Intersection.CurveCurve(left, right, tolerance, tolerance);
			if (events is null || events.Count == 0)
			{
				results.Add(left.DuplicateCurve());
				results.Add(right.DuplicateCurve());
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"Pair {i}: curves do not intersect; unchanged duplicates were returned.");
				continue;
			}

			var leftParameters = new List<double>();
			var rightParameters = new List<double>();

			foreach (IntersectionEvent intersection in events)
			{
				// Each event offers one parameter per curve. The helper drops any that would not
				// give a real split.
				AddInteriorParameter(leftParameters, left, intersection.ParameterA, tolerance);
				AddInteriorParameter(rightParameters, right, intersection.ParameterB, tolerance);
			}

			results.Add(LongestPieceOrDuplicate(left, leftParameters, tolerance));
			results.Add(LongestPieceOrDuplicate(right, rightParameters, tolerance));
		}

		if (shouldBake && results.Count > 0)
		{
			BakeOnce(results);
		}

		DA.SetDataList(0, results);
	}

	private static void AddInteriorParameter(
		List<double> values,
		Curve curve,
		double parameter,
		double tolerance)
	{
		if (!double.IsFinite(parameter))
			return;

		Interval domain = curve.Domain;
		// The parameter tolerance is 1e-12 of the domain length: a domain of 0 to 10 gives 1e-11.
		// A hit at or within that distance of an end is ignored, since splitting there would leave
		// an empty piece.
		double parameterTolerance = Math.Abs(domain.Length) * 1e-12;
		if (parameter <= domain.Min + parameterTolerance ||
			parameter >= domain.Max - parameterTolerance)
		{
			return;
		}

		double startLength = curve.GetLength(new Interval(domain.Min, parameter));
		double endLength = curve.GetLength(new Interval(parameter, domain.Max));
		// A split is also refused when either side would be no longer than the model tolerance,
		// measured as arc length rather than as parameter distance.
		if (startLength <= tolerance || endLength <= tolerance)
			return;

		// A repeat is detected either by parameter distance or by arc length between the two
		// values, so near-coincident hits within tolerance count only once.
		if (values.Any(existing =>
			Math.Abs(existing - parameter) <= parameterTolerance ||
			curve.GetLength(new Interval(
				Math.Min(existing, parameter),
				Math.Max(existing, parameter))) <= tolerance))
		{
			return;
		}

		values.Add(parameter);
	}

	private static Curve LongestPieceOrDuplicate(
		Curve source,
		List<double> parameters,
		double tolerance)
	{
		if (parameters.Count == 0)
			return source.DuplicateCurve();

		// The list is sorted in place so the split parameters run in increasing order.
		parameters.Sort();
		Curve[]? pieces = source.Split(parameters);
		// Pieces no longer than the tolerance are ignored. For example, a 10-unit curve cut at
		// lengths 3 and 7 gives pieces of 3, 4 and 3, and the 4-unit middle piece is kept.
		Curve? longest = pieces?
			.Where(piece => piece is not null &&
				piece.IsValid &&
				piece.GetLength() > tolerance)
			.OrderByDescending(piece => piece.GetLength())
			.FirstOrDefault();

		// If the split returns nothing or no piece qualifies, the whole curve is returned as a
		// copy.
		return longest?.DuplicateCurve() ?? source.DuplicateCurve();
	}

	private void BakeOnce(IReadOnlyList<Curve> curves)
	{
		RhinoDoc? document = RhinoDoc.ActiveDoc;
		if (document is null)
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
				"No active Rhino document is available for Bake.");
			return;
		}

		// All curves go into one undo record, and the finally block closes it even if adding a
		// curve throws, so a single Undo removes the whole bake.
		uint recordSerial = document.BeginUndoRecord("ObnoRix XCurveTrim Bake");
		try
		{
			foreach (Curve curve in curves)
			{
				document.Objects.AddCurve(curve);
			}
		}
		finally
		{
			document.EndUndoRecord(recordSerial);
		}
	}

	protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XCurveTrim");

	public override Guid ComponentGuid => new("D23C2A3A-3C66-40B6-99F0-3A702060FF9C");
}
