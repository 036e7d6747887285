using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Inner row carried by <c>_embedded.mandates[]</c> on Mollie's
/// <c>GET /customers/{id}/mandates</c> response. Carries the mandate
/// <c>id</c>, <c>status</c> and <c>method</c> and optionally the per-method
/// details block (Mollie emits a discriminated union per method; this
/// record keeps the fields the domain mandate needs and ignores the rest).
/// </summary>
internal sealed record MollieMandateWire(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("method")] string? Method,
    [property: JsonPropertyName("details")] MollieMandateDetailsWire? Details = null)
{
    /// <summary>
    /// Values pass through unchecked. With no details block, all four card and account fields are
    /// null.
    /// </summary>
    public MollieMandate ToDomain()
        => new(
            Id: Id,
            Status: Status,
            Method: Method,
            CardLabel: Details?.CardLabel,
            CardNumber: Details?.CardNumber,
            CardExpiryDate: Details?.CardExpiryDate,
            ConsumerAccount: Details?.ConsumerAccount);
}
