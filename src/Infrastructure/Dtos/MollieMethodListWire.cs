using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Outer wire shape of a Mollie list methods response.
///
/// Discriminant: <c>_embedded.methods</c> is a HAL embedded array of
/// <c>{ id }</c> rows. Methods whose ids are not plain tokens
/// (lowercase letters, digits, and underscores only) are filtered out.
/// </summary>
internal sealed record MollieMethodListWire(
    [property: JsonPropertyName("_embedded")] MollieMethodEmbeddedWire? Embedded)
{
    /// <summary>
    /// Empty ids and ids longer than this are dropped.
    /// </summary>
    private const int MaxIdLength = 32;

    /// <summary>
    /// Never returns null: a missing _embedded, methods array or id just drops out. Order follows
    /// the reply, e.g. ["ideal", "Card", null, "apple_pay"] gives ["ideal", "apple_pay"].
    /// </summary>
    public IReadOnlyList<string> ToIds()
        => Embedded?.Methods?
            .Select(m => m.Id)
            .OfType<string>()
            .Where(IsPlainMethodId)
            .ToList() ?? [];

    private static bool IsPlainMethodId(string id)
    {
        var length = id.Length;
        if (length > 0 && length <= MaxIdLength)
        {
            // The ASCII-only checks reject non-ASCII letters and digits, such as "é".
            return id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_');
        }

        return false;
    }
}
