/*
 * Holds the href of one JSON link object, left null when the field is absent.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

internal sealed record MollieLinkWire(
    [property: JsonPropertyName("href")] string? Href);
