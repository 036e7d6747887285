using System.Collections.Generic;
using System.Linq;

using System.Text.Json.Serialization;
using CoreMollieClientRefund = Renrelia.Hostpanel.Plugins.Mollie.Domain.MollieRefundPage;
using CoreMollieRefund = Renrelia.Hostpanel.Plugins.Mollie.Domain.MollieRefund;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>Wire shape for <c>GET /v2/refunds</c> — list-class endpoint. Mollie returns the refunds list embedded under <c>_embedded.refunds</c> with the next page link in <c>_links.next.href</c>; this typed wire envelope mirrors that shape.</summary>
internal sealed record MollieRefundListWire(
[property: JsonPropertyName("_embedded")] MollieRefundEmbeddedWire? Embedded,
[property: JsonPropertyName("_links")] MollieListLinksWire? Links = null)
{
    public CoreMollieClientRefund ToDomain()
    {
        var refunds = Embedded?.Refunds?.Select(r => r.ToDomain()).ToList() ?? new List<CoreMollieRefund>();
        // Any non-null next href, even an empty one, reports more refunds. The link itself is
        // neither parsed nor kept.
        return new CoreMollieClientRefund(refunds, Links?.Next?.Href != null);
    }
}

/// <summary>Wire shape of Mollie's <c>_embedded</c> envelope for refund list responses — only the <c>refunds</c> array is consumed today.</summary>
internal sealed record MollieRefundEmbeddedWire(
[property: JsonPropertyName("refunds")] IReadOnlyList<MollieRefundWire>? Refunds);
