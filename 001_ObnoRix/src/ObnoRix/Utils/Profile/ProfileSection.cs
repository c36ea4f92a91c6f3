using System.Globalization;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace ObnoRix.Utils.Profile;

/// <summary>
/// The cross‑section of a beam: one <em>closed</em> outline followed by zero or
/// more internal <em>contours</em> (hole rings) — for a box / tube the inner ring (offset inwards
/// by the wall thickness), for a custom profile any drawn hole
/// curve. Orientationless — rotate with <see cref="Rotated"/>. Built from a code (SHS / RHS /
/// CHS, mm by default) or straight from a drawn closed curve.
/// </summary>
public sealed class ProfileSection
{
	/// <summary>What <see cref="TryParse"/> accepts — echoed in its error messages.</summary>
	public const string CodeHelp = "SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · FB 40x5 (cao × dày) · RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 (cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm.";

	private static readonly Regex CodePattern = new(
		@"^\s*(SHS|RHS|HOP|CHS|PIPE|ONG|IPE|HEA|HEB|I|H|T|L|U|C|UPN|FB|FLAT|RB|ROUND)\s*([0-9]+(?:[.,][0-9]+)?(?:\s*[xX×*]\s*[0-9]+(?:[.,][0-9]+)?)*)\s*(?:[rR]\s*([0-9]+(?:[.,][0-9]+)?))?\s*$",
		RegexOptions.CultureInvariant);

	// EN 10365 hot‑rolled double‑tee sections · h · b · tw · tf · r (mm) — EC3 preferred dimensions.
	private static readonly Dictionary<string, double[]> Rolled = new(StringComparer.Ordinal)
	{
		["IPE80"]  = new[] { 80.0,  46.0,  3.8, 5.2, 5 },
		["IPE100"] = new[] { 100.0, 55.0,  4.1, 5.7, 7 },
		["IPE120"] = new[] { 120.0, 64.0,  4.4, 6.3, 7 },
		["IPE140"] = new[] { 140.0, 73.0,  4.7, 6.9, 7 },
		["IPE160"] = new[] { 160.0, 82.0,  5.0, 7.4, 9 },
		["IPE180"] = new[] { 180.0, 91.0,  5.3, 8.0, 9 },
		["IPE200"] = new[] { 200.0, 100.0, 5.6, 8.5, 12 },
		["IPE220"] = new[] { 220.0, 110.0, 5.9, 9.2, 12 },
		["IPE240"] = new[] { 240.0, 120.0, 6.2, 9.8, 15 },
		["IPE270"] = new[] { 270.0, 135.0, 6.6, 10.2, 15 },
		["IPE300"] = new[] { 300.0, 150.0, 7.1, 10.7, 15 },
		["IPE330"] = new[] { 330.0, 160.0, 7.5, 11.5, 18 },
		["IPE360"] = new[] { 360.0, 170.0, 8.0, 12.7, 18 },
		["IPE400"] = new[] { 400.0, 180.0, 8.6, 13.5, 21 },
		["IPE450"] = new[] { 450.0, 190.0, 9.4, 14.6, 21 },
		["IPE500"] = new[] { 500.0, 200.0, 10.2, 16.0, 21 },
		["IPE550"] = new[] { 550.0, 210.0, 11.1, 17.2, 24 },
		["IPE600"] = new[] { 600.0, 220.0, 12.0, 19.0, 24 },
		["HEA100"] = new[] { 96.0,  100.0, 5.0,  8.0,  12 },
		["HEA120"] = new[] { 114.0, 120.0, 5.0,  8.0,  12 },
		["HEA140"] = new[] { 133.0, 140.0, 5.5,  8.5,  12 },
		["HEA160"] = new[] { 152.0, 160.0, 6.0,  9.0,  15 },
		["HEA180"] = new[] { 171.0, 180.0, 6.0,  9.5,  15 },
		["HEA200"] = new[] { 190.0, 200.0, 6.5,  10.0, 18 },
		["HEA220"] = new[] { 210.0, 220.0, 7.0,  11.0, 18 },
		["HEA240"] = new[] { 230.0, 240.0, 7.5,  12.0, 21 },
		["HEA260"] = new[] { 250.0, 260.0, 7.5,  12.5, 24 },
		["HEA280"] = new[] { 270.0, 280.0, 8.0,  13.0, 24 },
		["HEA300"] = new[] { 290.0, 300.0, 8.5,  14.0, 27 },
		["HEB100"] = new[] { 100.0, 100.0, 6.0,  10.0, 12 },
		["HEB120"] = new[] { 120.0, 120.0, 6.5,  11.0, 12 },
		["HEB140"] = new[] { 140.0, 140.0, 7.0,  12.0, 12 },
		["HEB160"] = new[] { 160.0, 160.0, 8.0,  13.0, 15 },
		["HEB180"] = new[] { 180.0, 180.0, 8.5,  14.0, 15 },
		["HEB200"] = new[] { 200.0, 200.0, 9.0,  15.0, 18 },
		["HEB220"] = new[] { 220.0, 220.0, 9.5,  16.0, 18 },
		["HEB240"] = new[] { 240.0, 240.0, 10.0, 17.0, 21 },
		["HEB260"] = new[] { 260.0, 260.0, 10.0, 17.5, 24 },
		["HEB280"] = new[] { 280.0, 280.0, 10.5, 18.0, 24 },
		["HEB300"] = new[] { 300.0, 300.0, 11.0, 19.0, 27 },
	};

	/// <summary>The catalogue code as the user typed it (e.g. "SHS 40x40x2"), when known.</summary>
	public string Code = "";
	public ProfileKind Kind;
	/// <summary>Along‑X cross‑section extent (model units). Square / round: full extent.</summary>
	public double Width;
	/// <summary>Along‑Y cross‑section extent (model units).</summary>
	public double Height;
	/// <summary>Characteristic wall / flange thickness (model units) — drives the panel depth.</summary>
	public double Thickness;
	/// <summary>Outside corner radius — box / angle / channel / I / T only, else 0.</summary>
	public double CornerRadius;
	/// <summary>I / T only: the stem's thickness; 0 otherwise.</summary>
	public double WebThickness;
	/// <summary>Cross‑section area of the steel, i.e. outline minus holes (model units squared).</summary>
	public double Area;

	/// <summary>Closed outline first, then each internal hole ring — each vertex on the plane Z = 0,
	/// XY‑centred (bounding‑box centre at the origin). Normally one closed curve; a CUSTOM profile may list
	/// any number of holes.</summary>
	public List<Curve> Curves = [];

	public bool IsRound => Kind is ProfileKind.CHS or ProfileKind.RoundBar;

	/// <summary>Panel depth when the plane passes mid‑wall: the wall thickness for the
	/// wall profiles, 1.5·t for a tube and a quarter of the diameter for a round bar.</summary>
	public double DefaultHingeDepth => Kind switch
	{
		ProfileKind.CHS      => 1.5 * Thickness,
		ProfileKind.RoundBar => Width / 4.0,
		// A custom curve uses its given Thickness, else 20 % of the smaller span.
		ProfileKind.Custom   => Thickness > 0 ? Thickness : 0.2 * Math.Min(Width, Height),
		_                    => Thickness,
	};

	public ProfileSection Duplicate()
	{
		var d = (ProfileSection)MemberwiseClone();
		// MemberwiseClone shares the list and its curves. Without deep copies, transforming the
		// copy would move the original's geometry too.
		d.Curves = Curves.Select(c => c.DuplicateCurve()).ToList();
		return d;
	}

	/// <summary>A copy turned about the profile axis by the given number of right angles (the
	/// extents swap at 90°/270°) — for laying a rolled section standing or lying.</summary>
	public ProfileSection Rotated(int quarterTurns)
	{
		// Normalises any integer, including negatives, to 0–3. For example, −1 gives ((−1 % 4) +
		// 4) % 4 = 3, so a quarter turn back equals three forward.
		var q = ((quarterTurns % 4) + 4) % 4;
		var d = Duplicate();
		if (q == 0) return d;
		var xf = Transform.Rotation(q * Math.PI / 2.0, Vector3d.ZAxis, Point3d.Origin);
		foreach (var c in d.Curves) c.Transform(xf);
		// Swapping is only a first guess. Recentre below re-reads both extents from the rotated
		// curves anyway.
		if (q % 2 == 1) (d.Width, d.Height) = (d.Height, d.Width);
		// Rotation is about the origin. An off-centre bounding box, as with an angle or tee, would
		// drift, so the profile is re-centred.
		d.Recentre();
		return d;
	}

	/// <summary>Largest distance of the outline along the given horizontal direction (measured
	/// from the origin) — how far the profile pokes along that way.</summary>
	public double Extent(Vector3d d)
	{
		var v = d;
		if (!v.Unitize() || Curves.Count == 0) return 0;
		// The plane's X axis is the unit direction, so the bounding box's Max.X in that plane is
		// the furthest reach along d. A zero vector or an empty profile gives 0.
		var plane = new Plane(Point3d.Origin, v, Vector3d.CrossProduct(Vector3d.ZAxis, v));
		return Curves[0].GetBoundingBox(plane).Max.X;
	}

	/// <summary>Shifts the profile so the outline's bounding‑box centre — roughly the centroid for
	/// the symmetric seed sections — is at the origin, and re‑reads <see cref="Width"/> /
	/// <see cref="Height"/> from it.</summary>
	internal void Recentre()
	{
		var box = BoundingBox.Empty;
		// The union covers every ring, but the holes lie inside the outline, so in practice the
		// outline sets Width/Height.
		foreach (var c in Curves) box.Union(c.GetBoundingBox(accurate: true));
		var xf = Transform.Translation(-box.Center.X, -box.Center.Y, 0);
		foreach (var c in Curves) c.Transform(xf);
		Width  = box.Max.X - box.Min.X;
		Height = box.Max.Y - box.Min.Y;
	}

	internal void ComputeArea(double tol)
	{
		// Planar breps from the loops — the steel material = outline minus holes.
		var breps = Brep.CreatePlanarBreps(Curves, tol) ?? [];
		double area = 0;
		foreach (var b in breps)
			using (var amp = AreaMassProperties.Compute(b, true, false, false, false))
				area += amp?.Area ?? 0;
		Area = area;
	}

	/// <summary>Planar area enclosed by a CLOSED curve (0 if it fails to form a face) — used only to
	/// order the loops, largest (the outline) first.</summary>
	private static double CurveArea(Curve c)
	{
		using var amp = AreaMassProperties.Compute(c);
		return amp?.Area ?? 0;
	}

	public override string ToString() =>
		(Code.Length > 0 ? Code : Kind.ToString())
		+ string.Format(CultureInfo.CurrentCulture, " · {0:0.##} × {1:0.##}", Width, Height)
		+ (Thickness > 0 ? string.Format(CultureInfo.CurrentCulture, " · t {0:0.##}", Thickness) : "");

	// -------------------------------------------------------------------------
	// Code parsing
	// -------------------------------------------------------------------------

	/// <summary>
	/// Reads a catalogue code — SHS a×a×t, RHS w×h×t, CHS d×t (aliases HOP / ONG / PIPE),
	/// L, U, FB, RB, IPE / HEA / HEB, I, T, optional "r&lt;n&gt;" outside / root radius — and
	/// returns the cross‑section at the model's unit (numbers assumed mm; CHS is the steel
	/// OD). The radius defaults to 2·t for boxes, to t for angles, channels and tees, to the
	/// table value for rolled sections and to zero for I / H — a typed r0 gives sharp corners.
	/// </summary>
	public static bool TryParse(string? text, double unitToMm, double tol,
		out ProfileSection? section, out string error)
	{
		section = null;
		error = "";
		// Upper-casing runs before matching, so "shs", "r4" and "x" separators are accepted in any
		// case. The stored Code keeps the user's own casing.
		var m = CodePattern.Match((text ?? "").Trim().ToUpperInvariant());
		if (!m.Success)
		{
			error = $"Không đọc được mã tiết diện '{text}'. Mẫu: SHS 40x40x2 · RHS 60x40x3 (rộng theo mặt phẳng gập × cao × t) · CHS 42.4x2 · L 50x50x5 · U 50x25x3 (bụng × cánh × t) · FB 40x5 (cao × dày) · RB 20 · IPE 200 / HEA 200 / HEB 200 (bảng EN 10365) · I 200x100x5.6x8.5 (cao × rộng cánh × bụng × cánh) · T 50x50x6 (rộng cánh × cao × t); thêm \"r4\" = bán kính góc ngoài (hộp) / gốc (L, U, I, T). Số theo mm.";
			return false;
		}
		var kind = m.Groups[1].Value;
		// A comma decimal ("42,4") is read as a point. All numbers are taken as mm and divided
		// into model units.
		double Num(string s) => double.Parse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture) / unitToMm;
		var dims = System.Text.RegularExpressions.Regex.Split(m.Groups[2].Value, @"\s*[xX×*]\s*").Select(Num).ToArray();
		// NaN means that no r was typed. Each builder then picks its own default, while a typed r0
		// is kept as sharp.
		double r = m.Groups[3].Success
			? double.Parse(m.Groups[3].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture) / unitToMm
			: double.NaN;

		// The check is written as !(v > 0) so that NaN is rejected as well as zero and negatives.
		if (dims.Any(v => !(v > 0)))
		{
			error = $"Kích thước tiết diện phải > 0: '{text}'.";
			return false;
		}
		var normalised = (text ?? "").Trim();
		try
		{
			switch (kind)
			{
				case "SHS" or "HOP" or "RHS":
					// A two-number SHS skips this check and builds a square from the first number.
					if (kind == "SHS" && dims.Length == 3 && Math.Abs(dims[0] - dims[1]) > 1e-9)
					{
						error = "SHS là hộp VUÔNG — dùng RHS cho hộp chữ nhật.";
						return false;
					}
					if (dims.Length == 2) section = Box(dims[0], dims[0], dims[1], r, tol);
					else if (dims.Length == 3) section = Box(dims[0], dims[1], dims[2], r, tol);
					else { error = "Hộp cần 'rộng x t' hoặc 'rộng x cao x t'."; return false; }
					break;
				case "CHS" or "ONG" or "PIPE":
					if (dims.Length != 2) { error = "Ống tròn cần 'đường kính ngoài x t'."; return false; }
					section = Tube(dims[0], dims[1], tol);
					break;
				case "L" when dims.Length == 2:
					section = Angle(dims[0], dims[0], dims[1], r, tol);
					break;
				case "L" when dims.Length == 3:
					section = Angle(dims[0], dims[1], dims[2], r, tol);
					break;
				case "L":
					error = "Thép góc cần 'cánh x t' hoặc 'cánh A x cánh B x t'.";
					return false;
				case "U" or "UPN" or "C":
					if (dims.Length != 3) { error = "Thép chữ U cần 'bụng x cánh x t'."; return false; }
					section = Channel(dims[0], dims[1], dims[2], r, tol);
					break;
				case "IPE" or "HEA" or "HEB":
				{
					if (dims.Length != 1)
					{
						error = $"{kind} cần một số — chiều cao danh nghĩa, vd. \"{kind} 200\".";
						return false;
					}
					// "IPE 200" — h from the user (whole mm), the rest from the EN 10365 table.
					var hMm = dims[0] * unitToMm;
					var h = (int)Math.Round(hMm);
					// The table is keyed by whole millimetres. A height like 200.5 mm, or any mm
					// value not in the table, is rejected here rather than rounded to a near size.
					// The error lists only the keys for this family, for example "80, 100, …" for
					// IPE.
					if (Math.Abs(hMm - h) > 1e-6 || !Rolled.TryGetValue(kind + h, out var d))
					{
						error = $"{kind} {hMm.ToString("0.##", CultureInfo.InvariantCulture)} không có trong bảng. Có: "
							+ string.Join(", ", Rolled.Keys.Where(k => k.StartsWith(kind, StringComparison.Ordinal)).Select(k => k.Substring(kind.Length)))
							+ ". Kích thước khác: \"I cao x rộng x bụng x cánh r…\".";
						return false;
					}
					// The table's root radius is kept unless r was typed.
					section = IBeam(d[0] / unitToMm, d[1] / unitToMm, d[2] / unitToMm, d[3] / unitToMm,
						double.IsNaN(r) ? d[4] / unitToMm : r, tol);
					break;
				}
				// The `when` guard must come before the unguarded I/H case, because the first
				// matching case wins.
				case "I" or "H" when dims.Length != 4:
					error = "Thép I / H cần 'cao x rộng cánh x bụng x cánh' (vd. I 200x100x5.6x8.5 r12).";
					return false;
				case "I" or "H":
					section = IBeam(dims[0], dims[1], dims[2], dims[3], double.IsNaN(r) ? 0 : r, tol);
					break;
				case "T" when dims.Length == 3:
					section = Tee(dims[0], dims[1], dims[2], dims[2], r, tol);
					break;
				case "T" when dims.Length == 4:
					section = Tee(dims[0], dims[1], dims[2], dims[3], r, tol);
					break;
				case "T":
					error = "Thép T cần 'rộng cánh x cao x t' hoặc 'rộng cánh x cao x bụng x cánh'.";
					return false;
				case "FLAT" or "FB":
					if (dims.Length != 2) { error = "Thép dẹt cần 'cao x dày'."; return false; }
					section = Flat(dims[0], dims[1], tol);
					break;
				// The regex leaves only RB and ROUND to reach here.
				default:
					if (dims.Length != 1) { error = "Thanh tròn đặc cần 'đường kính'."; return false; }
					section = Bar(dims[0], tol);
					break;
			}
		}
		catch (ArgumentException ex)
		{
			error = ex.Message;
			section = null;
			return false;
		}
		if (section == null)
		{
			error = $"Không dựng được tiết diện '{text}'.";
			return false;
		}
		section.Code = normalised;
		return true;
	}

	// -------------------------------------------------------------------------
	// Section builders
	// -------------------------------------------------------------------------

	/// <summary>Square/rectangular hollow section: outside rounded by r (nominal 2·t), wall t.</summary>
	public static ProfileSection Box(double w, double h, double t, double r, double tol)
	{
		// The wall must leave an inner ring of positive size. For example, 40x40x20 is rejected
		// because 2·20 ≥ 40.
		if (2 * t >= Math.Min(w, h))
			throw new ArgumentException("Hộp: thành quá dày so với kích thước.");
		double rOut = double.IsNaN(r) ? 2 * t : r;
		// The radius is capped just below half the smaller side so the fillets never meet. The
		// inner radius follows from it, outside minus t and at least 0, which keeps the wall
		// thickness even around the corner.
		rOut = Math.Min(rOut, 0.5 * Math.Min(w, h) - 1e-9);
		double rIn = Math.Max(rOut - t, 0);
		var s = new ProfileSection
		{
			Kind = Math.Abs(w - h) < 1e-12 ? ProfileKind.SHS : ProfileKind.RHS,
			Thickness = t,
			CornerRadius = rOut,
			Curves = [RoundedRect(w, h, rOut, tol), RoundedRect(w - 2 * t, h - 2 * t, rIn, tol)],
		};
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	/// <summary>Circular hollow section: outside diameter d, wall t.</summary>
	public static ProfileSection Tube(double d, double t, double tol)
	{
		if (2 * t >= d)
			throw new ArgumentException("Ống: thành quá dày so với đường kính.");
		var s = new ProfileSection
		{
			Kind = ProfileKind.CHS,
			Thickness = t,
			Curves =
			[
				new ArcCurve(new Circle(Point3d.Origin, d / 2)),
				new ArcCurve(new Circle(Point3d.Origin, d / 2 - t)),
			],
		};
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	/// <summary>Round solid bar: diameter d. A single closed circle, no hole ring.</summary>
	public static ProfileSection Bar(double d, double tol)
	{
		var s = new ProfileSection { Kind = ProfileKind.RoundBar, Curves = [new ArcCurve(new Circle(Point3d.Origin, d / 2))] };
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	/// <summary>Flat bar h × t as the profile: depth t, height h.</summary>
	public static ProfileSection Flat(double h, double t, double tol)
	{
		var s = new ProfileSection { Kind = ProfileKind.FlatBar, Thickness = t };
		s.Curves.Add(new Rectangle3d(Plane.WorldXY, new Interval(-t / 2, t / 2), new Interval(-h / 2, h / 2)).ToNurbsCurve());
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	/// <summary>Angle — legs a (Width, as in "L50x50") and b (Height), both t thick, root
	/// radius r (nominal t). Outline centred on its bounding box.</summary>
	public static ProfileSection Angle(double a, double b, double t, double r, double tol)
	{
		if (t >= Math.Min(a, b)) throw new ArgumentException("Thép góc: t phải nhỏ hơn cánh.");
		double rt = double.IsNaN(r) ? t : r;
		// The root fillet must fit in the leg beyond the wall, so it is less than the shorter leg
		// minus t.
		rt = Math.Min(rt, Math.Min(a, b) - t - 1e-9);
		var parts = new List<Curve>
		{
			new LineCurve(new Point3d(0, 0, 0), new Point3d(a, 0, 0)),
			new LineCurve(new Point3d(a, 0, 0), new Point3d(a, t, 0)),
			new LineCurve(new Point3d(a, t, 0), new Point3d(t + rt, t, 0)),
		};
		// At or below tol the arc is skipped and the next line starts at (t, t + rt). This meets
		// the previous end only when rt ≈ 0, so the joined corner stays sharp.
		if (rt > tol) parts.Add(new ArcCurve(new Arc(
			new Point3d(t + rt, t, 0),
			new Point3d(t + rt - rt * Math.Sqrt(0.5), t + rt - rt * Math.Sqrt(0.5), 0),
			new Point3d(t, t + rt, 0))));
		parts.Add(new LineCurve(new Point3d(t, t + rt, 0), new Point3d(t, b, 0)));
		parts.Add(new LineCurve(new Point3d(t, b, 0), new Point3d(0, b, 0)));
		parts.Add(new LineCurve(new Point3d(0, b, 0), new Point3d(0, 0, 0)));
		var s = new ProfileSection { Kind = ProfileKind.Angle, Thickness = t, CornerRadius = rt, Curves = { Join(parts, tol) } };
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	/// <summary>Channel — h (web, Height) × f (flanges, Width), both t thick, root radius r
	/// (nominal t). Outline centred on its bounding box.</summary>
	public static ProfileSection Channel(double h, double f, double t, double r, double tol)
	{
		if (2 * t >= h || t >= f) throw new ArgumentException("Thép chữ U: t quá lớn so với bụng/cánh.");
		double rt = double.IsNaN(r) ? t : r;
		// The fillet must fit both in the flange beyond the web (f − t) and in half the clear web
		// height, so the top and bottom fillets cannot overlap.
		rt = Math.Min(rt, Math.Min(f - t, h / 2 - t) - 1e-9);
		double s2 = Math.Sqrt(0.5);
		var parts = new List<Curve>
		{
			new LineCurve(new Point3d(0, 0, 0), new Point3d(f, 0, 0)),
			new LineCurve(new Point3d(f, 0, 0), new Point3d(f, t, 0)),
			new LineCurve(new Point3d(f, t, 0), new Point3d(t + rt, t, 0)),
		};
		if (rt > tol) parts.Add(new ArcCurve(new Arc(new Point3d(t + rt, t, 0), new Point3d(t + rt - rt * s2, t + rt - rt * s2, 0), new Point3d(t, t + rt, 0))));
		parts.Add(new LineCurve(new Point3d(t, t + rt, 0), new Point3d(t, h - t - rt, 0)));
		if (rt > tol) parts.Add(new ArcCurve(new Arc(new Point3d(t, h - t - rt, 0), new Point3d(t + rt - rt * s2, h - t - rt + rt * s2, 0), new Point3d(t + rt, h - t, 0))));
		parts.Add(new LineCurve(new Point3d(t + rt, h - t, 0), new Point3d(f, h - t, 0)));
		parts.Add(new LineCurve(new Point3d(f, h - t, 0), new Point3d(f, h, 0)));
		parts.Add(new LineCurve(new Point3d(f, h, 0), new Point3d(0, h, 0)));
		parts.Add(new LineCurve(new Point3d(0, h, 0), new Point3d(0, 0, 0)));
		var s = new ProfileSection { Kind = ProfileKind.Channel, Thickness = t, CornerRadius = rt, Curves = { Join(parts, tol) } };
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	private static void RootArc(List<Curve> parts, double r, double tol, double x0, double y0, double cx, double cy, double x1, double y1)
	{
		if (r <= tol) return;
		double s2 = Math.Sqrt(0.5);
		// The arc midpoint is the centre plus the sum of the two unit offsets scaled by √½. For
		// radius-r offsets (r,0) and (0,r), that gives a point at distance r on the 45° bisector.
		// This only holds when both end points are r from the centre and at a right angle to each
		// other.
		double mx = cx + ((x0 - cx) + (x1 - cx)) * s2;
		double my = cy + ((y0 - cy) + (y1 - cy)) * s2;
		parts.Add(new ArcCurve(new Arc(new Point3d(x0, y0, 0), new Point3d(mx, my, 0), new Point3d(x1, y1, 0))));
	}

	/// <summary>I‑beam — h (overall depth, Height) × bf (flange width, Width); flanges tf thick,
	/// web tw thick, web/flange roots radius r (nominal 0). Outline centred on the centroid.</summary>
	public static ProfileSection IBeam(double h, double bf, double tw, double tf, double r, double tol)
	{
		if (2 * tf >= h || tw >= bf) throw new ArgumentException("Thép I: cánh / bụng quá dày so với kích thước.");
		// Radius is clamped so each root arc fits in the clear space between the web face and the
		// flange tip, and between the flange and mid-depth. It never goes below 0, so a typed r
		// larger than the section can hold is shrunk rather than rejected.
		double rt = Math.Max(0, Math.Min(double.IsNaN(r) ? 0 : r, Math.Min((bf - tw) / 2, h / 2 - tf) - 1e-9));
		double w = tw / 2;
		double hb = bf / 2;
		var parts = new List<Curve>();
		void Ln(double x0, double y0, double x1, double y1) => parts.Add(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
		Ln(-hb, 0, hb, 0); Ln(hb, 0, hb, tf); Ln(hb, tf, w + rt, tf);
		RootArc(parts, rt, tol, w + rt, tf, w + rt, tf + rt, w, tf + rt);
		Ln(w, tf + rt, w, h - tf - rt);
		RootArc(parts, rt, tol, w, h - tf - rt, w + rt, h - tf - rt, w + rt, h - tf);
		Ln(w + rt, h - tf, hb, h - tf); Ln(hb, h - tf, hb, h);
		Ln(hb, h, -hb, h); Ln(-hb, h, -hb, h - tf);
		Ln(-hb, h - tf, -w - rt, h - tf);
		RootArc(parts, rt, tol, -w - rt, h - tf, -w - rt, h - tf - rt, -w, h - tf - rt);
		Ln(-w, h - tf - rt, -w, tf + rt);
		RootArc(parts, rt, tol, -w, tf + rt, -w - rt, tf + rt, -w - rt, tf);
		Ln(-w - rt, tf, -hb, tf); Ln(-hb, tf, -hb, 0);
		// Edges of length ≤ tol are dropped before joining. With rt = 0 the vertical web lines
		// still have length, but zero-length pieces would otherwise break JoinCurves and make Join
		// throw.
		var s = new ProfileSection { Kind = ProfileKind.IBeam, Thickness = tf, WebThickness = tw, CornerRadius = rt, Curves = { Join(parts.Where(p => p.GetLength() > tol).ToList(), tol) } };
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	/// <summary>T — stem tw thick and height h − tf (web x = ±tw/2, below the flange),
	/// flange tf thick at the top (Width), root radius r (nominal tw). Outline centred on its
	/// bounding box.</summary>
	public static ProfileSection Tee(double bf, double h, double tw, double tf, double r, double tol)
	{
		if (tf >= h || tw >= bf) throw new ArgumentException("Thép T: cánh / bụng quá dày so với kích thước.");
		// The default root radius is tw. It is capped by the flange overhang and by the stem
		// height below the flange.
		double rt = Math.Max(0, Math.Min(double.IsNaN(r) ? tw : r, Math.Min((bf - tw) / 2, h - tf) - 1e-9));
		double w = tw / 2;
		double hb = bf / 2;
		double yN = h - tf;
		var parts = new List<Curve>();
		void Ln(double x0, double y0, double x1, double y1) => parts.Add(new LineCurve(new Point3d(x0, y0, 0), new Point3d(x1, y1, 0)));
		Ln(-w, 0, w, 0); Ln(w, 0, w, yN - rt);
		RootArc(parts, rt, tol, w, yN - rt, w + rt, yN - rt, w + rt, yN);
		Ln(w + rt, yN, hb, yN); Ln(hb, yN, hb, h);
		Ln(hb, h, -hb, h); Ln(-hb, h, -hb, yN);
		Ln(-hb, yN, -w - rt, yN);
		RootArc(parts, rt, tol, -w - rt, yN, -w - rt, yN - rt, -w, yN - rt);
		Ln(-w, yN - rt, -w, 0);
		var s = new ProfileSection { Kind = ProfileKind.Tee, Thickness = tf, WebThickness = tw, CornerRadius = rt, Curves = { Join(parts.Where(p => p.GetLength() > tol).ToList(), tol) } };
		s.Recentre();
		s.ComputeArea(tol);
		return s;
	}

	/// <summary>A CUSTOM profile from drawn 2D curves, all on one plane: every CLOSED one becomes a
	/// loop — the LARGEST closed curve is the outline, every other one a hole ring — re‑planed onto
	/// Z = 0 and XY‑centred. <see cref="Thickness"/> is the nominal wall t a hinge panel can still use.
	/// Open curves are ignored.</summary>
	public static ProfileSection? FromCurves(IList<Curve> curves, double thickness, double tol, out string error)
	{
		error = "";
		var closed = curves
			.Where(c => c is not null && c.IsValid && c.IsClosed)
			.Select(c => c.DuplicateCurve())
			.ToList();
		if (closed.Count == 0)
		{
			error = "Tiết diện tuỳ ý cần curve KÍN.";
			return null;
		}
		// The first closed curve defines the plane. Every other curve is then checked against it.
		if (!closed[0].TryGetPlane(out var plane, Math.Max(tol, 1e-6)))
		{
			error = "Curve tiết diện phải phẳng.";
			return null;
		}
		// A plane parallel to world XY keeps the world axes, so the drawing isn't turned.
		if (Math.Abs(plane.ZAxis * Vector3d.ZAxis) > 1.0 - 1e-9)
			plane = new Plane(plane.Origin, Vector3d.XAxis, Vector3d.YAxis);
		var toXy = Transform.PlaneToPlane(plane, Plane.WorldXY);
		foreach (var c in closed)
		{
			// Each curve must be planar on its own, and its start point must lie within 10·tol of
			// the reference plane. Parallel but offset drawings are rejected.
			if (!c.IsPlanar(Math.Max(tol, 1e-6)) || Math.Abs(plane.DistanceTo(c.PointAtStart)) > 10 * tol)
			{
				error = "Mọi curve tiết diện phải nằm trên CÙNG một mặt phẳng.";
				return null;
			}
			c.Transform(toXy);
		}
		// Sorting by enclosed area makes the largest loop the outline. A curve that fails to form
		// a face scores 0 and sorts last as a hole.
		closed = closed.OrderByDescending(CurveArea).ToList();   // largest area first — the outline ring
		var s = new ProfileSection { Kind = ProfileKind.Custom, Thickness = thickness, Code = "tuỳ ý" };
		s.Curves.AddRange(closed);
		s.Recentre();
		s.ComputeArea(tol);
		// A hole outside the outline, or self-intersecting loops, can make the brep fail. This is
		// reported as "no area" and NaN fails the check too.
		if (!(s.Area > 0))
		{
			error = "Không dựng được mặt tiết diện từ curve (curve tự cắt / lỗ không nằm trong biên ngoài?).";
			return null;
		}
		return s;
	}

	// -------------------------------------------------------------------------
	// Helpers
	// -------------------------------------------------------------------------

	/// <summary>Closed outline of w × h with outside corners rounded by the radius r (r ≤ tol → sharp).</summary>
	private static Curve RoundedRect(double w, double h, double r, double tol)
	{
		var rect = new Rectangle3d(Plane.WorldXY, new Interval(-w / 2, w / 2), new Interval(-h / 2, h / 2));
		var nurbs = rect.ToNurbsCurve();
		if (r <= tol) return new PolylineCurve(rect.ToPolyline());
		// If filleting fails, the sharp rectangle is used instead of failing the whole section.
		return Curve.CreateFilletCornersCurve(nurbs, r, tol, 0.001) ?? nurbs;
	}

	/// <summary>Joins the outline pieces into one closed outline and checks the result closed.</summary>
	private static Curve Join(List<Curve> parts, double tol)
	{
		var joined = Curve.JoinCurves(parts, Math.Max(tol, 1e-6));
		// Exactly one closed curve must come out. A gap or stray piece gives several curves or an
		// open one, and is reported as an ArgumentException.
		if (joined.Length != 1 || !joined[0].IsClosed)
			throw new ArgumentException("Không khép được biên tiết diện.");
		return joined[0];
	}
}
