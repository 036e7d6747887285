/*
 * Pins the plugin's pure domain rules with xUnit facts and theories, calling each static helper
 * directly and never reaching the network. The rules cover amounts in minor units by currency
 * exponent, exact currency code lookup, id and API key shapes, parsing of wire words into enums,
 * reading the webhook body and building its URL, and idempotency keys.
 */
using Renrelia.Hostpanel.Plugins.Mollie.Domain;
using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Mollie.Tests;

/// <summary>Amounts into and out of minor units, in each currency's own exponent.</summary>
public class CurrencyTests
{
    /// <summary>
    /// The lowercase alpha code is expected to resolve, so the tests below can use Euro without a
    /// null check.
    /// </summary>
    private static readonly MollieCurrency Euro = MollieCurrencies.FromAlpha("eur")!;
    private static readonly MollieCurrency Yen = MollieCurrencies.FromNumeric("392")!;

    [Fact]
    public void AmountsUseTheCurrencysExponent()
    {
        // Euro has two decimals, so 1050 minor units read as 10.50, while yen has none, so 100
        // stays 100 both ways.
        Assert.Equal("10.50", MollieCurrencies.ToValueText(1050, Euro));
        Assert.Equal("100", MollieCurrencies.ToValueText(100, Yen));
        Assert.Equal(1050, MollieCurrencies.ToMinor("10.50", Euro));
        Assert.Equal(100, MollieCurrencies.ToMinor("100", Yen));
        Assert.Equal("0.00", MollieCurrencies.ToZeroValueText(Euro));
        Assert.Equal("0", MollieCurrencies.ToZeroValueText(Yen));
    }

    [Fact]
    public void CodesAreLookedUpExactly()
    {
        // A numeric code must be the full three digits: "036" finds AUD, but "36" without its
        // leading zero finds nothing.
        Assert.Equal("AUD", MollieCurrencies.FromNumeric("036")?.Alpha);
        Assert.Null(MollieCurrencies.FromNumeric("36"));
        Assert.Null(MollieCurrencies.FromAlpha("XXX"));
    }

    [Fact]
    public void ZeroIsNoAmount()
    {
        // Zero is refused in both directions: formatting 0 throws, and parsing "0.00" gives null
        // rather than 0.
        Assert.Throws<ArgumentOutOfRangeException>(() => MollieCurrencies.ToValueText(0, Euro));
        Assert.Null(MollieCurrencies.ToMinor("0.00", Euro));
    }

    /// <summary>
    /// For yen, "1.5" carries a fraction the currency doesn't have, "ten" isn't a number, and
    /// twenty nines overflow a long, so each reads as null.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("1.5")]
    [InlineData("ten")]
    [InlineData("99999999999999999999")]
    public void AnUnreadableAmountIsNull(string? value) => Assert.Null(MollieCurrencies.ToMinor(value, Yen));
}

/// <summary>Mollie's id shapes: the prefix, then ASCII letters and digits, 64 characters at most.</summary>
public class IdentifierTests
{
    /// <summary>
    /// Matching is exact and case-sensitive: an empty body, an upper-case prefix, an underscore in
    /// the body, another kind's prefix or null all fail.
    /// </summary>
    [Theory]
    [InlineData("tr_WDqYK6vllg", true)]
    [InlineData("tr_", false)]
    [InlineData("TR_WDqYK6vllg", false)]
    [InlineData("tr_WDq_K6vllg", false)]
    [InlineData("cst_8wmqcHMN4U", false)]
    [InlineData(null, false)]
    public void APaymentIdHasItsPrefixAndAPlainBody(string? id, bool expected)
        => Assert.Equal(expected, MollieIdentifiers.IsPaymentId(id));

    [Fact]
    public void EachKindHasItsOwnPrefixAndTheLengthCountsIt()
    {
        Assert.True(MollieIdentifiers.IsCustomerId("cst_8wmqcHMN4U"));
        Assert.True(MollieIdentifiers.IsMandateId("mdt_pWUnw6pkBN"));
        Assert.False(MollieIdentifiers.IsMandateId("cst_8wmqcHMN4U"));
        // With the three-character prefix, 3 + 61 = 64 characters passes and 3 + 62 = 65 fails, so
        // the 64 limit counts the prefix.
        Assert.True(MollieIdentifiers.IsRefundId("re_" + new string('a', 61)));
        Assert.False(MollieIdentifiers.IsRefundId("re_" + new string('a', 62)));
    }
}

/// <summary>Wire words: only a documented word, whole and in letters, names a member.</summary>
public class WireTests
{
    /// <summary>
    /// Case is ignored ("CANCELED" gives Canceled), but a digit string that would cast to an enum
    /// value, an undocumented word and null all fall back to the given default.
    /// </summary>
    [Theory]
    [InlineData("paid", "Paid")]
    [InlineData("CANCELED", "Canceled")]
    [InlineData("7", "Unknown")]
    [InlineData("chargeback", "Unknown")]
    [InlineData(null, "Unknown")]
    public void ParsesOnlyDocumentedWords(string? raw, string expected)
        => Assert.Equal(expected, MollieWire.Parse(raw, MolliePaymentStatus.Unknown).ToString());
}

/// <summary>The webhook's body and the URL Mollie is given for it.</summary>
public class WebhookTests
{
    /// <summary>
    /// Field names match case-sensitively and the first id that is a payment id wins, so a leading
    /// customer id is skipped; an empty name, or an "id" with no value, reads null.
    /// </summary>
    [Theory]
    [InlineData("id=tr_WDqYK6vllg", "tr_WDqYK6vllg")]
    [InlineData("id=cst_8wmqcHMN4U&id=tr_WDqYK6vllg", "tr_WDqYK6vllg")]
    [InlineData("ID=tr_WDqYK6vllg", null)]
    [InlineData("=tr_WDqYK6vllg&id", null)]
    public void ReadsTheFirstIdFieldThatIsAPaymentId(string body, string? expected)
        => Assert.Equal(expected, MollieWebhook.ReadPaymentId(System.Text.Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Repeated trailing slashes are trimmed before "/webhook" is appended; a plain http base or a
    /// relative one gives null.
    /// </summary>
    [Theory]
    [InlineData("https://panel.example/cb//", "https://panel.example/cb/webhook")]
    [InlineData("http://panel.example/cb", null)]
    [InlineData("cb", null)]
    public void TheUrlIsHttpsUnderTheCallbackBase(string callbackBase, string? expected)
        => Assert.Equal(expected, MollieWebhook.UrlFor(callbackBase));
}

/// <summary>Idempotency keys: stable for the same request, apart for another request or operation.</summary>
public class RequestIdTests
{
    [Fact]
    public void APaymentKeyFollowsEveryFieldOfTheRequest()
    {
        // Null and empty customer ids give the same key, and the key is the 18-character
        // "hostpanel-payment-" prefix plus 64 further characters.
        var key = MollieRequestIds.ForPayment("12", 3, "EUR", "https://shop.example/r", null);

        Assert.Equal(key, MollieRequestIds.ForPayment("12", 3, "EUR", "https://shop.example/r", ""));
        Assert.StartsWith("hostpanel-payment-", key);
        Assert.Equal(82, key.Length);
        // "12" with 3 and "1" with 23 must not collide, so the fields can't simply be joined end
        // to end.
        Assert.NotEqual(key, MollieRequestIds.ForPayment("1", 23, "EUR", "https://shop.example/r", null));
        Assert.NotEqual(key, MollieRequestIds.ForPayment("12", 3, "EUR", "https://shop.example/r", "cst_8wmqcHMN4U"));
    }

    [Fact]
    public void ARefundKeyFollowsTheHostRefundIdElseIsNew()
    {
        // The same host refund id gives the same key, no id gives a fresh key on each call, and
        // refund and charge keys for one id differ; a blank id throws.
        Assert.Equal(MollieRequestIds.ForRefund("r-1"), MollieRequestIds.ForRefund("r-1"));
        Assert.NotEqual(MollieRequestIds.ForRefund(), MollieRequestIds.ForRefund());
        Assert.NotEqual(MollieRequestIds.ForRefund("r-1"), MollieRequestIds.ForCharge("r-1"));
        Assert.Throws<ArgumentException>(() => MollieRequestIds.ForRefund(" "));
    }
}

/// <summary>A key must be shaped for the mode it is used in.</summary>
public class ApiKeyTests
{
    /// <summary>
    /// A key must begin with its own mode's lower-case prefix and have something after it, so a
    /// test key under live mode fails.
    /// </summary>
    [Theory]
    [InlineData(false, "test_dHar4XY7LxsDOtmnkVtjNVWXLSlXsM", true)]
    [InlineData(false, "test_", false)]
    [InlineData(false, "TEST_dHar4XY7LxsDOtmnkVtjNVWXLSlXsM", false)]
    [InlineData(true, "test_dHar4XY7LxsDOtmnkVtjNVWXLSlXsM", false)]
    public void MatchesOnlyItsModesPrefix(bool live, string key, bool expected)
        => Assert.Equal(expected, MollieApiKeys.Matches(live ? MollieMode.Live : MollieMode.Test, key));

    /// <summary>
    /// A cast value that names no mode makes Prefix throw rather than return a prefix.
    /// </summary>
    [Fact]
    public void AnUndefinedModeHasNoPrefix()
        => Assert.Throws<ArgumentOutOfRangeException>(() => MollieApiKeys.Prefix((MollieMode)0));
}
