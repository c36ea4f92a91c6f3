// Stand-in for the licence, payment, payload and wallet server: it refuses every licence, trial and promo code, leaves payments unpaid, quotes every nest as unpaid with an empty wallet, and has no payloads.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LicenseServer;

public static class Program
{
    /// <summary>Usage: LicenseServer PORT — listens on http://127.0.0.1:PORT/ until stopped (Ctrl+C).</summary>
    public static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out int port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("Usage: LicenseServer PORT");
            return 2;
        }
        using var server = new StandInServer(port, Console.Out);
        Console.WriteLine("Licence server stand-in on " + server.Address + " (it refuses every licence). Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}

/// <summary>The server: answers the plug-in's endpoints until disposed.</summary>
public sealed class StandInServer : IDisposable
{
    public const string ActivateRefusal = "This licence server issues no licences: the key is refused.";
    public const string ValidateRefusal = "No licence is active for this machine.";
    public const string ReleaseRefusal = "No licence is bound to this machine, so none can be released.";
    public const string TrialRefusal = "No trial is offered for this machine.";
    public const string PromoRefusal = "The promo code is not recognised.";
    public const string WalletRefusal = "The wallet of this machine is empty.";
    // The wallet is never topped up; a nest is priced per part type, so the plug-in can show its shortfall.
    public const long NestPricePerPartType = 1000;

    static readonly TimeSpan OrderLifetime = TimeSpan.FromMinutes(15);

    private readonly HttpListener _listener = new();
    private readonly TextWriter? _log;
    private readonly ConcurrentDictionary<long, Order> _orders = new();
    private long _lastOrderCode;

    public Uri Address { get; }

    public StandInServer(int port, TextWriter? log = null)
    {
        Address = new Uri($"http://127.0.0.1:{port}/");
        _log = log;
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        string path = request.Url!.AbsolutePath.Trim('/');
        int status;
        object body;
        try
        {
            (status, body) = Answer(request.HttpMethod, path, request);
        }
        catch (JsonException ex)
        {
            (status, body) = (400, new { error = "Malformed request body: " + ex.Message });
        }
        _log?.WriteLine($"{request.HttpMethod} /{path} -> {status}");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        try { response.OutputStream.Write(bytes); }
        catch (Exception) { /* the client went away */ }
        finally { response.Close(); }
    }

    private (int Status, object Body) Answer(string method, string path, HttpListenerRequest request)
    {
        string[] parts = path.Split('/');
        switch (method, path)
        {
            case ("POST", "api/activate"):
                return (200, new { valid = false, error = ActivateRefusal });
            case ("POST", "api/validate"):
                return (200, new { valid = false, error = ValidateRefusal });
            case ("POST", "api/release"):
                return (404, new { error = ReleaseRefusal });
            case ("GET", "api/pricing"):
                // Nothing is for sale: no product has a price.
                return (200, Array.Empty<object>());
            case ("POST", "api/obnorix/trial/activate"):
                return (403, new { error = TrialRefusal });
            case ("POST", "api/promo/check"):
            {
                var json = ReadJson(request);
                return (200, new { valid = false, code = Text(json, "code"), message = PromoRefusal, discount = 0, finalAmount = Number(json, "amount") });
            }
            case ("POST", "api/create-payment"):
                return (200, CreateOrder(ReadJson(request)));
            case ("POST", "api/nest/quote"):
            {
                long cost = Number(ReadJson(request), "partTypes") * NestPricePerPartType;
                return (200, new { free = false, enough = false, reason = WalletRefusal, cost, balance = 0L, shortfall = cost });
            }
            case ("POST", "api/nest/charge"):
                return (402, new { error = WalletRefusal });
        }

        if (method == "GET" && parts.Length == 3 && path.StartsWith("api/order-status/", StringComparison.Ordinal))
        {
            var order = FindOrder(parts[2], request);
            if (order is null) return (404, new { error = "Order not found." });
            // Nothing ever pays an order here: it stays unpaid until it expires.
            return (200, new { paid = false, expired = DateTimeOffset.UtcNow > order.ExpiresAt, expiresAt = order.ExpiresAt, licenseKey = (string?)null, productId = order.ProductId, email = order.Email });
        }
        if (method == "POST" && parts.Length == 3 && path.StartsWith("api/order-cancel/", StringComparison.Ordinal))
        {
            var order = FindOrder(parts[2], request);
            if (order is null) return (404, new { error = "Order not found." });
            _orders.TryRemove(order.Code, out _);
            return (200, new { cancelled = true });
        }
        if (method == "GET" && path.StartsWith("api/payloads/", StringComparison.Ordinal))
            return (404, new { error = "No payloads are published on this server." });
        return (404, new { error = "Not found." });
    }

    private object CreateOrder(JsonElement json)
    {
        string machineId = Text(json, "machineId");
        // A new order replaces the one the client names for cancelling.
        if (_orders.TryGetValue(Number(json, "cancelOrderCode"), out var previous)
            && previous.PurchaseToken == Text(json, "cancelPurchaseToken") && previous.MachineId == machineId)
            _orders.TryRemove(previous.Code, out _);

        var order = new Order(
            Interlocked.Increment(ref _lastOrderCode),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            machineId,
            Text(json, "productId"),
            Text(json, "email"),
            DateTimeOffset.UtcNow + OrderLifetime);
        _orders[order.Code] = order;
        // No QR code, checkout link or bank account: there is no way to pay.
        return new { purchaseToken = order.PurchaseToken, orderCode = order.Code, amount = Number(json, "amount"), expiresAt = order.ExpiresAt };
    }

    private Order? FindOrder(string code, HttpListenerRequest request)
    {
        if (!long.TryParse(code, out long orderCode) || !_orders.TryGetValue(orderCode, out var order)) return null;
        return order.MachineId == request.Headers["X-Machine-Id"] && order.PurchaseToken == request.Headers["X-Purchase-Token"] ? order : null;
    }

    private static JsonElement ReadJson(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        string text = reader.ReadToEnd();
        if (string.IsNullOrWhiteSpace(text)) return default;
        using var document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    private static string Text(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

    private static long Number(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long v) ? v : 0;

    private sealed record Order(long Code, string PurchaseToken, string MachineId, string ProductId, string Email, DateTimeOffset ExpiresAt);
}
