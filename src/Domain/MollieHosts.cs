namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// Recognises Mollie's own HTTPS origins.
/// </summary>
internal static class MollieHosts
{
	private const string Domain = "mollie.com";

	/// <summary>
	/// Tests whether a URL is an HTTPS address on a Mollie host.
	/// </summary>
	/// <param name="url">The URL to test. It may be null or empty.</param>
	/// <returns><see langword="true"/> if the URL is an HTTPS address on Mollie.</returns>
	public static bool IsMollieHttpsUrl(string? url)
	{
		// The leading dot in the suffix keeps a host such as "notmollie.com" from matching while
		// still admitting subdomains. Plain HTTP on a Mollie host is rejected.
		return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
			&& uri.Scheme == Uri.UriSchemeHttps
			&& (uri.Host.Equals(Domain, StringComparison.OrdinalIgnoreCase)
				|| uri.Host.EndsWith("." + Domain, StringComparison.OrdinalIgnoreCase));
	}
}
