/*
 * Tests the Mollie plugin's stored-credential gateway against a test host: making customers,
 * saving a method through a zero-amount first payment, charging and removing mandates, finding a
 * charge by its idempotency key, and choosing a default method. Each test builds a gateway and a
 * customer, then drives one flow through the gateway. Results are checked in two ways: through the
 * gateway's own answers, and by asking the Mollie endpoints directly through MollieSaysAsync,
 * which shows what Mollie itself holds. The customer and the chosen default are kept in Store, the
 * default under "default:" plus the customer ref.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Renrelia.Hostpanel.Plugins.Mollie.Tests;

/// <summary>Jobs 10 to 17: customers, saved methods, and charges against them.</summary>
public class StoredMethodTests(WebApplicationFactory<Program> mollie) : JobTest(mollie)
{
    [Fact]
    public async Task ACustomerIsMadeOnceThenReadBackFromTheStore()
    {
        // The same context is passed to both calls below, so the second lookup can find the
        // customer made by the first.
        var context = new CredentialCustomerContext { ClientReference = "client-7", Email = "ann@example.com", Name = "Ann" };

        var made = (await Gateway().EnsureCustomerAsync(context, None)).CustomerRef;

        Assert.StartsWith("cst_", made);
        // A key Mollie refuses shows that the second answer asked Mollie nothing.
        Assert.Equal(made, (await Gateway(testKey: "test_refused").EnsureCustomerAsync(context, None)).CustomerRef);
    }

    [Fact]
    public async Task SavingAMethodBeginsWithAZeroFirstPaymentOnMollieCheckout()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);

        // The session id is a Mollie payment id, since the test fetches that payment from
        // /v2/payments to inspect it.
        var session = await gateway.BeginSaveMethodAsync(new SaveMethodContext { CustomerRef = customer, ReturnUrl = "https://shop.example/saved" }, None);

        var payment = await MollieSaysAsync("/v2/payments/" + session.SessionId);
        Assert.Equal(SaveMethodMode.Redirect, session.Mode);
        Assert.Equal("https://www.mollie.com/checkout/" + session.SessionId, session.RedirectUrl);
        // An amount of "0.00" with sequenceType "first" sets up a mandate for the customer without
        // charging anything.
        Assert.Equal("0.00", (string?)payment["amount"]!["value"]);
        Assert.Equal("first", (string?)payment["sequenceType"]);
        Assert.Equal(customer, (string?)payment["customerId"]);
    }

    [Fact]
    public async Task ACompletedSessionSavesItsMandateAndAnUnpaidOneNothing()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);
        var context = new SaveMethodContext { CustomerRef = customer, ReturnUrl = "https://shop.example/saved" };
        // Two sessions from one context are two separate payments, and only the one paid at
        // checkout should give a mandate.
        var unpaid = await gateway.BeginSaveMethodAsync(context, None);
        var paid = await gateway.BeginSaveMethodAsync(context, None);

        // Posting to the checkout URL acts as the payer: it marks the payment paid and supplies
        // the card details that become the saved method.
        await PostAsync(paid.RedirectUrl!, "status=paid", "method=creditcard", "cardLabel=Visa", "cardNumber=4242", "cardExpiryDate=2030-12-31");

        var saved = await gateway.CompleteSaveMethodAsync(paid.SessionId, None);
        Assert.True(saved.Saved);
        Assert.StartsWith("mdt_", saved.Method!.MethodRef);
        // The expiry date 2030-12-31 becomes month 12 and year 2030 in the saved method.
        Assert.Equal(new SavedMethod(saved.Method.MethodRef, "Visa", "4242", 12, 2030, false) { Kind = SavedMethodKind.Card }, saved.Method);
        // The unpaid session never went through checkout, so completing it reports Saved as false
        // instead of failing.
        Assert.False((await gateway.CompleteSaveMethodAsync(unpaid.SessionId, None)).Saved);
    }

    [Fact]
    public async Task ASavedMethodIsChargedUntilItIsRemoved()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);
        var mandate = await SavedCardAsync(gateway, customer);
        // AmountMinor is in minor units, so 1999 is 19.99; the second charge below uses its own
        // key, charge-2.
        var charge = new StoredChargeInstruction { CustomerRef = customer, MethodRef = mandate, AmountMinor = 1999, Currency = "978", IdempotencyKey = "charge-1" };

        var charged = await gateway.ChargeAsync(charge, None);
        await gateway.RemoveMethodAsync(customer, mandate, None);
        var refused = await gateway.ChargeAsync(new StoredChargeInstruction { CustomerRef = customer, MethodRef = mandate, AmountMinor = 1999, Currency = "978", IdempotencyKey = "charge-2" }, None);

        Assert.Equal(StoredChargeOutcome.Charged, charged.Outcome);
        Assert.StartsWith("tr_", charged.TransactionId);
        Assert.Equal((1999L, "978"), (charged.AmountMinor, charged.Currency));
        // After the mandate is removed, a charge against it comes back Refused rather than
        // throwing.
        Assert.Equal(StoredChargeOutcome.Refused, refused.Outcome);
        Assert.Equal(2, (int)(await MollieSaysAsync($"/v2/customers/{customer}/payments"))["count"]!);
    }

    [Fact]
    public async Task AnEarlierChargeIsFoundAcrossPages()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);
        var charge = new StoredChargeInstruction { CustomerRef = customer, MethodRef = await SavedCardAsync(gateway, customer), AmountMinor = 500, Currency = "978", IdempotencyKey = "charge-3" };
        var charged = await gateway.ChargeAsync(charge, None);
        // Mollie lists 250 a page, newest first: the charge goes to the second page.
        for (var i = 0; i < 250; i++)
        {
            await PayAsync(gateway, customer);
        }

        // The lookup matches on the idempotency key and not on the transaction id, so it must page
        // back through the customer's payments until it finds the key.
        var found = await gateway.FindChargeAsync(customer, "charge-3", None);

        Assert.Equal(new StoredChargeLookup(true, StoredChargeOutcome.Charged, charged.TransactionId, 500, "978", null), found);
        // A key that was never used gives Found false.
        Assert.False((await gateway.FindChargeAsync(customer, "charge-unknown", None)).Found);
    }

    [Fact]
    public async Task TheChosenDefaultIsListedAsDefault()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);
        var first = await SavedCardAsync(gateway, customer);
        var second = await SavedCardAsync(gateway, customer);

        // Before any default is chosen, the first saved method is reported as the default, and
        // methods are listed in the order they were saved.
        Assert.Equal([(first, true), (second, false)], (await gateway.ListMethodsAsync(customer, None)).Select(m => (m.MethodRef, m.IsDefault)));
        await gateway.SetDefaultMethodAsync(customer, second, None);
        Assert.Equal([(first, false), (second, true)], (await gateway.ListMethodsAsync(customer, None)).Select(m => (m.MethodRef, m.IsDefault)));
    }

    [Fact]
    public async Task RemovingTheDefaultRevokesItAtMollieAndClearsTheDefault()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);
        var kept = await SavedCardAsync(gateway, customer);
        var removed = await SavedCardAsync(gateway, customer);
        await gateway.SetDefaultMethodAsync(customer, removed, None);

        await gateway.RemoveMethodAsync(customer, removed, None);

        // Mollie itself answers 404 for the removed mandate, which shows the removal reached
        // Mollie and not only the store.
        Assert.Equal(404, (int)(await MollieSaysAsync($"/v2/customers/{customer}/mandates/{removed}"))["status"]!);
        Assert.Null(await Store.GetAsync("default:" + customer, None));
        Assert.Equal(kept, Assert.Single(await gateway.ListMethodsAsync(customer, None)).MethodRef);
    }

    [Fact]
    public async Task ADefaultMollieNoLongerHasFallsBackToTheFirst()
    {
        var gateway = Gateway();
        var customer = await CustomerAsync(gateway);
        var first = await SavedCardAsync(gateway, customer);
        var gone = await SavedCardAsync(gateway, customer);
        await gateway.SetDefaultMethodAsync(customer, gone, None);

        // The mandate is deleted directly at Mollie, bypassing the gateway, so the store still
        // names it as the default; listing must drop that stale entry and mark the first remaining
        // method as the default.
        await MollieSaysAsync($"/v2/customers/{customer}/mandates/{gone}", HttpMethod.Delete);

        Assert.True(Assert.Single(await gateway.ListMethodsAsync(customer, None), m => m.MethodRef == first).IsDefault);
    }
}
