/*
 * A Grasshopper component that turns flat parts, leftover stock and extra purchasable sheet sizes
 * into a sheet-nesting request, then runs the nest on a background task so the canvas stays
 * responsive. The inputs are hashed into a key. A run starts only when Run is true and the key has
 * changed, or when Run is switched back on after a failed run with the same inputs. The background
 * task goes through a wallet quote, the engine and a charge, and it writes status and result into
 * fields guarded by one lock. Those writes count only while the task's key is still current. Each
 * write schedules a new solution, which then reads the stored result and places copies of each
 * part's geometry with the returned transforms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Collections;
using Rhino.Geometry;
using BelbeVan.GH.MetalDesign;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;
using BelbeVan.Utils.Nesting;

namespace BelbeVan.GH.Nesting
{
    /// <summary>
    /// Sheet Nest — component Grasshopper quanh <see cref="SheetNestEngine"/> (lõi
    /// NestingSolver). Curve nằm trong curve khác là LỖ; SM Part giữ biên phôi, dấu
    /// gập và hướng vân. Tính CHẠY NỀN + <c>Run</c>: một lượt xếp có thể mất vài
    /// chục giây, không khoá Grasshopper.
    /// </summary>
    public class SheetNestComponent : LicensedGHComponent
    {
        /// <summary>
        /// Grasshopper identifies the component type in saved documents by this fixed GUID, so
        /// changing it breaks existing definitions that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6E2B8D47-3A9C-4F15-B7E1-0C5D2A8F4B93");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SheetNestComponent");

        /// <summary>
        /// Ví xếp phôi chung với NestingTool / AIXTool / ZWCADTool / JaldaTec
        /// (license còn hạn / bậc miễn phí: không trừ; mất mạng: vẫn chạy).
        /// </summary>
        private static readonly Lazy<NestWalletGate> Wallet = new(() => new NestWalletGate(
            LicenseCenter.Instance.ServerUri, "JALDATEC_PRO", LicenseCenter.Instance.MachineId));

        /// <summary>
        /// Token source of the current run. Start replaces it each time, and removal from the
        /// document cancels it.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Non-null while a background run is in flight. Finish clears it, and the solve method
        /// reads it both for the "running" message and for the retry check.
        /// </summary>
        private Task _task;
        /// <summary>
        /// Start sets this before the task begins, so Finish and SetStatus from any older task
        /// compare against a different key and are ignored.
        /// </summary>
        private string _key;                 // khoá input của lượt đang/đã chạy
        /// <summary>
        /// Start resets this to null, so no stale layout is shown between starting a run and its
        /// Finish.
        /// </summary>
        private SheetNestResult _result;     // lượt gần nhất (đúng _key)
        /// <summary>
        /// Output indexes this list by each placement's Part number, so it must be the exact list
        /// that was sent to the engine.
        /// </summary>
        private List<SheetNestPart> _parts;  // chi tiết (đặt lại geometry theo transform)
        /// <summary>
        /// Text reported while there is no result for the current key. It shows progress, the error
        /// of a failed run, or this initial prompt.
        /// </summary>
        private string _status = "Bật Run để xếp.";
        /// <summary>
        /// Holds the previous solve's Run value so the False → True edge can be detected.
        /// </summary>
        private bool _wasRun;                // Run lượt trước

        /// <summary>
        /// The second constructor argument is the short nickname, and the last two are the tab and
        /// the panel where the component appears.
        /// </summary>
        public SheetNestComponent()
            : base("Sheet Nest", "SNest",
                "Xếp chi tiết phẳng lên tấm (true-shape, no-fit polygon) bằng lõi NestingSolver — cùng lõi với NestingTool / AIXTool / ZWCADTool /\n" +
                "JaldaTec. Nhận curve kín (curve nằm trong curve khác là lỗ), Brep phẳng, hoặc SM Part (phôi SM Flat Pattern: lỗ, dấu gập, hướng vân\n" +
                "đi theo). Khe cắt, khoảng hở, chừa mép, xoay, xếp lọt vào lỗ, 4 chế độ. Lõi tự kiểm bố cục trên hình học chính xác — không đạt\n" +
                "thì không ra bố cục. Chạy nền: Grasshopper không treo; lượt đầu tải lõi (~27 MB, một lần).",
                "ObnoRix", "Nesting")
        { }

        /// <summary>
        /// The order of registration fixes each parameter's index. SolveLicensedInstance reads
        /// inputs 0..17 by number, so inserting or reordering inputs here must be matched there.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Parts", "P", "Chi tiết: curve KÍN phẳng (curve nằm trong curve khác = lỗ của nó), Brep phẳng (mặt phẳng lớn nhất: biên + lỗ), hoặc SM Part (output Part của SM Flat Pattern — lỗ, biên dập, dấu gập đi theo; có Grain thì khoá hướng vân).", GH_ParamAccess.list);
            p.AddIntegerParameter("Quantity", "Q", "Số lượng mỗi chi tiết (một số = cho tất cả). Trống: SM Part dùng số lượng của nó, còn lại 1.", GH_ParamAccess.list);
            p.AddTextParameter("IDs", "ID", "Tên chi tiết (trống: SM Part dùng Part ID, còn lại P1, P2…).", GH_ParamAccess.list);
            p.AddNumberParameter("Width", "W", "Khổ tấm theo X (đơn vị tài liệu).", GH_ParamAccess.item, 3000);
            p.AddNumberParameter("Height", "H", "Khổ tấm theo Y.", GH_ParamAccess.item, 1500);
            p.AddNumberParameter("Margin", "M", "Chừa mép mọi phía (vùng kẹp / mép xấu).", GH_ParamAccess.item, 10);
            p.AddNumberParameter("Kerf", "K", "Bề rộng vết cắt — nửa khe mỗi bên chi tiết.", GH_ParamAccess.item, 0.2);
            p.AddNumberParameter("Spacing", "S", "Khoảng hở thêm giữa hai chi tiết (ngoài khe cắt).", GH_ParamAccess.item, 2);
            p.AddTextParameter("Rotation", "R", "Xoay: none · 90 (0/90/180/270) · 0,180 · step:45 · free.", GH_ParamAccess.item, "90");
            p.AddIntegerParameter("Mode", "Md", "Chế độ lõi (ngân sách mặc định): 0 Nhanh (~20 s, báo giá) · 1 Sản xuất (~60 s) · 2 Kỹ (~4 phút, đơn khó) · 3 Tối đa (tới ~45 phút, vật liệu đắt / chốt cắt).", GH_ParamAccess.item, 1);
            // Called right after Mode is added, so p.ParamCount - 1 refers to the Mode parameter.
            // The four labels line up with values 0..3.
            SmGh.Named(p[p.ParamCount - 1], new[] { "Nhanh", "Sản xuất", "Kỹ", "Tối đa" });
            p.AddBooleanParameter("Hole nesting", "HN", "Xếp chi tiết nhỏ lọt vào lỗ của chi tiết lớn.", GH_ParamAccess.item, true);
            p.AddNumberParameter("Time budget", "TB", "Renvabex đè ngân sách thời gian của chế độ (giây). Trống = theo chế độ.", GH_ParamAccess.item);
            p.AddPlaneParameter("Plane", "Pl", "Mặt phẳng bày tấm: tấm j dời j·1,1·W theo X.", GH_ParamAccess.item, Plane.WorldXY);
            p.AddBooleanParameter("Run", "Run", "True = xếp (chạy nền; đổi input khi đang chạy thì lượt cũ bị huỷ). False = giữ kết quả lần trước. Mỗi lượt hỏi giá ví xếp phôi trước khi chạy, như các app cùng lõi (license còn hạn / bậc miễn phí: không trừ; mất mạng: vẫn chạy); lượt hỏng thì bật lại Run để thử lại.",
                GH_ParamAccess.item, false);
            p.AddTextParameter("Solver", "Sv", "Tuỳ chọn: đường dẫn nestsolver.exe (hoặc thư mục chứa) — chạy thử lõi mới từ repo NestingSolver. Trống = lõi nestsolver-20260927 1.0.0 (tải một lần, ghim mã băm).",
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
            SmGh.Named(p[p.ParamCount - 1], new[] { "Y (dải trên)", "X (dải phải)" });
            // These are Quantity, IDs, Time budget, Solver, Remnants and Sizes. Time budget has no
            // default, so without Optional an empty TB would block the solve.
            foreach (int i in new[] { 1, 2, 11, 14, 15, 16 })
                p[i].Optional = true;
        }

        /// <summary>
        /// Output indices 0..11 are written by number in Output, so this order must stay in step
        /// with it.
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
            p.AddBooleanParameter("Valid", "V", "Lõi tự kiểm bố cục trên hình học chính xác: không chồng, không ra ngoài tấm, đủ số lượng.", GH_ParamAccess.item);
            p.AddTextParameter("Report", "R", "Số tấm, độ lấp, trạng thái lõi.", GH_ParamAccess.item);
            p.AddRectangleParameter("Offcuts", "Oc",
                "Dải dư dùng lại được (từ mép vết cắt sau chi tiết xa nhất tới mép tấm, sâu ≥ 50 mm) — nối vào Remnants lần sau.",
                GH_ParamAccess.list);
            p.AddTextParameter("Sheet info", "SI",
                "Từng tấm: số thứ tự · phôi thừa / tấm mua · khổ · độ lấp.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Reads and validates the inputs and builds the request. Under the lock, it starts a
        /// background run when needed and publishes whatever result is stored for the current key.
        /// Nothing here waits on the engine.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var parts = new List<IGH_Goo>();
            var qty = new List<int>();
            var ids = new List<string>();
            // These defaults repeat the input defaults. budget stays NaN when TB is empty, and NaN
            // still enters the key as the text "NaN".
            double w = 3000, h = 1500, margin = 10, kerf = 0.2, spacing = 2, budget = double.NaN;
            string rot = "90", solver = "";
            int mode = 1;
            bool hole = true, run = false;
            Plane plane = Plane.WorldXY;
            // Returns before Run is even read, so a background run already in progress is neither
            // cancelled nor restarted here.
            if (!DA.GetDataList(0, parts) || parts.All(g => g is null))
            {
                Output(DA, null, null, "Chưa có chi tiết.");
                return;
            }
            DA.GetDataList(1, qty);
            DA.GetDataList(2, ids);
            DA.GetData(3, ref w);
            DA.GetData(4, ref h);
            DA.GetData(5, ref margin);
            DA.GetData(6, ref kerf);
            DA.GetData(7, ref spacing);
            DA.GetData(8, ref rot);
            DA.GetData(9, ref mode);
            DA.GetData(10, ref hole);
            DA.GetData(11, ref budget);
            DA.GetData(12, ref plane);
            DA.GetData(13, ref run);
            DA.GetData(14, ref solver);
            var remnants = new List<IGH_Goo>();
            var sizes = new List<IGH_Goo>();
            int axis = 0;
            DA.GetDataList(15, remnants);
            DA.GetDataList(16, sizes);
            DA.GetData(17, ref axis);
            // mode indexes the four-name array in the request, so any value outside 0..3 would
            // throw.
            if (mode is < 0 or > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mode 0..3 (chuột phải → chọn theo tên).");
                return;
            }
            if (axis is < 0 or > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Remnant axis 0 (Y) hoặc 1 (X).");
                return;
            }

            // Tấm phôi thừa / khổ tấm mua — theo tol của tài liệu.
            var tol = SmGh.DocTolerance;
            // Sizes are read only if the remnants parsed, and both reads share stockError. The
            // message therefore always comes from whichever list failed first, e.g. valid remnants
            // plus a size text "2500" reports the size error.
            var stock = ReadStock(remnants, tol, out var stockError);
            var sheetSizes = stock == null ? null : ReadStock(sizes, tol, out stockError);
            if (stock == null || sheetSizes == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, stockError);
                Output(DA, null, null, stockError);
                return;
            }
            // Grouping of holes happens inside ReadParts, so a per-part Quantity or ID list must
            // match the part count after grouping, not the raw input count.
            var q = ReadParts(parts, qty, ids, tol, out var error);
            if (q == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                Output(DA, null, null, error);
                return;
            }
            // Mode 0→"quick", 1→"fast", 2→"balanced", 3→"thorough". RemnantAxis 1→"x" and anything
            // else (only 0 passes the check) →"y".
            var req = new SheetNestRequest
            {
                Parts = q,
                SheetWidth = w,
                SheetHeight = h,
                Margin = margin,
                Kerf = kerf,
                Spacing = spacing,
                Rotation = (rot ?? "90").Trim(),
                Mode = new[] { "quick", "fast", "balanced", "thorough" }[mode],
                HoleNesting = hole,
                TimeBudgetSeconds = budget,
                Target = plane,
                UnitToMm = SmGh.UnitToMm,
                Tolerance = tol,
                Remnants = stock,
                Sizes = sheetSizes,
                // "y" = tấm cuối dồn xuống (một dải ngang phía trên); "x" = dồn trái (dải dọc bên phải)
                RemnantAxis = axis == 1 ? "x" : "y",
                CacheDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ObnoRix", "nest-cache"),
            };
            // The key is built outside the lock because it only reads the new request. Sampling
            // the curves for the key may take noticeable time.
            var key = Key(req, solver ?? "");
            lock (_gate)
            {
                var sameKey = string.Equals(_key, key, StringComparison.Ordinal);
                // Lượt hỏng với cùng input: bật lại Run (False → True) là cách thử lại.
                var poisoned = run && !_wasRun && sameKey && _task == null
                    && _result != null && !_result.Ok;
                // _wasRun is updated only after the retry test, which needs the previous value.
                // Retrying a failed result only on a rising edge matters because Finish triggers a
                // re-solve. If a held-True Run retried on every solve, a failing run would restart
                // forever.
                _wasRun = run;
                // A run with the same key that is in flight or already succeeded is left alone.
                // New inputs while Run is true cancel the old run inside Start.
                if (run && (!sameKey || poisoned))
                    Start(key, req, solver ?? "");
                // Right after Start this is null because Start cleared _result. When the key
                // differs and Run is false, the old layout is withheld rather than shown against
                // the new inputs.
                var result = string.Equals(_key, key, StringComparison.Ordinal) ? _result : null;
                // Taken regardless of key, but only used once result is non-null, which already
                // implies the key matches.
                var partsReply = _parts;
                var status = string.Equals(_key, key, StringComparison.Ordinal) ? _status
                    : (run ? _status : "Input đã đổi — bật Run để xếp lại.");
                // Running means a task exists for this very key. A leftover task from an older key
                // does not count.
                var running = _task != null && string.Equals(_key, key, StringComparison.Ordinal);
                // Example: 3 sheets at utilization 0.8234 shows "3 tấm · 82.3 %". The Utilization
                // value is a fraction, multiplied by 100 for display.
                Message = running ? "đang xếp…" : result == null ? (run ? "" : "Run = false")
                    : $"{result.SheetCount} tấm · {result.Utilization * 100:0.#} %";
                if (result == null)
                {
                    // Only an idle, unstarted state with Run on becomes a warning. While running,
                    // or with Run off, the status is shown as a blank message.
                    AddRuntimeMessage(running ? GH_RuntimeMessageLevel.Blank
                        : (run ? GH_RuntimeMessageLevel.Warning : GH_RuntimeMessageLevel.Blank), status);
                    Output(DA, null, null, status);
                    return;
                }
                // A failed result still goes to Output, which writes only its report and leaves
                // the geometry outputs empty.
                if (!result.Ok)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                // Each unplaced entry appears as a separate warning, even when the layout is
                // otherwise valid.
                foreach (var u in result.Unplaced)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, u);
                Output(DA, result, partsReply, result.Report);
            }
        }

        /// <summary>
        /// Single lock for every mutable field shared between the solve thread and the background
        /// task.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// Must be called while holding _gate. It swaps every run field in one step so no reader
        /// sees a new key paired with an old result or task.
        /// </summary>
        private void Start(string key, SheetNestRequest request, string solver)
        {
            // Cancels the previous run's token so that task can stop early. Even if it does not
            // stop, its later Finish is ignored because _key has already moved on.
            _cancel?.Cancel();
            _cancel?.Dispose();
            _cancel = new CancellationTokenSource();
            _key = key;
            _result = null;
            _parts = request.Parts;
            _status = "Đang chuẩn bị lõi xếp phôi…";
            var token = _cancel.Token;
            // Passing the token to Task.Run means a token already cancelled before scheduling
            // skips Work entirely.
            _task = Task.Run(() => Work(key, request, solver, token), token);
        }

        /// <summary>
        /// Locates the solver, then runs the engine through the wallet. Progress, completion and
        /// errors all go through SetStatus or Finish keyed by the run's own key.
        /// </summary>
        private void Work(string key, SheetNestRequest request, string solver, CancellationToken token)
        {
            try
            {
                // Download progress arrives as a fraction, formatted with P0 as a percentage, e.g.
                // 0.42 becomes 42 %. A null bundle ends the run with bundleError as a failed
                // result.
                var bundle = NestSolverBundle.Locate(solver, true,
                    new Progress(v => SetStatus(key, $"Đang tải lõi xếp phôi… {v:P0}")), token, out var bundleError);
                if (bundle == null)
                {
                    Finish(key, new SheetNestResult { Error = bundleError, Report = "KHÔNG XẾP ĐƯỢC: " + bundleError });
                    return;
                }
                // The charge task is discarded with out _, so the run does not wait for the charge
                // to finish. A request turned down by the wallet comes back as a failed result,
                // not an exception.
                var result = RunWithWallet(request, bundle, Wallet.Value, token,
                    s => SetStatus(key, s), v => SetStatus(key, $"Đang xếp ({request.Mode})… {v:P0}"), out _);
                // A cancelled run stores nothing. Cancellation thrown as an exception is swallowed
                // by the catch below for the same reason.
                if (!token.IsCancellationRequested)
                    Finish(key, result);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other exception becomes a failed result. That puts the component in the
                // state where switching Run back on retries with the same inputs.
                Finish(key, new SheetNestResult { Error = e.Message, Report = "KHÔNG XẾP ĐƯỢC: " + e.Message });
            }
        }

        /// <summary>
        /// A status from a superseded run is dropped, but a refresh is still requested. The next
        /// solve then shows the current key's status.
        /// </summary>
        private void SetStatus(string key, string status)
        {
            lock (_gate)
            {
                if (string.Equals(_key, key, StringComparison.Ordinal))
                    _status = status;
            }
            Refresh();
        }

        /// <summary>
        /// Clearing _task here ends the "running" state and lets a failed result be retried.
        /// Results for a key that is no longer current are thrown away.
        /// </summary>
        private void Finish(string key, SheetNestResult r)
        {
            lock (_gate)
            {
                if (!string.Equals(_key, key, StringComparison.Ordinal))
                    return;
                _result = r;
                _status = r.Ok ? "Xong." : r.Error;
                _task = null;
            }
            Refresh();
        }

        /// <summary>
        /// Background threads may not touch the Grasshopper document, so scheduling is marshalled
        /// to the UI thread. The scheduled solution expires this component, which makes
        /// SolveLicensedInstance run again and read the stored result. Outside Rhino the call
        /// throws, and the exception is ignored.
        /// </summary>
        private void Refresh()
        {
            try
            {
                Rhino.RhinoApp.InvokeOnUiThread((System.Action)(() =>
                {
                    OnPingDocument()?.ScheduleSolution(5,
                        _ => ExpireSolution(false));
                }));
            }
            catch { /* không chạy trong Rhino */ }
        }

        /// <summary>
        /// Cancels any in-flight run so that it stops and stores nothing after the component leaves
        /// the canvas.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            lock (_gate)
            {
                _cancel?.Cancel();
                _cancel?.Dispose();
                _cancel = null;
            }
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// The report (output 9) is always written. The other outputs are filled only for a
        /// successful result with parts available.
        /// </summary>
        private static void Output(IGH_DataAccess DA, SheetNestResult r, List<SheetNestPart> parts, string report)
        {
            DA.SetData(9, report);
            if (r == null || parts == null || !r.Ok)
                return;
            var geom = new List<IGH_GeometricGoo>();
            var outlines = new List<Curve>();
            foreach (var pl in r.Placements)
            {
                // Placement.Part indexes the list the run was started with.
                var src = parts[pl.Part];
                foreach (var g in src.Geometry)
                {
                    // Geometry is duplicated before transforming so the stored parts stay at their
                    // original position and can be placed again on later solves.
                    var dup = g.Duplicate();
                    dup.Transform(pl.Xform);
                    var goo = GH_Convert.ToGeometricGoo(dup);
                    // Geometry that has no Grasshopper wrapper is silently left out of Placed, but
                    // its outline still appears in Outlines.
                    if (goo != null)
                        geom.Add(goo);
                }
                // Outer boundary first, then each hole, all with the same placement transform.
                foreach (var c in new[] { src.Outer }.Concat(src.Holes))
                {
                    var dup = c.DuplicateCurve();
                    dup.Transform(pl.Xform);
                    outlines.Add(dup);
                }
            }
            DA.SetDataList(0, geom);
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
            // One line per sheet. Fill = part area / sheet area, e.g. a purchased 3000 × 1500
            // sheet with 2 250 000 of part area reads "0 · tấm mua · 3000 × 1500 · lấp 50 %". A
            // zero-area sheet shows 0 instead of dividing by zero.
            DA.SetDataList(11, r.SheetList.Select((s, i) => string.Format(ci,
                "{0} · {1} · {2:0.##} × {3:0.##} · lấp {4:0.#} %{5}",
                i,
                s.Remnant ? s.Label : "tấm mua",
                s.Width, s.Height,
                s.Width * s.Height > 0 ? 100d * s.PartArea / (s.Width * s.Height) : 0,
                s.HasOffcut ? string.Format(ci, " · dư {0:0.##} × {1:0.##}", s.Offcut.Width, s.Offcut.Height) : "")));
        }

        /// <summary>
        /// Phôi thừa (Offcuts của lần xếp trước) + khổ tấm mua thay thế. Dạng chữ:
        /// <c>"1200 x 800"</c> hoặc <c>"1200 x 800 x 3"</c>. Dạng hình (curve /
        /// Rectangle): phải là hình chữ nhật; cạnh gần trục X hơn là chiều rộng.
        /// </summary>
        public static List<SheetStock> ReadStock(List<IGH_Goo> goos, double tol, out string error)
        {
            // All-null or empty input gives an empty list with an empty error, which counts as
            // success. Only null signals failure.
            error = "";
            var list = new List<SheetStock>();
            foreach (var g in goos)
            {
                if (g == null)
                    continue;
                // Text form: split on x, X, × or *, with a comma read as a decimal point. "1200 x
                // 800 x 3" gives three 1200 × 800 sheets, while "1200 x 800 x 2.5", "1200" or
                // "1200 x abc" are rejected.
                if (g is GH_String text)
                {
                    var tokens = (text.Value ?? "").Split(new[] { 'x', 'X', '×', '*' }, StringSplitOptions.RemoveEmptyEntries);
                    var nums = new List<double>();
                    foreach (var t in tokens)
                        if (double.TryParse(t.Trim().Replace(',', '.'), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out var v))
                            nums.Add(v);
                    // nums.Count != tokens.Length catches any token that is not a number. The !(x
                    // > 0) form also rejects NaN.
                    if (nums.Count != tokens.Length || nums.Count is < 2 or > 3 ||
                        !(nums[0] > 0) || !(nums[1] > 0) ||
                        (nums.Count == 3 && (nums[2] < 1 || nums[2] != Math.Floor(nums[2]))))
                    {
                        error = $"Khổ tấm '{text.Value}': viết \"W x H\" hoặc \"W x H x số tấm\".";
                        return null;
                    }
                    list.Add(new SheetStock(nums[0], nums[1], nums.Count == 3 ? (int)nums[2] : 1, ""));
                    continue;
                }
                Curve crv = null;
                // A rectangle arrives as a closed polyline of 5 points, the last repeating the
                // first. Arcs, splines and other shapes fail TryGetPolyline or the count check.
                if (GH_Convert.ToCurve(g, ref crv, GH_Conversion.Both) && crv != null)
                {
                    if (!crv.IsClosed || !crv.TryGetPolyline(out var pl) || pl.Count != 5)
                    {
                        error = "Khổ tấm dạng hình phải là hình CHỮ NHẬT (curve kín 4 cạnh) — lõi chỉ xếp lên tấm chữ nhật.";
                        return null;
                    }
                    var e1 = pl[1] - pl[0];
                    var e2 = pl[2] - pl[1];
                    var e3 = pl[3] - pl[2];
                    var e4 = pl[4] - pl[3];
                    // Corner 1 must be right-angled to a relative tolerance of 1e-6, and each
                    // opposite edge pair must cancel within 10·tol. Together these check parallel,
                    // equal opposite sides.
                    bool square = Math.Abs(e1 * e2) <= 1e-6 * e1.Length * e2.Length
                        && (e3 + e1).Length <= 10 * tol && (e4 + e2).Length <= 10 * tol;
                    if (!square || e1.Length <= tol || e2.Length <= tol)
                    {
                        error = "Khổ tấm dạng hình phải là hình CHỮ NHẬT (các góc vuông).";
                        return null;
                    }
                    // The width is the edge with the larger X component. Example: e1 = (0, 800)
                    // and e2 = (1200, 0) give width 1200 and height 800, whatever the drawing
                    // direction.
                    bool alongX = Math.Abs(e1.X) >= Math.Abs(e2.X);
                    list.Add(new SheetStock(alongX ? e1.Length : e2.Length,
                        alongX ? e2.Length : e1.Length, 1, ""));
                    continue;
                }
                // One unreadable item rejects the whole list rather than being skipped.
                error = $"Khổ tấm nhận hình chữ nhật hoặc chữ \"W x H\" — không đọc được một phần tử ({g.TypeName}).";
                return null;
            }
            return list;
        }

        /// <summary>
        /// Đọc danh sách chi tiết: SmPart / Brep phẳng / curve kín.
        /// Curve kín nằm trong curve kín khác (phẳng) = lỗ. Số lượng: một số =
        /// cho tất cả; nhiều số = phải khớp SỐ CHI TIẾT SAU gom lỗ; trống =
        /// SmPart lấy số lượng của nó, còn lại 1.
        /// </summary>
        public static List<SheetNestPart> ReadParts(List<IGH_Goo> goos, List<int> qty, List<string> ids,
            double tol, out string error)
        {
            // Output order is SM parts and Breps in input order, then curve groups. Quantity and
            // ID positions refer to this final order.
            error = "";
            var list = new List<SheetNestPart>();
            var curves = new List<Curve>();
            foreach (var g in goos)
            {
                if (g == null)
                    continue;
                // A SM part without a pattern outline falls through to the curve and Brep branches
                // below.
                if (g is SmPartGoo smg && smg.Value?.Pattern?.Outer != null)
                {
                    var smp = smg.Value;
                    var pat = smp.Pattern;
                    // Quantity is floored at 1 here, but a Quantity input later overrides it.
                    var np = new SheetNestPart { Id = smp.PartId, Quantity = Math.Max(1, smp.Quantity), Outer = pat.Outer.Curve.DuplicateCurve() };
                    np.Holes.AddRange(pat.Inners.Select(c => c.Curve.DuplicateCurve()));
                    // Biên phôi + dấu gập đi theo chi tiết.
                    np.Geometry.AddRange(pat.Contours.Select(c => c.Curve.DuplicateCurve()));
                    np.Geometry.AddRange(pat.Bends.Where(b => b.Line != null).Select(b => b.Line.DuplicateCurve()));
                    // A zero or invalid grain leaves Rotation unset, so the part follows the
                    // request's rotation rule.
                    if (smp.Grain.IsValid && !smp.Grain.IsZero)
                    {
                        // Hướng vân chiếu lên mặt phẳng mẫu ⇒ chỉ cho hai góc xoay
                        // đưa vân về trục X (θ và θ + 180).
                        var t = smg.Value.Grain;
                        // ClosestParameter turns the grain vector into plane coordinates (su, sv),
                        // measured from the plane origin.
                        pat.Plane.ClosestParameter(pat.Plane.Origin + t, out var su, out var sv);
                        // Example: grain along the plane's Y axis gives su = 0, sv = 1, atan2 =
                        // 90°, so rot = 270 and the allowed angles are "270,90". The double modulo
                        // keeps negative angles in [0, 360).
                        double rot = ((-Math.Atan2(sv, su) * 180.0 / Math.PI) % 360 + 360) % 360;
                        np.Rotation = string.Concat(rot.ToString("0.######", CultureInfo.InvariantCulture),
                            ",", ((rot + 180) % 360).ToString("0.######", CultureInfo.InvariantCulture));
                    }
                    list.Add(np);
                    continue;
                }
                Curve crv = null;
                // Breps are excluded here so that a Brep goes to the face branch even when it
                // could be converted to a curve.
                if (!(g is GH_Brep) && GH_Convert.ToCurve(g, ref crv, GH_Conversion.Both) && crv != null)
                {
                    if (!crv.IsClosed)
                    {
                        error = "Curve chi tiết phải KÍN.";
                        return null;
                    }
                    // Loose curves are only collected here. Grouping into outer boundary plus
                    // holes needs the whole set.
                    curves.Add(crv.DuplicateCurve());
                    continue;
                }
                Brep brep = null;
                // For a Brep, the part outline comes from its single largest planar face, and the
                // whole Brep is carried along as display geometry.
                if (GH_Convert.ToBrep(g, ref brep, GH_Conversion.Both) && brep != null)
                {
                    // Mặt phẳng LỚN NHẤT của brep: loop ngoài = biên, loop còn lại = lỗ.
                    BrepFace best = null;
                    var bestArea = 0.0;
                    foreach (var face in brep.Faces)
                    {
                        // Curved faces are skipped. On equal areas the first face found wins
                        // because the comparison is strict.
                        if (!face.IsPlanar(tol))
                            continue;
                        var a = AreaMassProperties.Compute(face.DuplicateFace(false), true, false, false, false)?.Area ?? 0;
                        if (a > bestArea)
                        {
                            bestArea = a;
                            best = face;
                        }
                    }
                    if (best == null)
                    {
                        error = "Brep chi tiết không có mặt phẳng nào.";
                        return null;
                    }
                    var np = new SheetNestPart();
                    // Slit and other non-outer loops are all treated as holes.
                    foreach (var loop in best.Loops)
                    {
                        var lc = loop.To3dCurve();
                        if (lc == null)
                            continue;
                        if (loop.LoopType == BrepLoopType.Outer)
                            np.Outer = lc;
                        else
                            np.Holes.Add(lc); // Inner + Slit
                    }
                    np.Geometry.Add(brep.DuplicateBrep());
                    list.Add(np);
                    continue;
                }
                error = $"Parts nhận curve kín, Brep phẳng hoặc SM Part — không đọc được một phần tử ({g.TypeName}).";
                return null;
            }

            // Gom curve kín: curve nằm trong curve phẳng khác = lỗ (biên ngoài
            // = curve không nằm trong curve nào) → mỗi nhóm một SheetNestPart.
            if (curves.Count > 0)
            {
                // The absolute value makes orientation irrelevant. A curve whose area cannot be
                // computed gets 0 and so can never contain anything.
                var area = curves.Select(c => Math.Abs(AreaMassProperties.Compute(c)?.Area ?? 0)).ToArray();
                // parent[i] is the smallest curve that strictly contains curve i, or -1 when none
                // does.
                var parent = new int[curves.Count];
                // Depth counts enclosing curves up the parent chain. It ends because each parent
                // has strictly larger area.
                int Depth(int i) { var d = 0; while (parent[i] >= 0) { i = parent[i]; d++; } return d; }
                for (var i = 0; i < curves.Count; i++)
                {
                    parent[i] = -1;
                    // Each curve must lie in a plane within 10·tol. The containment test below
                    // uses that plane.
                    if (!curves[i].TryGetPlane(out var pl, 10 * tol))
                    {
                        error = "Curve chi tiết phải phẳng.";
                        return null;
                    }
                    for (var j = 0; j < curves.Count; j++)
                    {
                        // Only a strictly larger curve can be a container, so equal-area curves
                        // never nest in each other.
                        if (i == j || area[j] <= area[i])
                            continue;
                        // Among all containers, the one with the smallest area is kept, giving the
                        // immediate parent rather than an outer ancestor.
                        if (Curve.PlanarClosedCurveRelationship(curves[i], curves[j], pl, tol) == RegionContainment.AInsideB)
                            if (parent[i] < 0 || area[j] < area[parent[i]])
                                parent[i] = j;
                    }
                }
                var groups = new Dictionary<int, SheetNestPart>();
                for (var i = 0; i < curves.Count; i++)
                    if (Depth(i) % 2 == 0) // biên ngoài (cũng cho curve phẳng rời nhau)
                    {
                        var outer = new SheetNestPart { Outer = curves[i] };
                        outer.Geometry.Add(curves[i].DuplicateCurve());
                        groups[i] = outer;
                    }
                for (var i = 0; i < curves.Count; i++)
                {
                    // An odd-depth curve becomes a hole of its parent, which has even depth and so
                    // already owns a group.
                    if (Depth(i) % 2 == 1 && groups.TryGetValue(parent[i], out var host))
                    {
                        host.Holes.Add(curves[i]);
                        host.Geometry.Add(curves[i].DuplicateCurve());
                    }
                }
                // Groups are ordered by the index of their outer curve, so curve parts follow the
                // input order of their outlines.
                list.AddRange(groups.OrderBy(kv => kv.Key).Select(kv => kv.Value));
            }

            if (list.Count == 0)
            {
                error = "Không có chi tiết nào đọc được.";
                return null;
            }
            // Quantity is either empty, a single value for all parts, or exactly one value per
            // part after grouping.
            if (qty.Count > 1 && qty.Count != list.Count)
            {
                error = $"Quantity phải là một số hoặc đúng {list.Count} số (đã nhận {list.Count} chi tiết sau khi gom lỗ).";
                return null;
            }
            for (var i = 0; i < list.Count; i++)
            {
                // An empty Quantity keeps each part's own count: the SM value, or the default for
                // other inputs.
                if (qty.Count == 1)
                    list[i].Quantity = qty[0];
                else if (qty.Count > 1)
                    list[i].Quantity = qty[i];
                if (list[i].Quantity < 1)
                {
                    error = "Quantity phải ≥ 1.";
                    return null;
                }
                // IDs are matched by position in the final part list. Blank entries keep the
                // existing ID.
                if (i < ids.Count && !string.IsNullOrWhiteSpace(ids[i]))
                    list[i].Id = ids[i].Trim();
                // Parts still without a name get a position-based one, e.g. the third part becomes
                // "P3".
                if (list[i].Id.Length == 0)
                    list[i].Id = "P" + (i + 1);
            }
            return list;
        }

        /// <summary>
        /// Hỏi giá ví xếp phôi rồi mới xếp; bị từ chối thì không chạy lõi. Chỉ
        /// trừ tiền khi lượt xong, hợp lệ và có chi tiết được đặt — huỷ thì không
        /// trừ. <paramref name="charge"/> là task trừ tiền (hoặc task đã xong).
        /// </summary>
        public static SheetNestResult RunWithWallet(SheetNestRequest request, string exe,
            NestWalletGate wallet, CancellationToken token,
            Action<string> status, Action<double> progress, out Task charge)
        {
            // Every early return leaves charge as an already finished task, so callers can always
            // await it.
            charge = Task.CompletedTask;
            status?.Invoke("Đang hỏi giá lượt xếp…");
            // The quote is requested before the engine starts, so a refused quote costs no engine
            // time.
            var quote = wallet.Ask(JobRows(request), token);
            if (!quote.Allowed)
                return new SheetNestResult
                {
                    Error = quote.Message,
                    Report = "KHÔNG XẾP: " + quote.Message,
                };
            status?.Invoke($"Đang xếp ({request.Mode})…");
            var result = SheetNestEngine.Run(request, exe, token, progress);
            // Huỷ, lượt lỗi hoặc không đặt được gì: không trừ.
            if (token.IsCancellationRequested || !quote.Paid || !result.Ok || result.Placements.Count == 0)
                return result;
            // The charge is based on the number of sheets used. It only happens for a paid quote
            // and a successful run that placed something, not cancelled.
            charge = wallet.ChargeAsync(quote, result.SheetCount);
            // The balance shown is the quoted balance minus the cost, an estimate computed before
            // the charge completes.
            result.Report += string.Format(CultureInfo.CurrentCulture,
                "Phí lượt xếp: {0:N0} ₫ ({1} loại chi tiết) · ví còn ≈ {2:N0} ₫",
                quote.Cost, quote.PartTypes, quote.Balance - quote.Cost) + Environment.NewLine;
            return result;
        }

        /// <summary>
        /// Input lượt xếp quy ra bảng đo phôi cho ví: diện tích biên ngoài (mm²) và
        /// số lượng, đơn vị tài liệu đổi theo <see cref="SheetNestRequest.UnitToMm"/>.
        /// </summary>
        public static List<NestSolver.NestJobPart> JobRows(SheetNestRequest q)
        {
            // Area scales with the square of the length factor, e.g. UnitToMm = 25.4 gives f =
            // 645.16, so 10 in² becomes 6451.6 mm².
            var f = q.UnitToMm * q.UnitToMm;
            var rows = new List<NestSolver.NestJobPart>(q.Parts.Count);
            foreach (var p in q.Parts)
            {
                double mm2 = 0;
                if (p.Outer != null)
                {
                    // A part with no outline, or an outline whose area cannot be computed, is sent
                    // with area 0.
                    using var amp = AreaMassProperties.Compute(p.Outer);
                    if (amp != null) mm2 = Math.Abs(amp.Area) * f;
                }
                rows.Add(new NestSolver.NestJobPart { Name = p.Id, Quantity = p.Quantity, AreaMm2 = mm2 });
            }
            return rows;
        }

        /// <summary>
        /// Khoá băm của lượt: khác ở bất kỳ input nào ⇒ khác khoá ⇒ bỏ kết quả cũ.
        /// </summary>
        private static string Key(SheetNestRequest q, string solver)
        {
            // "R" formatting keeps every double exactly, so even tiny changes to a dimension
            // produce a different key.
            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            sb.Append(string.Join("|",
                q.SheetWidth.ToString("R", inv), q.SheetHeight.ToString("R", inv),
                q.Margin.ToString("R", inv), q.Kerf.ToString("R", inv),
                q.Spacing.ToString("R", inv), q.Rotation, q.Mode, q.HoleNesting,
                q.TimeBudgetSeconds.ToString("R", inv), q.Target.ToString(),
                q.UnitToMm.ToString("R", inv), solver, q.RemnantAxis));
            // Remnants and sizes are added in list order, so reordering them also changes the key.
            foreach (var r in q.Remnants)
                sb.Append("|R").Append(r.Width.ToString("R", inv)).Append('x')
                  .Append(r.Height.ToString("R", inv)).Append('x').Append(r.Count);
            foreach (var s in q.Sizes)
                sb.Append("|S").Append(s.Width.ToString("R", inv)).Append('x')
                  .Append(s.Height.ToString("R", inv));
            foreach (var p in q.Parts)
            {
                // Each part adds its ID, quantity and fixed rotation, then 17 evenly spaced points
                // per curve at k/16 of its domain. Moving or reshaping a part changes the key.
                sb.Append('#').Append(p.Id).Append('|').Append(p.Quantity).Append('|')
                  .Append(p.Rotation ?? "");
                // Lấy mẫu 17 điểm trên mỗi curve: hình đổi ⇒ khoá đổi.
                foreach (var c in new[] { p.Outer }.Concat(p.Holes))
                    for (var k = 0; k <= 16; k++)
                        sb.Append(';').Append(c.PointAt(c.Domain.ParameterAt(k / 16.0)));
            }
            // SHA-256 keeps the key at a fixed 64 hex characters however many parts and points go
            // into it.
            using var sha = SHA256.Create();
            return System.Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        /// <summary>
        /// Calls the delegate directly on whichever thread reports. System.Progress&lt;T&gt; would
        /// post each report to the captured synchronization context.
        /// </summary>
        private sealed class Progress : IProgress<double>
        {
            private readonly Action<double> _report;
            public Progress(Action<double> report) => _report = report;
            public void Report(double value) => _report(value);
        }
    }
}
