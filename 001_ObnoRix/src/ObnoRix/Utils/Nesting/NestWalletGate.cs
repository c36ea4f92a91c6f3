using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NestSolver;

namespace ObnoRix.Utils.Nesting
{
    /// <summary>
    /// Cổng ví trước lõi xếp phôi: hỏi server báo giá cho đơn xếp, rồi sau khi lõi xong
    /// mới trừ ví, một lần cho mỗi báo giá. Server báo miễn phí thì không trừ.
    /// </summary>
    public sealed class NestWalletGate
    {
        private readonly HttpClient _http;
        private readonly Uri _server;
        private readonly string _productId, _machineId;

        public NestWalletGate(Uri server, string productId, string machineId, HttpMessageHandler handler = null, TimeSpan? timeout = null)
        {
            string base_ = server.ToString();
            _server = new Uri(base_.EndsWith("/", StringComparison.Ordinal) ? base_ : base_ + "/");
            _productId = productId ?? ""; _machineId = machineId ?? "";
            _http = handler == null ? new HttpClient() : new HttpClient(handler, false);
            _http.Timeout = timeout ?? TimeSpan.FromSeconds(12);
        }

        /// <summary>Hỏi server báo giá cho một đơn xếp. Không gọi được server hoặc câu trả lời
        /// không hợp lệ thì trả báo giá mặc định: cho xếp và không trừ ví.</summary>
        public Quote Ask(IReadOnlyCollection<NestJobPart> parts, CancellationToken cancel)
        {
            var q = new Quote { PartTypes = parts.Count, JobKey = NestJobKey.Of(parts) };
            var j = Post("api/nest/quote", new { machineId = _machineId, productId = _productId, partTypes = q.PartTypes, jobKey = q.JobKey }, cancel);
            if (j == null) return q;
            if (j.Value.ValueKind != JsonValueKind.Object || !IsBool(j.Value, "free") || !IsBool(j.Value, "enough")) return q;
            q.Answered = true;
            q.Reason = Text(j.Value, "reason");
            q.Cost = Int(j.Value, "cost"); q.Balance = Int(j.Value, "balance"); q.Shortfall = Int(j.Value, "shortfall");
            if (Bool(j.Value, "free")) return q;
            q.Paid = true;
            if (Bool(j.Value, "enough")) return q;
            q.Allowed = false;
            q.Message = $"Lượt xếp này tốn {q.Cost:N0} ₫, ví còn {q.Balance:N0} ₫ — thiếu {q.Shortfall:N0} ₫. "
                      + "Nạp thêm vào ví của máy này, hoặc mua gói năm / vĩnh viễn ObnoRix để xếp không giới hạn "
                      + "(chuột phải component → License…).";
            return q;
        }

        /// <summary>Trừ ví sau khi xếp thành công — chỉ một lần cho một báo giá, chạy nền.</summary>
        public Task ChargeAsync(Quote quote, int sheets)
        {
            if (quote == null || !quote.Paid || quote.PartTypes <= 0) return Task.CompletedTask;
            if (Interlocked.Exchange(ref quote.Charged, 1) != 0) return Task.CompletedTask; // mỗi đơn xếp chỉ trừ ví một lần
            var body = new { machineId = _machineId, productId = _productId, partTypes = quote.PartTypes, sheets, jobKey = quote.JobKey };
            return Task.Run(() => Post("api/nest/charge", body, CancellationToken.None));
        }

        // Gọi đồng bộ; trả null khi lỗi hoặc server trả mã không thành công. Hủy thật thì ném lại.
        private JsonElement? Post(string path, object body, CancellationToken cancel)
        {
            try
            {
                using (var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"))
                using (var res = _http.PostAsync(new Uri(_server, path), content, cancel).GetAwaiter().GetResult())
                {
                    if (!res.IsSuccessStatusCode) return null;
                    string text = res.Content.ReadAsStringAsync(cancel).GetAwaiter().GetResult();
                    using (var doc = JsonDocument.Parse(text)) return doc.RootElement.Clone();
                }
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch { return null; }
        }

        private static bool Bool(JsonElement r, string name) =>
            r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.True;

        private static bool IsBool(JsonElement r, string name) =>
            r.TryGetProperty(name, out var e)
            && (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False);

        private static long Int(JsonElement r, string name) =>
            r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : 0;

        private static string Text(JsonElement r, string name) =>
            r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

        public sealed class Quote
        {
            // Answered = server trả lời hợp lệ. Charged 0/1 bảo đảm chỉ trừ ví một lần.
            public bool Answered;
            public bool Allowed = true, Paid; // Paid = phải trừ ví sau khi lõi xong
            public long Cost, Balance, Shortfall;
            public int PartTypes;
            public string JobKey = "";
            public string Reason = "", Message = "";
            internal int Charged;
        }
    }
}
