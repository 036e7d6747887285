using System;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// Strict wire-token interpretation: exactly the documented enum names, case-insensitively, whole string.
/// Unknown or absent wire values become the caller's fail-closed member.
/// </summary>
internal static class MollieWire
{
    /// <summary>
    /// The ASCII gate runs first because Enum.TryParse accepts surrounding whitespace, commas,
    /// and numbers — none of which are exact wire tokens.
    /// </summary>
    public static TEnum Parse<TEnum>(string? raw, TEnum unknown) where TEnum : struct, Enum =>
        !string.IsNullOrEmpty(raw) && raw.All(char.IsAsciiLetter) &&
        Enum.TryParse(raw, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed)
            ? parsed
            : unknown;
}
