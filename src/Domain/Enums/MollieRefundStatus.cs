namespace Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;

/// <summary>
/// Refund lifecycle as documented by Mollie.
/// </summary>
internal enum MollieRefundStatus
{
    /// <summary>
    /// Numbering starts at 1, so an unset value (0) matches no named status.
    /// </summary>
    Unknown = 1,

    Queued = 2,

    Pending = 3,

    Processing = 4,

    Refunded = 5,

    Failed = 6,

    Canceled = 7
}
