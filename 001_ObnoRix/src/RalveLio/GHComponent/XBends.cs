/*
 * Bends a flat sheet along a chain of plan curves. The outer boundary is cut crosswise at the
 * running lengths of the chained curves, and each strip is flowed from a straight base line on the
 * flat plane onto its matching curve. The input curves are oriented head to tail starting from Top
 * Original. Their cumulative lengths set both the base lines along the plane's X axis and the
 * dividing lines across its Y axis. Strips are then sorted by X so that strip i, base line i and
 * curve i line up by index before the morph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Geometry.Morphs;
using Rhino.Runtime;

namespace RalveLio.GHComponent;

/// <summary>
/// Uốn tấm trải theo các đoạn tuyến nối tiếp: chia tấm phẳng theo chiều dài và cuốn từng phần.
/// </summary>
public class XBends : LicensedGHComponent
{
	public XBends() : base("XBends", "XF", "Uốn tấm trải theo đường cong bất kì: tấm phẳng (Flatten Curves, biên kín) được chia theo chiều dài từng đoạn Top Curves nối tiếp nhau từ Top Original, rồi mỗi dải được cuốn theo đoạn tuyến tương ứng.", "ObnoRix", "Geometry")
	{
	}

	protected override void RegisterInputParams(GH_InputParamManager pManager)
	{
		pManager.AddCurveParameter("Top Curves", "TC", "Các đoạn tuyến hình chiếu bằng, nối tiếp nhau.", GH_ParamAccess.list);
		pManager.AddPointParameter("Top Original", "To", "Điểm đầu tuyến (gần đầu đoạn thứ nhất).", GH_ParamAccess.item);
		pManager.AddCurveParameter("Flatten Curves", "FC", "Biên dạng tấm trải: các curve kín phẳng (biên ngoài + lỗ).", GH_ParamAccess.list);
		pManager.AddPlaneParameter("Flatten Plane Original", "FB", "Mặt phẳng gốc của tấm trải: trục X là chiều trải dọc tuyến.", GH_ParamAccess.item);
	}

	protected override void RegisterOutputParams(GH_OutputParamManager pManager)
	{
		pManager.AddCurveParameter("Divide Curves", "DC", "Đường chia tấm.", GH_ParamAccess.list);
		pManager.AddCurveParameter("Base Curves", "BC", "Đường cơ sở trên tấm phẳng, mỗi đoạn tuyến một đường.", GH_ParamAccess.list);
		pManager.AddBrepParameter("Flatten Brep", "B", "Các dải tấm phẳng sau khi chia.", GH_ParamAccess.list);
		pManager.AddBrepParameter("Flow Breps", "FB", "Các dải sau khi cuốn theo tuyến.", GH_ParamAccess.list);
	}

	protected override void SolveLicensedInstance(IGH_DataAccess DA)
	{
		var topCurves = new List<Curve>();
		var flatten = new List<Curve>();
		Point3d topOrigin = Point3d.Unset;
		Plane flattenPlane = Plane.Unset;

		if (!DA.GetDataList(0, topCurves)) return;
		if (!DA.GetData(1, ref topOrigin)) return;
		if (!DA.GetDataList(2, flatten)) return;
		if (!DA.GetData(3, ref flattenPlane)) return;

		double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
		// The negated comparison also catches NaN, so a zero, negative or NaN tolerance becomes
		// 0.001. The same value drives the validity checks, the gap test and the split below.
		if (!(tolerance > 0)) tolerance = 0.001;

		if (!topOrigin.IsValid || !flattenPlane.IsValid)
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
				"Top Original hoặc Flatten Plane Original không hợp lệ.");
			return;
		}
		// Curves no longer than the tolerance are rejected because each one must produce a strip
		// of measurable length along X.
		if (topCurves.Count == 0 || topCurves.Any(c =>
			c == null || !c.IsValid || c.GetLength() <= tolerance))
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
				"Top Curves phải có ít nhất một curve, không curve nào null/không hợp lệ/dài bằng 0.");
			return;
		}

		// 1. Kiểm tra biên tấm, chọn biên ngoài (diện tích lớn nhất).
		var flattenCurves = new List<(Curve curve, double area)>();
		foreach (Curve profile in flatten)
		{
			// Any single bad profile stops the solve. Holes are allowed, but they must also be
			// closed and planar.
			if (profile is null || !profile.IsValid || !profile.IsClosed || !profile.IsPlanar(tolerance))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
					"Flatten Curves phải là các curve KÍN và PHẲNG.");
				return;
			}

			AreaMassProperties amp = AreaMassProperties.Compute(profile);
			// A failed area computation counts as zero area, so such a profile cannot be taken as
			// the outer boundary while any other profile has a real area.
			flattenCurves.Add((profile, amp?.Area ?? 0.0));
		}

		// The list is sorted ascending by area, so the last entry is the largest profile and is
		// used as the outer boundary. The full list, holes included, still feeds the planar Brep.
		flattenCurves.Sort((a, b) => a.area.CompareTo(b.area));

		Curve sheet = flattenCurves[flattenCurves.Count - 1].curve;

		// 2. Định hướng & xếp các đoạn tuyến nối đầu-cuối, tích luỹ độ dài.
		var source = new List<Curve>(topCurves.Count);
		var parameters = new List<double>(topCurves.Count);
		Point3d expected = topOrigin;
		double total = 0;
		for (int i = 0; i < topCurves.Count; i++)
		{
			Curve c = topCurves[i].DuplicateCurve();
			// Each copy is reversed if its end is nearer the expected point, so the chain runs
			// onward from Top Original whichever way the inputs were drawn. The input curves
			// themselves are not changed.
			if (c.PointAtEnd.DistanceTo(expected) < c.PointAtStart.DistanceTo(expected)) c.Reverse();

			double gap = c.PointAtStart.DistanceTo(expected);
			// The gap limit is the larger of ten tolerances and 0.1% of the curve length. For
			// example, tolerance 0.001 and length 50 give max(0.01, 0.05) = 0.05. A wider gap only
			// warns, and the lengths still accumulate as if the curves were joined.
			if (i > 0 && gap > Math.Max(tolerance * 10, c.GetLength() * 0.001))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"Top Curves {i - 1} và {i} hở nhau {gap:G4} — vẫn nối theo thứ tự.");
			}

			total += c.GetLength();
			source.Add(c);
			// Holds running end lengths: segment lengths 10, 20 and 5 give 10, 30 and 35. These
			// are the X positions of each segment's end on the flat sheet.
			parameters.Add(total);
			expected = c.PointAtEnd;
		}

		// 3. Khung bao của biên ngoài trên mặt phẳng gốc, kiểm tra bề cao theo trục Y.
		var localBox = sheet.GetBoundingBox(flattenPlane);
		double sheetWidth = localBox.IsValid ? localBox.Max.Y - localBox.Min.Y : 0;
		if (!(sheetWidth > tolerance))
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
				"Biên tấm không có bề cao theo trục Y của Flatten Plane.");
			return;
		}

		Vector3d xAxis = flattenPlane.XAxis;
		Vector3d yAxis = flattenPlane.YAxis;

		// 4. Dựng các đường cơ sở dọc trục X của mặt phẳng gốc.
		var baseCurves = new List<Curve>(source.Count);
		for (int i = 0; i < parameters.Count; i++)
		{
			// Segment i spans from the previous running length to its own. With 10, 30 and 35, the
			// base lines cover X 0–10, 10–30 and 30–35, each as long as its curve.
			double from = i == 0 ? 0 : parameters[i - 1];
			baseCurves.Add(new LineCurve(
				flattenPlane.Origin + xAxis * from,
				flattenPlane.Origin + xAxis * parameters[i]));
		}

		// 5. Dựng các đường thẳng chia dải 
		double yMax = Math.Max(localBox.Max.Y, 0) + 0.1 * sheetWidth;
		double yMin = Math.Min(localBox.Min.Y, 0) - 0.1 * sheetWidth;
		var divCurves = new List<Curve>(Math.Max(0, parameters.Count - 1));
		// Only interior boundaries get a line, so n segments give n − 1 cuts. The last running
		// length is the chain end and is not cut.
		for (int i = 0; i < parameters.Count - 1; i++)
		{
			Point3d onSheet = flattenPlane.Origin + xAxis * parameters[i];
			divCurves.Add(new LineCurve(onSheet + yAxis * yMin, onSheet + yAxis * yMax));
		}

		// 6. Tạo brep phẳng & tách dải.
		Brep[] sheetBreps = Brep.CreatePlanarBreps(flattenCurves.Select(c => c.curve), tolerance);
		if (sheetBreps is null || sheetBreps.Length == 0 || sheetBreps[0] is null)
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không dựng được mặt phẳng từ Flatten Curves.");
			return;
		}
		if (sheetBreps.Length > 1)
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
				$"Flatten Curves tạo {sheetBreps.Length} vùng rời — chỉ dùng vùng đầu tiên.");
		}

		List<Brep> strips;
		if (divCurves.Count == 0)
		{
			// Một đoạn tuyến chỉ — nguyên tấm là một dải.
			strips = new List<Brep> { sheetBreps[0] };
		}
		else
		{
			// Null or invalid pieces are dropped. If nothing survives, the whole sheet becomes one
			// strip and is paired with the first segment.
			Brep[] split = sheetBreps[0].Split(divCurves, tolerance);
			strips = split?.Where(b => b is not null && b.IsValid).ToList() ?? new List<Brep>();
			if (strips.Count == 0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					"Đường chia không cắt được tấm — cuốn cả tấm theo đoạn tuyến đầu.");
				strips = new List<Brep> { sheetBreps[0] };
			}
		}

		// 7. Sắp xếp dải theo tham số X của tâm khung bao trên mặt phẳng gốc.
		strips = strips.OrderBy(b =>
		{
			// The first plane coordinate of the box centre is its position along X, so strips are
			// ordered from the origin outward to match the running lengths.
			flattenPlane.ClosestParameter(b.GetBoundingBox(true).Center, out double k, out _);
			return k;
		}).ToList();

		// 8. Flow từng dải theo đoạn tuyến tương ứng, ghép thứ tự.
		var flatStrips = strips.Select(b => b.DuplicateBrep()).ToList();

		if (strips.Count != source.Count)
		{
			AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
				$"Tấm chia được {strips.Count} dải nhưng tuyến có {source.Count} đoạn — chỉ cuốn {Math.Min(strips.Count, source.Count)} dải đầu.");
		}

		var flowedBreps = new List<Brep>(strips.Count);
		for (int i = 0; i < strips.Count; i++)
		{
			// Surplus strips get null instead of being dropped, so Flow Breps stays index-aligned
			// with Flatten Brep.
			if (i >= source.Count) { flowedBreps.Add(null); continue; }

			Brep strip = strips[i];
			// Maps base line i onto chain curve i with stretching prevented. Each base line
			// already has the same length as its curve.
			FlowSpaceMorph morph = new(baseCurves[i], source[i], true);
			// With this off, the morph may change the surface structure rather than only moving
			// existing control points.
			morph.PreserveStructure = false;
			// A failed morph or an invalid result gives null and a warning for that strip only,
			// and the loop continues.
			if (morph.Morph(strip) && strip.IsValid)
			{
				flowedBreps.Add(strip);
			}
			else
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"Dải {i}: không cuốn được theo đoạn tuyến {i}.");
				flowedBreps.Add(null);
			}
		}

		DA.SetDataList(0, divCurves);
		DA.SetDataList(1, baseCurves);
		DA.SetDataList(2, flatStrips);
		DA.SetDataList(3, flowedBreps);
	}

	protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XBends");

	public override Guid ComponentGuid => new("7049CF8C-F235-4D2F-9AA1-651A460F51E2");
}
