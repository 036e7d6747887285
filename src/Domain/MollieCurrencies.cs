using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// The currencies Mollie transacts in, and the conversions that keep one
/// currency's exponent from being applied to another's amount.
/// </summary>
/// <remarks>
/// Mollie wants a payment amount as a decimal string, so money has to be
/// moved out of the SDK's integer minor units. Naming the currency at the
/// conversion point is what makes the exponent correct: JPY has none, so
/// formatting a hundred yen as if it were dollars would charge ten thousand.
/// </remarks>
internal static class MollieCurrencies
{
	/// <summary>
	/// Each entry pairs an alphabetic code with its ISO 4217 numeric code. MinorDigits reads the
	/// numeric code, so a wrong pairing gives the wrong exponent.
	/// </summary>
	private static readonly MollieCurrency[] Supported =
	[
		new("AED", "784"), new("AUD", "036"), new("BGN", "975"), new("BRL", "986"),
		new("CAD", "124"), new("CHF", "756"), new("CZK", "203"), new("DKK", "208"),
		new("EUR", "978"), new("GBP", "826"), new("HKD", "344"), new("HUF", "348"),
		new("ILS", "376"), new("ISK", "352"), new("JPY", "392"), new("MXN", "484"),
		new("MYR", "458"), new("NOK", "578"), new("NZD", "554"), new("PHP", "608"),
		new("PLN", "985"), new("RON", "946"), new("RUB", "643"), new("SEK", "752"),
		new("SGD", "702"), new("THB", "764"), new("TWD", "901"), new("USD", "840"),
		new("ZAR", "710"),
	];

	/// <summary>
	/// Finds the supported currency with the given alphabetic code.
	/// </summary>
	/// <param name="alpha">The alphabetic code to look up.</param>
	/// <returns>The currency, or <see langword="null"/> when the plugin does not model it.</returns>
	public static MollieCurrency? FromAlpha(string? alpha)
	{
		// Case-insensitive, so "eur" finds EUR; an unlisted code yields null rather than a default
		// currency.
		return Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Finds the supported currency with the given numeric code.
	/// </summary>
	/// <param name="numeric">The numeric code to look up.</param>
	/// <returns>The currency, or <see langword="null"/> when the plugin does not model it.</returns>
	public static MollieCurrency? FromNumeric(string numeric)
	{
		// Compared ordinally as text, so leading zeros matter: "36" does not find AUD, only "036"
		// does.
		return Supported.FirstOrDefault(c => string.Equals(c.Numeric, numeric, StringComparison.Ordinal));
	}

	/// <summary>
	/// Formats a positive amount the way Mollie reads it.
	/// </summary>
	/// <param name="amountMinor">The amount in the currency's minor units. Must be positive.</param>
	/// <param name="currency">The currency the amount is in.</param>
	/// <returns>The amount as a decimal number text.</returns>
	/// <exception cref="ArgumentOutOfRangeException">The amount is zero or negative.</exception>
	public static string ToValueText(long amountMinor, MollieCurrency currency)
	{
		ArgumentNullException.ThrowIfNull(currency);
		// Zero is rejected here along with negatives; ToZeroValueText is the separate path for a
		// zero value.
		if (amountMinor <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor, "An amount must be positive.");
		}

		// With two minor digits, 1050 becomes "10.50"; JPY has none, so 100 stays "100".
		return PluginMoney.ToDecimalText(amountMinor, currency.MinorDigits);
	}

	/// <summary>
	/// Formats zero in the given currency.
	/// </summary>
	/// <param name="currency">The currency the value is in.</param>
	/// <returns>Zero, in that currency's exponent.</returns>
	public static string ToZeroValueText(MollieCurrency currency)
	{
		ArgumentNullException.ThrowIfNull(currency);
		return PluginMoney.ToDecimalText(0, currency.MinorDigits);
	}

	/// <summary>
	/// Reads an amount Mollie sent back, in the currency it names.
	/// </summary>
	/// <param name="value">The amount as Mollie wrote it, or <see langword="null"/>.</param>
	/// <param name="currency">The currency that value is expressed in.</param>
	/// <returns>The amount in that currency's minor units, or <see langword="null"/> when there is no usable amount.</returns>
	/// <remarks>
	/// Zero is not a balance: a zero amount collapses to <see langword="null"/>
	/// rather than becoming a refund bound no refund can ever meet. An
	/// unparseable amount collapses the same way.
	/// </remarks>
	public static long? ToMinor(string? value, MollieCurrency currency)
	{
		ArgumentNullException.ThrowIfNull(currency);
		if (value is null)
		{
			return null;
		}

		// Only FormatException and OverflowException become null; any other exception from the
		// conversion still propagates.
		try
		{
			long minor = PluginMoney.ToMinorUnits(value, currency.MinorDigits);
			// A zero or negative result joins a missing value as null, so callers handle one "no
			// usable amount" case.
			return minor > 0 ? minor : null;
		}
		catch (Exception ex) when (ex is FormatException or OverflowException)
		{
			return null;
		}
	}
}

/// <summary>
/// One currency Mollie transacts in, carrying its alphabetic and numeric
/// ISO 4217 codes.
/// </summary>
/// <param name="Alpha">The ISO 4217 alphabetic code, e.g. <c>EUR</c>.</param>
/// <param name="Numeric">The three-digit ISO 4217 numeric code, e.g. <c>978</c>.</param>
internal sealed record MollieCurrency(string Alpha, string Numeric)
{
	/// <summary>
	/// Gets the number of decimal places in one unit, derived from the numeric
	/// code as the SDK's minor-unit conversion expects.
	/// </summary>
	public int MinorDigits => PluginMoney.GetMinorUnitDigits(Numeric);
}
