using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>Wire shape for <c>GET /v2/refunds</c> — list-class endpoint. Mollie returns the refunds list embedded under <c>_embedded.refunds</c> with the next page link in <c>_links.next.href</c>; this typed wire envelope mirrors that shape.</summary>
internal sealed record MollieRefundListWire(
[property: JsonPropertyName("_embedded")] MollieRefundEmbeddedWire? Embedded,
[property: JsonPropertyName("_links")] MollieListLinksWire? Links = null)
{
    public MollieRefundPage ToDomain()
    {
        var refunds = Embedded?.Refunds?.Select(r => r.ToDomain()).ToList() ?? new List<MollieRefund>();
        // Any non-null next href, even an empty one, reports more refunds. The link itself is
        // neither parsed nor kept.
        return new MollieRefundPage(refunds, Links?.Next?.Href != null);
    }
}

/// <summary>Wire shape of Mollie's <c>_embedded</c> envelope for refund list responses — only the <c>refunds</c> array is consumed today.</summary>
internal sealed record MollieRefundEmbeddedWire(
[property: JsonPropertyName("refunds")] IReadOnlyList<MollieRefundWire>? Refunds);

/// <summary>
/// A Mollie refund as it arrives on the wire. The status is carried up as
/// Mollie's own string rather than projected to a refund state here; that
/// projection is left to the application.
/// </summary>
internal sealed record MollieRefundWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("metadata")] JsonElement? Metadata = null)
{
    /// <summary>
    /// Maps the wire refund to the domain refund.
    /// </summary>
    /// <returns>The domain refund, carrying the panel refund id pulled back
    /// out of the metadata this plugin wrote.</returns>
    public MollieRefund ToDomain()
    {
        return new MollieRefund(Id, Status, ReadHostRefundId());
    }

    /// <summary>
    /// Pulls the panel refund id back out of the metadata this plugin wrote.
    /// </summary>
    /// <returns>The host refund id, or <c>null</c> on a refund made outside
    /// the panel.</returns>
    private string? ReadHostRefundId()
    {
        // Metadata is absent on a refund made outside the panel, and a value that is not a JSON
        // object carries no panel id either; both yield null.
        if (Metadata is not { ValueKind: JsonValueKind.Object } metadata)
        {
            return null;
        }

        // The kind is checked before GetString because GetString throws on any kind other than a
        // string or null, so a numeric refundId yields null instead.
        return metadata.TryGetProperty(MollieRequests.RefundIdMember, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
