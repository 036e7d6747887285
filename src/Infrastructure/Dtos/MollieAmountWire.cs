using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// A Mollie money amount: an ISO 4217 <see cref="Currency"/> and a
/// <see cref="Value"/> rendered as a string. The value is never converted to a
/// floating point type — <c>5.00</c> must stay <c>5.00</c>.
/// </summary>
internal sealed record MollieAmountWire(
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("value")] string? Value);
