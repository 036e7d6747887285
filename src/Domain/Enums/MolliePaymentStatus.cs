namespace Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;

/// <summary>
/// Mollie's statuses of a Payment object.
/// </summary>
/// <remarks>
/// A chargeback is not a status of its own; it is read from the amount charged back on the payment.
/// </remarks>
internal enum MolliePaymentStatus
{
    /// <summary>
    /// Numbering starts at 1, so the enum's zero default is none of the named statuses.
    /// </summary>
    Unknown = 1,
    Open,
    Pending,
    Authorized,
    Expired,
    Canceled,
    Failed,
    Paid,
}
