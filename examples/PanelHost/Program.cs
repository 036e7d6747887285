// Does the hosting panel's part, and no more, for trying the plugin here: the panel itself is not served by any registry.
// It builds MolliePaymentGateway as the panel does, then reads one command a line from stdin and prints the plugin's answer
// as one JSON line (or the exception's type and message). Logs go to stderr, so stdout holds only the answers.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Mollie.Application;

var configuration = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
    .AddCommandLine(args)
    .Build();

// The plugin's own https://api.mollie.com requests are dialled, unchanged, to where the Mollie stand-in listens.
var mollieApi = IPEndPoint.Parse(configuration["MollieApi"] ?? throw new InvalidOperationException("The 'MollieApi' setting is required."));
var services = new ServiceCollection()
    .AddSingleton<IConfiguration>(configuration)
    .AddLogging(logging => logging
        .AddConfiguration(configuration.GetSection("Logging"))
        .AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace))
    .AddSingleton<IPluginStore, InMemoryPluginStore>();
services.AddHttpClient(MolliePaymentGateway.PluginId).ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
{
    AllowAutoRedirect = false,
    ConnectCallback = async (_, ct) =>
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(mollieApi, ct);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    },
    // The stand-in's certificate is self-signed; its name must still be the one asked for.
    SslOptions = { RemoteCertificateValidationCallback = (_, _, _, errors) => errors is SslPolicyErrors.None or SslPolicyErrors.RemoteCertificateChainErrors },
});
using var provider = services.BuildServiceProvider();
var gateway = ActivatorUtilities.CreateInstance<MolliePaymentGateway>(provider);
var host = new ExampleHost(gateway);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    string Word(int index) => index < words.Length ? words[index] : throw new ArgumentException($"'{words[0]}' needs more words; see the README.");
    string? Optional(int index) => index < words.Length ? words[index] : null;
    var ct = CancellationToken.None;
    try
    {
        object? answer = words[0] switch
        {
            "status" => await gateway.GetStatusAsync(ct),
            "currency" => new { gateway.CurrencyCode, Accepts = gateway.AcceptsCurrency(Word(1)) },
            "pay" => await gateway.CreatePaymentAsync(new PaymentInstruction
            {
                OrderNumber = Word(1), AmountMinor = long.Parse(Word(2)), Currency = Word(3) == "-" ? null : Word(3),
                ReturnUrl = Word(4), CustomerRef = Optional(5), SavePaymentMethod = Optional(5) is not null,
                CallbackBaseUrl = configuration["CallbackBaseUrl"] ?? "", Language = "en", PayerEmail = configuration["PayerEmail"],
            }, ct),
            "read" => await gateway.GetPaymentStatusAsync(Word(1), ct),
            "webhook" => await host.DeliverAsync(Optional(1) ?? "", ct),
            "cancel" => await gateway.CancelPaymentAsync(Word(1), ct),
            "refund" => Optional(3) is { } refundId
                ? await gateway.StartRefundAsync(new RefundInstruction { GatewayOrderId = Word(1), AmountMinor = long.Parse(Word(2)), RefundId = refundId }, ct)
                : new { RefundId = await gateway.RefundAsync(Word(1), long.Parse(Word(2)), ct) },
            "refund-state" => await gateway.GetRefundStateAsync(new RefundInstruction { GatewayOrderId = Word(1), RefundId = Word(3) }, Word(2), ct),
            "customer" => await gateway.EnsureCustomerAsync(new CredentialCustomerContext { ClientReference = Word(1), Email = Optional(2), Name = Optional(3) }, ct),
            "save-method" => await gateway.BeginSaveMethodAsync(new SaveMethodContext { CustomerRef = Word(1), ReturnUrl = Word(2) }, ct),
            "complete-save" => await gateway.CompleteSaveMethodAsync(Word(1), ct),
            "charge" => await gateway.ChargeAsync(new StoredChargeInstruction
            {
                CustomerRef = Word(1), MethodRef = Word(2), AmountMinor = long.Parse(Word(3)), Currency = Word(4),
                IdempotencyKey = Word(5), InvoiceReference = Optional(6),
            }, ct),
            "find-charge" => await gateway.FindChargeAsync(Word(1), Word(2), ct),
            "methods" => await gateway.ListMethodsAsync(Word(1), ct),
            "default" => await Done(gateway.SetDefaultMethodAsync(Word(1), Word(2), ct)),
            "remove" => await Done(gateway.RemoveMethodAsync(Word(1), Word(2), ct)),
            _ => throw new ArgumentException($"'{words[0]}' is not a command; see the README."),
        };
        ExampleHost.Print(answer);
    }
    catch (Exception failure)
    {
        ExampleHost.Print(new { Error = failure.GetType().Name, failure.Message });
    }
}

static async Task<object> Done(Task call)
{
    await call;
    return new { Done = true };
}

/// <summary>The panel as the plugin's webhook call carries it: asked to read a payment, it reads it through the plugin.</summary>
internal sealed class ExampleHost(MolliePaymentGateway gateway) : IPluginHostPaymentApi
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static void Print(object? answer) => Console.WriteLine(JsonSerializer.Serialize(answer, Options));

    public async Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct)
        => Print(new { HostRead = gatewayOrderId, Status = await gateway.GetPaymentStatusAsync(gatewayOrderId, ct) });

    /// <summary>Hands the plugin a webhook body, as the panel routes Mollie's call to it.</summary>
    public async Task<object> DeliverAsync(string body, CancellationToken ct)
    {
        var reply = await gateway.HandleAsync(new PluginCall { Body = Encoding.UTF8.GetBytes(body), Host = this }, ct);
        return new { reply.Status, reply.ContentType, Body = Encoding.UTF8.GetString(reply.Body.Span) };
    }
}
