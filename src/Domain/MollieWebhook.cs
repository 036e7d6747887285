using System;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// Mollie webhook construction and body reading. The plugin reads only the <c>id</c> field of a
/// form-encoded notification body, and accepts it only when it is a payment id.
/// </summary>
internal static class MollieWebhook
{
    /// <summary>The plugin's webhook route.</summary>
    public const string Route = "/webhook";

    private const string IdField = "id";
    private const char ValueSeparator = '=';
    private const char FieldSeparator = '&';

    /// <summary>
    /// The URL Mollie will POST to, or null for a non-absolute or non-HTTPS base. Trailing slashes
    /// of the base are trimmed before the route is appended.
    /// </summary>
    public static string? UrlFor(string callbackBaseUrl)
    {
        if (!Uri.TryCreate(callbackBaseUrl, UriKind.Absolute, out var callback) ||
            callback.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // The original string is trimmed, not the parsed Uri: a base ending in "/cb//" yields
        // ".../cb/webhook".
        return callbackBaseUrl.TrimEnd('/') + Route;
    }

    /// <summary>
    /// The first <c>id</c> value in the body that is a well-formed payment id, or null when there is none.
    /// </summary>
    public static string? ReadPaymentId(ReadOnlySpan<byte> body)
    {
        // Values are not percent-decoded, so an id must match the payment-id form exactly as sent.
        foreach (var pair in Encoding.UTF8.GetString(body).Split(FieldSeparator))
        {
            var separator = pair.IndexOf(ValueSeparator);
            // Skips pairs with no "=" or an empty name; the name match is case-sensitive.
            if (separator <= 0 || !string.Equals(pair[..separator], IdField, StringComparison.Ordinal))
            {
                continue;
            }

            var candidate = pair[(separator + 1)..];
            // A non-matching id value does not stop the scan; a later id field can still match.
            if (MollieIdentifiers.IsPaymentId(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
