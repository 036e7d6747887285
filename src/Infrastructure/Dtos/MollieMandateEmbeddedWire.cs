using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Embedded sub-object nested under <c>_embedded</c> in Mollie's
/// <c>GET /customers/{id}/mandates</c> response. Mirrors Mollie's own
/// convention; carries the per-result list of mandates.
/// </summary>
internal sealed record MollieMandateEmbeddedWire(
    [property: JsonPropertyName("mandates")] IReadOnlyList<MollieMandateWire>? Mandates);
