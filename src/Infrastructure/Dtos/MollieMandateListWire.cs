using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Outer wire shape of a Mollie <c>GET /customers/{id}/mandates</c>
/// response. Carries the embedded list nested under <c>_embedded.mandates</c>.
/// The per-row mapping lives on <see cref="MollieMandateWire.ToDomain"/>.
/// </summary>
internal sealed record MollieMandateListWire(
    [property: JsonPropertyName("_embedded")] MollieMandateEmbeddedWire? Embedded)
{
    /// <summary>
    /// A missing _embedded or mandates array yields an empty list rather than null. Rows are mapped
    /// one to one, with none filtered out.
    /// </summary>
    public IReadOnlyList<MollieMandate> ToDomain()
        => Embedded?.Mandates?.Select(m => m.ToDomain()).ToList() ?? [];
}
