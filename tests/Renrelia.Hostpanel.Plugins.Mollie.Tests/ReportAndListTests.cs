/*
 * Checks the connection probe's verdict on the list of enabled methods, and what the wire DTOs
 * keep of Mollie's method and payment lists. The wire DTOs are read with System.Text.Json from
 * hand-written JSON.
 */
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Mollie.Application;
using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Mollie.Tests;

/// <summary>The connection probe's verdict on the enabled methods.</summary>
public class ConnectionReportTests
{
    [Fact]
    public void NoEnabledMethodIsDegraded()
    {
        var report = MollieConnectionReports.For(MollieMode.Test, []);

        Assert.Equal(PluginHealth.Degraded, report.Health);
        Assert.Contains("test API key", report.Message);
    }

    [Fact]
    public void UpToTenMethodsAreNamedThenCounted()
    {
        // Ten methods are still named one by one; an eleventh switches the message to a count, "11
        // methods".
        var ten = Enumerable.Range(1, 10).Select(n => "m" + n).ToArray();

        var named = MollieConnectionReports.For(MollieMode.Live, ten);
        var counted = MollieConnectionReports.For(MollieMode.Live, [.. ten, "m11"]);

        Assert.Equal(PluginHealth.Active, named.Health);
        Assert.Contains("live API key. Enabled methods: m1, m2,", named.Message);
        Assert.EndsWith("Enabled methods: 11 methods.", counted.Message);
    }
}

/// <summary>What is read of Mollie's lists: the plain method ids, and the cursor of the next page.</summary>
public class WireListTests
{
    [Fact]
    public void OnlyPlainMethodIdsAreKept()
    {
        // Kept are lower-case ASCII ids with underscores allowed; "Card" (upper case), a null or
        // missing id, "é" (not ASCII) and the 34-character id (too long) are all dropped.
        var json = """{"_embedded":{"methods":[{"id":"ideal"},{"id":"Card"},{"id":null},{},{"id":"apple_pay"},{"id":"é"},{"id":"a234567890123456789012345678901234"}]}}""";

        Assert.Equal(["ideal", "apple_pay"], JsonSerializer.Deserialize<MollieMethodListWire>(json)!.ToIds());
        Assert.Empty(JsonSerializer.Deserialize<MollieMethodListWire>("{}")!.ToIds());
    }

    /// <summary>
    /// The cursor is taken from an absolute next link whatever the parameter order, and
    /// percent-decoded ("tr%26x%3D" gives "tr&amp;x="); an empty from, a relative link or a null
    /// next give none.
    /// </summary>
    [Theory]
    [InlineData("https://api.mollie.com/v2/customers/cst_1/payments?limit=250&from=tr_next", "tr_next")]
    [InlineData("https://api.mollie.com/v2/customers/cst_1/payments?from=tr%26x%3D&limit=5", "tr&x=")]
    [InlineData("https://api.mollie.com/v2/customers/cst_1/payments?from=&limit=5", null)]
    [InlineData("/v2/customers/cst_1/payments?from=tr_next", null)]
    [InlineData(null, null)]
    public void TheCursorIsTheNextLinksFrom(string? next, string? expected)
    {
        var link = next is null ? "null" : JsonSerializer.Serialize(new { href = next });
        var json = """{"_embedded":{"payments":[]},"_links":{"next":""" + link + "}}";

        Assert.Equal(expected, JsonSerializer.Deserialize<MolliePaymentListWire>(json)!.ToDomain().After);
    }
}
