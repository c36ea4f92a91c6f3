/*
 * Nests closed planar 2D parts onto rectangular sheets by driving an external solver process, then
 * lays the resulting sheets out in a row on a target plane. Run validates the request, flattens
 * each part onto world XY, turns outlines and holes into millimetre polygons, and stores them in a
 * Job that every solver call shares. Remnant sheets are filled first, one call per physical sheet.
 * The remaining demand is then solved on each stock size, the best candidate is kept, and its last
 * sheet may be moved to a smaller size. Placements are turned into transforms and checked against
 * rotation rules, offcut strips are derived, and the summary fields and report are filled.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ObnoRix.Utils.Nesting
{
	/// <summary>
	/// Xếp phôi 2D qua lõi xếp phôi chạy NGOÀI process (<see cref="NestSolver.NestSolverClient"/>).
	///
	///   - Mọi đa giác gửi lõi đã đổi sang mm (nhân K = mm/đv); chừa mép và khoảng hở được bù thêm độ
	///     lệch dây cung.
	///   - Biên ngoài phải kín và phẳng; lỗ cũng phải là curve kín.
	///   - Phôi thừa được thử trước, mỗi tấm một lời gọi lõi; phần còn lại thử trên từng khổ tấm, chọn
	///     khổ tốt nhất (<c>Better</c>), rồi thử đưa tấm cuối sang khổ nhỏ hơn.
	///   - Các tấm được xếp thành một hàng ngang trên mặt phẳng đích; phía sau chi tiết xa nhất theo
	///     <c>RemnantAxis</c> là dải phôi thừa nếu đủ sâu.
	///   - Góc đặt trái ràng buộc xoay hoặc bố cục lõi tự kiểm KHÔNG ĐẠT ⇒ huỷ cả bố cục.
	/// </summary>
	public static class SheetNestEngine
	{
		/// <summary>
		/// One placed copy from the solver: Part indexes q.Parts, X and Y are in solver
		/// millimetres, and Angle is in degrees. After Split, InHoleOf is the index of the host
		/// placement within the same sheet.
		/// </summary>
		private sealed class Hit
		{
			public int Part;
			public double X, Y, Angle;
			public int? InHoleOf;
		}

		/// <summary>
		/// One output sheet: the stock it was cut from, whether it came from the remnant list, its
		/// display label, and the copies placed on it.
		/// </summary>
		private sealed class Sheet
		{
			public SheetStock Stock = new SheetStock();
			public bool Remnant;
			public string Label = "";
			public List<Hit> Hits = new List<Hit>();
		}

		/// <summary>
		/// State shared by every solver call in one Run: unit factor, chord allowance,
		/// cancellation, progress counters, the per-part flattening transforms, millimetre rings,
		/// net areas and a cache of rotated bounding boxes.
		/// </summary>
		private sealed class Job
		{
			public readonly SheetNestRequest Q;
			public readonly string Executable;
			public readonly double K, Chord;
			public readonly CancellationToken Cancel;
			public readonly Action<double> Progress;
			/// <summary>
			/// Done and Calls together drive the progress fraction. Done is also raised for
			/// candidates that are skipped without a call, so the bar still reaches the end.
			/// </summary>
			public int Done;                   // lời gọi lõi đã xong
			private readonly NestSolver.NestSolverClient _client;
			public double Seconds;             // tổng giây lõi
			public readonly List<Transform> Locals = new List<Transform>();      // phẳng hoá từng chi tiết về XY
			public readonly List<double> AreaMm2 = new List<double>();           // diện tích trừ lỗ (mm²)
			/// <summary>
			/// Keyed by (part index, angle in degrees). It holds the width and height in mm of the
			/// outer ring rotated about the local origin.
			/// </summary>
			private readonly Dictionary<(int, double), (double W, double H)> _extent =
				new Dictionary<(int, double), (double, double)>();
			public List<(List<Point2d> Outer, List<List<Point2d>> Holes)> Rings =
				new List<(List<Point2d>, List<List<Point2d>>)>();   // vòng LOCAL (mm) gửi lõi
			/// <summary>
			/// Estimate only. Run sets it to the remnant sheet count plus one main call, one per
			/// extra size, and one more if extra sizes exist, for example 3 remnants and 2 sizes
			/// give 3+1+2+1 = 7.
			/// </summary>
			public int Calls = 1;              // ước lượng số lời gọi lõi (cho thanh %)

			public Job(SheetNestRequest q, string executable, double k, double chord, CancellationToken cancel, Action<double> progress)
			{
				Q = q; Executable = executable; K = k; Chord = chord; Cancel = cancel; Progress = progress;
				// One client per Job, so every call in a Run uses the same executable and
				// arguments.
				_client = new NestSolver.NestSolverClient(executable, new[] { "-v" });
			}

			/// <summary>
			/// Copies any solver validation issues into the result as "Kind: Detail" lines. A null
			/// Issues list adds nothing.
			/// </summary>
			public void Absorb(SheetNestResult r, NestSolver.NestResponse resp)
			{
				foreach (var i in resp.Issues ?? new List<NestSolver.ValidationIssue>())
					r.Issues.Add(i.Kind + ": " + i.Detail);
			}

			/// <summary>
			/// Cheap pre-check that a part could fit on a width × height sheet (document units) at
			/// one of its allowed angles. It compares the rotated bounding box against the inner
			/// area left after margin plus chord on both sides and one kerf. Example with K=1,
			/// margin 10, chord 0.05 and kerf 2: a 1000-wide sheet leaves 1000 − 20.1 − 2 = 977.9
			/// mm. The 1e-9 tolerates exact-size boxes.
			/// </summary>
			public bool Fits(int part, double width, double height)
			{
				double wm = width * K - 2 * (Q.Margin * K + Chord) - Q.Kerf * K + 1e-9;
				double hm = height * K - 2 * (Q.Margin * K + Chord) - Q.Kerf * K + 1e-9;
				if (wm <= 0 || hm <= 0) return false;                      // không vừa dù tròn
				// A per-part rotation spec overrides the request-wide one whenever it is
				// non-blank.
				foreach (double a in Angles(string.IsNullOrWhiteSpace(Q.Parts[part].Rotation) ? Q.Rotation : Q.Parts[part].Rotation))
				{
					var (wT, hT) = Extent(part, a);
					if (wT <= wm && hT <= hm) return true;
				}
				return false;
			}

			/// <summary>
			/// Rotates every outer-ring point by the angle and takes the min/max on each axis. The
			/// result is memoised because Fits is called for the same part and angle across many
			/// sheet sizes.
			/// </summary>
			private (double, double) Extent(int part, double angle)
			{
				if (_extent.TryGetValue((part, angle), out var v)) return v;
				double c = Math.Cos(angle * Math.PI / 180), s = Math.Sin(angle * Math.PI / 180);
				double x1 = double.MaxValue, x2 = double.MinValue, y1 = double.MaxValue, y2 = double.MinValue;
				foreach (var p in Rings[part].Outer)
				{
					double tx = c * p.X - s * p.Y, ty = s * p.X + c * p.Y;
					x1 = Math.Min(x1, tx); x2 = Math.Max(x2, tx); y1 = Math.Min(y1, ty); y2 = Math.Max(y2, ty);
				}
				return _extent[(part, angle)] = (x2 - x1, y2 - y1);
			}

			// Các góc thử khi ước khung bao: '90' → 0/90, 'none' → {0}, 'free' → 0..179, 'step:S' → k·S, còn lại danh sách góc.
			private static IEnumerable<double> Angles(string spec)
			{
				// A null spec counts as "90"; an empty or whitespace spec counts as no rotation.
				string s = (spec ?? "90").Trim().ToLowerInvariant();
				if (s == "none" || s.Length == 0) return new[] { 0.0 };
				if (s == "90") return new[] { 0.0, 90.0 };
				if (s == "free") return Enumerable.Range(0, 180).Select(a => (double)a);
				// Example: "step:50" gives ceil(360/50) = 8 angles: 0, 50, …, 350. A step that
				// does not parse or is not positive falls through to the list parsing below.
				if (s.StartsWith("step:") && double.TryParse(s.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out double st) && st > 0)
					return Enumerable.Range(0, (int)Math.Ceiling(360 / st)).Select(n => (n * st) % 360);
				var outs = new List<double>();
				foreach (string p in s.Split(','))
					if (double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double a)) outs.Add(a);
				// If nothing parses, only 0° is tried.
				return outs.Count > 0 ? (IEnumerable<double>)outs : new[] { 0.0 };
			}

			/// <summary>
			/// Builds one solver request for the listed (part, count) items on a width × height
			/// sheet, runs it synchronously, and returns the response. It returns null with error
			/// and kind set when the solver reports a failure or cannot start. Cancellation throws
			/// instead of returning.
			/// </summary>
			public NestSolver.NestResponse Solve(List<(int Part, int Count)> items, double width, double height, out string error, out string kind)
			{
				Cancel.ThrowIfCancellationRequested();
				error = kind = "";
				// All lengths are converted to mm. The margin grows by one chord deviation, and
				// spacing grows by two because both neighbours' polygons may deviate from their
				// true curves. A RemnantAxis other than "x" is sent as "y".
				var req = new NestSolver.NestRequest
				{
					Sheet = new NestSolver.SheetRequest { Width = width * K, Height = height * K, Margin = Q.Margin * K + Chord },
					Kerf = Q.Kerf * K,
					Spacing = Q.Spacing * K + 2.0 * Chord,
					Rotation = Q.Rotation, Mode = Q.Mode,
					HoleNesting = Q.HoleNesting, RemnantAxis = Q.RemnantAxis == "x" ? "x" : "y",
					CacheDir = Q.CacheDir
				};
				// A time budget is sent only when it is finite and positive. Otherwise the
				// solver's own default applies.
				if (double.IsFinite(Q.TimeBudgetSeconds) && Q.TimeBudgetSeconds > 0) req.TimeBudget = Q.TimeBudgetSeconds;
				foreach (var (k, c) in items)
				{
					var p = Q.Parts[k];
					req.Parts.Add(new NestSolver.PartRequest
					{
						Id = k.ToString(CultureInfo.InvariantCulture), Quantity = Math.Max(1, c),
						Outline = ToRing(Rings[k].Outer),
						Holes = Rings[k].Holes.Count == 0 ? null : Rings[k].Holes.Select(ToRing).ToList(),
						Rotation = string.IsNullOrWhiteSpace(p.Rotation) ? null : p.Rotation
					});
				}
				try
				{
					// Thời hạn mỗi lời gọi lõi: ≥ 600 s, tăng theo bình phương số mục gửi đi.
					TimeSpan tmo = TimeSpan.FromSeconds(Math.Max(600, 120 + 0.2 * items.Count * items.Count));
					// done is captured before the call so that progress inside the callback is
					// relative to calls finished earlier.
					int stage = 0, done = Done;
					var resp = _client.RunAsync(req, tmo, Cancel, line =>
					{
						if (Progress == null || line == null) return;
						// Log lines containing certain keywords raise stage to 1, 2 or 3, and
						// stage never drops. Each stage adds a quarter call. Example: done=2,
						// stage=2, Calls=5 gives (2 + 0.5) / 5 = 0.5.
						if (line.Contains("NFP")) stage = Math.Max(stage, 1);
						else if (line.Contains("search") || line.Contains("restart") || line.Contains("decoder")) stage = Math.Max(stage, 2);
						else if (line.Contains("sparrow") || line.Contains("tail")) stage = Math.Max(stage, 3);
						Progress(Math.Min(1.0, (done + 0.25 * stage) / Math.Max(1, Calls)));
					}).GetAwaiter().GetResult();
					Seconds += resp.Seconds;
					return resp;
				}
				catch (NestSolver.NestSolverException ex)
				{
					// kind is what callers test: "part_too_large" and "bad_sheet" let them skip a
					// candidate, while other kinds end the run.
					kind = ex.Kind ?? "";
					error = "Lõi xếp phôi dừng (" + ex.Kind + "): " + ex.Message;
					return null;
				}
				catch (Win32Exception ex)
				{
					// Raised when the process itself cannot be launched, so the run reports a
					// start failure rather than a solver error.
					kind = "cannot_start";
					error = "Không chạy được lõi '" + Executable + "': " + ex.Message;
					return null;
				}
				finally { Done++; }
			}
		}

		/// <summary>
		/// Entry point. It always returns a result, never throws for expected failures, and sets
		/// Error and Report via Fail when it stops early. U converts document units to mm and is
		/// also the Job's K factor.
		/// </summary>
		public static SheetNestResult Run(SheetNestRequest q, string executable, CancellationToken cancel = default, Action<double> progress = null)
		{
			var r = new SheetNestResult { Solver = executable };
			var ci = CultureInfo.CurrentCulture;
			double U = q.UnitToMm;
			if (!(U > 0)) return Fail(r, "Đơn vị tài liệu không hợp lệ.");
			if (q.Parts.Count == 0) return Fail(r, "Chưa có chi tiết.");
			if (!(q.SheetWidth > 0) || !(q.SheetHeight > 0)) return Fail(r, "Khổ tấm phải > 0.");
			if (!(q.Margin >= 0) || !(q.Kerf >= 0) || !(q.Spacing >= 0)) return Fail(r, "Chừa mép, khe cắt, khoảng hở phải ≥ 0.");
			// Extra stock sizes and remnants are checked together, and a null entry fails the
			// whole run.
			foreach (var s in q.Remnants.Concat(q.Sizes)) if (s == null || !(s.Width > 0) || !(s.Height > 0)) return Fail(r, "Khổ phôi thừa / khổ tấm khác phải > 0.");

			// The chord deviation is floored at 1e-4 mm so the margin and spacing allowances are
			// never zero.
			var job = new Job(q, executable, U, Math.Max(q.ChordMm, 1e-4), cancel, progress);

			for (int k = 0; k < q.Parts.Count; k++)
			{
				var p = q.Parts[k];
				string pn = Name(q, k);
				if (p.Outer == null || !p.Outer.IsClosed) return Fail(r, "Chi tiết " + pn + ": biên ngoài phải là curve KÍN.");
				// Flatness is tested at ten times the model tolerance, with the tolerance floored
				// at 1e-6.
				if (!p.Outer.TryGetPlane(out Plane plane, Math.Max(q.Tolerance, 1e-6) * 10)) return Fail(r, "Chi tiết " + pn + ": biên ngoài không phẳng.");
				// Mặt nghiêng: dùng chính mặt phẳng của biên (pháp tuyến z<0 → đảo trục); mặt song song XY: giữ hướng XY, chỉ hạ z.
				Transform to;
				// Taken when the outline's plane is not parallel to world XY, meaning the absolute
				// dot product of the normals is not 1.
				if (!(Math.Abs(Math.Abs(plane.ZAxis * Vector3d.ZAxis) - 1) < 1e-9))
				{
					Plane flat = plane;
					// Swapping the X and Y axes reverses the normal, so a downward-facing outline
					// is not mirrored when laid flat.
					if (plane.ZAxis * Vector3d.ZAxis < 0) flat = new Plane(plane.Origin, plane.YAxis, plane.XAxis);
					to = Transform.PlaneToPlane(flat, Plane.WorldXY);      // z_local = 0
				}
				else
				{
					// For planes parallel to XY the outline keeps its XY position and orientation
					// and is only moved to z = 0. A downward normal is not flipped in this branch.
					Plane src = new Plane(new Point3d(0, 0, plane.Origin.Z), Vector3d.XAxis, Vector3d.YAxis);
					to = Transform.PlaneToPlane(src, Plane.WorldXY);
				}
				// Locals[k] is reused later to place the actual part geometry. It must stay
				// index-aligned with q.Parts, as must Rings and AreaMm2.
				job.Locals.Add(to);

				var outer = Polygonize(p.Outer, to, U, job.Chord);
				if (outer == null) return Fail(r, "Chi tiết " + pn + ": không đa giác hoá được biên ngoài.");
				var holes = new List<List<Point2d>>();
				foreach (var h in p.Holes)
				{
					if (h == null || !h.IsClosed) return Fail(r, "Chi tiết " + pn + ": lỗ phải là curve kín.");
					var hl = Polygonize(h, to, U, job.Chord);
					if (hl == null) return Fail(r, "Chi tiết " + pn + ": không đa giác hoá được lỗ.");
					holes.Add(hl);
				}
				// Rings are stored in local mm coordinates. Placement X/Y and angles from the
				// solver refer to these same coordinates.
				r.Rings.Add((outer, holes));
				// AreaMm2 = diện tích biên ngoài trừ các lỗ.
				job.AreaMm2.Add(Math.Max(0, Math.Abs(Shoelace(outer)) - holes.Sum(h => Math.Abs(Shoelace(h)))));
			}
			// Job and result share one list, so Fits, Extent and Solve read the rings gathered
			// above.
			job.Rings = r.Rings;
			// Total number of physical remnant sheets; negative counts add nothing.
			int retry = q.Remnants.Sum(s => Math.Max(0, s.Count));
			job.Calls = retry + 1 + q.Sizes.Count + (q.Sizes.Count > 0 ? 1 : 0);

			// Quantities below 1 are treated as 1, matching Solve and Report.
			var remaining = q.Parts.Select(p => Math.Max(1, p.Quantity)).ToArray();
			// True when the run needs only the main stock call. The solver's own utilization
			// figures are then reported as they are.
			bool noDemandYet = retry == 0 && q.Sizes.Count == 0;
			var sheets = new List<Sheet>();
			NestSolver.NestResponse wholeResp = null;

			try
			{
				// Phôi thừa: mỗi tấm phôi thừa một lời gọi lõi.
				int rn = 0;
				foreach (var stock in q.Remnants)
				{
					for (int i = 0; i < stock.Count; i++)
					{
						rn++;
						// Unlabelled remnants are numbered in order across all remnant entries.
						string stockName = stock.Label.Length > 0 ? stock.Label : "Phôi thừa " + rn;
						string dim = Dims(stock, ci);
						// Once every part is satisfied, the leftover remnant sheets are only noted
						// and no solver call is made.
						if (remaining.Sum() == 0) { r.Notes.Add(stockName + " (" + dim + "): không dùng — đã đủ chi tiết."); continue; }

						// Inner area in mm² after the margin plus chord on each side. It is used
						// only to cap how many copies are offered to this sheet.
						double usable = (stock.Width * U - 2 * (q.Margin * U + job.Chord)) * (stock.Height * U - 2 * (q.Margin * U + job.Chord));
						var items = new List<(int, int)>();
						for (int k = 0; k < q.Parts.Count; k++)
						{
							if (remaining[k] <= 0 || !job.Fits(k, stock.Width, stock.Height)) continue;
							// Offers at most as many copies as would fill the area by net part
							// area, but at least one. Example: usable 500000 mm², part 120000 mm²
							// and 6 still needed gives min(6, 4) = 4.
							items.Add((k, Math.Min(remaining[k], Math.Max(1, (int)Math.Floor(usable / Math.Max(job.AreaMm2[k], 1e-9))))));
						}
						if (items.Count == 0) { job.Done++; r.Notes.Add(stockName + " (" + dim + "): không chi tiết nào lọt."); continue; }

						var resp = job.Solve(items, stock.Width, stock.Height, out string err2, out string kind2);
						if (resp == null)
						{
							// Lõi từ chối (chi tiết lớn hơn khổ / khổ không hợp lệ) — renvabex rồi bỏ qua;
							// lỗi khác thì dừng hẳn.
							if (kind2 == "part_too_large" || kind2 == "bad_sheet") { r.Notes.Add(stockName + " (" + dim + "): " + err2); continue; }
							return Fail(r, err2);
						}
						if (!resp.Valid) return Invalid(r, resp);
						// A remnant exists once, so only the first response sheet is used. Copies
						// the solver put on further sheets stay in remaining for later stock.
						var split = Split(resp, stock, remnant: true, stockName);
						if (split.Count == 0 || split[0].Hits.Count == 0) { r.Notes.Add(stockName + " (" + dim + "): lõi không đặt được chi tiết nào."); continue; }
						var sheet = split[0];
						sheets.Add(sheet);
						foreach (var h in sheet.Hits) remaining[h.Part]--;
						job.Absorb(r, resp);
						// The fill percentage is the net part area over the full remnant area in
						// mm², margins included.
						r.Notes.Add(string.Format(ci, "{0} ({1}): {2} bản · lấp {3:0.#} %", stockName, dim, sheet.Hits.Count,
							100 * sheet.Hits.Sum(h => job.AreaMm2[h.Part]) / (stock.Width * stock.Height * U * U)));
					}
				}

				if (remaining.Sum() > 0)
				{
					// The main sheet is always the first candidate. Extra sizes are added unless
					// they match an existing candidate within a relative 1e-9 in both width and
					// height.
					var stocks = new List<SheetStock> { new SheetStock(q.SheetWidth, q.SheetHeight, 1, "") };
					foreach (var s in q.Sizes) if (!stocks.Any(o => Math.Abs(o.Width - s.Width) <= 1e-9 * o.Width && Math.Abs(o.Height - s.Height) <= 1e-9 * o.Height)) stocks.Add(s);

					// Every part still short is sent with its full remaining count, and the same
					// list is used for every candidate size.
					var items = Enumerable.Range(0, q.Parts.Count).Where(i => remaining[i] > 0)
						.Select(i => (Part: i, Count: remaining[i])).ToList();
					(SheetStock S, NestSolver.NestResponse R, List<(int, int)> I)? best = null;
					string bestError = "", bestKind = "";

					foreach (var s in stocks)
					{
						var missing = items.Where(it => !job.Fits(it.Part, s.Width, s.Height)).ToList();
						// Sizes that cannot take every remaining part are skipped without a call
						// only when there are alternatives. With a single size, the solver still
						// runs and reports which parts cannot be placed.
						if (missing.Count > 0 && stocks.Count > 1)
						{
							job.Done++;
							r.Notes.Add("Khổ " + Dims(s, ci) + ": không lọt " + string.Join(", ", missing.Select(it => Name(q, it.Part)).Take(5)) + " — bỏ qua.");
							continue;
						}
						// bestError and bestKind keep the last failure message for the fallback
						// and final error text.
						var resp = job.Solve(items, s.Width, s.Height, out bestError, out bestKind);
						if (resp == null)
						{
							if (bestKind == "part_too_large" || bestKind == "bad_sheet") { r.Notes.Add("Khổ " + Dims(s, ci) + ": " + bestError); continue; }
							return Fail(r, bestError);
						}
						if (!resp.Valid)
						{
							// Đừng đổ lỗi "không khổ nào"/"dừng hẳn" khi lõi tự kiểm KHÔNG ĐẠT nhưng vẫn
							// còn khổ khác để thử — bố cục hỏng = bỏ ứng viên, không phải lõi chết.
							if (stocks.Count == 1) return Invalid(r, resp);
							r.Notes.Add("Khổ " + Dims(s, ci) + ": lõi tự kiểm KHÔNG ĐẠT — bỏ.");
							continue;
						}
						r.Notes.Add(string.Format(ci, "Khổ {0}: {1} tấm (quy đổi {2:0.###}) · lấp {3:0.#} %{4}", Dims(s, ci),
							resp.Sheets, resp.SheetEquivalents, 100 * resp.Utilization, resp.Complete ? "" : " · THIẾU chi tiết"));
						// Keeps the candidate that wins under Better. Ties go to the size tried
						// first, so the main sheet wins an exact tie.
						if (best == null || Better(resp, s, best.Value.R, best.Value.S)) best = (s, resp, items);
					}

					if (best == null)
					{
						// Không khổ nào cho kết quả: thử khổ lớn nhất chỉ với các chi tiết lọt khổ đó.
						var big = stocks.OrderByDescending(s => s.Width * s.Height).First();
						var fitting = items.Where(it => job.Fits(it.Part, big.Width, big.Height)).ToList();
						if (fitting.Count > 0)
						{
							NestSolver.NestResponse resp = job.Solve(fitting, big.Width, big.Height, out bestError, out bestKind);
							// Here only "part_too_large" is tolerated. A "bad_sheet" or other
							// failure ends the run.
							if (resp == null && bestKind != "part_too_large") return Fail(r, bestError);
							if (resp != null && !resp.Valid) return Invalid(r, resp);
							if (resp != null) best = (big, resp, fitting);
						}
						// With no fallback result but some remnant sheets already filled, the run
						// continues and reports the rest as unplaced.
						if (best == null && sheets.Count == 0)
							return Fail(r, "Không chi tiết nào lọt khổ tấm: " + (bestError.Length > 0 ? bestError : "kiểm lại khổ / chừa mép."));
					}

					if (best != null)
					{
						var (stock, resp, _) = best.Value;
						var split = Split(resp, stock, remnant: false, "");
						job.Absorb(r, resp);
						// Used only when this is the sole demand stage; otherwise utilization is
						// computed locally after layout.
						if (noDemandYet) wholeResp = resp;          // chỉ một lời gọi lõi: dùng số liệu của lõi
						if (stocks.Count > 1 && split.Count > 0)    // thử đưa tấm cuối sang khổ nhỏ hơn
						{
							// Parts and copy counts on the last sheet, re-sent as one job to each
							// smaller size.
							var hitIdx = split[split.Count - 1].Hits.GroupBy(h => h.Part).Select(g => (Part: g.Key, Count: g.Count())).ToList();
							double area = stock.Width * stock.Height;
							// Smaller sizes are tried from the smallest up, and the first one that
							// takes the whole last sheet is kept.
							foreach (var s in stocks.Where(s => s.Width * s.Height < area * (1 - 1e-9)).OrderBy(s => s.Width * s.Height))
							{
								if (!hitIdx.All(it => job.Fits(it.Part, s.Width, s.Height))) continue;
								var r2 = job.Solve(hitIdx, s.Width, s.Height, out string e2, out string k2);
								if (r2 == null)
								{
									if (k2 == "part_too_large" || k2 == "bad_sheet") continue;
									return Fail(r, e2);
								}
								// Accepted only if the solver places every copy on exactly one
								// sheet of the smaller size. Otherwise the larger last sheet is
								// kept.
								if (r2.Valid && r2.Complete && r2.Sheets == 1)
								{
									split[split.Count - 1] = Split(r2, s, false, "")[0];
									job.Absorb(r, r2);
									r.Notes.Add(string.Format(ci, "Tấm cuối → khổ {0} (thay {1}, bớt {2:0.###} m² tấm).", Dims(s, ci), Dims(stock, ci),
										(area - s.Width * s.Height) * U * U * 1e-6));
									break;
								}
							}
						}
						sheets.AddRange(split);
						// remaining drops by one per placed copy, so parts the solver left out
						// stay positive and become Unplaced.
						foreach (var sh in split) foreach (var h in sh.Hits) remaining[h.Part]--;
					}
				}
			}
			catch (OperationCanceledException) { return Fail(r, "Đã huỷ."); }
			catch (InvalidOperationException ex) { return Fail(r, ex.Message); }

			r.Seconds = job.Seconds;

			// ---- Xếp sheet thành băng ngang ----------------------------------------
			double gap = double.IsFinite(q.SheetGap) && q.SheetGap >= 0 ? q.SheetGap : 0.1 * sheets.Select(s => s.Stock.Width).DefaultIfEmpty(q.SheetWidth).Max();
			var worldTo = Transform.PlaneToPlane(Plane.WorldXY, q.Target);
			double tX = 0;

			for (int si = 0; si < sheets.Count; si++)
			{
				var sheet = sheets[si];
				double tw = sheet.Stock.Width, th = sheet.Stock.Height;
				// Sheets advance along local X by tX, and the sheet plane is then mapped onto the
				// target plane.
				var local = new Plane(new Point3d(tX, 0, 0), Vector3d.XAxis, Vector3d.YAxis);
				local.Transform(worldTo);
				var frame = new Rectangle3d(local, tw, th);
				var item = new SheetNestSheet { Width = tw, Height = th, Remnant = sheet.Remnant,
					Label = sheet.Label.Length > 0 ? sheet.Label : Dims(sheet.Stock, ci), Frame = frame };

				// Number of placements from earlier sheets, used to turn per-sheet InHoleOf
				// indices into indices in r.Placements.
				int offset = r.Placements.Count;
				double maxU = 0;        // mép xa nhất (mm) của các chi tiết theo RemnantAxis
				bool byX = q.RemnantAxis == "x";
				foreach (var h in sheet.Hits)
				{
					string spec = q.Parts[h.Part].Rotation;
					// The check uses the part's own rotation spec only, and a blank spec allows
					// any angle. Any violation discards the whole layout.
					if (!AngleAllowed(spec, h.Angle))
						return Fail(r, string.Format(ci, "Lõi đặt '{0}' ở góc {1:0.##}° trái ràng buộc xoay '{2}' — lõi quá cũ? Không dùng bố cục này.", q.Parts[h.Part].Id, h.Angle, spec));
					// Applied right to left: flatten the part to XY, rotate about the local origin
					// like the solver's rings, translate by the solver position converted from mm
					// plus the sheet offset, then map onto the target plane.
					var tr = worldTo
						* Transform.Translation(tX + h.X / U, h.Y / U, 0)
						* Transform.Rotation(h.Angle * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin)
						* job.Locals[h.Part];
					r.Placements.Add(new SheetNestPlacement { Part = h.Part, Sheet = si, AngleDeg = h.Angle, X = h.X, Y = h.Y, Xform = tr, InHoleOf = h.InHoleOf == null ? (int?)null : offset + h.InHoleOf });
					double c = Math.Cos(h.Angle * Math.PI / 180), s = Math.Sin(h.Angle * Math.PI / 180);
					foreach (var p in r.Rings[h.Part].Outer)   // mép của BẢN ĐẶT
					{
						// The same rotation as Extent, plus the placement offset, gives each
						// placed outer vertex in sheet mm. The furthest coordinate along the
						// remnant axis becomes maxU.
						double bx = h.X + c * p.X - s * p.Y, by = h.Y + s * p.X + c * p.Y;
						maxU = Math.Max(maxU, byX ? bx : by);
					}
					// The net area is converted back from mm² to document units².
					item.PartArea += job.AreaMm2[h.Part] / (U * U);
				}

				// Dải phôi thừa phía sau mép xa nhất (cộng khe cắt) theo RemnantAxis, nếu đủ sâu.
				double extent = (byX ? tw : th) * U;
				// Example on the Y axis with U=1: sheet height 1500, maxU 1200 and kerf 3 give cut
				// = 1203 and a 297 mm strip, which is kept when MinOffcutMm ≤ 297.
				double cut = maxU + q.Kerf * U;
				// Empty sheets get no offcut even when the whole sheet would be deep enough.
				if (sheet.Hits.Count > 0 && extent - cut >= q.MinOffcutMm)
				{
					item.HasOffcut = true;
					// The strip spans the full sheet across the other axis and starts at cut,
					// converted back to document units.
					item.Offcut = byX
						? new Rectangle3d(local, new Interval(cut / U, tw), new Interval(0, th))
						: new Rectangle3d(local, new Interval(0, tw), new Interval(cut / U, th));
					r.Offcuts.Add(item.Offcut);
				}
				r.SheetList.Add(item);
				r.Sheets.Add(frame);
				// The next sheet starts after this sheet's width plus the gap.
				tX += tw + gap;
			}

			// Chi tiết chưa xếp đủ số lượng
			for (int k = 0; k < q.Parts.Count; k++)
				if (remaining[k] > 0) r.Unplaced.Add(Name(q, k) + ": thiếu " + remaining[k] + " bản");

			r.SheetCount = sheets.Count;
			r.Complete = r.Unplaced.Count == 0;
			r.StockArea = r.SheetList.Sum(s => s.Width * s.Height);
			r.PartArea = r.SheetList.Sum(s => s.PartArea);
			// Only the single-call case takes the solver's utilization and sheet-equivalent
			// figures. Complete additionally requires nothing unplaced.
			if (noDemandYet && wholeResp != null)       // lấy độ lấp / quy đổi từ lõi
			{
				r.Utilization = wholeResp.Utilization;
				r.SheetEquivalents = wholeResp.SheetEquivalents;
				r.Complete = wholeResp.Complete && r.Unplaced.Count == 0;
			}
			else
			{
				// Tự tính: độ lấp = diện tích chi tiết / diện tích tấm; quy đổi trừ dải phôi thừa.
				r.Utilization = r.StockArea > 0 ? r.PartArea / r.StockArea : 0;
				// Offcut strips are subtracted so reusable material does not count as consumed.
				// The remainder is expressed in units of the main sheet's area.
				double scrap = r.SheetList.Where(s => s.HasOffcut).Sum(s => s.Offcut.Area);
				r.SheetEquivalents = (r.StockArea - scrap) / (q.SheetWidth * q.SheetHeight);
			}
			// Valid is set only after the layout passed every rotation check and no early Fail
			// occurred.
			r.Valid = true;
			r.Report = Report(r, q, ci);
			return r;
		}

		// Ứng viên tốt hơn: đủ chi tiết trước, rồi ít diện tích tấm (số tấm × khổ), rồi ít diện tích quy đổi.
		private static bool Better(NestSolver.NestResponse a, SheetStock sa, NestSolver.NestResponse b, SheetStock sb)
		{
			// A complete layout always beats an incomplete one, whatever its material use.
			if (a.Complete != b.Complete) return a.Complete;
			// Total stock area, sheets × width × height. Example: 3 sheets of 1000×2000 (6e6) beat
			// 2 of 1500×3000 (9e6).
			double da = (double)a.Sheets * sa.Width * sa.Height, db = (double)b.Sheets * sb.Width * sb.Height;
			// Areas within a relative 1e-9 are treated as equal, and the tie is broken by sheet
			// equivalents scaled by the sheet area.
			if (Math.Abs(da - db) > 1e-9 * Math.Max(da, db)) return da < db;
			return (double)a.SheetEquivalents * sa.Width * sa.Height
				< (double)b.SheetEquivalents * sb.Width * sb.Height;
		}

		/// <summary>
		/// Unnamed parts are shown by their one-based position, for example "#3".
		/// </summary>
		private static string Name(SheetNestRequest q, int i) => q.Parts[i].Id.Length > 0 ? q.Parts[i].Id : "#" + (i + 1);
		private static string Dims(SheetStock s, CultureInfo ci) => string.Format(ci, "{0:0.##}×{1:0.##}", s.Width, s.Height);

		/// <summary>
		/// Signed polygon area (shoelace formula), with the ring treated as implicitly closed.
		/// Example: the unit square listed counter-clockwise gives +1. Callers take the absolute
		/// value, so orientation does not matter.
		/// </summary>
		private static double Shoelace(List<Point2d> ring)
		{
			double sum = 0; int j = ring.Count - 1;
			for (int i = 0; i < ring.Count; i++) { sum += ring[j].X * ring[i].Y - ring[i].X * ring[j].Y; j = i; }
			return sum / 2;
		}

		// Chia kết quả lõi theo tấm; InHoleOf đổi từ chỉ số toàn cục sang chỉ số trong tấm.
		private static List<Sheet> Split(NestSolver.NestResponse resp, SheetStock stock, bool remnant, string label)
		{
			var sheets = new List<Sheet>();
			// One Sheet per solver sheet, all sharing the same stock; sheets left without
			// placements are kept.
			for (int i = 0; i < resp.Sheets; i++) sheets.Add(new Sheet { Stock = stock, Remnant = remnant, Label = label });
			var offset = new Dictionary<int, (int Sheet, int Index)>();           // chỉ số bản trong tấm
			var placed = resp.Placements ?? new List<NestSolver.PlacementResult>();
			for (int i = 0; i < placed.Count; i++)
			{
				var p = placed[i];
				if (p.Sheet < 0 || p.Sheet >= sheets.Count)
					throw new InvalidOperationException("Lõi trả tấm " + p.Sheet + " ngoài " + resp.Sheets + " tấm.");
				if (!int.TryParse(p.Part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int part))
					throw new InvalidOperationException("Lõi trả về chi tiết '" + p.Part + "' không có trong yêu cầu.");
				// Maps each global placement index to its sheet and its position on that sheet,
				// for remapping InHoleOf below.
				offset[i] = (p.Sheet, sheets[p.Sheet].Hits.Count);
				sheets[p.Sheet].Hits.Add(new Hit { Part = part, X = p.X, Y = p.Y, Angle = p.Angle, InHoleOf = p.InHoleOf });
			}
			foreach (var sh in sheets)
				foreach (var h in sh.Hits) h.InHoleOf = h.InHoleOf is int i2 && offset.TryGetValue(i2, out var o) ? o.Index : (int?)null;
			return sheets;
		}

		private static SheetNestResult Invalid(SheetNestResult r, NestSolver.NestResponse response)
		{
			foreach (var i in response.Issues ?? new List<NestSolver.ValidationIssue>()) r.Issues.Add(i.Kind + ": " + i.Detail);
			// The message includes at most the first three collected issues.
			return Fail(r, "Lõi tự kiểm bố cục KHÔNG ĐẠT (chồng nhau / ra ngoài tấm / sai số lượng) — không đưa bố cục này ra máy cắt. " + string.Join("; ", r.Issues.Take(3)));
		}

		private static string Report(SheetNestResult r, SheetNestRequest q, CultureInfo ci)
		{
			var sb = new StringBuilder();
			// Counts total requested copies with quantities below 1 counted as 1, as in Run.
			int copies = q.Parts.Sum(p => Math.Max(1, p.Quantity));
			// Groups sheets by remnant flag and exact size, for example "2 × 3000 × 1500 + 1 ×
			// phôi thừa 1200 × 800".
			string sizes = string.Join(" + ", r.SheetList.GroupBy(s => (s.Remnant, s.Width, s.Height))
				.Select(g => string.Format(ci, "{0} × {1}{2:0.##} × {3:0.##}", g.Count(), g.Key.Remnant ? "phôi thừa " : "", g.Key.Width, g.Key.Height)));
			sb.AppendLine(string.Format(ci, "{0} loại / {1} bản → {2} tấm ({3}) · quy đổi {4:0.###} tấm {5:0.##} × {6:0.##} · độ lấp {7:0.#} % · {8:0.#} s · chế độ {9}",
				q.Parts.Count, copies, r.SheetCount, sizes, r.SheetEquivalents, q.SheetWidth, q.SheetHeight, 100 * r.Utilization, r.Seconds, q.Mode));
			sb.AppendLine(string.Format(ci, "Chừa mép {0:0.###} · khe cắt {1:0.###} · khoảng hở {2:0.###} · xoay {3} · xếp vào lỗ {4} · dây cung ≤ {5:0.###} mm (đã bù vào khe)",
				q.Margin, q.Kerf, q.Spacing, q.Rotation, q.HoleNesting ? "có" : "không", q.ChordMm));
			sb.AppendLine(@"Lõi tự kiểm bố cục trên hình học chính xác: " + (r.Valid ? "ĐẠT" : "KHÔNG ĐẠT") + (r.Complete ? " · đủ số lượng" : " · THIẾU chi tiết"));
			if (r.Offcuts.Count > 0)
				sb.AppendLine(string.Format(ci, "Phôi thừa dùng lại (dải dồn theo {0}, sâu ≥ {1:0.#} mm): {2} dải, tổng {3:0.####} (đơn vị²) — nối Offcuts vào Remnants lần sau",
					q.RemnantAxis == "x" ? "X" : "Y", q.MinOffcutMm, r.Offcuts.Count, r.Offcuts.Sum(o => o.Area)));
			// Per-sheet and per-size notes are listed only when remnants or extra sizes were
			// requested.
			if (q.Remnants.Count > 0 || q.Sizes.Count > 0) foreach (var n in r.Notes) sb.AppendLine("· " + n);
			int holed = r.Placements.Count(p => p.InHoleOf != null);
			if (holed > 0) sb.AppendLine(holed + " bản nằm trong lỗ của chi tiết khác");
			foreach (var u in r.Unplaced) sb.AppendLine("! " + u);
			sb.AppendLine(@"Lõi: " + r.Solver);
			return sb.ToString().TrimEnd();
		}

		private static SheetNestResult Fail(SheetNestResult r, string error)
		{
			// Placements are cleared so a failed run never exposes a partial layout; other lists
			// keep what was gathered.
			r.Error = error; r.Placements.Clear();
			r.Report = @"KHÔNG XẾP ĐƯỢC: " + error;
			return r;
		}

		// ---- Khớp ràng buộc xoay ---------------------------------------------

		/// <summary>Có được đặt ở <paramref name="angle"/> độ dưới <paramref name="spec"/> không.</summary>
		public static bool AngleAllowed(string spec, double angle)
		{
			if (string.IsNullOrWhiteSpace(spec)) return true;
			// Normalises any angle into [0, 360); for example −90 becomes 270.
			double a = ((angle % 360) + 360) % 360;
			// True when the shortest signed difference to x, folded into [−180, 180), is within
			// 1e-6°. For example, 359.9999999 is near 0.
			bool Near(double x) => Math.Abs((((a - x) % 360) + 540) % 360 - 180) < 1e-6;
			string t = spec.Trim().ToLowerInvariant();
			if (t == "none") return Near(0);
			if (t == "free") return true;
			if (t.StartsWith("step:"))
			{
				// A step that does not parse or is not positive accepts every angle, unlike
				// Angles, which falls back to the list parsing.
				if (!double.TryParse(t.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out double s) || !(s > 0)) return true;
				double q = a / s;
				// Accepted when the angle is a whole multiple of the step within 1e-6°. Near(360)
				// also accepts angles just under a full turn when the step does not divide 360.
				return Math.Abs(q - Math.Round(q)) * s < 1e-6 || Near(360);
			}
			if (t == "90") return Near(0) || Near(90) || Near(180) || Near(270);
			// Any other spec is a comma-separated angle list. Tokens that do not parse are
			// ignored, and if nothing matches, the angle is rejected.
			foreach (string p in t.Split(','))
				if (double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && Near(v)) return true;
			return false;
		}

		// ---- Đa giác hoá & đổi đơn vị ---------------------------------------

		private static List<Point2d> Polygonize(Curve c, Transform toLocal, double k, double chordMm)
		{
			// The caller's curve is duplicated so that flattening does not move the input
			// geometry.
			var work = c.DuplicateCurve();
			work.Transform(toLocal);
			Polyline poly = null;
			if (work.TryGetPolyline(out Polyline p)) poly = p;
			else
			{
				// Chia curve thành polyline với sai lệch dây cung ≤ chordMm (đổi về đơn vị tài liệu).
				var nc = work.ToPolyline(0, 0, 0, 0, 0, chordMm / k, 0, 0, true);
				// The chord limit is converted from mm to document units by dividing by k.
				if (nc != null && nc.TryGetPolyline(out Polyline p2)) poly = p2;
			}
			// A closed polyline repeats its first point, so fewer than 4 points cannot form a
			// triangle.
			if (poly == null || poly.Count < 4) return null;
			var pts = poly.Select(t => new Point2d(t.X * k, t.Y * k)).ToList();
			// The closing duplicate is dropped because rings are sent without a repeated end
			// point.
			if (pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
			var clean = new List<Point2d>();
			foreach (var t in pts)
				if (clean.Count == 0 || clean[clean.Count - 1].DistanceTo(t) > 1e-6) clean.Add(t);
			return clean.Count >= 3 ? clean : null;
		}

		private static NestSolver.Ring ToRing(List<Point2d> pts)
			=> new NestSolver.Ring(pts.Select(p => new[] { p.X, p.Y }));
	}
}
