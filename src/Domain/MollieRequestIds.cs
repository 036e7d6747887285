using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// Derivation of Mollie's <c>Idempotency-Key</c>:
/// <c>"hostpanel-" + operation + "-" + hex(SHA256(input))</c>. The operation prefixes keep keys
/// for different operations apart.
/// </summary>
internal static class MollieRequestIds
{
    private const string PaymentPrefix = "payment";
    private const string RefundPrefix = "refund";
    private const string CustomerPrefix = "customer";
    private const string ChargePrefix = "charge";
    private const string SaveMethodPrefix = "savemethod";
    private const char FieldSeparator = '\n';

    /// <summary>
    /// Derived from the order number, amount, currency, return URL and optional customer id. No
    /// clock and no minted component, so a replay with the same inputs derives the same key.
    /// </summary>
    public static string ForPayment(
        string orderNumber,
        long amountMinor,
        string currencyAlpha,
        string returnUrl,
        string? customerId)
    {
        // Fields are joined with a newline, so order "12" with amount "3" and order "1" with
        // amount "23" stay distinct. The amount is formatted invariantly so the key does not shift
        // with server culture. A null customer id and an empty one derive the same key.
        var input = string.Join(
            FieldSeparator,
            orderNumber,
            amountMinor.ToString(CultureInfo.InvariantCulture),
            currencyAlpha,
            returnUrl,
            customerId ?? string.Empty);
        return "hostpanel-" + PaymentPrefix + "-" + Digest(input);
    }

    /// <summary>
    /// A fresh random identity per refund attempt.
    /// </summary>
    public static string ForRefund() =>
        "hostpanel-" + RefundPrefix + "-" + Digest(Guid.NewGuid().ToString("N"));

    /// <summary>A key derived from the host's refund id, stable across retries.</summary>
    public static string ForRefund(string refundId)
    {
        // A blank id is rejected rather than hashed, since every blank call would otherwise share
        // one key.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);
        return "hostpanel-" + RefundPrefix + "-" + Digest(refundId);
    }

    /// <summary>
    /// Keyed on the round-trip value the host passes as clientReference.
    /// </summary>
    public static string ForCustomer(string clientReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientReference);
        return "hostpanel-" + CustomerPrefix + "-" + Digest(clientReference);
    }

    /// <summary>
    /// The host's per-attempt idempotency key, namespaced for the charge operation.
    /// </summary>
    public static string ForCharge(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);
        return "hostpanel-" + ChargePrefix + "-" + Digest(idempotencyKey);
    }

    /// <summary>
    /// A fresh random identity per save-method attempt.
    /// </summary>
    public static string ForSaveMethod() =>
        "hostpanel-" + SaveMethodPrefix + "-" + Digest(Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Lowercase hex of the 32-byte hash is 64 characters, so a payment key is 18 + 64 = 82
    /// characters long.
    /// </summary>
    private static string Digest(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
