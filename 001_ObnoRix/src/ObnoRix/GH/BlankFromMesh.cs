using System;

using System.Collections.Generic;


using System.Linq;

using System.Text;



using ObnoRix.Helps;

using ObnoRix.Utils;

using Grasshopper;

using Grasshopper.Kernel;

using Grasshopper.Kernel.Data;

using Grasshopper.Kernel.Types;

using Rhino;

using Rhino.Geometry;

using ToolCore;

using ToolCore.Blank;

using ToolCore.RhinoAdapters;

using ToolCore.SheetMetal;



using BlankResult = ToolCore.Blank.BlankResult;

using FormingPropertiesRow = ToolCore.SheetMetal.FormingPropertiesRow;



namespace ObnoRix.GH

{
	/// <summary>

	/// "Blank From Mesh" — trải phôi chi tiết dập bằng one-step inverse FEM.

	///

	/// Cần K, n, FLC và r để không phải đoán,

	/// rồi giải bài toán biến dạng lớn để ra biên phôi,

	/// bản đồ biến dạng và vùng nứt/nhăn theo FLC.

	///

	/// Inputs chính

	///   0. Shape         hình dạng cuối cần tạo (mesh hoặc Brep)

	///   1. Element size  h, mong muốn (mm)

	///   2. Min radius    R, bán kính cong nhỏ nhất (mm)

	///   3. Thickness     t₀ (mm)

	///   4. K             hệ số bền (MPa)

	///   5. n             số mũ hoá bền

	///   6. r values      r₀, r₄₅, r₉₀ — một số thì lấy làm dị hướng đều

	///   7. FLC           điểm (ε₂, ε₁, 0), biến dạng thật

	///

	/// Outputs chính

	///   Blank          biên phôi trải phẳng (đường cong)

	///   Strain Map     lưới phẳng đã tô màu theo loại vùng

	///   Thinning       mỏng thành từng phần tử, theo tỉ lệ

	///   Blank Area     diện tích phôi, mm²

	///   Report         kết luận, cảnh báo độ tin cậy

	/// </summary>

	public class BlankFromMesh : ObnoRix.Helps.LicensedGHComponent

	{

		public BlankFromMesh()

			: this("Blank From Mesh Advanced", "Blank+",

				"Bản chuyên gia: cho phép chỉnh toàn bộ lưới, vật liệu và FLC.\n" +

				"Dùng Blank From Mesh (Auto) nếu chỉ muốn đưa hình vào và chạy.") { }



		protected BlankFromMesh(string name, string nickname, string prefix)

			: base(name, nickname,

				prefix + "\n" +

				"Trải phôi chi tiết dập từ lưới, bằng one-step inverse FEM (Batoz–Guo).\n" +

				"Cho ra biên phôi, bản đồ biến dạng và đối chiếu giới hạn tạo hình.\n" +

				"Lõi dùng chung với ITool (SolidWorks) và JaldaTec (Rhino).",

				"ObnoRix", "Fabrication") { }



		/// <summary>Inputs của bản Advanced.</summary>

		protected override void RegisterInputParams(GH_InputParamManager pManager)

		{

			pManager.AddGeometryParameter("Shape", "S", "Hình dạng CUỐI của chi tiết: lưới, Brep hoặc mặt.\n" +

				"Brep và mặt được chia lưới theo Element size / Min radius bên dưới, KHÔNG theo thiết lập hiển thị của tài liệu.", GH_ParamAccess.item);

			pManager.AddNumberParameter("Element size", "h", "Cỡ cạnh phần tử mong muốn (mm).", GH_ParamAccess.item, 3.0);

			pManager.AddNumberParameter("Min radius", "R", "Bán kính cong NHỎ NHẤT của chi tiết (mm) — góc lượn gắt nhất.\n" +

				"Quyết định sai lệch dây cung δ = h²/(8R).", GH_ParamAccess.item, 5.0);

			pManager.AddNumberParameter("Thickness", "t", "Bề dày phôi ban đầu t₀ (mm).", GH_ParamAccess.item, 1.0);

			pManager.AddNumberParameter("K", "K", "Hệ số bền K (MPa) trong σ̄ = K(ε₀+ε̄)ⁿ.", GH_ParamAccess.item, 550.0);

			pManager.AddNumberParameter("n", "n", "Số mũ hoá bền n. Thép tấm thường 0.15–0.25.", GH_ParamAccess.item, 0.22);

			pManager.AddNumberParameter("r values", "r",

				"Hệ số Lankford r₀, r₄₅, r₉₀ (ba số). Một số thì coi là dị hướng đều.", GH_ParamAccess.list);

			pManager.AddPointParameter("FLC", "FLC",

				"Đường giới hạn tạo hình: mỗi điểm là (ε₂, ε₁, 0), biến dạng thật.\n" +

				"Bỏ trống thì vẫn ra biên phôi nhưng KHÔNG kết luận được dập nổi hay không.", GH_ParamAccess.list);

			pManager.AddVectorParameter("Direction", "D",

				"Hướng dập = chiều CHÀY ĐI. Bỏ trống thì đoán trục dập từ pháp tuyến trung bình (chỉ dùng cho lời giải đầu).\n" +

				"Bắt buộc khi Sheet face = Punch/Die: khi ấy CHIỀU của vectơ quyết định vật liệu nằm phía nào của Shape.", GH_ParamAccess.item);

			pManager.AddNumberParameter("Mesh min", "h-min",

				"Cỡ cạnh nhỏ nhất của lưới đẳng hướng (mm). 0 = Auto = Element size / 10.\n" +

				"Giảm để bắt góc cong cực nhỏ; tăng thì chạy nhanh hơn nhưng giảm độ chính xác.", GH_ParamAccess.item, 0.0);



			// Map curves and Flat curves take indices 10 and 11, so everything registered after
			// them is read by index in SolveLicensedInstance. Reordering here means changing every
			// DA.GetData index there too.
			RegisterMappingInputs(pManager);

			pManager.AddTextParameter("Hardening", "HL",

				"Đường hoá bền σ̄(ε̄): Swift (mặc định, dùng K và n ở trên) · Hockett-Sherby · Voce · Table.\n" +

				"Nhôm, thép DP/TRIP bão hoà: Swift ngoại suy thừa ứng suất ở biến dạng lớn — dùng luật bão hoà hoặc bảng đo.",

				GH_ParamAccess.item, "Swift");

			pManager.AddNumberParameter("Hardening data", "HD",

				"Tham số của luật hoá bền (MPa cho ứng suất):\n" +

				"• Hockett-Sherby: σs, σi, a, p  →  σ̄ = σs − (σs−σi)·exp(−a·ε̄ᵖ)\n" +

				"• Voce: σ₀, Q, b  →  σ̄ = σ₀ + Q(1 − exp(−b·ε̄))\n" +

				"• Table: ε̄₀, σ̄₀, ε̄₁, σ̄₁, … từng cặp từ thử kéo; ε̄₀ = 0, σ̄ không giảm. Quá điểm cuối là ngoại suy thẳng.\n" +

				"Swift thì bỏ trống.", GH_ParamAccess.list);

			pManager.AddTextParameter("FLC estimate", "FE",

				"Khi KHÔNG nhập FLC đo: (trống) = không ước lượng — vùng tạo hình để 'Chưa rõ' (mặc định).\n" +

				"Keeler-steel = ước lượng Keeler–Brazier: FLC₀ = (23,3 + 14,13·t)·n/0,21 %, trái mỏng đều, phải dốc 0,6.\n" +

				"CHỈ cho thép carbon thấp / thép dập sâu, t ≤ 3,175 mm; không dùng cho nhôm, inox, AHSS có austenit dư.\n" +

				"Mọi kết luận mang nhãn ƯỚC LƯỢNG; có FLC đo thì FLC đo luôn thắng.",

				GH_ParamAccess.item, "");

			pManager.AddBooleanParameter("Bending", "Bd",

				"Tích phân công dẻo QUA BỀ DÀY (24 lớp, dày dần về thớ trung hoà) thay vì chỉ lớp giữa.\n" +

				"Bật khi t/R đáng kể: vùng uốn mỏng thêm và phôi nhỏ lại cỡ (t/R)². Chạy lâu hơn (giải màng trước, rồi giải lại có uốn).\n" +

				"Chi tiết khai triển được giữ nguyên nghiệm màng; độ cong lấy từ mặt thật nếu Shape là Brep/mặt.",

				GH_ParamAccess.item, false);

			pManager.AddVectorParameter("Rolling dir", "RD",

				"Hướng cán của cuộn TRÊN CHI TIẾT (vectơ), đo trên hình chiếu theo hướng dập.\n" +

				"Nhập thì dùng Hill'48 DỊ HƯỚNG PHẲNG với ba số r₀, r₄₅, r₉₀ (phôi bù tai, xoay theo cuộn); để trống = r̄ như cũ.\n" +

				"K, n phải lấy từ mẫu kéo dọc hướng cán (0°). Output Rolling Dir cho hướng cán trên phôi để cắt từ cuộn.",

				GH_ParamAccess.item);

			// Sheet face is index 17 and is read through ReadSheetFace(DA, 17, ...). Holder force,
			// Friction and Drawbead follow it at 18, 19 and 20.
			RegisterSheetFaceInput(pManager);
			pManager.AddNumberParameter("Holder force", "FBH",
				"Lực ép tấm chặn phôi F_BH (kN). 0 = không chặn (mặc định).\n" +
				"Lõi quy đổi q = 2·μ·F_BH / L_mép + Drawbead (N/mm) trên mép khuôn = biên ngoài chi tiết, đặt lực CẢN vật liệu chảy vào: tăng lực chặn thì phôi nhỏ lại, thành mỏng thêm. Là điều kiện công nghệ do người dùng khai — report in lại q đã dùng.",
				GH_ParamAccess.item, 0.0);
			pManager.AddNumberParameter("Friction", "mu",
				"Hệ số ma sát μ giữa phôi và cối/tấm chặn (thép bôi trơn ≈ 0,1). Chỉ dùng khi Holder force > 0.",
				GH_ParamAccess.item, 0.1);
			pManager.AddNumberParameter("Drawbead", "DB",
				"Lực cản gân kéo (N/mm dọc mép khuôn). 0 = không có gân (mặc định).",
				GH_ParamAccess.item, 0.0);

			// Inputs 1 through 20 are optional; only Shape (index 0) is required. Adding an input
			// means registering it before this line and raising the bound, or it will stay
			// required.
			for (int i = 1; i <= 20; i++) pManager[i].Optional = true;

		}

		/// <summary>

		/// Input chọn mặt đưa vào (Sheet face).

		/// Tách mặt ngoài/trong từ khối kín mà để Middle thì phôi sai cỡ t/(2R).

		/// </summary>

		protected static void RegisterSheetFaceInput(GH_InputParamManager pManager)

		{

			pManager.AddTextParameter(

				"Sheet face", "SF",

				"Shape là mặt NÀO của tấm (one-step giải trên LỚP GIỮA):\n" +

				"Middle (mặc định) = mặt giữa tấm · Punch = mặt phía CHÀY · Die = mặt phía CỐI.\n" +

				"Tách mặt ngoài/trong từ khối CAD mà để Middle thì phôi sai cỡ t/(2R) — cốc R30, t = 1: ±1,6 % đường kính.\n" +

				"Punch/Die BẮT BUỘC có Direction = chiều CHÀY ĐI (chày tì vào phía lõm của chi tiết).",

				GH_ParamAccess.item, "Middle");

		}



		/// <summary>Đọc input Sheet face; tên lạ thì báo lỗi và trả false.</summary>

		protected bool ReadSheetFace(IGH_DataAccess DA, int index, out StampingFace face)
		{
			// This default only holds if GetData leaves raw unchanged when the input is empty. An
			// unknown name is reported as an error instead of falling back to Middle.
			string raw = "Middle";
			DA.GetData(index, ref raw);
			if (ReferenceSurface.TryParse(raw, out face)) return true;
			AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
				$"Sheet face '{raw}' không hợp lệ — dùng Middle, Punch hoặc Die.");
			return false;
		}

		/// <summary>
		/// Input Map curves / Flat curves — mang một curve qua lại giữa
		/// chi tiết 3D và phôi phẳng, để biết trước/sau khi dập thì lỗ đột vào đâu.
		/// Input optional: không vẽ curve vẫn chạy bình thường.
		/// </summary>
		protected static void RegisterMappingInputs(GH_InputParamManager pManager)
		{
			pManager.AddCurveParameter(
				"Map curves", "C",
				"Curve nằm TRÊN chi tiết (lỗ, đường cắt mép, vạch dấu) — mang sang phôi phẳng.\n" +
				"Trả lời: lỗ/đường cắt này phải đột/cắt ở đâu trên phôi TRƯỚC khi dập (hole / trim line development).",
				GH_ParamAccess.list);
			pManager.AddCurveParameter(
				"Flat curves", "F",
				"Curve vẽ trên PHÔI PHẲNG (cùng hệ toạ độ với output Blank) — mang lên chi tiết đã dập.\n" +
				"Trả lời: lỗ đột trên phôi sẽ nằm đâu, méo thế nào sau khi dập.",
				GH_ParamAccess.list);
		}



		/// <summary>

		/// Outputs.

		/// Blank là đường cong để nối tiếp; thêm Blank Surface cho ai cần

		/// mặt (để trim/extend, nối vào mô hình CAD, hoặc xuất DXF).

		/// </summary>
		protected override void RegisterOutputParams(GH_OutputParamManager pManager)
		{
			pManager.AddCurveParameter("Blank", "B", "Biên phôi phẳng (vòng ngoài và các lỗ), dạng đường thẳng + cung.", GH_ParamAccess.list);
			pManager.AddMeshParameter("Strain Map", "S", "Lưới phẳng tô màu theo vùng: xanh an toàn · vàng sát giới hạn · đỏ nứt · tím nhăn · xám chưa đủ dữ liệu.", GH_ParamAccess.item);
			pManager.AddNumberParameter("Thinning", "Th", "Mỏng thành theo tỉ lệ, từng phần tử (0.18 = mỏng 18%).", GH_ParamAccess.list);
			pManager.AddNumberParameter("Max Thinning", "MaxTh", "Mỏng thành lớn nhất.", GH_ParamAccess.item);
			pManager.AddNumberParameter("Blank Area", "A", "Diện tích phôi (mm²).", GH_ParamAccess.item);
			pManager.AddTextParameter("Report", "R", "Kết luận, thống kê theo vùng và cảnh báo.", GH_ParamAccess.item);
			pManager.AddBrepParameter("Blank Surface", "BS", "MẶT phôi phẳng đã khoét lỗ — dựng từ đường thẳng + cung, không phải lưới.", GH_ParamAccess.item);

			//Ánh xạ curve chi tiết ↔ phôi; mỗi curve đi vào NHÁNH RIÊNG nên dùng DataTree.
			pManager.AddCurveParameter("Mapped Curves", "MC", "Map curves đã mang sang phôi phẳng — mỗi curve vào một nhánh (đứt thành nhiều đoạn nếu curve rời khỏi chi tiết).", GH_ParamAccess.tree);
			pManager.AddCurveParameter("Formed Curves", "FC", "Flat curves đã mang lên chi tiết — mỗi curve vào một nhánh.", GH_ParamAccess.tree);

			//Biến dạng ở hai mặt của tấm, từng phần tử.
			pManager.AddNumberParameter("Surface ε1 +n", "E+", "Biến dạng chính lớn ở MẶT phía pháp tuyến của hình đưa vào (lớp giữa + uốn t/2·κ), từng phần tử.\nChỗ lượn gắt (R/t nhỏ) thớ ngoài giãn thêm ~t/(2R): lớp giữa an toàn chưa chắc mặt ngoài an toàn.", GH_ParamAccess.list);
			pManager.AddNumberParameter("Surface ε1 −n", "E-", "Biến dạng chính lớn ở MẶT đối diện pháp tuyến, từng phần tử.", GH_ParamAccess.list);
			pManager.AddLineParameter("Rolling Dir", "RL", "Hướng cán trên PHÔI (đoạn thẳng qua tâm phôi, dài nửa bề rộng phôi) khi có input Rolling dir và r₀, r₄₅, r₉₀ khác nhau — đặt phôi lên cuộn theo đường này.", GH_ParamAccess.item);
			//Lớp giữa đã dùng: cho soi chéo Shape và biết Sheet face có dời đúng phía hay không.
			pManager.AddMeshParameter("Mid Surface", "MS", "LỚP GIỮA tấm mà bộ giải đã dùng khi Sheet face = Punch/Die (mặt đưa vào dời t/2) — xem để chắc đã dời đúng phía. Trống khi Sheet face = Middle.", GH_ParamAccess.item);
		}

		/// <summary>Đọc inputs của bản Advanced, kiểm rồi giao cho <see cref="SolveCore"/>.</summary>
		protected override void SolveLicensedInstance(IGH_DataAccess DA)
		{
			IGH_GeometricGoo shapeGoo = null;
			double element = 3.0;
			double minRadius = 5.0;
			double thickness = 1.0;
			double k = 550.0;
			double n = 0.22;
			var rValues = new List<double>();
			var flcPoints = new List<Point3d>();
			var direction = Vector3d.Unset;
			double minimumElement = 0.0;   // 0 = Auto = Element size / 10
			var curves = new List<Curve>();    // Map curves — tuỳ chọn
			var flatCurves = new List<Curve>();    // Flat curves
			var hardeningRaw = "Swift";
			var hardeningData = new List<double>();
			var flcEstimateRaw = "";   //Ước lượng FLC khi không nhập FLC đo (vd "Keeler-steel")

			//Shape là bắt buộc — thiếu thì không có gì để giải.
			if (!DA.GetData(0, ref shapeGoo) || shapeGoo == null)
				return;

			DA.GetData(1, ref element);
			DA.GetData(2, ref minRadius);
			DA.GetData(3, ref thickness);
			DA.GetData(4, ref k);
			DA.GetData(5, ref n);
			DA.GetDataList(6, rValues);
			DA.GetDataList(7, flcPoints);
			DA.GetData(8, ref direction);
			DA.GetData(9, ref minimumElement);
			DA.GetDataList(10, curves);
			DA.GetDataList(11, flatCurves);
			DA.GetData(12, ref hardeningRaw);
			DA.GetDataList(13, hardeningData);
			DA.GetData(14, ref flcEstimateRaw);

			//Luật hoá bền: input lạ thì báo lỗi — im lặng dùng Swift là trả lời sai câu hỏi.
			HardeningLaw hardening = null;
			// Only a name that normalizes to "swift" keeps hardening null, which leaves the solver
			// on K and n. Any other name must parse together with Hardening data, or the run
			// stops.
			if (HardeningLaw.Normalize(hardeningRaw) != "swift")
			{
				var parsed = HardeningLaw.TryParse(hardeningRaw, hardeningData, out var parseError);
				if (parsed == null)
				{
					AddRuntimeMessage(GH_RuntimeMessageLevel.Error, parseError);
					return;
				}
				hardening = parsed;
				AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
					$"Hoá bền theo {hardening.Summary()} — K và n chỉ còn dùng để kiểm đầu vào.");
			}
			else if (hardeningData.Count > 0)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					"Hardening = Swift dùng K và n ở trên — Hardening data bị bỏ qua.");

			//Ước lượng FLC: input lạ thì báo lỗi — im lặng coi như có giới hạn thì sai.
			FlcEstimate flcEstimate = FlcEstimate.None;
			// An empty string is the default input and is passed to TryParse like any other value.
			// Only a string it rejects stops the run; anything it accepts sets flcEstimate, which
			// stays None when no estimate is wanted.
			if (!KeelerBrazier.TryParse(flcEstimateRaw, out flcEstimate, out var flcEstimateError))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, flcEstimateError);
				return;
			}

			bool bendingInEnergy = false;
			DA.GetData(15, ref bendingInEnergy);

			//Hướng cán chỉ có nghĩa khi có đủ ba số r.
			var rollingInput = Vector3d.Unset;
			DA.GetData(16, ref rollingInput);
			ToolCore.Blank.V3? rollingDirection = null;
			// A zero-length or unset vector leaves rollingDirection null, so no planar anisotropy
			// is asked for. With fewer than three r values the direction is still passed on, and
			// the user only gets a warning.
			if (rollingInput.IsValid && rollingInput.Length > 1e-12)
			{
				rollingDirection = new ToolCore.Blank.V3(rollingInput.X, rollingInput.Y, rollingInput.Z);
				if (rValues.Count < 3)
					AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
						$"Rolling dir cần ba số r₀, r₄₅, r₉₀ — với {rValues.Count} số r thì vật liệu không có dị hướng phẳng, hướng cán không đổi phôi.");
			}

			if (!ReadSheetFace(DA, 17, out StampingFace sheetFace))
				return;

			double holderForceKn = 0.0;
			double friction = 0.1;
			double drawbeadNPerMm = 0.0;
			DA.GetData(18, ref holderForceKn);
			DA.GetData(19, ref friction);
			DA.GetData(20, ref drawbeadNPerMm);
			// The negated comparisons also reject NaN, because NaN >= 0 is false. Friction is held
			// to [0, 1].
			if (!(holderForceKn >= 0) || double.IsInfinity(holderForceKn)
				|| !(drawbeadNPerMm >= 0) || double.IsInfinity(drawbeadNPerMm)
				|| !(friction >= 0) || friction > 1.0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Holder force, Drawbead phải hữu hạn không âm; Friction trong [0; 1].");
				return;
			}

			// Holder force is entered in kN, but the core takes N. For example, 20 kN is passed as
			// holderForceN = 20000.
			SolveCore(DA, shapeGoo, element, minRadius, minimumElement, thickness, k, n, rValues, flcPoints, direction,
				curves, flatCurves, hardening, flcEstimate, bendingInEnergy, rollingDirection, sheetFace,
				holderForceN: 1000.0 * holderForceKn, friction: friction, drawbeadNPerMm: drawbeadNPerMm);
		}

		/// <summary>Giải trong vòng theo dõi Esc — huỷ giữa chừng thì chỉ báo đã huỷ, không có kết quả.</summary>
		protected void SolveCore(
			IGH_DataAccess DA,
			IGH_GeometricGoo shape, double element, double minRadius, double minimumElement,
			double thickness, double k, double n,
			List<double> rValues, List<Point3d> flcPoints, Vector3d direction,
			List<Curve> mapCurves = null, List<Curve> flatCurves = null,
			HardeningLaw hardening = null, FlcEstimate flcEstimate = FlcEstimate.None,
			bool bendingInEnergy = false, ToolCore.Blank.V3? rollingDirection = null,
			StampingFace sheetFace = StampingFace.Middle,
			double holderForceN = 0.0, double friction = 0.0, double drawbeadNPerMm = 0.0)
		{
			try
			{
				// EscapeWatch turns an Esc press into an OperationCanceledException from inside
				// the solve. That exception is caught here, so no outputs are set for a cancelled
				// run.
				using (new ObnoRix.Utils.EscapeWatch())
					SolveCoreInner(DA,
						shape, element, minRadius, minimumElement, thickness, k, n,
						rValues, flcPoints, direction,
						mapCurves, flatCurves, hardening, flcEstimate,
						bendingInEnergy, rollingDirection, sheetFace,
						holderForceN, friction, drawbeadNPerMm);

			}
			catch (OperationCanceledException)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả.");
				Message = "đã huỷ";
			}
		}

		private void SolveCoreInner(
			IGH_DataAccess DA,
			IGH_GeometricGoo shape, double element, double minRadius, double minimumElement,
			double thickness, double k, double n,
			List<double> rValues, List<Point3d> flcPoints, Vector3d direction,
			List<Curve> mapCurves, List<Curve> flatCurves,
			HardeningLaw hardening, FlcEstimate flcEstimate,
			bool bendingInEnergy, ToolCore.Blank.V3? rollingDirection,
			StampingFace sheetFace,
			double holderForceN, double friction, double drawbeadNPerMm)
		{
			// Clears the status text left by the previous run, such as "đã huỷ" or "KHÔNG hội tụ",
			// before this run sets a new one.
			Message = null;

			//Punch/Die cần chiều dập để biết dời t/2 về phía nào — không đoán phía chày từ hình.
			if (sheetFace != StampingFace.Middle && (!direction.IsValid || direction.Length <= 1e-9))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
					$"Sheet face = {sheetFace} cần Direction = chiều CHÀY ĐI (ví dụ cốc miệng hướng +Z, chày từ trên xuống: Direction = −Z). Không đoán phía chày từ hình.");
				return;
			}

			// Negated comparisons so that NaN fails the positive check as well as zero and
			// negative values.
			if (!(thickness > 0) || double.IsInfinity(thickness))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bề dày phôi phải dương.");
				return;
			}
			if (!(k > 0) || !(n > 0) || double.IsInfinity(k) || double.IsInfinity(n))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "K và n phải dương.");
				return;
			}
			if (!(element > 0) || !(minRadius > 0) || double.IsInfinity(element) || double.IsInfinity(minRadius))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Element size và Min radius đều phải dương.");
				return;
			}
			// Zero means Auto. Any other value must lie in (0, Element size]. NaN fails !(>= 0)
			// and is rejected here.
			if (!(minimumElement >= 0) || minimumElement > element)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh min phải bằng 0 (Auto) hoặc nằm trong khoảng (0, Element size].");
				return;
			}
			// Auto example: with Element size 3 mm, the minimum edge becomes 0.3 mm.
			double minimumSize = minimumElement > 0 ? minimumElement : element / 10.0;
			// The chord tolerance comes from Min radius and Element size. The input help gives δ =
			// h²/(8R); with the defaults h = 3 and R = 5 that is 0.225 mm.
			var policy = MeshPolicy.Graded(
				MeshSizing.ChordToleranceFor(minRadius, element),
				element,
				minElementMm: minimumSize);
			if (minimumElement > element / 10.0 + 1e-12)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
					"Mesh min lớn hơn mức Auto: FEM sẽ nhẹ hơn nhưng có thể bỏ sót vùng cong gắt.");

			var document = RhinoDoc.ActiveDoc;
			//Đơn vị tài liệu Rhino — Shape được đổi sang mm trước khi giải, phôi/mặt/lưới đổi ngược về đơn vị tài liệu.
			double toMm = document != null
				? RhinoMath.UnitScale(document.ModelUnitSystem, UnitSystem.Millimeters)
				: 1.0;
			// With no active document, or a unit scale that is not a positive finite number, the
			// shape is treated as already in mm.
			if (!(toMm > 0) || double.IsNaN(toMm) || double.IsInfinity(toMm))
				toMm = 1.0;
			bool scaled = Math.Abs(toMm - 1.0) > 1e-12;
			if (scaled)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
					$"Tài liệu đơn vị {document?.GetUnitSystemName(true, false, false, true) ?? "?"}: hình được đổi sang mm để giải " +
					$"(h, R, t vẫn nhập bằng mm), biên/mặt/lưới trả lại theo đơn vị tài liệu. " +
					$"Blank Area vẫn là mm².");

			// Shape is scaled to mm before meshing. Element size, Min radius and Thickness are
			// already in mm, so they are not scaled.
			var conv = ToCore(shape, policy, toMm);
			if (!conv.Ok)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, conv.Failure);
				return;
			}
			if (conv.DegenerateDropped > 0)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
					$"Đã bỏ {conv.DegenerateDropped} mặt suy biến sau khi hàn.");

			//r có đúng một số (dị hướng đều) hoặc đúng ba số r0, r45, r90. Hai số là đầu vào thiếu, không tự suy luận.
			if (rValues.Count == 2)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
					"r values cần ĐÚNG một số (dị hướng đều) hoặc ba số r₀, r₄₅, r₉₀ — đang có 2 số.");
				return;
			}
			if (rValues.Count > 3)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"r values có {rValues.Count} số — chỉ dùng ba số đầu làm r₀, r₄₅, r₉₀.");

			var material = BuildMaterial(k, n, rValues, flcPoints);
			if (!material.IsSolvable)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
					"Hệ số Lankford phải dương. Nhập ba số r₀, r₄₅, r₉₀ hoặc một số duy nhất.");
				return;
			}

			// Meshes the raw converted mesh with the same policy and the feature curves. The exact
			// surface is used for snapping.
			var prepared = ToolCore.Blank.MeshPipeline.Prepare(conv.Mesh, policy, null, conv.FeatureCurves, conv.ExactSurface);
			if (!prepared.Ok || prepared.Mesh == null)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, prepared.Failure);
				return;
			}
			if (!prepared.GoodForSolver)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không giải vì lưới sau khi sửa vẫn không đủ chất lượng: {prepared.Quality.Verdict}");
				return;
			}

			//Tuỳ chọn bộ giải: vật liệu, hoá bền, FLC ước lượng, hướng cán, mặt tấm, chặn phôi.
			var options = new BlankJobOptions
			{
				ThicknessMm = thickness,
				Hardening = hardening,
				FlcEstimate = flcEstimate,
				RollingDirection = rollingDirection,
				SheetFace = sheetFace,
				HolderForceN = holderForceN,
				HolderFriction = holderForceN > 0 ? friction : 0.0,
				DrawbeadNPerMm = drawbeadNPerMm,
			};
			options.BendingInEnergy = bendingInEnergy;

			//Shape là Brep/mặt thì pháp tuyến góc lấy từ mặt thật.
			Brep surfaceBrep = ScaledBrep(shape, toMm);
			if (surfaceBrep != null)
			{
				// Search radius for matching mesh corners to the surface: the larger of the max
				// edge and ten chord tolerances. SurfaceStrains uses the same formula.
				double search = Math.Max(policy.MaximumEdgeMm, 10.0 * policy.ChordToleranceMm);
				options.CornerNormals = mesh => ObnoRix.Utils.SurfaceFlattenPipeline.CornerNormals(surfaceBrep, mesh, search);
			}
			if (direction.IsValid && direction.Length > 1e-9)
				options.FormingDirection = new ToolCore.Blank.V3(direction.X, direction.Y, direction.Z);

			ToolCore.Blank.BlankResult blank;
			try
			{
				blank = BlankJob.Run(prepared.Mesh, material, options);
			}
			catch (Exception ex) when (!(ex is OperationCanceledException))
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Lỗi khi giải: {ex.Message}");
				return;
			}

			//Newton chưa hội tụ: giải trên lưới thô rồi chuyển nghiệm sang lưới đích.
			if (MeshContinuation.Needed(blank))
			{
				var continuation = MeshContinuation.RunIfNeeded(conv.Mesh, policy, prepared, blank,
					(mesh, warm) => BlankJob.Run(mesh, material, options.WithProvidedInitialGuess(warm)),
					null, conv.FeatureCurves, conv.ExactSurface);
				if (continuation.Improved)
				{
					blank = continuation.Blank;
					AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
						$"Newton lần đầu chưa hội tụ; đã giải nấc lưới thô ({continuation.CoarsePrepared.Mesh?.TriangleCount ?? 0} mặt) rồi chuyển nghiệm sang lưới đích. " +
						continuation.Transfer.Summary());
				}
				else if (!string.IsNullOrEmpty(continuation.Failure))
					AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
						"Liên tục hoá theo lưới không cứu được: " + continuation.Failure);
			}

			//Vẫn chưa hội tụ: thử lại với lưới điều chỉnh.
			if (AdaptiveBlankRetry.Needed(blank))
			{
				// The retry may refine the mesh, so prepared, blank and policy are all replaced.
				// Everything after this point, including the report and curve mapping, uses the
				// retried policy.
				var retry = AdaptiveBlankRetry.RunIfNeeded(conv.Mesh, policy, prepared, blank,
					mesh => BlankJob.Run(mesh, material, options),
					2.0 / 3.0, conv.FeatureCurves, conv.ExactSurface);
				prepared = retry.Prepared;
				blank = retry.Blank;
				policy = retry.Policy;
				AddRuntimeMessage(blank.Trustworthy ? GH_RuntimeMessageLevel.Remark : GH_RuntimeMessageLevel.Warning,
					$"Newton lần đầu chưa hội tụ; đã tự thử lại với Mesh max {policy.MaximumEdgeMm:0.###} mm: " +
					(blank.Trustworthy ? "PASS." : "chưa đạt."));
				if (!string.IsNullOrEmpty(retry.Failure))
					AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, retry.Failure);
			}

			// With no elements, only the Report output (index 5) is set. The first warning, if
			// any, becomes the error message.
			if (blank.Elements.Length == 0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
					blank.Warnings.Count > 0 ? blank.Warnings[0] : "Không ra kết quả.");
				DA.SetData(5, string.Join("\n", blank.Warnings));
				return;
			}

			// An untrustworthy result is not drawn. Only the report is written, and each warning
			// is raised as an error.
			if (!blank.Trustworthy)
			{
				foreach (string w in blank.Warnings)
					AddRuntimeMessage(GH_RuntimeMessageLevel.Error, w);
				DA.SetData(5, BuildReport(blank, conv, policy));
				Message = "KHÔNG hội tụ";
				return;
			}

			if (blank.Quality == ToolCore.Blank.BlankQuality.Developable)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
					"Chi tiết KHAI TRIỂN ĐƯỢC — gập được, không cần dập. Kết quả này là hình khai triển chính xác, nhưng nên dùng bộ trải phẳng thường cho đúng việc.");
			if (blank.FailCount > 0)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"{blank.FailCount} phần tử VƯỢT giới hạn tạo hình — mô hình cho là sẽ nứt.");

			//Có hướng cán mà bộ giải không áp dụng được dị hướng phẳng thì phải báo.
			if (rollingDirection != null && !blank.PlanarApplied
				&& blank.Quality != ToolCore.Blank.BlankQuality.Developable
				&& !blank.Anisotropy.Contains("dị hướng pháp tuyến"))
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					"Rolling dir có nhưng KHÔNG áp dụng được dị hướng phẳng — kết quả dùng r̄: " + blank.Anisotropy);

			if (bendingInEnergy && !blank.BendingApplied && blank.Quality != ToolCore.Blank.BlankQuality.Developable)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					"Bending bật nhưng KHÔNG áp dụng được — kết quả là nghiệm màng: " + blank.Bending);

			//FLC tự ước lượng (Keeler-Brazier) khác hẳn FLC đo: chỉ tin được cho thép carbon thấp, phải nhắc rõ.
			if (blank.FlcEstimated)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					"Vùng tạo hình theo FLC ƯỚC LƯỢNG Keeler–Brazier — KHÔNG phải FLC đo. Chỉ đúng cho thép carbon thấp; thử thật trước khi sản xuất.");
			else if (blank.UnknownCount > 0 && flcPoints.Count < 2)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					"Chưa nhập đường giới hạn tạo hình nên KHÔNG kết luận được dập nổi hay không. " +
					"Biên phôi vẫn dùng được, nhưng đừng hiểu màu xám là an toàn.");
			foreach (string w in blank.Warnings)
				AddRuntimeMessage(
					blank.DirectionSuspect && w.StartsWith("Hướng dập có vẻ NGƯỢC") ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark,
					w);

			//Shape là Brep/mặt mà để Middle: nếu thật ra là mặt ngoài/trong thì phôi sai cỡ t/(2R).
			bool shapeIsSurface = surfaceBrep != null;
			if (sheetFace == StampingFace.Middle
				&& shapeIsSurface
				&& blank.Quality != ToolCore.Blank.BlankQuality.Developable)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
					"Shape được coi là MẶT GIỮA tấm. Nếu là mặt ngoài/trong tách từ khối CAD, khai Sheet face = Punch/Die và Direction — sai lệch cỡ t/(2R) (cốc R30, t = 1: ±1,6 % đường kính phôi).");

			//Biên phôi dạng đường thẳng + cung; không dựng được thì lùi về polyline.
			double tol = Math.Min((document?.ModelAbsoluteTolerance ?? 0.001) * toMm, 0.05);
			var blankCurves = RhinoMeshAdapter.FlatOutlineCurves(blank, tol);
			if (blankCurves.Count == 0)
			{
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa dựng được biên phôi thành đường thẳng/cung: " + blank.Outline.Message);
				// Fallback when no line-and-arc outline could be built: the raw boundary polylines
				// are returned so the Blank output is never empty.
				blankCurves = RhinoMeshAdapter.BoundaryPolylines(blank).Select<Polyline, Curve>(p => p.ToPolylineCurve()).ToList();
			}
			var blankSurface = RhinoMeshAdapter.FlatSurface(blank, tol);
			if (blankSurface == null)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa dựng được MẶT phôi từ biên — chỉ có đường.");

			//Lưới phẳng tô màu theo vùng.
			Mesh flatMesh = RhinoMeshAdapter.FlatMeshWithZones(blank);

			//Phôi/mặt/lưới trả lại theo đơn vị tài liệu.
			if (scaled)
			{
				// The flat geometry is built in mm and scaled back to document units here. Blank
				// Area is not scaled back and stays in mm².
				var back = Transform.Scale(Point3d.Origin, 1.0 / toMm);
				foreach (var c in blankCurves) c.Transform(back);
				blankSurface?.Transform(back);
				flatMesh?.Transform(back);
			}

			//Ánh xạ curve sang phôi / lên chi tiết.
			string mapReport = "";
			var mapped = new DataTree<Curve>();
			var formed = new DataTree<Curve>();
			// Mapping runs only when at least one curve is given, so mapReport stays empty and no
			// line is added to the report.
			if ((mapCurves?.Count ?? 0) + (flatCurves?.Count ?? 0) > 0)
				mapReport = MapCurves(blank, policy, tol, toMm, mapCurves, flatCurves, DA.Iteration, mapped, formed);

			DA.SetDataList(0, blankCurves);
			DA.SetData(6, blankSurface);
			// The rolling line is set only when planar anisotropy was actually applied and the
			// angle is a number.
			if (blank.PlanarApplied && !double.IsNaN(blank.RollingAngleOnBlankDeg))
				DA.SetData(11, RollingLine(blank, scaled ? 1.0 / toMm : 1.0));
			DA.SetData(1, flatMesh);
			DA.SetDataList(2, blank.Elements.Select(el => el.Check.Thinning).ToList());
			DA.SetData(3, blank.MaxThinning);
			DA.SetData(4, blank.FlatAreaMm2);
			DA.SetDataTree(7, mapped);
			DA.SetDataTree(8, formed);

			// Reference nodes are only present for the Punch or Die faces (see the Mid Surface
			// output help). With Middle, output 12 is left empty.
			if (blank.ReferenceNodes != null)
				DA.SetData(12, MidSurface(blank, scaled ? 1.0 / toMm : 1.0));

			//Biến dạng ở hai mặt tấm (lớp giữa + uốn).
			var strains = SurfaceStrains(blank, surfaceBrep, policy, out string normalSource);
			DA.SetDataList(9, strains.TopMajor);
			DA.SetDataList(10, strains.BottomMajor);
			if (strains.SurfaceOnlyFailCount > 0)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"{strains.SurfaceOnlyFailCount} phần tử an toàn ở lớp giữa nhưng VƯỢT FLC ở mặt tấm do uốn (R/t nhỏ) — xem Surface ε1; tăng bán kính lượn hoặc kiểm FLC có tính uốn.");
			if (strains.InvalidFiberCount > 0)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"{strains.InvalidFiberCount} phần tử có nửa bề dày ≥ bán kính cong — góc lượn nhỏ hơn t/2, không dập được bằng tấm dày ấy.");

			// The prepared mesh is passed here so the report can include the CAD snap summary. The
			// untrustworthy branch above omits it.
			string report = BuildReport(blank, conv, policy, prepared) + "\n" + strains.Summary()
				+ $" · pháp tuyến {normalSource}";
			DA.SetData(5, mapReport.Length > 0 ? report + "\n" + mapReport : report);
			Message = blank.Quality == ToolCore.Blank.BlankQuality.Developable ? "khai triển được" : $"mỏng {blank.MaxThinning * 100:F1}%";
		}

		/// <summary>
		/// Ánh xạ curve giữa chi tiết 3D và phôi phẳng qua <see cref="ToolCore.Blank.FlatMap"/>
		/// và <see cref="ObnoRix.Utils.CurveMapping"/>. Điểm nằm ngoài hình thì bỏ, curve đứt thành nhiều đoạn.
		/// Trả về dòng tóm tắt cho report.
		/// </summary>
		private string MapCurves(BlankResult blank, MeshPolicy policy, double toleranceMm, double toMm,
			List<Curve> mapCurves, List<Curve> flatCurves, int iteration, DataTree<Curve> mapped, DataTree<Curve> formed)
		{
			var map = ToolCore.Blank.FlatMap.From(blank);

			//Điểm nằm xa tới mức nào thì coi là nằm ngoài hình dạng — tính cả theo cỡ hình.
			var bounds = new BoundingBox(blank.FinalNodes.Select(p => new Point3d(p.X, p.Y, p.Z)));
			// Tolerance for "outside the shape": the largest of three chord tolerances, five fit
			// tolerances, and 0.01% of the part diagonal. A 500 mm diagonal gives 0.05 mm from the
			// last term.
			double maxDistance = Math.Max(
				3.0 * policy.ChordToleranceMm,
				Math.Max(5.0 * toleranceMm, 0.0001 * bounds.Diagonal.Length));

			//Bỏ đoạn vụn ngắn hơn maxDistance/4.
			double minSegment = Math.Max(maxDistance / 4.0, 1e-6);

			//Bước dài nhất: nửa cạnh lớn nhất của lưới.
			double maxHop = 0.5 * policy.MaximumEdgeMm;

			// Input curves are in document units but the map works in mm. Each curve is scaled in,
			// and each mapped piece is scaled back out.
			Transform scaleToMm = Transform.Scale(Point3d.Origin, toMm);
			Transform scaleBack = Transform.Scale(Point3d.Origin, 1.0 / toMm);

			int outsideInput = 0, outsideFlat = 0, pieces = 0, formedPieces = 0;

			for (int i = 0; i < (mapCurves?.Count ?? 0); i++)
			{
				// The branch path is created even for null or invalid curves. This keeps branch i
				// aligned with input curve i.
				var path = new GH_Path(iteration, i);
				mapped.EnsurePath(path);
				if (mapCurves[i] == null || !mapCurves[i].IsValid) continue;
				var curve = mapCurves[i].DuplicateCurve();
				curve.Transform(scaleToMm);
				var pieces3d = ObnoRix.Utils.CurveMapping.Map(curve,
					p =>
					{
						var flat = map.Map(new ToolCore.Blank.V3(p.X, p.Y, p.Z), out double d, out int triangle);
						// A point is accepted only if it falls on a triangle and lies within
						// maxDistance. A NaN distance passes !(d > maxDistance).
						return triangle >= 0 && !(d > maxDistance) ? (0, new Point3d(flat.X, flat.Y, 0)) : (-1, Point3d.Unset);
					},
					minSegment, maxHop, ref outsideInput);
				foreach (var (c, _) in pieces3d)
				{
					c.Transform(scaleBack);
					mapped.Add(c, path);
					pieces++;
				}
			}

			for (int i = 0; i < (flatCurves?.Count ?? 0); i++)
			{
				var path = new GH_Path(iteration, i);
				formed.EnsurePath(path);
				if (flatCurves[i] == null || !flatCurves[i].IsValid) continue;
				var curve = flatCurves[i].DuplicateCurve();
				curve.Transform(scaleToMm);
				var pieces3d = ObnoRix.Utils.CurveMapping.Map(curve,
					p =>
					{
						var free = map.Unmap(new ToolCore.Blank.V2(p.X, p.Y), out double d, out int triangle);
						return triangle >= 0 && !(d > maxDistance) ? (0, new Point3d(free.X, free.Y, free.Z)) : (-1, Point3d.Unset);
					},
					minSegment, maxHop, ref outsideFlat);
				foreach (var (c, _) in pieces3d)
				{
					c.Transform(scaleBack);
					formed.Add(c, path);
					formedPieces++;
				}
			}

			if (outsideInput > 0)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"{outsideInput} điểm của Map curves nằm ngoài chi tiết — các đoạn ấy bị bỏ qua.");
			if (outsideFlat > 0)
				AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
					$"{outsideFlat} điểm của Flat curves nằm ngoài phôi — các đoạn ấy bị bỏ qua. Flat curves phải vẽ trên hệ toạ độ của output Blank.");

			return $"Ánh xạ   : {mapCurves?.Count ?? 0} curve chi tiết → {pieces} đoạn trên phôi · " +
				   $"{flatCurves?.Count ?? 0} curve phôi → {formedPieces} đoạn trên chi tiết" +
				   (outsideInput + outsideFlat > 0 ? $" · {outsideInput + outsideFlat} điểm ngoài hình bị bỏ" : "");
		}

		/// <summary>
		/// ε₁ tại hai mặt tấm. Pháp tuyến hỏi thẳng mặt CAD nếu có;
		/// không hỏi được thì dựng từ lưới.
		/// </summary>
		private static ToolCore.Blank.SurfaceStrainResult SurfaceStrains(
			ToolCore.Blank.BlankResult blank, Brep brep, MeshPolicy policy,
			out string normalSource)
		{
			ToolCore.Blank.V3[] normals = null;
			if (brep != null)
			{
				var mesh = new ToolCore.Blank.TriMesh(blank.FinalNodes, blank.Triangles);
				normals = ObnoRix.Utils.SurfaceFlattenPipeline.CornerNormals(brep, mesh,
					Math.Max(policy.MaximumEdgeMm, 10.0 * policy.ChordToleranceMm));
			}
			normalSource = normals != null ? "mặt thật"
				: brep != null ? "từ lưới (không hỏi được mặt)"
				: "từ lưới";
			//FLC chỉ dùng khi có dữ liệu.
			var flc = blank.Flc != null && blank.Flc.HasData ? blank.Flc : null;
			return ToolCore.Blank.SurfaceStrain.Compute(blank, flc, normals, double.NaN);
		}

		/// <summary>
		/// Lớp giữa tấm mà one-step đã dùng (mặt đưa vào dời t/2 phía thích hợp)
		/// — xem để soi trực quan Shape là mặt nào.
		/// </summary>
		private static Mesh MidSurface(BlankResult blank, double scale)
		{
			var mesh = new Mesh();
			foreach (var p in blank.ReferenceNodes)
				mesh.Vertices.Add(p.X * scale, p.Y * scale, p.Z * scale);
			foreach (var tri in blank.Triangles)
				mesh.Faces.AddFace(tri.A, tri.B, tri.C);
			mesh.Normals.ComputeNormals();
			return mesh;
		}

		/// <summary>
		/// Hướng cán trên phôi: đoạn thẳng qua tâm phôi, dài bằng nửa đường chéo. Phương đi từ
		/// góc cán (<see cref="BlankResult.RollingAngleOnBlankDeg"/>) — chính góc mà dị hướng phẳng xoay theo.
		/// </summary>
		private static Line RollingLine(BlankResult blank, double scale)
		{
			var bbox = new BoundingBox(blank.FlatNodes.Select(p => new Point3d(p.X, p.Y, 0)));
			var center = bbox.Center;
			// A quarter of the diagonal on each side gives a total length of half the diagonal.
			// For example, a 400 mm diagonal gives a 200 mm line.
			double span = 0.25 * bbox.Diagonal.Length;
			double angle = blank.RollingAngleOnBlankDeg * Math.PI / 180.0;
			var half = new Vector3d(Math.Cos(angle) * span, Math.Sin(angle) * span, 0);
			var line = new Line(center - half, center + half);
			line.Transform(Transform.Scale(Point3d.Origin, scale));
			return line;
		}



		/// <summary>

		/// Shape dưới dạng Brep đã đổi sang mm (Brep, khối đùn hoặc mặt).

		/// Lưới thì không phải Brep, trả null.

		/// </summary>

		private static Brep ScaledBrep(IGH_GeometricGoo shape, double toMm)
		{
			// The shape is duplicated before scaling so the input geometry is not changed. A mesh,
			// or anything else that is not a surface type, returns null.
			if (shape?.ScriptVariable() is not GeometryBase geo) return null;
			geo = geo.Duplicate();
			if (System.Math.Abs(toMm - 1.0) > 1e-12)
				geo.Transform(Transform.Scale(Point3d.Origin, toMm));
			return geo switch
			{
				Brep b => b,
				Extrusion ex => ex.ToBrep(),
				Surface s => s.ToBrep(),
				_ => null,
			};
		}



		/// <summary>Vật liệu nhập thẳng ở lõi — mỗi lần chạy là một bản <see cref="FormingPropertiesRow"/> mới.</summary>

		private static FormingPropertiesRow BuildMaterial(
			double k, double n, List<double> rValues, List<Point3d> flcPoints)
		{
			double r0, r45, r90;
			if (rValues.Count >= 3)
			{
				r0 = rValues[0]; r45 = rValues[1]; r90 = rValues[2];
			}
			else
			{
				// With no r values the material is isotropic with r = 1.0. With more than three,
				// only the first three are used.
				double r = rValues.Count == 1 ? rValues[0] : 1.0;
				r0 = r45 = r90 = r;
			}

			var row = new FormingPropertiesRow
			{
				Id = "GH-INLINE",
				MaterialId = "GH-INLINE",
				StrengthCoefficientMpa = k,
				HardeningExponent = n,
				PreStrain = 0.0,
				R0 = r0,
				R45 = r45,
				R90 = r90,
			};
			foreach (var p in flcPoints)
				row.FlcCurve.Add(new FlcPoint { Minor = p.X, Major = p.Y });
			return row;
		}

		private static string BuildReport(ToolCore.Blank.BlankResult blank, RhinoMeshAdapter.Result conv, MeshPolicy policy,
			ToolCore.Blank.MeshPipelineResult prepared = null)
		{
			var sb = new StringBuilder();
			sb.AppendLine(blank.Headline());
			sb.AppendLine();
			sb.AppendLine($"Lưới      : {conv.Mesh.TriangleCount} tam giác, {conv.Mesh.NodeCount} nút" +
				(conv.QuadsSplit > 0 ? $" (tách {conv.QuadsSplit} tứ giác)" : ""));
			sb.AppendLine($"Lưới FEM  : {blank.Triangles.Length} tam giác · " +
						  $"h-min {policy.MinimumEdgeMm:0.###} mm · h-max {policy.MaximumEdgeMm:0.###} mm");
			if (prepared?.SurfaceSnap != null)
				sb.AppendLine("Mặt CAD   : " + prepared.SurfaceSnap.Summary());
			sb.AppendLine($"Phôi      : {blank.FlatAreaMm2:F1} mm²   ·   chi tiết {blank.FinalAreaMm2:F1} mm²");
			sb.AppendLine($"Biến dạng : ε₁ lớn nhất {blank.MaxMajorStrain * 100:F1}%   ·   " +
						  $"ε₂ nhỏ nhất {blank.MinMinorStrain * 100:F1}%");
			sb.AppendLine($"Mỏng thành: lớn nhất {blank.MaxThinning * 100:F1}%");
			if (!string.IsNullOrEmpty(blank.Hardening))
				sb.AppendLine("Hoá bền   : " + blank.Hardening);
			if (!string.IsNullOrEmpty(blank.Geometry))
				sb.AppendLine("Hình học  : " + blank.Geometry);

			//Mặt nào của tấm đã đưa vào.
			if (blank.ReferenceLayer.Length > 0)
				sb.AppendLine("Mặt tấm   : " + blank.ReferenceLayer);
			if (blank.Holder.Length > 0)
				sb.AppendLine("Chặn phôi : " + blank.Holder);
			if (!string.IsNullOrEmpty(blank.FlcSource))
				sb.AppendLine("FLC       : " + blank.FlcSource);

			if (!string.IsNullOrEmpty(blank.Bending))
				sb.AppendLine("Uốn       : " + blank.Bending);
			if (!string.IsNullOrEmpty(blank.Anisotropy))
				sb.AppendLine("Dị hướng  : " + blank.Anisotropy);

			sb.AppendLine("Biên      : " + blank.BoundaryDeformation.Summary());

			sb.AppendLine();
			sb.AppendLine($"An toàn {blank.SafeCount} · Sát giới hạn {blank.MarginalCount} · " +
						  $"Nứt {blank.FailCount} · Nhăn {blank.WrinkleCount} · " +
						  $"Căng chưa đủ {blank.UnderStretchCount} · Chưa rõ {blank.UnknownCount}");

			sb.AppendLine($"Bộ giải   : {blank.Solve?.Message ?? "-"}");

			if (blank.Warnings.Count > 0)
			{
				sb.AppendLine();
				foreach (var w in blank.Warnings)
					sb.AppendLine("! " + w);
			}
			// TrimEnd drops the trailing newline left by the last AppendLine.
			return sb.ToString().TrimEnd();
		}



		/// <summary>
		/// This GUID identifies the component in saved definitions. Changing it breaks existing
		/// files that use this component.
		/// </summary>
		public override Guid ComponentGuid => new Guid("3C7A9E14-8B52-4D0F-A6E3-5F1B92C4D708");



		protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/BlankFromMesh");



		public override GH_Exposure Exposure => GH_Exposure.secondary;



		private static ToolCore.RhinoAdapters.RhinoMeshAdapter.Result ToCore(IGH_GeometricGoo goo, MeshPolicy policy, double toMm)
		{
			// Duplicated so that scaling to mm never changes the input geometry. A null or
			// unsupported type falls through to the failure result.
			var geo = goo?.ScriptVariable() as GeometryBase;
			geo = geo?.Duplicate();
			if (geo != null && System.Math.Abs(toMm - 1.0) > 1e-12)
				geo.Transform(Transform.Scale(Point3d.Origin, toMm));
			return geo switch
			{
				Mesh m => RhinoMeshAdapter.ToTriMesh(m, policy.WeldToleranceMm),
				Brep b => RhinoMeshAdapter.BrepToTriMesh(b, policy),
				Extrusion ex => RhinoMeshAdapter.BrepToTriMesh(ex.ToBrep(), policy),
				Surface s => RhinoMeshAdapter.SurfaceToTriMesh(s, policy),
				_ => new RhinoMeshAdapter.Result { Failure = "Chỉ nhận lưới, Brep, mặt hoặc khối đùn." },
			};
		}
	}
}
