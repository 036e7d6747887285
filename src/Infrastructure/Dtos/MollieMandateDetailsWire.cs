using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Auxiliary details block of a Mollie mandate. Mollie emits a discriminated
/// union per mandate method (creditcard, directdebit, paypal, …); this
/// projection only consumes the credit-card display fields and the consumer
/// account. Fields absent for a given flavour land here as <c>null</c> and
/// surface as such from <see cref="MollieMandateWire.ToDomain"/>.
/// </summary>
internal sealed record MollieMandateDetailsWire(
    [property: JsonPropertyName("cardLabel")] string? CardLabel,
    [property: JsonPropertyName("cardNumber")] string? CardNumber,
    [property: JsonPropertyName("cardExpiryDate")] string? CardExpiryDate,
    [property: JsonPropertyName("consumerAccount")] string? ConsumerAccount);
