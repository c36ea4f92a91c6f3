/*
 * Manages the add-in's license state: it keeps a DPAPI-encrypted cache of the last server verdict,
 * checks that cache locally, and talks to the license server to activate, validate, release,
 * price, start a trial, apply promo codes and handle payments. The lazily created single instance
 * loads the cache and validates it in its constructor, then starts a background server check.
 * Local checks pass the cache to LicenseValidationPolicy.Evaluate, and server results write back
 * into the cache. _gate guards the cache and the public state, and _networkGate allows one
 * validation call at a time. LicenseChanged fires outside the lock whenever the UI should re-read
 * the state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Grasshopper.Kernel;
using Rhino;
using Timer = System.Windows.Forms.Timer;
using QRCoder;

namespace ObnoRix.Helps
{
    // ════════════════════════════════════════════════════════════════
    //  LICENSE CENTER — nguồn sự thật duy nhất về bản quyền.
    // ════════════════════════════════════════════════════════════════
    public sealed class LicenseCenter
    {
        /// <summary>
        /// Sent with activation, validation, promo and payment requests, and used to pick the paid
        /// row from the pricing list.
        /// </summary>
        public const string ProductId = "JALDATEC_PRO";
        public const string TrialProductId = "JALDATEC_TRIAL";
        public const string DefaultServerUrl = "https://license-server.example";

        /// <summary>
        /// Reads the assembly version, falling back to four zeros when the assembly has none; it
        /// appears in the User-Agent header.
        /// </summary>
        static internal string ClientVersion => typeof(LicenseCenter).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        /// <summary>
        /// Delay before the next background validation after the server answers.
        /// </summary>
        static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Shorter delay used after any failed validation, so a lost connection is retried soon.
        /// </summary>
        static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Web defaults give camelCase property names on the wire, and case-insensitive matching
        /// accepts either casing in replies.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// A hash of a fixed string, used as DPAPI entropy; changing it makes every existing cache
        /// unreadable, and LoadCache then starts from an empty cache.
        /// </summary>
        static readonly byte[] StoreEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("BelbeVan.JALDATEC_PRO.LicenseCache.v1"));
        static readonly string LicenseDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObnoRix", "License");
        static readonly string LicenseFile = Path.Combine(LicenseDirectory, "license.dat");
        /// <summary>
        /// Older cache location; LoadCache copies it to LicenseFile once, when only the old file
        /// exists.
        /// </summary>
        static readonly string LegacyLicenseFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelbeVan", "License", "license.dat");

        // Singleton
        private static readonly Lazy<LicenseCenter> LazyInstance = new(() => new LicenseCenter());
        /// <summary>
        /// Lazy&lt;T&gt; uses its default thread-safe mode, so the constructor, which does file I/O
        /// and starts a network check, runs once even under concurrent first access.
        /// </summary>
        public static LicenseCenter Instance => LazyInstance.Value;

        /// <summary>
        /// Guards _cache and the public state properties; methods named NoLock expect the caller to
        /// hold it.
        /// </summary>
        private readonly object _gate = new();
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Allows one RefreshFromServerAsync at a time, whether started by BeginRefresh or by an
        /// activation.
        /// </summary>
        private readonly SemaphoreSlim _networkGate = new(1, 1);
        /// <summary>
        /// UTC ticks before which a non-forced BeginRefresh does nothing; it is zero at start, so
        /// the first call always runs, and it is read and written through Interlocked.
        /// </summary>
        private long _nextRefreshUtcTicks;
        /// <summary>
        /// 1 while a background refresh task is running, otherwise 0.
        /// </summary>
        private int _backgroundRefreshRunning;
        private LicenseCache _cache = new LicenseCache();

        // ── trạng thái hiện tại trên RAM ──
        public bool IsValid { get; private set; }
        public string Reason { get; private set; } = "Chưa kiểm tra bản quyền";
        /// <summary>
        /// Computed once when the instance is built and sent with every machine-bound request.
        /// </summary>
        public string MachineId { get; } = HardwareFingerprint.GetMachineId();

        public DateTimeOffset? ActivatedAtUtc { get; private set; }
        public DateTimeOffset? ExpiresAtUtc { get; private set; }
        public DateTimeOffset? LastVerifiedUtc { get; private set; }
        public Uri ServerUri { get; }

        // Sự kiện: GUI lắng nghe để bật/tắt các nút UI.
        public event EventHandler? LicenseChanged;

        /// <summary>
        /// The order matters: the server URI must exist before the HttpClient uses it as
        /// BaseAddress, and the cache must load before Validate, so the UI gets a local verdict at
        /// once while the server check runs in the background.
        /// </summary>
        private LicenseCenter()
        {
            Directory.CreateDirectory(LicenseDirectory);
            ServerUri = ResolveServerUri();
            // A ConnectTimeout of 10 s and an overall Timeout of 25 s mean an unresponsive server
            // ends in OperationCanceledException while the caller's token is still not cancelled,
            // which is the case the catch filters below treat as 'server too slow'.
            _httpClient = new HttpClient(new SocketsHttpHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.Brotli,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                ConnectTimeout = TimeSpan.FromSeconds(10)
            })
            {
                BaseAddress = ServerUri,
                Timeout = TimeSpan.FromSeconds(25)
            };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ObnoRix/" + ClientVersion);
            // Any failure to read or decrypt the cache is absorbed inside LoadCache, so
            // construction continues with an empty cache.
            LoadCache();
            Validate();
            BeginRefresh();
        }

        // ── public API ──
        public void Validate()
        {
            bool changed;
            lock (_gate)
            {
                var previous = StateNoLock();
                ApplyLocalValidationNoLock(DateTimeOffset.UtcNow);
                var current = StateNoLock();
                // Only validity and expiry count as a change; for example, an expiry going from
                // null to a date, or between two dates, raises the event, but a change in Reason
                // alone does not.
                changed = previous.IsValid != current.IsValid
                    || previous.ExpiresAt.HasValue != current.ExpiresAt.HasValue
                    || (previous.ExpiresAt.HasValue && current.ExpiresAt.HasValue && previous.ExpiresAt.Value != current.ExpiresAt.Value);
            }
            // Raised after the lock is released, so handlers can call back into StatusText or
            // Validate without deadlocking.
            if (changed) LicenseChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Snapshot of the two fields that decide whether LicenseChanged is raised.
        /// </summary>
        private (bool IsValid, DateTimeOffset? ExpiresAt) StateNoLock() => (IsValid, ExpiresAtUtc);

        /// <summary>Bắt đầu kiểm server trong nền. Không chặn luồng gọi.</summary>
        public void BeginRefresh(bool force = false)
        {
            // Without force, nothing happens until _nextRefreshUtcTicks, which a finished refresh
            // sets to 6 hours ahead, or 2 minutes ahead after a failure.
            if (!force && DateTime.UtcNow.Ticks < Interlocked.Read(ref _nextRefreshUtcTicks)) return;
            // Atomically claims the running flag; a second caller that finds it already set
            // returns at once instead of queuing another task.
            if (Interlocked.Exchange(ref _backgroundRefreshRunning, 1) != 0) return;
            _ = Task.Run(async () =>
            {
                // RefreshFromServerAsync catches its own network errors, and the finally clears
                // the flag even if it throws, so later calls are not locked out.
                try { await RefreshFromServerAsync(force).ConfigureAwait(false); }
                finally { Interlocked.Exchange(ref _backgroundRefreshRunning, 0); }
            });
        }

        // ── kích hoạt / kích hoạt thử / phát hành bản quyền ──
        public async Task<(bool Ok, string Error)> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
        {
            // A null key becomes empty; for example, " ab12cd " becomes "AB12CD", which meets the
            // 6-character minimum.
            string normalizedKey = (licenseKey ?? string.Empty).Trim().ToUpperInvariant();
            if (normalizedKey.Length < 6) return (false, "Mã bản quyền không hợp lệ.");
            try
            {
                using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                    "api/activate",
                    new { licenseKey = normalizedKey, machineId = MachineId, productId = ProductId },
                    JsonOptions,
                    cancellationToken).ConfigureAwait(false);
                var body = await ReadResponseAsync(response, cancellationToken).ConfigureAwait(false);
                // A 2xx reply with valid not true is still a refusal; the server's error text is
                // preferred over the status code message.
                if (!response.IsSuccessStatusCode || body?.Valid != true)
                    return (false, body?.Error ?? $"Server từ chối kích hoạt ({(int)response.StatusCode}).");

                // The key is stored before the forced refresh, so the activation survives even if
                // that refresh fails.
                lock (_gate)
                {
                    _cache.LicenseKey = normalizedKey;
                    SaveCacheNoLock();
                }

                // Activation counts as successful only if the following api/validate call returns
                // and sets IsValid; otherwise the policy's Reason is returned.
                return await RefreshFromServerAsync(force: true, cancellationToken).ConfigureAwait(false)
                    ? (true, "Kích hoạt thành công.")
                    : (false, Reason);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached when the HttpClient timeout, not the caller, cancelled the request; a
                // cancellation by the caller propagates.
                return (false, "Server phản hồi quá chậm. Vui lòng thử lại.");
            }
            catch (HttpRequestException ex)
            {
                return (false, "Không kết nối được server bản quyền: " + ex.Message);
            }
            catch (Exception ex)
            {
                return (false, "Lỗi kích hoạt: " + ex.Message);
            }
        }

        public async Task<bool> RefreshFromServerAsync(bool force = false, CancellationToken cancellationToken = default)
        {
            // The wait is outside the try, so a cancellation while waiting does not release a slot
            // that was never taken.
            await _networkGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // One timestamp is used both for the cache's verified/observed times and for the
                // local evaluation, so they agree.
                var attemptedAt = DateTimeOffset.UtcNow;
                try
                {
                    using HttpResponseMessage response = await _httpClient.PostAsJsonAsync(
                        "api/validate",
                        new { machineId = MachineId, productId = ProductId },
                        JsonOptions,
                        cancellationToken).ConfigureAwait(false);
                    var body = await ReadResponseAsync(response, cancellationToken).ConfigureAwait(false);
                    // An empty body also lands here, because ReadResponseAsync returns null for
                    // it; non-JSON bodies throw and reach the generic catch.
                    if (!response.IsSuccessStatusCode || body is null)
                    {
                        // A server error is treated as a network failure, so the cached license
                        // stays usable within the offline grace period.
                        ApplyNetworkFailure($"Server kích hoạt tạm thời lỗi ({(int)response.StatusCode}).");
                        Interlocked.Exchange(ref _nextRefreshUtcTicks, DateTime.UtcNow.Add(RetryInterval).Ticks);
                        return false;
                    }

                    lock (_gate)
                    {
                        // A negative answer keeps the previous activation and expiry dates and
                        // only records the time and the invalid flag.
                        if (body.Valid)
                        {
                            _cache.Valid = true;
                            _cache.LastVerifiedUtc = attemptedAt;
                            _cache.LastObservedUtc = attemptedAt;
                            _cache.ActivatedAtUtc = body.ActivatedAt;
                            _cache.ExpiresAtUtc = body.ExpiresAt;
                        }
                        else
                        {
                            _cache.Valid = false;
                            _cache.LastVerifiedUtc = attemptedAt;
                            _cache.LastObservedUtc = attemptedAt;
                        }
                        // Stamping the current product and machine binds the cache to them, and
                        // the snapshot passed to the policy carries both.
                        _cache.ProductId = ProductId;
                        _cache.MachineId = MachineId;
                        SaveCacheNoLock();
                        // Evaluating with attemptedAt updates IsValid, Reason and the dates from
                        // the new cache while the lock is still held.
                        ApplyLocalValidationNoLock(attemptedAt);
                    }

                    // Schedules the next routine check; BeginRefresh without force skips until
                    // then.
                    Interlocked.Exchange(ref _nextRefreshUtcTicks, DateTime.UtcNow.Add(RefreshInterval).Ticks);
                    // Raised after every successful server answer, even if nothing changed.
                    LicenseChanged?.Invoke(this, EventArgs.Empty);
                    return true;
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    ApplyNetworkFailure("Server phản hồi quá chậm.");
                    Interlocked.Exchange(ref _nextRefreshUtcTicks, DateTime.UtcNow.Add(RetryInterval).Ticks);
                    return false;
                }
                catch (HttpRequestException ex)
                {
                    ApplyNetworkFailure("Không thể kết nối server bản quyền: " + ex.Message);
                    Interlocked.Exchange(ref _nextRefreshUtcTicks, DateTime.UtcNow.Add(RetryInterval).Ticks);
                    return false;
                }
                catch (Exception ex)
                {
                    ApplyNetworkFailure("Lỗi kiểm tra bản quyền: " + ex.Message);
                    Interlocked.Exchange(ref _nextRefreshUtcTicks, DateTime.UtcNow.Add(RetryInterval).Ticks);
                    return false;
                }
            }
            finally
            {
                // Runs on every path after the wait succeeded, including exceptions not caught
                // above.
                _networkGate.Release();
            }
        }

        public async Task<(bool Ok, string Message)> ReleaseAsync(
            string? licenseKey = null,
            CancellationToken cancellationToken = default)
        {
            // A null key is sent as an empty string; only the server decides whether that is
            // accepted.
            string normalizedKey = licenseKey?.Trim().ToUpperInvariant() ?? "";

            try
            {
                var payload = new { licenseKey = normalizedKey, machineId = MachineId };
                using var response = await _httpClient.PostAsJsonAsync(
                    "api/release",
                    payload,
                    cancellationToken).ConfigureAwait(false);

                var body = await ReadResponseAsync(response, cancellationToken).ConfigureAwait(false);

                // Only the status code decides; a 2xx reply clears local state whatever its body
                // says.
                if (!response.IsSuccessStatusCode)
                    return (false, body?.Error ?? "Không thể gỡ bản quyền khỏi server.");

                // Drops the key and verdict and deletes the cache file, then raises
                // LicenseChanged.
                ClearLocalCache();

                return (true, "Đã gỡ bản quyền khỏi máy.");
            }
            catch (Exception ex)
            {
                return (false, "Lỗi gỡ bản quyền: " + ex.Message);
            }
        }

        public async Task<IReadOnlyList<ProductPricing>> GetProductPricingAsync(CancellationToken cancellationToken = default)
        {
            // Unlike the activation methods, pricing, promo and payment calls let network and JSON
            // exceptions reach the caller.
            using var response = await _httpClient.GetAsync("api/pricing", cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(ReadApiError(body, $"Không tải được bảng giá ({(int)response.StatusCode})."));
            // Keeps only rows for the paid and trial product ids, compared case-insensitively; a
            // null JSON result becomes an empty list.
            var prices = (JsonSerializer.Deserialize<List<ProductPricing>>(body, JsonOptions) ?? new List<ProductPricing>())
                .Where(row => string.Equals(row.ProductId, ProductId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(row.ProductId, TrialProductId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The trial row is optional, but a list without the paid product is an error.
            if (!prices.Any(row => string.Equals(row.ProductId, ProductId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Server chưa khai báo giá cho ObnoRix Pro.");
            return prices;
        }

        public async Task<(bool Ok, string Message)> ClaimTrialAsync(string email, CancellationToken cancellationToken = default)
        {
            try
            {
                // Email is trimmed and a null becomes empty before it is sent with the machine id.
                using var response = await _httpClient.PostAsJsonAsync(
                    "api/obnorix/trial/activate",
                    new { machineId = MachineId, email = (email ?? string.Empty).Trim() },
                    JsonOptions,
                    cancellationToken).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return (false, ReadApiError(body, "Không kích hoạt được bản dùng thử."));
                var payload = JsonSerializer.Deserialize<TrialActivationResponse>(body, JsonOptions);
                // The server must confirm the trial and return a non-blank key; that key then goes
                // through the normal activation path.
                if (payload?.Valid != true || string.IsNullOrWhiteSpace(payload.LicenseKey))
                    return (false, "Server không trả về bản quyền dùng thử hợp lệ.");
                // ActivateAsync catches its own failures, so its tuple is returned unchanged.
                return await ActivateAsync(payload.LicenseKey, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return (false, "Server phản hồi quá chậm. Vui lòng thử lại.");
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException)
            {
                // Only these three exception types become a message; any other exception
                // propagates to the caller.
                return (false, "Không kích hoạt được bản dùng thử: " + ex.Message);
            }
        }

        public async Task<PromoQuote> CheckPromoAsync(string code, int amount, CancellationToken cancellationToken = default)
        {
            // The email field is always sent empty; amount is passed through unchanged for the
            // server to quote.
            using var response = await _httpClient.PostAsJsonAsync(
                "api/promo/check",
                new { productId = ProductId, email = "", machineId = MachineId, code, amount },
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(ReadApiError(body, "Không kiểm tra được mã khuyến mãi."));
            // A JSON literal null body deserializes to null and is turned into a JsonException.
            return JsonSerializer.Deserialize<PromoQuote>(body, JsonOptions)
                   ?? throw new JsonException("Phản hồi mã khuyến mãi không hợp lệ.");
        }

        public async Task<PaymentInfo> CreatePaymentAsync(string email, int amount, int durationDays, string promoCode = "", long cancelOrderCode = 0, string cancelPurchaseToken = "", CancellationToken cancellationToken = default)
        {
            // Null strings become empty and are trimmed; the cancel order code and token default
            // to 0 and empty.
            using var response = await _httpClient.PostAsJsonAsync(
                "api/create-payment",
                new { email = (email ?? string.Empty).Trim(), productId = ProductId, purchaseType = "", machineId = MachineId, productName = "ObnoRix Pro", amount, durationDays, promoCode = (promoCode ?? string.Empty).Trim(), cancelOrderCode, cancelPurchaseToken = (cancelPurchaseToken ?? string.Empty).Trim() },
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(ReadApiError(body, $"Không tạo được đơn hàng ({(int)response.StatusCode})."));
            return JsonSerializer.Deserialize<PaymentInfo>(body, JsonOptions)
                   ?? throw new JsonException("Phản hồi tạo đơn hàng không hợp lệ.");
        }

        public async Task<PaymentStatus> GetPaymentStatusAsync(long orderCode, string purchaseToken, CancellationToken cancellationToken = default)
        {
            // Order status is looked up by code, and the machine id and purchase token are sent as
            // headers.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"api/order-status/{orderCode}");
            // TryAddWithoutValidation sends the values as given, without HttpClient's header
            // format checks.
            request.Headers.TryAddWithoutValidation("X-Machine-Id", MachineId);
            request.Headers.TryAddWithoutValidation("X-Purchase-Token", purchaseToken ?? string.Empty);
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(ReadApiError(body, $"Không kiểm tra được đơn hàng ({(int)response.StatusCode})."));
            return JsonSerializer.Deserialize<PaymentStatus>(body, JsonOptions)
                   ?? throw new JsonException("Phản hồi trạng thái đơn hàng không hợp lệ.");
        }

        public async Task CancelPaymentAsync(long orderCode, string purchaseToken, CancellationToken cancellationToken = default)
        {
            // A best-effort call: the response status is ignored, and every exception, including
            // cancellation, is swallowed.
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, $"api/order-cancel/{orderCode}");
                request.Headers.TryAddWithoutValidation("X-Machine-Id", MachineId);
                request.Headers.TryAddWithoutValidation("X-Purchase-Token", purchaseToken ?? string.Empty);
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch { }
        }

        // ── UI helpers ──
        public string StatusText()
        {
            // Locked so IsValid and ExpiresAtUtc come from the same evaluation.
            lock (_gate)
            {
                if (!IsValid) return "Bản quyền: chưa kích hoạt";
                // A null expiry means the license has no end date; the date is converted to local
                // time and printed with the invariant culture.
                var expTxt = ExpiresAtUtc?.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "vĩnh viễn";
                return $"Bản quyền hợp lệ • hạn {expTxt}";
            }
        }

        public void AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Re-checks the local cache before building the label and starts a throttled server
            // check, which can update the state after the menu is shown.
            Validate();
            BeginRefresh();
            var status = IsValid
                ? (ExpiresAtUtc is { } expires
                    ? $"hợp lệ đến {expires.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}"
                    : "hợp lệ • vĩnh viễn")
                : "chưa kích hoạt";

            // Clicking the entry opens the purchase window, not the activation dialog.
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(
                               "License • " + status, null, (_, _) => 
                               {
                                   ShowPurchaseDialog();
                               }));
        }

        public void ShowActivateDialog()
        {
            using var dlg = new ActivateForm();
            dlg.ShowDialog();
        }

        public void ShowPurchaseDialog()
        {
            
            // A WPF window, so its owner is set through WindowInteropHelper from Rhino's native
            // main window handle.
            var win = new PurchaseWindow();
            
            // Set Owner để dialog không bị chìm sau cửa sổ Rhino
            try
            {
                // A zero handle leaves the window without an owner; any failure here is ignored
                // and the window still opens.
                var ptr = Rhino.RhinoApp.MainWindowHandle();
                if (ptr != IntPtr.Zero) new System.Windows.Interop.WindowInteropHelper(win).Owner = ptr;
            }
            catch { }

            win.ShowDialog();
        }

        

        internal async Task ShowReleaseDialogAsync()
        {
            // The dialog is disposed when the method ends, after the message box is closed.
            using var input = new InputBox("Nhập mã bản quyền để gỡ khỏi máy");

            if (input.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            // Without ConfigureAwait(false), the await resumes on the caller's context, so the
            // message box below is shown from the UI thread when called there.
            var result = await ReleaseAsync(input.Value);

            System.Windows.Forms.MessageBox.Show(
                result.Message,
                "ObnoRix",
                System.Windows.Forms.MessageBoxButtons.OK,
                result.Ok
                    ? System.Windows.Forms.MessageBoxIcon.Information
                    : System.Windows.Forms.MessageBoxIcon.Error);
        }

        // ── INTERNAL ──

        /// <summary>
        /// Server lỗi/offline KHÔNG thu hồi ngay: cho phép dùng cache trong thời gian ân hạn offline rồi mới khóa.
        /// </summary>
        private void ApplyNetworkFailure(string message)
        {
            bool changed;
            lock (_gate)
            {
                var previous = StateNoLock();
                ApplyLocalValidationNoLock(DateTimeOffset.UtcNow);
                // Re-evaluation decides the message: if the cache still passes the policy, the
                // user sees how many days remain before going online again.
                if (IsValid)
                {
                    // Time left equals the grace period minus the time since the last successful
                    // verification; for example, 4.2 days left shows 5, and a negative span shows
                    // 0.
                    var remaining = LicenseValidationPolicy.OfflineGracePeriod - (DateTimeOffset.UtcNow - _cache.LastVerifiedUtc);
                    Reason = $"Đang dùng cache bản quyền; cần online lại trong {Math.Max(0, Math.Ceiling(remaining.TotalDays))} ngày.";
                }
                else
                {
                    // The network error is put in front of the policy's own reason, so both
                    // appear.
                    Reason = message + " " + Reason;
                }
                var current = StateNoLock();
                changed = previous.IsValid != current.IsValid
                    || previous.ExpiresAt.HasValue != current.ExpiresAt.HasValue
                    || (previous.ExpiresAt.HasValue && current.ExpiresAt.HasValue && previous.ExpiresAt.Value != current.ExpiresAt.Value);
            }
            // Like Validate, the event is raised outside the lock and only when validity or expiry
            // changed.
            if (changed) LicenseChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Copies the cached dates into the public properties, evaluates the policy at 'now', and
        /// may advance LastObservedUtc; callers must hold _gate.
        /// </summary>
        private void ApplyLocalValidationNoLock(DateTimeOffset now)
        {
            ActivatedAtUtc = _cache.ActivatedAtUtc;
            ExpiresAtUtc = _cache.ExpiresAtUtc;
            // DateTimeOffset.MinValue is the default for a cache that was never verified and is
            // shown as null.
            LastVerifiedUtc = _cache.LastVerifiedUtc == DateTimeOffset.MinValue ? null : _cache.LastVerifiedUtc;

            // All rules live in LicenseValidationPolicy, including the product and machine match,
            // expiry and the offline grace period; this class only supplies the snapshot and the
            // expected ids.
            var result = LicenseValidationPolicy.Evaluate(
                new LicenseValidationSnapshot(
                    _cache.Valid,
                    _cache.ProductId,
                    _cache.MachineId,
                    _cache.LastVerifiedUtc,
                    _cache.LastObservedUtc,
                    _cache.ExpiresAtUtc),
                ProductId,
                MachineId,
                now);
            IsValid = result.IsValid;
            Reason = result.Reason;

            // Ratchet thời gian: lịch sử quan sát chỉ tăng, không bao giờ lùi.
            if (IsValid && now - _cache.LastObservedUtc > TimeSpan.FromHours(1))
            {
                // Saved at most about once per hour while valid, and only forward, because a 'now'
                // before the stored value fails the test above.
                _cache.LastObservedUtc = now;
                SaveCacheNoLock();
            }
        }

        // ── persist (DPAPI + entropy) ──
        private void LoadCache()
        {
            // Called from the constructor, which is the only caller, so no other thread can see a
            // half-loaded cache.
            lock (_gate)
            {
                try
                {
                    // One-time migration: the legacy file is copied only when the new file is
                    // missing, and overwrite: false never replaces an existing cache.
                    if (!File.Exists(LicenseFile) && File.Exists(LegacyLicenseFile))
                    {
                        Directory.CreateDirectory(LicenseDirectory);
                        File.Copy(LegacyLicenseFile, LicenseFile, overwrite: false);
                    }
                    if (!File.Exists(LicenseFile)) return;
                    var cipher = File.ReadAllBytes(LicenseFile);
                    // CurrentUser scope plus the entropy means only the same Windows account can
                    // decrypt the file; anything else throws and falls into the catch.
                    var plain = ProtectedData.Unprotect(cipher, StoreEntropy, DataProtectionScope.CurrentUser);
                    // A JSON null becomes an empty cache, which the policy then judges invalid.
                    _cache = JsonSerializer.Deserialize<LicenseCache>(plain, JsonOptions) ?? new LicenseCache();
                }
                catch
                {
                    // Any read, decrypt or parse error resets to an empty cache instead of failing
                    // construction.
                    _cache = new LicenseCache();
                    Reason = "Cache bản quyền hỏng hoặc thuộc tài khoản Windows khác.";
                }
            }
        }

        /// <summary>
        /// Callers must hold _gate so _cache is not changed during serialization.
        /// </summary>
        private void SaveCacheNoLock()
        {
            try
            {
                Directory.CreateDirectory(LicenseDirectory);
                var plain = JsonSerializer.SerializeToUtf8Bytes(_cache, JsonOptions);
                var cipher = ProtectedData.Protect(plain, StoreEntropy, DataProtectionScope.CurrentUser);
                // Writing to a temporary file and then moving it over the real one means an
                // interrupted write leaves the previous cache intact.
                var temp = LicenseFile + ".tmp";
                File.WriteAllBytes(temp, cipher);
                // Any failure is ignored, so the in-memory state stays in force and the file may
                // lag behind it.
                File.Move(temp, LicenseFile, overwrite: true);
            }
            catch { /* compromise chấp nhận được */ }
        }


        // ── xóa cache bản quyền khỏi máy ──
        private void ClearLocalCache()
        {
            // State is reset under the lock and the event is raised after it is released.
            lock (_gate)
            {
                _cache = new LicenseCache();

                IsValid = false;
                ActivatedAtUtc = null;
                ExpiresAtUtc = null;
                LastVerifiedUtc = null;

                Reason = "Đã gỡ bản quyền khỏi máy.";

                // A failed delete is ignored; memory is already cleared, and the file can still be
                // read at the next start.
                try
                {
                    if (File.Exists(LicenseFile))
                        File.Delete(LicenseFile);
                }
                catch { }
            }

            LicenseChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The persisted JSON shape; LastVerifiedUtc and LastObservedUtc feed the offline-grace and
        /// clock checks in the policy.
        /// </summary>
        private sealed class LicenseCache
        {
            public bool Valid { get; set; }
            public DateTimeOffset LastVerifiedUtc { get; set; }
            public DateTimeOffset LastObservedUtc { get; set; }
            public DateTimeOffset? ActivatedAtUtc { get; set; }
            public DateTimeOffset? ExpiresAtUtc { get; set; }
            public string ProductId { get; set; } = string.Empty;
            public string MachineId { get; set; } = string.Empty;
            public string LicenseKey { get; set; } = string.Empty;
        }

        /// <summary>
        /// Reply shape of the activate, validate and release endpoints; missing fields keep their
        /// defaults, so an absent valid flag reads as false.
        /// </summary>
        private sealed class ServerResponse
        {
            public bool Valid { get; set; }
            public string? Error { get; set; }
            public DateTimeOffset? ActivatedAt { get; set; }
            public DateTimeOffset? ExpiresAt { get; set; }
        }

        private static string MaskMachineId(string value) =>
            value.Length <= 16 ? value : value[..8] + "…" + value[^6..];

        /// <summary>
        /// Returns null for an empty or whitespace body; a non-JSON body throws JsonException,
        /// which the callers' catch blocks handle.
        /// </summary>
        private static async Task<ServerResponse?> ReadResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body)) return null;
            return JsonSerializer.Deserialize<ServerResponse>(body, JsonOptions);
        }

        /// <summary>
        /// Takes the string "error" property first, then "message"; a non-string value, non-JSON
        /// text or an empty body gives the fallback.
        /// </summary>
        private static string ReadApiError(string body, string fallback)
        {
            if (string.IsNullOrWhiteSpace(body)) return fallback;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                    return error.GetString() ?? fallback;
                if (doc.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                    return message.GetString() ?? fallback;
            }
            catch (JsonException) { }
            return fallback;
        }

        /// <summary>
        /// Precedence: the two environment variables, then the two per-user registry values, then
        /// the default; registry errors are treated as no value.
        /// </summary>
        private static Uri ResolveServerUri()
        {
            var value = Environment.GetEnvironmentVariable("OBNORIX_LICENSE_SERVER_URL");
            if (string.IsNullOrWhiteSpace(value))
                value = Environment.GetEnvironmentVariable("BELBEVAN_LICENSE_SERVER_URL");
            if (string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    value = Registry.GetValue("HKEY_CURRENT_USER\\Software\\ObnoRix", "LicenseServerUrl", null)?.ToString()
                            ?? Registry.GetValue("HKEY_CURRENT_USER\\Software\\BelbeVan", "LicenseServerUrl", null)?.ToString();
                }
                catch { value = null; }
            }

            // Trims the value and ends it with exactly one slash, so a base path such as /lic
            // resolves api/validate to /lic/api/validate instead of replacing lic.
            var raw = (string.IsNullOrWhiteSpace(value) ? DefaultServerUrl : value.Trim()).TrimEnd('/') + "/";
            // A value that does not parse as an absolute URI falls back to the default server.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return new Uri(DefaultServerUrl + "/");

            var loopback = uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
            // Plain HTTP is accepted only for loopback hosts; any other non-HTTPS address falls
            // back to the default.
            if (uri.Scheme != Uri.UriSchemeHttps && !loopback) return new Uri(DefaultServerUrl + "/");
            return uri;
        }
    }
}
