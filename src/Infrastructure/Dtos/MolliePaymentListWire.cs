using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>Wire shape for Mollie's <c>GET /v2/payments</c> list endpoint. Mollie returns <c>_embedded.payments</c> plus <c>_links.next</c> for forward pagination, not top-level <c>payments</c> + <c>nextCursor</c>.</summary>
internal sealed record MolliePaymentListWire(
[property: JsonPropertyName("_embedded")] MolliePaymentEmbeddedWire? Embedded,
[property: JsonPropertyName("_links")] MollieListLinksWire? Links = null)
{
    /// <summary>
    /// Query key that carries the cursor in the next-page link; compared exactly and
    /// case-sensitively.
    /// </summary>
    private const string CursorParameter = "from";

    public MolliePaymentPage ToDomain()
    {
        // A missing _embedded or payments array yields an empty page rather than null, and payment
        // order is preserved.
        var payments = Embedded?.Payments?.Select(p => p.ToDomain()).ToList() ?? new List<MolliePayment>();
        return new MolliePaymentPage(payments, ReadCursor());
    }

    private string? ReadCursor()
    {
        // A null, relative or malformed next link means no further page, so the cursor stays null.
        if (!Uri.TryCreate(Links?.Next?.Href, UriKind.Absolute, out var nextUri))
        {
            return null;
        }

        // Mollie URLs are query-string-encoded: ?from=tr_xyz&limit=100. The `from` parameter is the cursor we hand back on the next call.
        foreach (var part in nextUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Split on the first '=' only, so "from=a=b" keeps "a=b" whole; parts without '=' are
            // skipped.
            var pair = part.Split('=', 2);
            if (pair.Length == 2 && pair[0] == CursorParameter)
            {
                // Unescaping happens after splitting, so an encoded '&' or '=' inside the cursor
                // cannot cut it short.
                var value = Uri.UnescapeDataString(pair[1]);
                // An empty "from=" counts as no cursor, the same as a missing parameter.
                return value.Length > 0 ? value : null;
            }
        }

        return null;
    }
}

/// <summary>Wire shape of Mollie's <c>_embedded</c> envelope — only the <c>payments</c> array is consumed today.</summary>
internal sealed record MolliePaymentEmbeddedWire(
[property: JsonPropertyName("payments")] IReadOnlyList<MolliePaymentWire>? Payments);

/// <summary>Wire fragment for Mollie's <c>_links</c> envelope when applied to a <see cref="MolliePaymentWire"/> — only the <c>checkout</c> link is consumed today.</summary>
internal sealed record MolliePaymentLinksWire(
[property: JsonPropertyName("checkout")] MollieLinkWire? Checkout);
