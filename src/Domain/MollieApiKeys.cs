using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// The key formats Mollie issues, kept in the one place that has to change
/// if Mollie ever changes them.
/// </summary>
internal static class MollieApiKeys
{
	private const string TestPrefix = "test_";

	private const string LivePrefix = "live_";

	/// <summary>Gets the prefix Mollie stamps onto a key of the given mode.</summary>
	/// <exception cref="ArgumentOutOfRangeException">The mode is not one of the two Mollie defines.</exception>
	public static string Prefix(MollieMode mode)
	{
		// An undefined value cast to the enum throws here instead of yielding some prefix.
		return mode switch
		{
			MollieMode.Test => TestPrefix,
			MollieMode.Live => LivePrefix,
			_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Mollie mode."),
		};
	}

	/// <summary>
	/// Tests whether a key is shaped for the selected mode.
	/// </summary>
	/// <param name="mode">The selected mode.</param>
	/// <param name="key">The key to test. It may be empty.</param>
	/// <returns><see langword="true"/> if the key is shaped for the selected mode.</returns>
	public static bool Matches(MollieMode mode, string key)
	{
		string prefix = Prefix(mode);
		// The key must be longer than its prefix, so a bare "test_" is rejected; the ordinal match
		// is case-sensitive, so "TEST_abc" fails in test mode.
		return key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.Ordinal);
	}
}
