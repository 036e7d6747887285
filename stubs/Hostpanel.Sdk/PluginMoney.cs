// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
using System.Globalization;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>Moves money between integer minor units and invariant decimal text.</summary>
public static class PluginMoney
{
    private const NumberStyles PlainDecimal = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

    /// <summary>The ISO 4217 exponent: none for the yen (392) and the Icelandic króna (352), two otherwise.</summary>
    public static int GetMinorUnitDigits(string numeric) => numeric is "392" or "352" ? 0 : 2;

    /// <summary>1050 with two digits is "10.50"; 100 with none is "100".</summary>
    public static string ToDecimalText(long minor, int digits)
        => (minor / Scale(digits)).ToString("F" + digits, CultureInfo.InvariantCulture);

    /// <summary>The exact reverse of <see cref="ToDecimalText"/>.</summary>
    /// <exception cref="FormatException">Not a plain decimal number, or more decimals than the currency has.</exception>
    /// <exception cref="OverflowException">Past what a long holds.</exception>
    public static long ToMinorUnits(string text, int digits)
    {
        var value = decimal.Parse(text, PlainDecimal, CultureInfo.InvariantCulture);
        if (value.Scale > digits)
        {
            throw new FormatException($"'{text}' has more than {digits} decimals.");
        }

        return decimal.ToInt64(value * Scale(digits));
    }

    private static decimal Scale(int digits) => (decimal)Math.Pow(10, digits);
}
