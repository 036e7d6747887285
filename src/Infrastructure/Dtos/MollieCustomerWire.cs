using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>A Mollie Customer: the opaque <c>cst_…</c> <see cref="Id"/> under
/// which charges, mandates and saved instruments are grouped.</summary>
internal sealed record MollieCustomerWire(
    [property: JsonPropertyName("id")] string? Id);
