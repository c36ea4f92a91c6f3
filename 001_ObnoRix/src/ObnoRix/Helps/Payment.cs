/*
 * Data shapes for product pricing, promo quotes, payment details, payment status and trial
 * activation, read and written with System.Text.Json. Most properties fix their JSON field name by
 * attribute, and JsonPropertyOrder affects only the order fields are written in. HasBankDetails is
 * the only computed member.
 */
using System.Text.Json.Serialization;

namespace ObnoRix.Helps;

public sealed class ProductPricing
{
    /// <summary>
    /// ProductId and DisplayName carry no JsonPropertyName, so their JSON names follow the
    /// serializer options in use.
    /// </summary>
    public string ProductId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Properties without JsonPropertyOrder default to order 0, so the two untagged ones above are
    /// written before these ordered fields.
    /// </summary>
    [JsonPropertyName("priceVnd"), JsonPropertyOrder(11)]
    public int PriceVnd { get; set; }
    [JsonPropertyName("priceBeforeVnd"), JsonPropertyOrder(12)]
    public int PriceBeforeVnd { get; set; }
    [JsonPropertyName("onSale"), JsonPropertyOrder(13)]
    public bool OnSale { get; set; }
    [JsonPropertyName("salePercent"), JsonPropertyOrder(14)]
    public int SalePercent { get; set; }
    [JsonPropertyName("saleUntil"), JsonPropertyOrder(15)]
    public DateTimeOffset? SaleUntil { get; set; }
    [JsonPropertyName("durationDays"), JsonPropertyOrder(16)]
    public int DurationDays { get; set; }
}

public sealed class PromoQuote
{
    [JsonPropertyName("valid"), JsonPropertyOrder(11)]
    public bool Valid { get; set; }
    [JsonPropertyName("code"), JsonPropertyOrder(12)]
    public string Code { get; set; } = string.Empty;
    [JsonPropertyName("message"), JsonPropertyOrder(13)]
    public string Message { get; set; } = string.Empty;
    [JsonPropertyName("discount"), JsonPropertyOrder(14)]
    public int Discount { get; set; }
    [JsonPropertyName("finalAmount"), JsonPropertyOrder(15)]
    public int FinalAmount { get; set; }
}

public sealed class PaymentInfo
{
    /// <summary>
    /// Only the relative order values matter, so starting at 12 rather than 11 does not change the
    /// output.
    /// </summary>
    [JsonPropertyName("purchaseToken"), JsonPropertyOrder(12)]
    public string PurchaseToken { get; set; } = string.Empty;
    [JsonPropertyName("orderCode"), JsonPropertyOrder(13)]
    public long OrderCode { get; set; }
    [JsonPropertyName("amount"), JsonPropertyOrder(14)]
    public int Amount { get; set; }
    [JsonPropertyName("expiresAt"), JsonPropertyOrder(15)]
    public DateTimeOffset? ExpiresAt { get; set; }
    [JsonPropertyName("qrCode"), JsonPropertyOrder(16)]
    public string QrCode { get; set; } = string.Empty;
    [JsonPropertyName("checkoutUrl"), JsonPropertyOrder(17)]
    public string CheckoutUrl { get; set; } = string.Empty;
    [JsonPropertyName("bankName"), JsonPropertyOrder(18)]
    public string BankName { get; set; } = string.Empty;
    [JsonPropertyName("bin"), JsonPropertyOrder(19)]
    public string Bin { get; set; } = string.Empty;
    [JsonPropertyName("accountNumber"), JsonPropertyOrder(20)]
    public string AccountNumber { get; set; } = string.Empty;
    [JsonPropertyName("accountName"), JsonPropertyOrder(21)]
    public string AccountName { get; set; } = string.Empty;
    [JsonPropertyName("transferContent"), JsonPropertyOrder(22)]
    public string TransferContent { get; set; } = string.Empty;
    /// <summary>
    /// True only when both account number and bank name are non-blank; as a public read-only
    /// property it is written on serialization and ignored when reading.
    /// </summary>
    public bool HasBankDetails =>
        !string.IsNullOrWhiteSpace(AccountNumber) && !string.IsNullOrWhiteSpace(BankName);
}

public sealed class PaymentStatus
{
    [JsonPropertyName("paid"), JsonPropertyOrder(13)]
    public bool Paid { get; set; }
    [JsonPropertyName("expired"), JsonPropertyOrder(14)]
    public bool Expired { get; set; }
    [JsonPropertyName("expiresAt"), JsonPropertyOrder(15)]
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>
    /// Nullable, unlike the other strings in this class, so callers must handle a missing key.
    /// </summary>
    [JsonPropertyName("licenseKey"), JsonPropertyOrder(16)]
    public string? LicenseKey { get; set; }
    [JsonPropertyName("productId"), JsonPropertyOrder(17)]
    public string ProductId { get; set; } = string.Empty;
    [JsonPropertyName("email"), JsonPropertyOrder(18)]
    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// Only the key and the validity flag are read from the trial response; other JSON fields are
/// ignored by default.
/// </summary>
public sealed class TrialActivationResponse
{
    [JsonPropertyName("licenseKey"), JsonPropertyOrder(12)]
    public string LicenseKey { get; set; } = string.Empty;
    [JsonPropertyName("valid"), JsonPropertyOrder(13)]
    public bool Valid { get; set; }
}
