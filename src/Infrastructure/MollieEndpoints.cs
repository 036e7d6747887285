namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure;

/// <summary>Mollie REST-v2 paths, i.e. everything the outbound gateway's
/// exact-host AllowList does not already pin.</summary>
internal static class MollieEndpoints
{
    /// <summary>
    /// The only host any request is built for; everything else in this class is a path under it.
    /// </summary>
    public const string BaseAddress = "https://api.mollie.com";
    public const string Payments = "/v2/payments";
    public const string Customers = "/v2/customers";

    public const string Methods = "/v2/methods";

    /// <summary>Page size for every paginated listing this adapter reads.
    /// Mollie caps list endpoints at 250; one page keeps the first-match searches
    /// over a payment's refunds and a customer's mandates deterministic.</summary>
    private const int ListLimit = 250;

    /// <summary>Path segments may come from our own references, never from raw
    /// user input, but they are escaped anyway: the cost is nil and an unescaped
    /// value would let <c>..</c> traverse to an unrelated endpoint. A refund id is
    /// a single path segment but must be escaped like any other untrusted value.</summary>
    public static string Payment(string paymentId) => $"{Payments}/{Uri.EscapeDataString(paymentId)}";
    /// <summary>
    /// Refund paths build on Payment, so the payment id is escaped exactly once.
    /// </summary>
    public static string Refunds(string paymentId) => Payment(paymentId) + "/refunds";
    public static string Refund(string paymentId, string refundId) => $"{Refunds(paymentId)}/{Uri.EscapeDataString(refundId)}";
    /// <summary>
    /// A single page is requested, so one call returns at most 250 refunds.
    /// </summary>
    public static string RefundList(string paymentId) => $"{Refunds(paymentId)}?limit={ListLimit}";
    public static string MandateList(string customerId) => $"{Customers}/{Uri.EscapeDataString(customerId)}/mandates?limit={ListLimit}";
    public static string Mandate(string customerId, string mandateId) => $"{Customers}/{Uri.EscapeDataString(customerId)}/mandates/{Uri.EscapeDataString(mandateId)}";
    /// <summary>
    /// For example, CustomerPayments("cst_1", null) gives "/v2/customers/cst_1/payments?limit=250";
    /// a non-null from adds an escaped "&amp;from=" query member.
    /// </summary>
    public static string CustomerPayments(string customerId, string? from) =>
        $"{Customers}/{Uri.EscapeDataString(customerId)}/payments?limit={ListLimit}"
        + (from is null ? string.Empty : "&from=" + Uri.EscapeDataString(from));
}
