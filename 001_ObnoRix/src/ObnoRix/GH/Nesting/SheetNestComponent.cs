/*
 * Nests flat parts onto rectangular sheets from Grasshopper. SolveLicensedInstance reads the
 * inputs, turns remnant and size entries into SheetStock lists through ReadStock, and turns part
 * goo into SheetNestPart definitions through ReadParts, cached by ReadPartsCached. It then hashes
 * the whole request into a key. When Run is on and the key changes, a background Task runs Work:
 * it locates the solver executable, asks the wallet for a quote, runs SheetNestEngine and stores
 * the result under that key. Fields guarded by _gate are shared between the UI solve and that
 * task; state tied to an older key is dropped. Each update schedules a new solution, and Output
 * then places every part's geometry and outlines by its transform.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.GH.MetalDesign;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using ObnoRix.Utils.Nesting;
using NestSolver;
using Rhino.Collections;
using Rhino.Geometry;

namespace ObnoRix.GH.Nesting
{
    /// <summary>
    /// Sheet Nest: true-shape nesting of flat parts onto sheets through the external nest
    /// solver (<see cref="SheetNestEngine"/>). Parts are closed planar curves (curves inside
    /// other curves are holes), planar Breps (largest planar face: outer + inner loops) or
    /// SM Parts from the flat pattern, which bring their holes and bend marks along and
    /// turn their grain into a rotation lock. Runs on a background task; each run is quoted
    /// and charged through the nesting wallet.
    /// </summary>
    public class SheetNestComponent : LicensedGHComponent
    {
        /// <summary>
        /// One wallet gate is shared by every instance of this component, built lazily on first use
        /// from the license server address and machine id.
        /// </summary>
        private static readonly System.Lazy<NestWalletGate> Wallet = new System.Lazy<NestWalletGate>(() =>
            new NestWalletGate(LicenseCenter.Instance.ServerUri, "YOUR_APP_ID",
                LicenseCenter.Instance.MachineId));

        /// <summary>
        /// Token source of the current background run. It is replaced in Start and cleared in
        /// CancelRunning.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Running task, or null when idle. Finish and CancelRunning set it to null, and
        /// SolveLicensedInstance treats non-null as in flight.
        /// </summary>
        private Task _task;
        /// <summary>
        /// Lock for _cancel, _task, _key, _status, _result, _parts and _wasRun, which both the UI
        /// solve and the background task read and write.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// SHA-256 hex key of the request that _result and _status belong to. Results and status
        /// reported under any other key are ignored.
        /// </summary>
        private string _key;
        /// <summary>
        /// Status text shown while no result matches. Progress callbacks and Finish rewrite it.
        /// </summary>
        private string _status = "Bật Run để xếp.";
        /// <summary>
        /// Last finished result for _key, or null while a run is pending or after a cancel.
        /// </summary>
        private SheetNestResult _result;
        /// <summary>
        /// Part list the current result's placement indices refer to. Output uses it to look up
        /// each part's geometry and ID.
        /// </summary>
        private List<SheetNestPart> _parts;
        /// <summary>
        /// Run value of the previous solve. SolveLicensedInstance uses it to spot Run switching
        /// from false to true, which retries a failed run.
        /// </summary>
        private bool _wasRun;
        /// <summary>
        /// Goo references of the last successful part read. ReadPartsCached compares them by
        /// reference to skip re-reading unchanged input.
        /// </summary>
        private IGH_Goo[] _readGoos;
        /// <summary>
        /// Quantity list used for the cached part read.
        /// </summary>
        private int[] _readQty;
        /// <summary>
        /// ID list used for the cached part read.
        /// </summary>
        private string[] _readIds;
        /// <summary>
        /// Parts returned by the cached read. While this is null the cache never matches.
        /// </summary>
        private List<SheetNestPart> _readParts;
        /// <summary>
        /// Tolerance the cached part read was made with.
        /// </summary>
        private double _readTol = double.NaN;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this fixed GUID, so it must
        /// stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6E2B8D47-3A9C-4F15-B7E1-0C5D2A8F4B93");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon =>
            Helpers.BitmapFromResource("Icons/SheetNestComponent");

        /// <summary>
        /// Registers the name, nickname, description and the ObnoRix / Fabrication ribbon tab.
        /// </summary>
        public SheetNestComponent()
            : base("Sheet Nest", "SNest",
                "Xếp chi tiết phẳng lên tấm (true-shape, no-fit polygon) bằng lõi NestingSolver — cùng lõi với NestingTool / AIXTool / ZWCADTool /\n" +
                "JaldaTec. Nhận curve kín (curve nằm trong curve khác là lỗ), Brep phẳng, hoặc SM Part (phôi SM Flat Pattern: lỗ, dấu gập, hướng vân\n" +
                "đi theo). Khe cắt, khoảng hở, chừa mép, xoay, xếp lọt vào lỗ, 4 chế độ. Lõi tự kiểm bố cục trên hình học chính xác — không đạt\n" +
                "thì không ra bố cục. Chạy nền: Grasshopper không treo; lượt đầu tải lõi (~27 MB, một lần).",
                "ObnoRix", "Fabrication") { }

        /// <summary>
        /// Input order sets the indices read in SolveLicensedInstance: 0 Parts, 1 Quantity, 2 IDs,
        /// 3–7 sheet and gap sizes, 8 Rotation, 9 Mode, 10 Hole nesting, 11 Time budget, 12 Plane,
        /// 13 Run, 14 Solver, 15 Remnants, 16 Sizes, 17 Remnant axis.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Parts", "P",
                "Chi tiết: curve KÍN phẳng (curve nằm trong curve khác = lỗ của nó), Brep phẳng (mặt phẳng lớn nhất: biên + lỗ), hoặc SM Part (output Part của SM Flat Pattern — lỗ, biên dập, dấu gập đi theo; có Grain thì khoá hướng vân).",
                GH_ParamAccess.list);
            p.AddIntegerParameter("Quantity", "Q",
                "Số lượng mỗi chi tiết (một số = cho tất cả). Trống: SM Part dùng số lượng của nó, còn lại 1.",
                GH_ParamAccess.list);
            p.AddTextParameter("IDs", "ID",
                "Tên chi tiết (trống: SM Part dùng Part ID, còn lại P1, P2…).", GH_ParamAccess.list);
            p.AddNumberParameter("Width", "W", "Khổ tấm theo X (đơn vị tài liệu).", GH_ParamAccess.item, 3000.0);
            p.AddNumberParameter("Height", "H", "Khổ tấm theo Y.", GH_ParamAccess.item, 1500.0);
            p.AddNumberParameter("Margin", "M", "Chừa mép mọi phía (vùng kẹp / mép xấu).",
                GH_ParamAccess.item, 10.0);
            p.AddNumberParameter("Kerf", "K", "Bề rộng vết cắt — nửa khe mỗi bên chi tiết.", GH_ParamAccess.item, 0.2);
            p.AddNumberParameter("Spacing", "S", "Khoảng hở thêm giữa hai chi tiết (ngoài khe cắt).",
                GH_ParamAccess.item, 2.0);
            p.AddTextParameter("Rotation", "R",
                "Xoay: none · 90 (0/90/180/270) · 0,180 · step:45 · free.", GH_ParamAccess.item, "90");
            p.AddIntegerParameter("Mode", "Md",
                "Chế độ lõi (ngân sách mặc định): 0 Nhanh (~20 s, báo giá) · 1 Sản xuất (~60 s) · 2 Kỹ (~4 phút, đơn khó) · 3 Tối đa (tới ~45 phút, vật liệu đắt / chốt cắt).",
                GH_ParamAccess.item, 1);
            // p[p.ParamCount - 1] is the parameter just added, so these four names go to Mode, for
            // values 0 to 3.
            MetalDesign.SmGh.Named(p[p.ParamCount - 1], "Nhanh", "Sản xuất", "Kỹ", "Tối đa");
            p.AddBooleanParameter("Hole nesting", "HN", "Xếp chi tiết nhỏ lọt vào lỗ của chi tiết lớn.",
                GH_ParamAccess.item, true);
            p.AddNumberParameter("Time budget", "TB",
                "Renvabex đè ngân sách thời gian của chế độ (giây). Trống = theo chế độ.", GH_ParamAccess.item);
            p.AddPlaneParameter("Plane", "Pl", "Mặt phẳng bày tấm: tấm j dời j·1,1·W theo X.",
                GH_ParamAccess.item, Plane.WorldXY);
            p.AddBooleanParameter("Run", "Run",
                "True = xếp (chạy nền; đổi input khi đang chạy thì lượt cũ bị huỷ). False = giữ kết quả lần trước. Mỗi lượt hỏi giá ví xếp phôi trước khi chạy, như các app cùng lõi (license còn hạn / bậc miễn phí: không trừ; mất mạng: vẫn chạy); lượt hỏng thì bật lại Run để thử lại.",
                GH_ParamAccess.item, false);
            p.AddTextParameter("Solver", "Sv",
                "Tuỳ chọn: đường dẫn nestsolver.exe (hoặc thư mục chứa) — chạy thử lõi mới từ repo NestingSolver. Trống = lõi nestsolver-20260927 1.0.0 (tải một lần, ghim mã băm).",
                GH_ParamAccess.item);
            p.AddGenericParameter("Remnants", "Rm",
                "Phôi thừa có sẵn — lấp TRƯỚC tấm mua, theo thứ tự, mỗi tấm dùng một lần: hình chữ nhật (curve / Rectangle — nối thẳng output Offcuts của lần xếp trước) hoặc chữ \"1200 x 800\" / \"1200 x 800 x 3\" (3 tấm).",
                GH_ParamAccess.list);
            p.AddGenericParameter("Sizes", "Sz",
                "Khổ tấm mua KHÁC ngoài Width × Height (chữ \"2500 x 1250\" hoặc hình chữ nhật): thử từng khổ, chọn khổ tốn ít diện tích tấm nhất; tấm cuối chuyển sang khổ nhỏ nhất chứa được phần của nó. Mỗi khổ là một lượt lõi (thời gian nhân lên).",
                GH_ParamAccess.list);
            p.AddIntegerParameter("Remnant axis", "Ax",
                "Dồn tấm cuối để phần dư ra MỘT dải: 0 Y (dồn xuống, dải ngang phía trên) · 1 X (dồn trái, dải dọc bên phải).",
                GH_ParamAccess.item, 0);
            // Same pattern: the two names go to Remnant axis, for values 0 and 1.
            MetalDesign.SmGh.Named(p[p.ParamCount - 1], "Y (dải trên)", "X (dải phải)");
            // Quantity, IDs, Time budget, Solver, Remnants and Sizes may stay empty. Every other
            // input either has a default or is required, as Parts is.
            foreach (int optional in new[] { 1, 2, 11, 14, 15, 16 })
            {
                p[optional].Optional = true;
            }
        }

        /// <summary>
        /// Output indices used by Output: 0 Placed, 1 Outlines, 2 Sheets, 3 Sheet, 4 Part, 5
        /// Transform, 6 Count, 7 Utilization, 8 Valid, 9 Report, 10 Offcuts, 11 Sheet info.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Placed", "Pd", "Hình từng chi tiết đã đặt lên tấm (curve / Brep / biên phôi + dấu gập).", GH_ParamAccess.list);
            p.AddCurveParameter("Outlines", "O", "Biên cắt đã đặt (ngoài + lỗ) — nối XExport / DXF.", GH_ParamAccess.list);
            p.AddRectangleParameter("Sheets", "Sh", "Các tấm.", GH_ParamAccess.list);
            p.AddIntegerParameter("Sheet", "Si", "Tấm của từng bản đặt (đếm từ 0).", GH_ParamAccess.list);
            p.AddTextParameter("Part", "Id", "Tên chi tiết của từng bản đặt.", GH_ParamAccess.list);
            p.AddTransformParameter("Transform", "X", "Phép đặt của từng bản (hình gốc → tấm).", GH_ParamAccess.list);
            p.AddIntegerParameter("Count", "N", "Số tấm.", GH_ParamAccess.item);
            p.AddNumberParameter("Utilization", "U", "Độ lấp vật liệu (%).", GH_ParamAccess.item);
            p.AddBooleanParameter("Valid", "V",
                "Lõi tự kiểm bố cục trên hình học chính xác: không chồng, không ra ngoài tấm, đủ số lượng.",
                GH_ParamAccess.item);
            p.AddTextParameter("Report", "R", "Số tấm, độ lấp, trạng thái lõi.", GH_ParamAccess.item);
            p.AddRectangleParameter("Offcuts", "Oc",
                "Dải dư dùng lại được (từ mép vết cắt sau chi tiết xa nhất tới mép tấm, sâu ≥ 50 mm) — nối vào Remnants lần sau.",
                GH_ParamAccess.list);
            p.AddTextParameter("Sheet info", "SI", "Từng tấm: số thứ tự · phôi thừa / tấm mua · khổ · độ lấp.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // The local defaults match the registered input defaults, so an input that yields no
            // data keeps the same value.
            var partGoos = new List<IGH_Goo>();
            var qty = new List<int>();
            var ids = new List<string>();
            double width = 3000, height = 1500, margin = 10, kerf = 0.2, spacing = 2, budget = double.NaN;
            string rotation = "90", solver = "";
            int mode = 1;
            bool hole = true, run = false;
            Plane target = Plane.WorldXY;
            // Returns before the run logic when Parts is empty or holds only nulls. Only the
            // Report output is written then.
            if (!DA.GetDataList(0, partGoos) || partGoos.All(g => g == null))
            {
                Output(DA, null, null, "Chưa có chi tiết.");
                return;
            }
            DA.GetDataList(1, qty);
            DA.GetDataList(2, ids);
            DA.GetData(3, ref width);
            DA.GetData(4, ref height);
            DA.GetData(5, ref margin);
            DA.GetData(6, ref kerf);
            DA.GetData(7, ref spacing);
            DA.GetData(8, ref rotation);
            DA.GetData(9, ref mode);
            DA.GetData(10, ref hole);
            DA.GetData(11, ref budget);
            DA.GetData(12, ref target);
            DA.GetData(13, ref run);
            DA.GetData(14, ref solver);
            var remGoos = new List<IGH_Goo>();
            var sizeGoos = new List<IGH_Goo>();
            int axis = 0;
            DA.GetDataList(15, remGoos);
            DA.GetDataList(16, sizeGoos);
            DA.GetData(17, ref axis);
            // Mode indexes a four-entry array of solver mode names below, so any value outside
            // 0..3 would go past it.
            if (mode < 0 || mode > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mode 0..3 (chuột phải → chọn theo tên).");
                return;
            }
            if (axis < 0 || axis > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Remnant axis 0 (Y) hoặc 1 (X).");
                return;
            }
            // Sizes are read only when remnants parse. Both calls share bd, so the message
            // reported is the one from whichever list failed.
            List<SheetStock> remnants = ReadStock(remGoos, MetalDesign.SmGh.DocTolerance, out string bd);
            List<SheetStock> sizes = remnants == null ? null : ReadStock(sizeGoos, MetalDesign.SmGh.DocTolerance, out bd);
            if (remnants == null || sizes == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, bd);
                Output(DA, null, null, bd);
                return;
            }
            var parts = ReadPartsCached(partGoos, qty, ids, MetalDesign.SmGh.DocTolerance,
                out string error);
            if (parts == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                Output(DA, null, null, error);
                return;
            }
            // Mode 0..3 maps to the solver names quick, fast, balanced, thorough; the default 1
            // sends "fast". A null Rotation falls back to "90". CacheDir resolves to
            // ObnoRix\nest-cache under the local application data folder.
            var request = new SheetNestRequest
            {
                Parts = parts, SheetWidth = width, SheetHeight = height, Margin = margin,
                Kerf = kerf, Spacing = spacing, Rotation = (rotation ?? "90").Trim(),
                Mode = new[] { "quick", "fast", "balanced", "thorough" }[mode], HoleNesting = hole,
                TimeBudgetSeconds = budget, Target = target, UnitToMm = MetalDesign.SmGh.UnitToMm,
                Tolerance = MetalDesign.SmGh.DocTolerance, Remnants = remnants, Sizes = sizes,
                RemnantAxis = axis == 1 ? "x" : "y",
                CacheDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.LocalApplicationData),
                    "ObnoRix", "nest-cache"),
            };
            // The key covers every setting and a sampling of each part's curves. Equal keys mean
            // the request is treated as unchanged.
            string key = Key(request, solver);
            SheetNestResult result;
            List<SheetNestPart> shown;
            string shownStatus;
            bool inFlight;
            lock (_gate)
            {
                // same: the inputs hash to the key of the stored or running job. retry: Run has
                // just switched on, nothing runs, and the stored result for this key failed; the
                // failed run is started again without any input change.
                bool same = string.Equals(_key, key, System.StringComparison.Ordinal);
                bool retry = run && !_wasRun && same && _task == null && _result != null && !_result.Ok;
                _wasRun = run;
                // Turning Run off does not cancel a running job. Only an input change made while
                // Run is off cancels it, so unchanged work can still finish.
                if (!run && !same && _task != null) CancelRunning();
                // A run starts only when Run is on and the key changed, or on a retry. Toggling
                // Run on an unchanged, successful key just shows the stored result.
                if ((run && !same) || retry) Start(key, request, solver);
                // A result is shown only when it belongs to the current key; a result from older
                // inputs is never displayed.
                result = string.Equals(_key, key, StringComparison.Ordinal) ? _result : null;
                // With a matching key and the same part count, the stored list is swapped for the
                // freshly read one, so Output indexes placements into the current part objects.
                if (string.Equals(_key, key, StringComparison.Ordinal)
                    && _parts != null && _parts.Count == parts.Count)
                    _parts = parts;
                shown = _parts;
                // With a mismatched key and Run off, the status says the input changed. With Run
                // on, Start has just rewritten _status for the new key.
                shownStatus = string.Equals(_key, key, StringComparison.Ordinal) ? _status
                    : run ? _status : "Input đã đổi — bật Run để xếp lại.";
                // Counts as in flight only while the task belongs to the current key.
                inFlight = _task != null && string.Equals(_key, key, StringComparison.Ordinal);
            }

            // Example: 3 sheets at utilization 0.824 show as "3 tấm · 82.4 %" in an
            // invariant-style culture.
            Message = inFlight ? "đang xếp…"
                : result != null ? $"{result.SheetCount} tấm · {result.Utilization * 100:0.#} %"
                : run ? "" : "Run = false";
            // No usable result: the status is a remark while running or with Run off, and a
            // warning when Run is on but nothing is pending.
            if (result == null)
            {
                AddRuntimeMessage(inFlight ? GH_RuntimeMessageLevel.Remark
                    : run ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Remark, shownStatus);
                Output(DA, null, null, shownStatus);
                return;
            }
            // A failed result still reaches Output, which writes only its report. Each unplaced
            // item becomes its own warning.
            if (!result.Ok) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
            foreach (string miss in result.Unplaced)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, miss);
            Output(DA, result, shown, result.Report);
        }

        /// <summary>
        /// Called with _gate held. The previous token is cancelled before the key, result and parts
        /// switch over, so any late callback from the old task no longer matches _key.
        /// </summary>
        private void Start(string key, SheetNestRequest request, string solver)
        {
            _cancel?.Cancel();
            _cancel?.Dispose();
            _cancel = new CancellationTokenSource();
            _key = key;
            _result = null;
            _parts = request.Parts;
            _status = "Đang chuẩn bị lõi xếp phôi…";
            var token = _cancel.Token;
            // The token also goes to Task.Run, so a cancel that arrives before the task starts
            // keeps Work from running at all.
            _task = Task.Run(() => Work(key, request, solver, token), token);
        }

        /// <summary>
        /// Runs on a thread-pool thread. Every state change goes through SetStatus and Finish,
        /// which check the key under the lock.
        /// </summary>
        private void Work(string key, SheetNestRequest request, string solver, CancellationToken token)
        {
            try
            {
                var progress = new Progress(v => SetStatus(key,
                    string.Format(CultureInfo.CurrentCulture, "Đang tải lõi xếp phôi… {0:P0}", v)));
                // Locate reports download progress through the callback and returns null with an
                // error when no executable can be found or fetched.
                string exe = NestSolverBundle.Locate(solver, true, progress, token, out string error);
                if (exe == null)
                {
                    Finish(key, new SheetNestResult { Error = error, Report = "KHÔNG XẾP ĐƯỢC: " + error });
                    return;
                }
                // The charge task returned through out is discarded here; the run's result does
                // not wait for the charge.
                var result = RunWithWallet(request, exe, Wallet.Value, token, s => SetStatus(key, s),
                    p => SetStatus(key, string.Format(CultureInfo.CurrentCulture, "Đang xếp ({0})… {1:P0}", request.Mode, p)), out _);
                // A cancelled run never stores its result; whoever cancelled has already reset or
                // replaced the state.
                if (!token.IsCancellationRequested) Finish(key, result);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Finish(key, new SheetNestResult { Error = ex.Message, Report = "KHÔNG XẾP ĐƯỢC: " + ex.Message });
            }
        }

        /// <summary>
        /// Progress from an older run is dropped by the key check. Refresh runs outside the lock,
        /// since it only schedules work on the UI thread.
        /// </summary>
        private void SetStatus(string key, string status)
        {
            lock (_gate)
            {
                if (string.Equals(_key, key, StringComparison.Ordinal))
                {
                    _status = status;
                }
            }

            Refresh();
        }

        /// <summary>
        /// A result for an older key is thrown away. Otherwise storing it also clears _task, which
        /// ends the in-flight state and allows a retry.
        /// </summary>
        private void Finish(string key, SheetNestResult r)
        {
            lock (_gate)
            {
                if (!string.Equals(_key, key, StringComparison.Ordinal)) return;
                _result = r;
                _status = r.Ok ? "Xong." : r.Error;
                _task = null;
            }

            Refresh();
        }

        /// <summary>
        /// Marshals to the UI thread and schedules a new document solution 5 ms later, with this
        /// component expired, so the next solve reads the updated status or result.
        /// </summary>
        private void Refresh()
        {
            try
            {
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // ExpireSolution(false) only marks the component expired; the scheduled
                    // solution is what recomputes it.
                    OnPingDocument()?.ScheduleSolution(5, _ => ExpireSolution(false));
                }));
            }
            catch { }
        }

        /// <summary>
        /// Callers hold _gate. The token is cancelled even when idle, but the key and result are
        /// kept when no task runs, so a finished result survives.
        /// </summary>
        private void CancelRunning()
        {
            _cancel?.Cancel();
            _cancel?.Dispose();
            _cancel = null;
            if (_task == null) return;
            _task = null;
            _key = null;
            _result = null;
            _status = "Đã huỷ lượt xếp — bật Run để xếp lại.";
        }

        /// <summary>
        /// Removing the component stops its background run so it cannot keep working or write to a
        /// component that is gone.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            lock (_gate)
            {
                CancelRunning();
            }

            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Unloading or closing the document also cancels the run. Other context changes leave
            // it running.
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close)
            {
                lock (_gate)
                {
                    CancelRunning();
                }
            }

            base.DocumentContextChanged(document, context);
        }

        /// <summary>
        /// Reuses the last parsed parts when tolerance, quantities and IDs are equal and every goo
        /// is the same object by reference. Otherwise it parses again and stores the new inputs.
        /// </summary>
        private List<SheetNestPart> ReadPartsCached(List<IGH_Goo> goos,
            List<int> qty, List<string> ids, double tol, out string error)
        {
            error = "";
            // The length check comes before indexing _readGoos in the loop below.
            if (_readParts != null && _readGoos != null && _readQty != null && _readIds != null
                && _readTol.Equals(tol) && _readGoos.Length == goos.Count
                && _readQty.SequenceEqual(qty) && _readIds.SequenceEqual(ids, StringComparer.Ordinal))
            {
                bool same = true;
                for (int i = 0; i < goos.Count && same; i++)
                {
                    same = ReferenceEquals(_readGoos[i], goos[i]);
                }

                if (same)
                {
                    return _readParts;
                }
            }

            var parts = ReadParts(goos, qty, ids, tol, out error);
            // A failed read stores no goo array, so the next call cannot match and parses again,
            // returning the error anew.
            _readGoos = parts == null ? null : goos.ToArray();
            _readQty = qty.ToArray();
            _readIds = ids.ToArray();
            _readTol = tol;
            _readParts = parts;
            return parts;
        }

        /// <summary>
        /// Report (index 9) is always written. All other outputs stay empty unless there is a
        /// successful result and a part list to index.
        /// </summary>
        private static void Output(IGH_DataAccess DA, SheetNestResult r, List<SheetNestPart> parts, string report)
        {
            DA.SetData(9, report);
            if (r == null || parts == null || !r.Ok) return;
            var placed = new List<IGH_GeometricGoo>();
            var outlines = new List<Curve>();
            foreach (SheetNestPlacement pl in r.Placements)
            {
                // pl.Part indexes the parts list, which must be the list the engine received or
                // one with the same order and count.
                SheetNestPart part = parts[pl.Part];
                foreach (GeometryBase geo in part.Geometry)
                {
                    // Each geometry is duplicated before transforming, so the part definitions
                    // keep their original position for later solves.
                    GeometryBase g = geo.Duplicate();
                    g.Transform(pl.Xform);
                    IGH_GeometricGoo goo = GH_Convert.ToGeometricGoo(g);
                    if (goo != null) placed.Add(goo);
                }

                // Outlines carry the outer contour first, then its holes, each moved by the same
                // placement transform.
                foreach (Curve c in new[] { part.Outer }.Concat(part.Holes))
                {
                    Curve oc = c.DuplicateCurve();
                    oc.Transform(pl.Xform);
                    outlines.Add(oc);
                }
            }

            DA.SetDataList(0, placed);
            DA.SetDataList(1, outlines);
            DA.SetDataList(2, r.Sheets);
            DA.SetDataList(3, r.Placements.Select(p => p.Sheet));
            DA.SetDataList(4, r.Placements.Select(p => parts[p.Part].Id));
            DA.SetDataList(5, r.Placements.Select(p => p.Xform));
            DA.SetData(6, r.SheetCount);
            DA.SetData(7, r.Utilization * 100);
            DA.SetData(8, r.Valid);
            DA.SetDataList(10, r.Offcuts);
            var ci = CultureInfo.CurrentCulture;
            // One line per sheet. Example: a bought 3000 × 1500 sheet with part area 2,250,000
            // gives fill 100·2,250,000/4,500,000 = 50 %. A zero-area sheet reports 0 rather than
            // dividing by zero.
            DA.SetDataList(11, r.SheetList.Select((s, j) => string.Format(ci,
                "{0} · {1} · {2:0.##} × {3:0.##} · lấp {4:0.#} %{5}", j, s.Remnant ? s.Label : "tấm mua",
                s.Width, s.Height, s.Width * s.Height > 0 ? 100.0 * s.PartArea / (s.Width * s.Height) : 0,
                s.HasOffcut ? string.Format(ci, " · dư {0:0.##} × {1:0.##}", s.Offcut.Width, s.Offcut.Height) : "")));
        }

        /// <summary>"1200 x 800" or "1200 x 800 x 3": width × height in document
        /// units (× count); a closed rectangular curve / Rectangle works too.
        /// Null when any item is unreadable.</summary>
        public static List<SheetStock> ReadStock(List<IGH_Goo> goos, double tol, out string error)
        {
            // Null items are skipped, and the first unreadable item ends the read with an error
            // and a null list.
            error = "";
            var stock = new List<SheetStock>();
            foreach (IGH_Goo g in goos)
            {
                if (g == null) continue;
                Curve c = null;
                if (g is GH_String s)
                {
                    // "1200 x 800 x 3" splits into three tokens and gives widths 1200, height 800,
                    // count 3. A comma is treated as a decimal point, so "1200,5" reads as 1200.5.
                    string[] t = (s.Value ?? "").Split(new[] { 'x', 'X', '×', '*' },
                        StringSplitOptions.RemoveEmptyEntries);
                    var nums = new List<double>();
                    foreach (string n in t)
                    {
                        if (double.TryParse(n.Trim().Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double v)) nums.Add(v);
                    }
                    // Rejects input when any token is not a number, when there are fewer than 2 or
                    // more than 3 numbers, or when width or height is not positive (NaN fails
                    // too). The third number must be a whole count of at least 1.
                    if (nums.Count != t.Length || nums.Count < 2 || nums.Count > 3 ||
                        !(nums[0] > 0) || !(nums[1] > 0) || (nums.Count == 3 && (nums[2] < 1 || nums[2] != Math.Floor(nums[2]))))
                    {
                        error = "Khổ tấm '" + s.Value + "': viết \"W x H\" hoặc \"W x H x số tấm\".";
                        return null;
                    }
                    stock.Add(new SheetStock(nums[0], nums[1], nums.Count == 3 ? (int)nums[2] : 1, ""));
                }
                else if (GH_Convert.ToCurve(g, ref c, GH_Conversion.Both) && c != null)
                {
                    // Only a rectangle (4 corners + return to start, right angles): the
                    // engine packs rectangular sheets.
                    if (!c.IsClosed || !c.TryGetPolyline(out Polyline poly) || poly.Count != 5)
                    {
                        error = "Khổ tấm dạng hình phải là hình CHỮ NHẬT (curve kín 4 cạnh) — lõi chỉ xếp lên tấm chữ nhật.";
                        return null;
                    }

                    // A closed four-sided polyline has five points, the last repeating the first.
                    // e1..e4 are its edges in order.
                    Vector3d e1 = poly[1] - poly[0], e2 = poly[2] - poly[1],
                        e3 = poly[3] - poly[2], e4 = poly[4] - poly[3];
                    // Requires e1 perpendicular to e2 within a relative 1e-6, opposite edges equal
                    // and opposite within 10·tol, and both sides longer than tol.
                    if (Math.Abs(e1 * e2) > 1e-6 * e1.Length * e2.Length ||
                        (e3 + e1).Length > 10 * tol || (e4 + e2).Length > 10 * tol ||
                        e1.Length <= tol || e2.Length <= tol)
                    {
                        error = "Khổ tấm dạng hình phải là hình CHỮ NHẬT (các góc vuông).";
                        return null;
                    }
                    // The edge closer to the X axis becomes the width. Example: corners
                    // (0,0),(0,800),(1200,800),(1200,0) give e1 = (0,800) and e2 = (1200,0), so
                    // onX is false and the stock is 1200 wide by 800 high.
                    bool onX = Math.Abs(e1.X) >= Math.Abs(e2.X);
                    stock.Add(new SheetStock(onX ? e1.Length : e2.Length,
                        onX ? e2.Length : e1.Length, 1, ""));
                }
                else
                {
                    error = "Khổ tấm nhận hình chữ nhật hoặc chữ \"W x H\" — không đọc được một phần tử (" + g.TypeName + ").";
                    return null;
                }
            }

            return stock;
        }

        /// <summary>Goo items → part definitions. A SM Part is nested by its Pattern: the
        /// Pattern's outer contour plus its inner contours as holes, with all its contours
        /// and bend lines riding along; a Grain becomes a rotation lock (two angles 180°
        /// apart).</summary>
        public static List<SheetNestPart> ReadParts(List<IGH_Goo> goos, List<int> qty,
            List<string> ids, double tol, out string error)
        {
            // SM Parts and Breps become parts at once. Raw curves are only collected, then grouped
            // into parts after the loop, so their parts follow all others in the result.
            error = "";
            var parts = new List<SheetNestPart>();
            var curves = new List<Curve>();
            foreach (IGH_Goo goo in goos)
            {
                if (goo == null) continue;

                // Only an SM Part with a pattern outer contour takes this branch. Anything else
                // falls through to the curve and Brep tests.
                if (goo is SmPartGoo sg && sg.Value?.Pattern?.Outer != null)
                {
                    SmPart sp = sg.Value;
                    SmFlatPattern pat = sp.Pattern;
                    var fp = new SheetNestPart
                    {
                        Id = sp.PartId,
                        Quantity = Math.Max(1, sp.Quantity),
                        Outer = pat.Outer.Curve.DuplicateCurve(),
                    };
                    // Curves are duplicated so the nest never shares curve objects with the SM
                    // Part.
                    fp.Holes.AddRange(pat.Inners.Select(c => c.Curve.DuplicateCurve()));
                    // The whole flat pattern travels with the part: its contours and its
                    // bend lines.
                    fp.Geometry.AddRange(pat.Contours.Select(c => (GeometryBase)c.Curve.DuplicateCurve()));
                    fp.Geometry.AddRange(pat.Bends.Where(b => b.Line != null)
                        .Select(b => (GeometryBase)b.Line.DuplicateCurve()));
                    if (sp.Grain.IsValid && !sp.Grain.IsZero)
                    {
                        // The grain bearing in the pattern plane, negated, gives the two
                        // allowed rotations 180° apart.
                        sp.Pattern.Plane.ClosestParameter(sp.Pattern.Plane.Origin + sp.Grain, out double gu, out double gv);
                        // The negated bearing is normalized to [0, 360). Grain along the plane's X
                        // gives 0 and the pair "0,180". Grain along Y: atan2 is 90, so −90 becomes
                        // 270 and the pair "270,90".
                        double clockFromYPos = (-Math.Atan2(gv, gu) * 180.0 / Math.PI % 360 + 360) % 360;
                        fp.Rotation = string.Format(CultureInfo.InvariantCulture, "{0:0.######},{1:0.######}",
                            clockFromYPos, (clockFromYPos + 180) % 360);
                    }

                    parts.Add(fp);
                    continue;
                }

                // GH_Convert.ToCurve() would accept a Brep, so Breps skip the curve branch.
                Curve c = null;
                Brep b = null;
                // A Brep goo would also pass the curve conversion, so GH_Brep is excluded first to
                // let it reach the face branch.
                if (!(goo is GH_Brep) && GH_Convert.ToCurve(goo, ref c, GH_Conversion.Both) && c != null)
                {
                    if (!c.IsClosed)
                    {
                        error = "Curve chi tiết phải KÍN.";
                        return null;
                    }

                    // Closed curves are kept as copies and grouped into outer contours and holes
                    // after the loop.
                    curves.Add(c.DuplicateCurve());
                }
                else if (GH_Convert.ToBrep(goo, ref b, GH_Conversion.Both) && b != null)
                {
                    // Biggest planar face by area.
                    BrepFace face = null;
                    double best = 0;
                    // Non-planar faces are skipped. A face whose duplicate or area cannot be
                    // computed counts as area 0 and is never chosen.
                    foreach (BrepFace bf in b.Faces)
                    {
                        if (!bf.IsPlanar(tol)) continue;
                        using Brep fb = bf.DuplicateFace(false);
                        using AreaMassProperties amp = fb == null ? null : AreaMassProperties.Compute(fb, true, false, false, false);
                        double area = amp?.Area ?? 0;
                        if (area > best)
                        {
                            best = area;
                            face = bf;
                        }
                    }

                    if (face == null)
                    {
                        error = "Brep chi tiết không có mặt phẳng nào.";
                        return null;
                    }

                    var part = new SheetNestPart();
                    // The outer loop becomes the part contour and every other loop a hole. Loops
                    // that yield no 3D curve are left out.
                    foreach (BrepLoop loop in face.Loops)
                    {
                        Curve lc = loop.To3dCurve();
                        if (lc == null) continue;
                        if (loop.LoopType == BrepLoopType.Outer) part.Outer = lc;
                        else part.Holes.Add(lc);
                    }

                    // Placed output shows the whole Brep, while cutting uses only the loops of the
                    // chosen face.
                    part.Geometry.Add(b.DuplicateBrep());
                    parts.Add(part);
                }
                else
                {
                    error = "Parts nhận curve kín, Brep phẳng hoặc SM Part — không đọc được một phần tử (" + goo.TypeName + ").";
                    return null;
                }
            }

            // Raw curves group by containment: each curve's parent is the smallest closed
            // curve around it; an odd depth makes a hole.
            if (curves.Count > 0)
            {
                // Curves are searched in ascending area, ties by index, so the first larger curve
                // found to contain one is its smallest enclosing curve.
                double[] areas = curves.Select(CurveArea).ToArray();
                BoundingBox[] box = curves.Select(c => c.GetBoundingBox(true)).ToArray();
                int[] order = Enumerable.Range(0, curves.Count)
                    .OrderBy(j => areas[j]).ThenBy(j => j).ToArray();
                var parent = new int[curves.Count];
                for (int i = 0; i < curves.Count; i++)
                {
                    parent[i] = -1;
                    // Each curve must be planar within 10·tol. Its plane is also the plane the
                    // containment test works in.
                    if (!curves[i].TryGetPlane(out Plane plane, 10 * tol))
                    {
                        error = "Curve chi tiết phải phẳng.";
                        return null;
                    }

                    foreach (int cand in order)
                    {
                        // Only strictly larger curves can enclose, which also keeps equal-area
                        // duplicates from becoming each other's parent.
                        if (cand == i || areas[cand] <= areas[i]) continue;
                        BoundingBox big = box[cand];
                        // The inflated bounding-box check is a cheap filter before the exact
                        // planar containment test.
                        big.Inflate(10 * tol);
                        if (!big.Contains(box[i], false)) continue;
                        if (Curve.PlanarClosedCurveRelationship(curves[i], curves[cand], plane, tol)
                            == RegionContainment.AInsideB)
                        {
                            parent[i] = cand;
                            break;
                        }
                    }
                }

                // Depth counts enclosing ancestors, following parent links to the top-level curve.
                int Depth(int i) { int d = 0; while (parent[i] >= 0) { i = parent[i]; d++; } return d; }
                var bodies = new Dictionary<int, SheetNestPart>();
                for (int i = 0; i < curves.Count; i++)
                {
                    // Even depth makes a body. Example: outline A holds hole B, which holds island
                    // C; A is depth 0, B depth 1 and a hole of A, and C depth 2, a separate part
                    // nested in that hole.
                    if (Depth(i) % 2 == 0)
                    {
                        var np = new SheetNestPart { Outer = curves[i] };
                        np.Geometry.Add(curves[i].DuplicateCurve());
                        bodies[i] = np;
                    }
                }

                for (int i = 0; i < curves.Count; i++)
                {
                    // An odd-depth curve's parent has even depth, so it is always a body, and the
                    // curve joins it as a hole.
                    if (Depth(i) % 2 == 1 && bodies.TryGetValue(parent[i], out SheetNestPart np))
                    {
                        np.Holes.Add(curves[i]);
                        np.Geometry.Add(curves[i].DuplicateCurve());
                    }
                }

                // Curve-made parts are ordered by the index of their outer curve, which fixes
                // their position for Quantity and ID matching.
                parts.AddRange(bodies.OrderBy(kv => kv.Key).Select(kv => kv.Value));
            }

            if (parts.Count == 0)
            {
                error = "Không có chi tiết nào đọc được.";
                return null;
            }

            // Quantity may be empty, a single value, or exactly one value per part. The count is
            // checked after hole grouping, so it may differ from the number of input items.
            if (qty.Count > 1 && qty.Count != parts.Count)
            {
                error = "Quantity phải là một số hoặc đúng " + parts.Count + " số (đã nhận " + parts.Count + " chi tiết sau khi gom lỗ).";
                return null;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                // One value sets every part. An empty list keeps each part's own quantity: the SM
                // Part value, or the part's default.
                if (qty.Count == 1) parts[i].Quantity = qty[0];
                else if (qty.Count > 1) parts[i].Quantity = qty[i];
                if (parts[i].Quantity < 1)
                {
                    error = "Quantity phải ≥ 1.";
                    return null;
                }

                // IDs match parts by final index. Blank entries leave the current ID, and any
                // still empty ID becomes P plus the 1-based index, for example P3 for the third
                // part.
                if (i < ids.Count && !string.IsNullOrWhiteSpace(ids[i]))
                {
                    parts[i].Id = ids[i].Trim();
                }

                if (parts[i].Id.Length == 0)
                {
                    parts[i].Id = "P" + (i + 1);
                }
            }

            return parts;
        }

        /// <summary>
        /// Absolute planar area of a closed curve, or 0 when the area cannot be computed. It is
        /// used to order curves for containment.
        /// </summary>
        private static double CurveArea(Curve c)
        {
            using AreaMassProperties amp = AreaMassProperties.Compute(c);
            return Math.Abs(amp?.Area ?? 0);
        }

        /// <summary>Runs the nest behind the nesting wallet gate: asks for a quote, runs
        /// when allowed, and charges paid runs that produced a layout; the cost is added
        /// to the report.
        /// </summary>
        public static SheetNestResult RunWithWallet(SheetNestRequest request, string exe,
            NestWalletGate wallet, CancellationToken token, Action<string> status,
            Action<double> progress, out Task charge)
        {
            // No charge is pending unless a paid run succeeds below.
            charge = Task.CompletedTask;
            status?.Invoke("Đang hỏi giá lượt xếp…");
            // The quote depends on the per-part rows from JobRows. A refused quote returns a
            // failed result and the engine never runs.
            NestWalletGate.Quote quote = wallet.Ask(JobRows(request), token);
            if (!quote.Allowed)
            {
                return new SheetNestResult { Error = quote.Message, Report = "KHÔNG XẾP: " + quote.Message };
            }

            status?.Invoke("Đang xếp (" + request.Mode + ")…");
            var result = SheetNestEngine.Run(request, exe, token, progress);
            // Nothing is charged when the run was cancelled, the quote is unpaid, the run failed,
            // or nothing was placed.
            if (token.IsCancellationRequested || !quote.Paid || !result.Ok || result.Placements.Count == 0)
            {
                return result;
            }

            // The charge uses the sheet count and is handed back as a task. The report's balance
            // is an estimate: quote balance minus cost, for example 50,000 − 12,000 ≈ 38,000.
            charge = wallet.ChargeAsync(quote, result.SheetCount);
            result.Report += string.Format(CultureInfo.CurrentCulture,
                "Phí lượt xếp: {0:N0} ₫ ({1} loại chi tiết) · ví còn ≈ {2:N0} ₫",
                quote.Cost, quote.PartTypes, quote.Balance - quote.Cost)
                + Environment.NewLine;
            return result;
        }

        /// <summary>One row per part: its outer area, converted to mm².</summary>
        public static List<NestJobPart> JobRows(SheetNestRequest q)
        {
            // Area scales by the square of the length factor. Example: with UnitToMm = 10, an
            // outer area of 100 gives 100 · 100 = 10,000 mm². A part without an outer contour
            // counts 0.
            double sq = q.UnitToMm * q.UnitToMm;
            var rows = new List<NestJobPart>(q.Parts.Count);
            foreach (SheetNestPart p in q.Parts)
            {
                double area = 0;
                if (p.Outer != null)
                {
                    using AreaMassProperties amp = AreaMassProperties.Compute(p.Outer);
                    if (amp != null) area = Math.Abs(amp.Area) * sq;
                }

                rows.Add(new NestJobPart { Name = p.Id, Quantity = p.Quantity, AreaMm2 = area });
            }

            return rows;
        }

        /// <summary>
        /// Builds an invariant-culture text of all settings, using round-trip "R" formatting so
        /// tiny numeric changes alter it, and returns its SHA-256 hash as hex.
        /// </summary>
        private static string Key(SheetNestRequest q, string solver)
        {
            var sb = new StringBuilder();
            CultureInfo c = CultureInfo.InvariantCulture;
            sb.Append(string.Join("|", q.SheetWidth.ToString("R", c), q.SheetHeight.ToString("R", c),
                q.Margin.ToString("R", c), q.Kerf.ToString("R", c), q.Spacing.ToString("R", c),
                q.Rotation, q.Mode, q.HoleNesting, q.TimeBudgetSeconds.ToString("R", c),
                q.Target.ToString(), q.UnitToMm.ToString("R", c), solver, q.RemnantAxis));
            // Remnants add width, height and count. Sizes add only width and height.
            foreach (SheetStock s in q.Remnants)
                sb.Append("|R").Append(s.Width.ToString("R", c)).Append('x')
                    .Append(s.Height.ToString("R", c)).Append('x').Append(s.Count);
            foreach (SheetStock s in q.Sizes)
                sb.Append("|S").Append(s.Width.ToString("R", c)).Append('x')
                    .Append(s.Height.ToString("R", c));
            foreach (SheetNestPart p in q.Parts)
            {
                sb.Append('#').Append(p.Id).Append('|').Append(p.Quantity).Append('|')
                    .Append(p.Rotation ?? "");
                foreach (Curve cv in new[] { p.Outer }.Concat(p.Holes))
                {
                    // Each contour is sampled at 17 evenly spaced normalized parameters, i/16 for
                    // i = 0..16, so moved or reshaped geometry changes the key.
                    for (int i = 0; i <= 16; i++)
                    {
                        sb.Append(';').Append(cv.PointAt(cv.Domain.ParameterAt(i / 16.0)).ToString());
                    }
                }
            }

            using SHA256 sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        /// <summary>
        /// Wraps a delegate as IProgress&lt;double&gt;. Reports call the delegate at once on the
        /// reporting thread, with no synchronization context captured.
        /// </summary>
        private sealed class Progress : IProgress<double>
        {
            private readonly Action<double> _report;

            public Progress(Action<double> report)
            {
                _report = report;
            }

            public void Report(double value)
            {
                _report(value);
            }
        }
    }
}
