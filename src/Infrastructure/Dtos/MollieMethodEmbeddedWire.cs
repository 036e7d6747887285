using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Embedded sub-object nested under <c>_embedded</c> in Mollie's list
/// methods response. Mirrors Mollie's own HAL convention and exists
/// because Mollie wraps method rows one level deeper than a flat
/// <c>items[]</c> shape.
/// </summary>
internal sealed record MollieMethodEmbeddedWire(
    [property: JsonPropertyName("methods")] IReadOnlyList<MollieMethodWire>? Methods);
