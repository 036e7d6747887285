using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// A Mollie refund, parsed off the wire into only the shape the plugin uses.
/// </summary>
/// <param name="Id">re_… — the handle the host stores.</param>
/// <param name="Status">Raw wire token (queued · pending · processing · refunded · failed); null when absent.</param>
/// <param name="HostRefundId">The host's echoed refund id, when Mollie carries one.</param>
internal sealed record MollieRefund(string Id, string? Status, string? HostRefundId);

/// <summary>
/// One page of the refund list, with a has-more flag and no cursor.
/// </summary>
internal sealed record MollieRefundPage(IReadOnlyList<MollieRefund> Refunds, bool HasMore);
