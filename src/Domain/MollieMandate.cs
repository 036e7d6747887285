using System;
using System.Globalization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// A Mollie mandate as the panel sees it: a consent to debit one payment
/// method, reduced to the slice of Mollie's mandate JSON that the saved
/// methods page and off-session charging actually read.
/// </summary>
/// <param name="Id">The mandate id Mollie assigned, e.g. <c>mdt_…</c>.</param>
/// <param name="Status">Mollie's status word for the mandate. Kept as the word, not parsed; ask <see cref="IsUsable"/> rather than comparing it directly, so that distinction lives in one place.</param>
/// <param name="Method">The payment method the mandate debits, one of Mollie's method ids such as <c>creditcard</c>, <c>directdebit</c> or <c>paypal</c>.</param>
/// <param name="CardLabel">The scheme label of a card mandate, e.g. <c>visa</c> or <c>mastercard</c>, or <see langword="null"/> for every other method. Carried as the string it arrived as.</param>
/// <param name="CardNumber">The last four digits of a card mandate's card, or <see langword="null"/> for every other method, passed through as Mollie states them.</param>
/// <param name="CardExpiryDate">The card's expiry as Mollie wrote it, <c>YYYY-MM-DD</c>, for a card mandate and <see langword="null"/> for every other method. Carried as text; <see cref="ExpiryOfCard"/> is where it is actually read.</param>
/// <param name="ConsumerAccount">The account a Direct Debit mandate pays in, exactly as Mollie writes it — a masked IBAN — or <see langword="null"/> for every other method. <see cref="Last4"/> is read off its last four characters.</param>
internal sealed record MollieMandate(
	string? Id,
	string? Status,
	string? Method,
	string? CardLabel,
	string? CardNumber,
	string? CardExpiryDate,
	string? ConsumerAccount
)
{
	/// <summary>
	/// This also sets the minimum length: an account of exactly four characters is returned whole,
	/// and three or fewer gives null.
	/// </summary>
	private const int ShownDigits = 4;

	/// <summary>
	/// The expiry must match this pattern exactly. A date without its day, or with a time, fails to
	/// parse, and month and year then read as zero.
	/// </summary>
	private const string ExpiryFormat = "yyyy-MM-dd";

	/// <summary>
	/// The switches compare method ids ordinally. "CreditCard" would therefore fall to the Card
	/// kind but get no brand, Last4 or expiry.
	/// </summary>
	private const string CardMethod = "creditcard";

	private const string BankMethod = "directdebit";

	private const string PayPalMethod = "paypal";

	private const string BankBrand = "SEPA";

	private const string PayPalBrand = "PayPal";

	/// <summary>
	/// Gets a value indicating whether the mandate can currently be charged.
	/// </summary>
	/// <remarks>
	/// <c>valid</c> is the only state treated as chargeable; a pending,
	/// invalid or unknown mandate is not.
	/// </remarks>
	public bool IsUsable => MollieWire.Parse(Status, MollieMandateStatus.Unknown) == MollieMandateStatus.Valid;

	/// <summary>
	/// Gets a human-readable name for the payment account, in the shape the saved methods page wants.
	/// </summary>
	/// <remarks>
	/// A card mandate's brand is its card label, passed through unchanged. A Direct Debit mandate
	/// has no brand of its own, so SEPA stands in rather than leaving the field empty; a PayPal
	/// mandate is branded PayPal. Any other method has no brand.
	/// </remarks>
	public string? Brand => Method switch
	{
		CardMethod => CardLabel,
		BankMethod => BankBrand,
		PayPalMethod => PayPalBrand,
		_ => null,
	};

	/// <summary>
	/// Gets the saved-method kind this mandate belongs to.
	/// </summary>
	/// <remarks>
	/// Direct Debit and PayPal map to their own kinds; every other method is treated as a card.
	/// </remarks>
	public SavedMethodKind Kind => Method switch
	{
		BankMethod => SavedMethodKind.DirectDebit,
		PayPalMethod => SavedMethodKind.PayPal,
		_ => SavedMethodKind.Card,
	};

	/// <summary>
	/// Gets the last characters of the mandate's account, for a card or a Direct Debit.
	/// </summary>
	/// <remarks>
	/// For a card this is Mollie's own <c>cardNumber</c>, passed through just as
	/// it arrived. For a Direct Debit it is derived instead from the masked
	/// account, whose readable part is its tail. A string too short to carry
	/// four characters is treated as no value. Every other method yields null.
	/// </remarks>
	public string? Last4 => Method switch
	{
		CardMethod => CardNumber,
		BankMethod => LastCharacters(ConsumerAccount),
		_ => null,
	};

	/// <summary>
	/// Gets the card's expiry month, for credential validation.
	/// </summary>
	/// <remarks>
	/// Read off the card mandate's <c>expiryDate</c>. Zero when the mandate is
	/// not a card or the date is missing or unreadable.
	/// </remarks>
	public int ExpiryMonth => ExpiryOfCard() is { } expiry ? expiry.Month : 0;

	/// <summary>
	/// Gets the card's expiry year, for credential validation.
	/// </summary>
	/// <remarks>
	/// Zero for the same reason <c>ExpiryMonth</c> is.
	/// </remarks>
	public int ExpiryYear => ExpiryOfCard() is { } expiry ? expiry.Year : 0;

	/// <summary>
	/// Tests whether this mandate's identifier is the one a caller asked for.
	/// </summary>
	/// <param name="requestedId">The identifier a caller asked for, or <see langword="null"/> when there is none.</param>
	/// <returns>
	/// <see langword="true"/> only when the identifier is present and identical
	/// to this mandate's id; an unknown or absent identifier matches nothing.
	/// </returns>
	public bool IsFor(string? requestedId)
	{
		// Ordinal, so ids that differ only in case do not match.
		return string.Equals(Id, requestedId, StringComparison.Ordinal);
	}

	private DateOnly? ExpiryOfCard()
	{
		// Checking the method first means expiry text on a non-card mandate is ignored, so
		// ExpiryMonth and ExpiryYear stay zero for it.
		if (Method != CardMethod)
		{
			return null;
		}

		// TryParseExact returns false for a null string, so a card mandate with no expiry yields
		// null rather than throwing.
		return DateOnly.TryParseExact(
			CardExpiryDate,
			ExpiryFormat,
			CultureInfo.InvariantCulture,
			DateTimeStyles.None,
			out DateOnly parsed)
			? parsed
			: null;
	}

	private static string? LastCharacters(string? text)
	{
		if (text is null || text.Length < ShownDigits)
		{
			return null;
		}

		// The tail is taken because a masked account shows only its final characters; a
		// 22-character account yields characters 19 to 22.
		return text[^ShownDigits..];
	}
}
