using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// Recognises the shape of Mollie identifiers.
/// </summary>
/// <remarks>
/// The identifiers share a shape, so the prefix a check names is the only
/// thing that decides what the string is allowed to be: a prefix followed by
/// ASCII letters and digits, no longer than the maximum length.
/// </remarks>
internal static class MollieIdentifiers
{
	private const string CustomerPrefix = "cst_";

	private const string PaymentPrefix = "tr_";

	private const string MandatePrefix = "mdt_";

	private const string RefundPrefix = "re_";

	/// <summary>
	/// The limit counts the prefix too, so "tr_" leaves 61 characters for the body.
	/// </summary>
	private const int MaxLength = 64;

	/// <summary>
	/// Tests whether a string is shaped like a Mollie customer id.
	/// </summary>
	/// <param name="id">The candidate identifier, possibly null.</param>
	/// <returns><see langword="true"/> if <paramref name="id"/> is a well-formed customer id.</returns>
	public static bool IsCustomerId([NotNullWhen(true)] string? id)
	{
		return IsId(id, CustomerPrefix);
	}

	/// <summary>
	/// Tests whether a string is shaped like a Mollie mandate id.
	/// </summary>
	/// <param name="id">The candidate identifier.</param>
	/// <returns><see langword="true"/> if <paramref name="id"/> is a well-formed mandate id.</returns>
	public static bool IsMandateId([NotNullWhen(true)] string? id)
	{
		return IsId(id, MandatePrefix);
	}

	/// <summary>
	/// Tests whether a string is shaped like a Mollie payment id.
	/// </summary>
	/// <param name="id">The candidate identifier.</param>
	/// <returns><see langword="true"/> if <paramref name="id"/> is a well-formed payment id.</returns>
	public static bool IsPaymentId([NotNullWhen(true)] string? id)
	{
		return IsId(id, PaymentPrefix);
	}

	/// <summary>
	/// Tests whether a string is shaped like a Mollie refund id.
	/// </summary>
	/// <param name="id">The candidate identifier.</param>
	/// <returns><see langword="true"/> if <paramref name="id"/> is a well-formed refund id.</returns>
	public static bool IsRefundId([NotNullWhen(true)] string? id)
	{
		return IsId(id, RefundPrefix);
	}

	private static bool IsId([NotNullWhen(true)] string? id, string prefix)
	{
		// Null is tested first and the length before slicing, so the range never runs past the
		// end, and a bare prefix such as "tr_" fails. The body must be ASCII letters or digits
		// only, so an underscore or accented letter after the prefix fails. The ordinal prefix
		// match also rejects "TR_".
		return id is not null
			&& id.Length > prefix.Length
			&& id.Length <= MaxLength
			&& id.StartsWith(prefix, StringComparison.Ordinal)
			&& id[prefix.Length..].All(char.IsAsciiLetterOrDigit);
	}
}
