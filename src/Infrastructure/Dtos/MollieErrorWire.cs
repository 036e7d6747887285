using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// A Mollie API error body (RFC 7807 style). Only <see cref="Title"/> — a short
/// prose summary that never echoes the request — is read; every other member is
/// dropped by the serializer's default policy, so nothing from the body is
/// forwarded anywhere.
/// </summary>
internal sealed record MollieErrorWire(
    [property: JsonPropertyName("title")] string? Title);
