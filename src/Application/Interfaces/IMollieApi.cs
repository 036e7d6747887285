using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Application.Interfaces;

/// <summary>
/// Mollie's API as this plugin uses it.
/// </summary>
/// <remarks>
/// One method per Mollie call. Money stays in the host's minor units on the way through.
/// </remarks>
internal interface IMollieApi
{
    /// <summary>
    /// Creates one hosted payment covering a checkout, open for the customer to complete.
    /// </summary>
    Task<MolliePayment> CreatePaymentAsync(
        PaymentInstruction instruction,
        MollieCurrency currency,
        string? customerId,
        string idempotencyKey,
        CancellationToken ct);

    /// <summary>
    /// Creates the payment a customer is guided through to save a method, open for them to complete.
    /// </summary>
    Task<MolliePayment> CreateSaveMethodPaymentAsync(
        MollieCurrency currency,
        string customerId,
        string returnUrl,
        string idempotencyKey,
        CancellationToken ct);

    /// <summary>
    /// Reads a payment as Mollie describes it now.
    /// </summary>
    Task<MolliePayment> GetPaymentAsync(string paymentId, CancellationToken ct);

    /// <summary>
    /// Cancels a payment, and returns the record of the outcome.
    /// </summary>
    Task<MolliePayment> CancelPaymentAsync(string paymentId, CancellationToken ct);

    /// <summary>Makes one refund against a payment.</summary>
    Task<MollieRefund> CreateRefundAsync(
        string paymentId,
        MollieCurrency currency,
        long amountMinor,
        string? hostRefundId,
        string idempotencyKey,
        CancellationToken ct);

    /// <summary>Reads a payment's refunds.</summary>
    Task<MollieRefundPage> ListRefundsAsync(string paymentId, CancellationToken ct);

    /// <summary>Reads one refund.</summary>
    Task<MollieRefund> GetRefundAsync(string paymentId, string refundId, CancellationToken ct);

    /// <summary>
    /// Creates the customer a saved method belongs to, from the reference the host owns, and returns its id.
    /// </summary>
    /// <remarks>
    /// The returned id is checked by the caller before it is trusted.
    /// </remarks>
    Task<string?> CreateCustomerAsync(
        string clientReference,
        string? email,
        string? name,
        string idempotencyKey,
        CancellationToken ct);

    /// <summary>
    /// Reads a customer's mandates in Mollie's order.
    /// </summary>
    Task<IReadOnlyList<MollieMandate>> ListMandatesAsync(string customerId, CancellationToken ct);

    /// <summary>Reads one mandate of a customer.</summary>
    Task<MollieMandate> GetMandateAsync(string customerId, string mandateId, CancellationToken ct);

    /// <summary>Revokes a mandate, which ends what can be charged against it.</summary>
    Task RevokeMandateAsync(string customerId, string mandateId, CancellationToken ct);

    /// <summary>
    /// Creates one recurring payment against a stored mandate and returns the payment as Mollie reports it.
    /// </summary>
    /// <remarks>
    /// The charge key is recorded on the payment, so the charge can be found again among the customer's
    /// payments.
    /// </remarks>
    Task<MolliePayment> CreateRecurringPaymentAsync(
        MollieCurrency currency,
        long amountMinor,
        string description,
        string customerId,
        string mandateId,
        string chargeKey,
        string idempotencyKey,
        CancellationToken ct);

    /// <summary>
    /// Reads one page of a customer's payments, naming the page that follows.
    /// </summary>
    /// <remarks>
    /// This is what a charge the host stopped listening to part way through is found through.
    /// </remarks>
    Task<MolliePaymentPage> ListCustomerPaymentsAsync(string customerId, string? from, CancellationToken ct);

    /// <summary>
    /// Reads the payment methods switched on in the account.
    /// </summary>
    Task<IReadOnlyList<string>> ListMethodsAsync(CancellationToken ct);
}
