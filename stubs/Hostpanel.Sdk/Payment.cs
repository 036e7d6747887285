// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>What the host asks a checkout for. Money is in minor units; currencies are ISO 4217 numeric codes.</summary>
public sealed class PaymentInstruction
{
    public string OrderNumber { get; init; } = string.Empty;
    public long AmountMinor { get; init; }
    /// <summary>Null means the plugin's configured currency.</summary>
    public string? Currency { get; init; }
    public string? Description { get; init; }
    public string ReturnUrl { get; init; } = string.Empty;
    public string CallbackBaseUrl { get; init; } = string.Empty;
    public string? Language { get; init; }
    public string? PayerEmail { get; init; }
    public string? CustomerRef { get; init; }
    public bool SavePaymentMethod { get; init; }
}

/// <summary>What the host asks a refund for, under its own refund id.</summary>
public sealed class RefundInstruction
{
    public string GatewayOrderId { get; init; } = string.Empty;
    public long AmountMinor { get; init; }
    public string? Currency { get; init; }
    public string RefundId { get; init; } = string.Empty;
}

/// <summary>A checkout the customer is sent to.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, string? GatewayReference);

/// <summary>The host's read of a payment: its state and, once paid, what was taken.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string? GatewayStatus,
    long? AmountMinor = null,
    string? Currency = null);

/// <summary>Where a refund stands, under the gateway's reference for it.</summary>
public sealed record PaymentRefundResult(PaymentRefundState State, string GatewayReference)
{
    public static PaymentRefundResult Pending(string reference) => new(PaymentRefundState.Pending, reference);
    public static PaymentRefundResult Completed(string reference) => new(PaymentRefundState.Completed, reference);
    public static PaymentRefundResult Failed(string reference) => new(PaymentRefundState.Failed, reference);
}

/// <summary>A plugin that takes payments.</summary>
public interface IPaymentPlugin
{
    string CurrencyCode { get; }
    bool AcceptsCurrency(string currencyNumeric);
    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);
    Task<GatewayPaymentStatus> GetPaymentStatusAsync(string gatewayOrderId, CancellationToken ct);
    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

public interface IPaymentCancelPlugin
{
    Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct);
}

/// <summary>A plugin whose refunds the host can start and follow under its own refund id.</summary>
public interface IPaymentRefundStatePlugin
{
    Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct);
    Task<PaymentRefundResult?> GetRefundStateAsync(RefundInstruction instruction, string gatewayReference, CancellationToken ct);
}
