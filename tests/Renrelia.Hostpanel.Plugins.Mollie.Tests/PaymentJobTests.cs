/*
 * Drives the gateway end to end against the in-memory Mollie served through WebApplicationFactory,
 * with one class per group of jobs: the probe, payments and their status, the webhook, cancel, and
 * refunds. A test builds a gateway and creates payments through it. It then moves them on by
 * posting to the checkout and testmode routes, as a customer, bank or Mollie would. Finally it
 * checks the gateway's answer, and also what Mollie itself reports for the payment.
 */
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Renrelia.Hostpanel.Plugins.Mollie.Tests;

/// <summary>Job 1: the connection probe.</summary>
public class ProbeTests(WebApplicationFactory<Program> mollie) : JobTest(mollie)
{
    [Fact]
    public async Task AnAcceptedKeyIsActiveWithTheEnabledMethods()
    {
        var report = await Gateway().GetStatusAsync(None);

        Assert.Equal(PluginHealth.Active, report.Health);
        Assert.EndsWith("Enabled methods: ideal, creditcard, paypal, directdebit.", report.Message);
    }

    [Fact]
    public async Task NoEnabledMethodIsDegraded()
    {
        // WithWebHostBuilder starts a separate Mollie server whose Methods setting is empty, so
        // /v2/methods answers a count of 0; the server is disposed when the test ends.
        using var noMethods = Mollie.WithWebHostBuilder(web => web.UseSetting("Methods", ""));

        Assert.Equal(PluginHealth.Degraded, (await Gateway(server: noMethods).GetStatusAsync(None)).Health);
    }

    /// <summary>
    /// A missing mode and a blank key fail before any call, and a live key under test mode fails
    /// its prefix check; "test_refused" has the right prefix but matches neither configured key, so
    /// Mollie answers 401.
    /// </summary>
    [Theory]
    [InlineData(null, TestKey, "Mollie: the 'mode' setting must be 'test' or 'live'.")]
    [InlineData("test", " ", "Mollie: 'test_api_key' setting is required.")]
    [InlineData("test", LiveKey, "Mollie: the 'test_api_key' setting must start with 'test_'.")]
    [InlineData("test", "test_refused", "Mollie refused the test API key.")]
    public async Task AMissingOrRefusedModeOrKeyIsAnError(string? mode, string key, string message)
    {
        var report = await Gateway(mode, key).GetStatusAsync(None);

        Assert.Equal(PluginHealth.Error, report.Health);
        Assert.Equal(message, report.Message);
    }
}

/// <summary>Jobs 2 to 5: currency, hosted payment, the host's status read, and the webhook.</summary>
public class PaymentTests(WebApplicationFactory<Program> mollie) : JobTest(mollie)
{
    [Fact]
    public void TheCurrencyIsTheConfiguredOneAndAnyMollieSettlesIn()
    {
        var gateway = Gateway();

        // The configured currency is reported by numeric code, and AcceptsCurrency takes any code
        // the currency table knows, such as 392 for yen, but refuses 999.
        Assert.Equal("978", gateway.CurrencyCode);
        Assert.True(gateway.AcceptsCurrency("392"));
        Assert.False(gateway.AcceptsCurrency("999"));
    }

    [Fact]
    public async Task AHostedPaymentIsAMollieCheckout()
    {
        var gateway = Gateway();
        var session = await gateway.CreatePaymentAsync(new PaymentInstruction
        {
            OrderNumber = "order-1", AmountMinor = 1050, ReturnUrl = "https://shop.example/return",
            CallbackBaseUrl = "https://panel.example/plugins/mollie",
        }, None);

        // The payment is read straight from Mollie to check what the gateway sent: 1050 minor
        // units as "10.50", no customer so a oneoff sequence, and the webhook under the callback
        // base.
        var payment = await MollieSaysAsync("/v2/payments/" + session.GatewayOrderId);
        Assert.StartsWith("tr_", session.GatewayOrderId);
        Assert.Equal("https://www.mollie.com/checkout/" + session.GatewayOrderId, session.RedirectUrl);
        Assert.Equal("10.50", (string?)payment["amount"]!["value"]);
        Assert.Equal("oneoff", (string?)payment["sequenceType"]);
        Assert.Equal("https://panel.example/plugins/mollie/webhook", (string?)payment["webhookUrl"]);
    }

    [Fact]
    public async Task WithASavedCustomerItIsAFirstPaymentTiedToThem()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);

        // With a customer, the payment is created as a first payment, so paying it at checkout
        // would leave that customer a valid mandate.
        var payment = await MollieSaysAsync("/v2/payments/" + await PayAsync(gateway, customer));

        Assert.Equal("first", (string?)payment["sequenceType"]);
        Assert.Equal(customer, (string?)payment["customerId"]);
    }

    [Fact]
    public async Task TheReadIsPendingWhileOpenThenPaidWithWhatWasTaken()
    {
        var gateway = Gateway();
        var id = await PayAsync(gateway);

        // An open payment reads Pending; the checkout post pays it by PayPal with the
        // consumerAccount detail that method needs, after which the read carries the paid 1050 and
        // its currency.
        Assert.Equal(GatewayPaymentState.Pending, (await gateway.GetPaymentStatusAsync(id, None)).State);
        await PostAsync("https://www.mollie.com/checkout/" + id, "status=paid", "method=paypal", "consumerAccount=a@b.c");
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Paid, id, "paid", 1050, "978"), await gateway.GetPaymentStatusAsync(id, None));
    }

    [Fact]
    public async Task AnExpiredPaymentReadsFailed()
    {
        var gateway = Gateway();
        var id = await PayAsync(gateway);

        // Checkout sets the status to expired, and the gateway maps that to Failed.
        await PostAsync("https://www.mollie.com/checkout/" + id, "status=expired");

        Assert.Equal(GatewayPaymentState.Failed, (await gateway.GetPaymentStatusAsync(id, None)).State);
    }

    /// <summary>
    /// The chargeback adds to what the bank took back: 10.50 of 10.50 reads Reversed with no
    /// amount, while 4.00 leaves the payment Paid and still reporting the full 1050.
    /// </summary>
    [Theory]
    [InlineData("10.50", GatewayPaymentState.Reversed, null)]
    [InlineData("4.00", GatewayPaymentState.Paid, 1050L)]
    public async Task OnlyAFullChargebackReverses(string chargedBack, GatewayPaymentState state, long? amountMinor)
    {
        var gateway = Gateway();
        var id = await PaidAsync(gateway);

        await PostAsync($"/testmode/payments/{id}/chargeback", "amount=" + chargedBack);

        var status = await gateway.GetPaymentStatusAsync(id, None);
        Assert.Equal(state, status.State);
        Assert.Equal(amountMinor, status.AmountMinor);
    }

    [Theory]
    [InlineData("id=tr_WDqYK6vllg", "tr_WDqYK6vllg")]
    [InlineData("id=", null)]
    public async Task TheWebhookAsksTheHostToReadThePaymentAndAnswersAnEmpty200(string body, string? read)
    {
        var host = new ReadingHost();

        // A body with a payment id makes the host read that id once, an empty id asks for nothing,
        // and both answer 200 with an empty body.
        var reply = await Gateway().HandleAsync(new PluginCall { Body = System.Text.Encoding.UTF8.GetBytes(body), Host = host }, None);

        Assert.Equal(read is null ? [] : [read], host.Reads);
        Assert.Equal(200, reply.Status);
        Assert.True(reply.Body.IsEmpty);
    }

    /// <summary>
    /// Records each id it is asked to read instead of reading it, so the test sees exactly what the
    /// webhook handed to the host.
    /// </summary>
    private sealed class ReadingHost : IPluginHostPaymentApi
    {
        public List<string> Reads { get; } = [];

        public Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct)
        {
            Reads.Add(gatewayOrderId);
            return Task.CompletedTask;
        }
    }
}

/// <summary>Job 6: cancel.</summary>
public class CancelTests(WebApplicationFactory<Program> mollie) : JobTest(mollie)
{
    [Fact]
    public async Task AnOpenPaymentIsCancelledOnce()
    {
        var gateway = Gateway();
        var id = await PayAsync(gateway);

        // Mollie's DELETE only works while a payment is open, so the first cancel moves it to
        // canceled, and the second sees that status and reports AlreadyCancelled rather than
        // failing.
        Assert.Equal(PaymentCancelOutcome.Cancelled, (await gateway.CancelPaymentAsync(id, None)).Outcome);
        Assert.Equal("canceled", (string?)(await MollieSaysAsync("/v2/payments/" + id))["status"]);
        Assert.Equal(PaymentCancelOutcome.AlreadyCancelled, (await gateway.CancelPaymentAsync(id, None)).Outcome);
    }

    [Fact]
    public async Task APaidPaymentOrOneMollieCannotFindIsAlreadyFinal()
    {
        var gateway = Gateway();

        // Mollie answers 422 for the paid payment and 404 for the unknown id, and the gateway
        // reports both as AlreadyFinal.
        Assert.Equal(PaymentCancelOutcome.AlreadyFinal, (await gateway.CancelPaymentAsync(await PaidAsync(gateway), None)).Outcome);
        Assert.Equal(PaymentCancelOutcome.AlreadyFinal, (await gateway.CancelPaymentAsync("tr_unknown0000", None)).Outcome);
    }

    [Fact]
    public async Task APaymentOfTheOtherModeIsAnError()
    {
        var id = await PayAsync(Gateway());

        // Under the live key the test-mode payment isn't found, yet the gateway is expected to
        // throw here, and the payment stays open.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Gateway("live").CancelPaymentAsync(id, None));
        Assert.Equal("open", (string?)(await MollieSaysAsync("/v2/payments/" + id))["status"]);
    }
}

/// <summary>Jobs 7 to 9: refunds, under a host refund id or not, and their state.</summary>
public class RefundTests(WebApplicationFactory<Program> mollie) : JobTest(mollie)
{
    [Fact]
    public async Task ARefundLowersWhatRemains()
    {
        var gateway = Gateway();
        var id = await PaidAsync(gateway);

        // 1050 − 300 = 750 remains, which Mollie shows as "7.50".
        Assert.StartsWith("re_", await gateway.RefundAsync(id, 300, None));
        Assert.Equal("7.50", (string?)(await MollieSaysAsync("/v2/payments/" + id))["amountRemaining"]!["value"]);
    }

    [Fact]
    public async Task ARetryUnderTheSameRefundIdAnswersTheFirstRefund()
    {
        var gateway = Gateway();
        // The whole amount: a retry that asked Mollie what remains would be refused.
        var refund = new RefundInstruction { GatewayOrderId = await PaidAsync(gateway), AmountMinor = 1050, Currency = "978", RefundId = "host-refund-1" };

        // The first start is Pending. The retry reuses the same host RefundId, so its idempotency
        // key repeats, and Mollie's middleware replays the first 201 answer instead of creating a
        // second refund.
        var first = await gateway.StartRefundAsync(refund, None);

        Assert.Equal(PaymentRefundState.Pending, first.State);
        Assert.Equal(first.GatewayReference, await gateway.RefundAsync(refund, None));
        Assert.Single((await MollieSaysAsync($"/v2/payments/{refund.GatewayOrderId}/refunds"))["_embedded"]!["refunds"]!.AsArray());
    }

    [Fact]
    public async Task MoreThanRemainsOrAnUnpaidPaymentIsNotRefunded()
    {
        var gateway = Gateway();

        // 1051 exceeds the 1050 that remains, and an open payment can't be refunded; Mollie
        // answers 422 to both, which the gateway raises as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await gateway.RefundAsync(await PaidAsync(gateway), 1051, None));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await gateway.RefundAsync(await PayAsync(gateway), 100, None));
    }

    [Fact]
    public async Task TheRefundStateFollowsMollie()
    {
        var gateway = Gateway();
        var refund = new RefundInstruction { GatewayOrderId = await PaidAsync(gateway), AmountMinor = 100, RefundId = "host-refund-2" };
        // Two refunds of 100 under different RefundIds make two separate pending refunds, so one
        // can then be settled refunded and the other failed.
        var done = (await gateway.StartRefundAsync(refund, None)).GatewayReference;
        var failed = (await gateway.StartRefundAsync(new RefundInstruction { GatewayOrderId = refund.GatewayOrderId, AmountMinor = 100, RefundId = "host-refund-3" }, None)).GatewayReference;

        Assert.Equal(PaymentRefundState.Pending, (await gateway.GetRefundStateAsync(refund, done, None))!.State);
        await PostAsync("/testmode/refunds/" + done, "status=refunded");
        await PostAsync("/testmode/refunds/" + failed, "status=failed");
        Assert.Equal(PaymentRefundState.Completed, (await gateway.GetRefundStateAsync(refund, done, None))!.State);
        Assert.Equal(PaymentRefundState.Failed, (await gateway.GetRefundStateAsync(refund, failed, None))!.State);
    }
}
