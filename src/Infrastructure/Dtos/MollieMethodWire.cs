using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Inner row carried by <c>_embedded.methods[]</c> on Mollie's
/// <c>GET /methods</c> response. Holds only the method id; the rest of
/// the Mollie method metadata is intentionally not modelled here so the
/// wire contract stays narrow.
/// </summary>
internal sealed record MollieMethodWire(
    [property: JsonPropertyName("id")] string? Id);
