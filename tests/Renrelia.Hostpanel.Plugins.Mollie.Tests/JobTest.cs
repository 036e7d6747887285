using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Renrelia.Hostpanel.Plugins.Mollie.Application;

namespace Renrelia.Hostpanel.Plugins.Mollie.Tests;

/// <summary>
/// The Mollie stand-in hosted in the test process, and the plugin made as the host makes it: through its public
/// constructor, with the named <c>mollie</c> client whose handler reaches the stand-in unchanged.
/// </summary>
public abstract class JobTest(WebApplicationFactory<Program> mollie) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>The stand-in's two keys, from its appsettings.json.</summary>
    protected const string TestKey = "test_standin0000000000000000000000";
    protected const string LiveKey = "live_standin0000000000000000000000";

    protected static readonly CancellationToken None = CancellationToken.None;

    protected WebApplicationFactory<Program> Mollie { get; } = mollie;

    protected InMemoryPluginStore Store { get; } = new();

    protected MolliePaymentGateway Gateway(string? mode = "test", string testKey = TestKey, WebApplicationFactory<Program>? server = null)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Plugins:mollie:mode"] = mode,
            ["Plugins:mollie:test_api_key"] = testKey,
            ["Plugins:mollie:live_api_key"] = LiveKey,
            ["Plugins:mollie:currency"] = "EUR",
        };
        var services = new ServiceCollection()
            .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build())
            .AddLogging()
            .AddSingleton<IPluginStore>(Store);
        services.AddHttpClient(MolliePaymentGateway.PluginId)
            .ConfigurePrimaryHttpMessageHandler(() => (server ?? Mollie).Server.CreateHandler());
        return ActivatorUtilities.CreateInstance<MolliePaymentGateway>(services.BuildServiceProvider());
    }

    protected static async Task<string> PayAsync(MolliePaymentGateway gateway, string? customer = null)
        => (await gateway.CreatePaymentAsync(new PaymentInstruction
        {
            OrderNumber = Guid.NewGuid().ToString("N"),
            AmountMinor = 1050,
            ReturnUrl = "https://shop.example/return",
            CallbackBaseUrl = "https://panel.example/plugins/mollie",
            CustomerRef = customer,
            SavePaymentMethod = customer is not null,
        }, None)).GatewayOrderId;

    /// <summary>A payment of 10.50 EUR the customer paid by card on the checkout page.</summary>
    protected async Task<string> PaidAsync(MolliePaymentGateway gateway)
    {
        var id = await PayAsync(gateway);
        await PostAsync("https://www.mollie.com/checkout/" + id, "status=paid", "method=creditcard");
        return id;
    }

    protected static async Task<string> CustomerAsync(MolliePaymentGateway gateway)
        => (await gateway.EnsureCustomerAsync(new CredentialCustomerContext { ClientReference = Guid.NewGuid().ToString("N") }, None)).CustomerRef;

    /// <summary>A card the customer saved through the plugin's save-method session; its mandate id.</summary>
    protected async Task<string> SavedCardAsync(MolliePaymentGateway gateway, string customer)
    {
        var session = await gateway.BeginSaveMethodAsync(new SaveMethodContext { CustomerRef = customer, ReturnUrl = "https://shop.example/saved" }, None);
        await PostAsync(session.RedirectUrl!, "status=paid", "method=creditcard", "cardLabel=Visa", "cardNumber=4242", "cardExpiryDate=2030-12-31");
        return (await gateway.CompleteSaveMethodAsync(session.SessionId, None)).Method!.MethodRef;
    }

    /// <summary>What the customer, the bank or Mollie's processing posts to the stand-in.</summary>
    protected async Task PostAsync(string url, params string[] fields)
    {
        using var client = Mollie.CreateClient();
        var form = new FormUrlEncodedContent(fields.Select(field => field.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]));
        (await client.PostAsync(url, form)).EnsureSuccessStatusCode();
    }

    /// <summary>What the stand-in says now, asked with the test key.</summary>
    protected async Task<JsonNode> MollieSaysAsync(string path, HttpMethod? method = null)
    {
        using var client = Mollie.CreateClient();
        using var request = new HttpRequestMessage(method ?? HttpMethod.Get, path);
        request.Headers.Authorization = new("Bearer", TestKey);
        var text = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!;
    }
}
