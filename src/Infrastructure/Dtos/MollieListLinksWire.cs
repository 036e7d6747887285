/*
 * Maps the next entry of a JSON links block to a link record, null when it is missing.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

internal sealed record MollieListLinksWire(
    [property: JsonPropertyName("next")] MollieLinkWire? Next);
