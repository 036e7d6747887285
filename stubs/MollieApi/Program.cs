// Stand-in for Mollie's API v2 and hosted checkout, in memory, over HTTPS on loopback: the routes the plugin calls,
// plus the steps the customer, the bank and Mollie's processing take. Every answer is computed from the calls made to it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using MollieApi;

// Serves a small in-memory Mollie API and checkout over HTTPS for the plugin's tests. All state
// lives in three dictionaries of payments, refunds and customers, and every route works on them
// under one shared lock. The middleware sets each /v2 call's mode from its bearer key and replays
// the stored answer for a repeated POST Idempotency-Key. Objects of the other mode read as not
// found. The /checkout and /testmode routes move payments and refunds from one status to the next,
// as a test asks.
var builder = WebApplication.CreateBuilder(args);
var certificate = SelfSignedCertificate("api.mollie.com");
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
var app = builder.Build();

var payments = new Dictionary<string, Payment>();
var refunds = new Dictionary<string, Refund>();
var customers = new Dictionary<string, Customer>();
var replies = new ConcurrentDictionary<(string Mode, string Key), (int Status, byte[] Body)>();
var gate = new object();

// Every /v2 call needs one of the two keys, which sets its mode; a POST under a key seen before answers as it did then.
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/v2"))
    {
        await next();
        return;
    }
    // Only the two configured keys authenticate here, whereas Mollie accepts any API key of the
    // account and also OAuth access tokens.
    var key = context.Request.Headers.Authorization.ToString();
    string? mode = key == "Bearer " + app.Configuration["TestApiKey"] ? "test"
        : key == "Bearer " + app.Configuration["LiveApiKey"] ? "live" : null;
    if (mode is null)
    {
        await Error(401, "Missing authentication, or failed to authenticate").ExecuteAsync(context);
        return;
    }
    context.Items["mode"] = mode;
    if (!HttpMethods.IsPost(context.Request.Method) || context.Request.Headers["Idempotency-Key"] is not [{ } idempotencyKey])
    {
        await next();
        return;
    }
    if (replies.TryGetValue((mode, idempotencyKey), out var reply))
    {
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = "application/hal+json";
        await context.Response.Body.WriteAsync(reply.Body);
        return;
    }
    var original = context.Response.Body;
    using var buffer = new MemoryStream();
    context.Response.Body = buffer;
    await next();
    context.Response.Body = original;
    var answer = buffer.ToArray();
    replies[(mode, idempotencyKey)] = (context.Response.StatusCode, answer);
    await original.WriteAsync(answer);
});

app.MapPost("/v2/payments", (HttpContext context, JsonObject body) =>
{
    lock (gate)
    {
        var mode = ModeOf(context);
        var (amount, currency) = AmountOf(body["amount"]);
        var sequenceType = (string?)body["sequenceType"] ?? "oneoff";
        if (amount is null || amount == 0 && sequenceType != "first")
        {
            return Error(422, "The amount is malformed, negative or zero.");
        }
        var customerId = (string?)body["customerId"];
        Customer? customer = null;
        if (customerId is not null && (customer = CustomerOf(context, customerId)) is null)
        {
            return Error(404, "No customer exists with token " + customerId + ".");
        }
        var payment = new Payment
        {
            Id = Ids.New("tr_"), Mode = mode, Amount = amount.Value, Currency = currency, SequenceType = sequenceType,
            Description = (string?)body["description"], CustomerId = customerId, Metadata = body["metadata"]?.DeepClone(),
            RedirectUrl = (string?)body["redirectUrl"], WebhookUrl = (string?)body["webhookUrl"],
        };
        if (sequenceType == "recurring")
        {
            // Settled at once from the customer's valid mandate: a card or PayPal is paid, a direct debit still pending.
            var mandateId = (string?)body["mandateId"];
            var mandate = customer?.Mandates.FirstOrDefault(m => m.Status == "valid" && (mandateId is null || m.Id == mandateId));
            if (mandate is null)
            {
                return Error(422, "The customer has no valid mandate to charge.");
            }
            (payment.MandateId, payment.Method) = (mandate.Id, mandate.Method);
            payment.Status = mandate.Method == "directdebit" ? "pending" : "paid";
        }
        payments[payment.Id] = payment;
        customer?.Payments.Add(payment);
        return Json(payment.ToJson(), 201);
    }
});

app.MapGet("/v2/payments/{id}", (HttpContext context, string id) =>
{
    lock (gate)
    {
        return PaymentOf(context, id) is { } payment ? Json(payment.ToJson()) : NotFound(id);
    }
});

app.MapDelete("/v2/payments/{id}", (HttpContext context, string id) =>
{
    lock (gate)
    {
        if (PaymentOf(context, id) is not { } payment)
        {
            return NotFound(id);
        }
        if (payment.Status != "open")
        {
            return Error(422, "The payment cannot be canceled.");
        }
        payment.Status = "canceled";
        return Json(payment.ToJson());
    }
});

app.MapPost("/v2/payments/{id}/refunds", (HttpContext context, string id, JsonObject body) =>
{
    lock (gate)
    {
        if (PaymentOf(context, id) is not { } payment)
        {
            return NotFound(id);
        }
        var (amount, currency) = AmountOf(body["amount"]);
        if (payment.Status != "paid" || currency != payment.Currency || amount is not > 0 || amount > payment.Remaining)
        {
            return Error(422, "The payment cannot be refunded this amount.");
        }
        var refund = new Refund
        {
            Id = Ids.New("re_"), PaymentId = payment.Id, Currency = currency, Amount = amount.Value,
            Metadata = body["metadata"]?.DeepClone(),
        };
        payment.Refunds.Add(refund);
        refunds[refund.Id] = refund;
        return Json(refund.ToJson(), 201);
    }
});

app.MapGet("/v2/payments/{id}/refunds", (HttpContext context, string id) =>
{
    lock (gate)
    {
        return PaymentOf(context, id) is { } payment
            ? Json(Page(context.Request, "refunds", payment.Refunds.Select(r => (r.Id, r.ToJson()))))
            : NotFound(id);
    }
});

app.MapGet("/v2/payments/{id}/refunds/{refundId}", (HttpContext context, string id, string refundId) =>
{
    lock (gate)
    {
        return PaymentOf(context, id)?.Refunds.FirstOrDefault(r => r.Id == refundId) is { } refund
            ? Json(refund.ToJson())
            : NotFound(refundId);
    }
});

app.MapPost("/v2/customers", (HttpContext context, JsonObject body) =>
{
    lock (gate)
    {
        var customer = new Customer
        {
            Id = Ids.New("cst_"), Mode = ModeOf(context), Name = (string?)body["name"], Email = (string?)body["email"],
            Metadata = body["metadata"]?.DeepClone(),
        };
        customers[customer.Id] = customer;
        return Json(customer.ToJson(), 201);
    }
});

app.MapGet("/v2/customers/{id}/mandates", (HttpContext context, string id) =>
{
    lock (gate)
    {
        return CustomerOf(context, id) is { } customer
            ? Json(Page(context.Request, "mandates", customer.Mandates.Select(m => (m.Id, m.ToJson()))))
            : NotFound(id);
    }
});

app.MapGet("/v2/customers/{id}/mandates/{mandateId}", (HttpContext context, string id, string mandateId) =>
{
    lock (gate)
    {
        return CustomerOf(context, id)?.Mandates.FirstOrDefault(m => m.Id == mandateId) is { } mandate
            ? Json(mandate.ToJson())
            : NotFound(mandateId);
    }
});

// A revoked mandate is gone: it is no longer listed, read or charged.
app.MapDelete("/v2/customers/{id}/mandates/{mandateId}", (HttpContext context, string id, string mandateId) =>
{
    lock (gate)
    {
        return CustomerOf(context, id)?.Mandates.RemoveAll(m => m.Id == mandateId) > 0
            ? Results.NoContent()
            : NotFound(mandateId);
    }
});

app.MapGet("/v2/customers/{id}/payments", (HttpContext context, string id) =>
{
    lock (gate)
    {
        return CustomerOf(context, id) is { } customer
            ? Json(Page(context.Request, "payments", Enumerable.Reverse(customer.Payments).Select(p => (p.Id, p.ToJson()))))
            : NotFound(id);
    }
});

app.MapGet("/v2/methods", () =>
{
    // Each method here is only an id, while Mollie's method objects also carry a description,
    // images, amount limits and links.
    var methods = (app.Configuration["Methods"] ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    return Json(new JsonObject
    {
        ["count"] = methods.Length,
        ["_embedded"] = new JsonObject { ["methods"] = new JsonArray([.. methods.Select(m => new JsonObject { ["id"] = m })]) },
    });
});

// The customer on the hosted page: pays (with the method's details), fails, cancels or lets it expire.
// A paid first payment of a customer leaves that customer a valid mandate. A pending direct debit is settled the same way.
app.MapPost("/checkout/{id}", async (HttpContext context, string id) =>
{
    var form = await context.Request.ReadFormAsync();
    lock (gate)
    {
        if (!payments.TryGetValue(id, out var payment))
        {
            return NotFound(id);
        }
        if (payment.Status != "open" && !(payment.Status == "pending" && payment.Method == "directdebit"))
        {
            return Error(422, "The payment is not open.");
        }
        var status = form["status"].ToString();
        if (status is "failed" or "canceled" or "expired")
        {
            payment.Status = status;
            return Json(payment.ToJson());
        }
        var method = payment.Method ?? form["method"].ToString();
        if (status != "paid" || Mandate.DetailsOf(method, name => form[name].FirstOrDefault()) is not { } details)
        {
            return Error(422, "The status must be paid, failed, canceled or expired, and paid needs a method.");
        }
        (payment.Status, payment.Method) = ("paid", method);
        if (payment.SequenceType == "first" && payment.CustomerId is { } customerId)
        {
            var mandate = new Mandate { Id = Ids.New("mdt_"), Mode = payment.Mode, Method = method, Details = details };
            customers[customerId].Mandates.Add(mandate);
            payment.MandateId = mandate.Id;
        }
        return Json(payment.ToJson());
    }
});

// The bank takes back part or all of a paid payment.
app.MapPost("/testmode/payments/{id}/chargeback", async (HttpContext context, string id) =>
{
    var form = await context.Request.ReadFormAsync();
    lock (gate)
    {
        if (!payments.TryGetValue(id, out var payment))
        {
            return NotFound(id);
        }
        var amount = Money.Parse(form["amount"], payment.Currency);
        if (payment.Status != "paid" || amount is not > 0 || payment.ChargedBack + amount > payment.Amount)
        {
            return Error(422, "The payment cannot be charged back this amount.");
        }
        payment.ChargedBack += amount.Value;
        return Json(payment.ToJson());
    }
});

// Mollie's processing settles a pending refund: refunded, or failed, which gives its amount back to the payment.
app.MapPost("/testmode/refunds/{id}", async (HttpContext context, string id) =>
{
    var form = await context.Request.ReadFormAsync();
    lock (gate)
    {
        if (!refunds.TryGetValue(id, out var refund))
        {
            return NotFound(id);
        }
        var status = form["status"].ToString();
        if (refund.Status != "pending" || status is not ("refunded" or "failed"))
        {
            return Error(422, "Only a pending refund can become refunded or failed.");
        }
        refund.Status = status;
        return Json(refund.ToJson());
    }
});

app.Run();

static string ModeOf(HttpContext context) => (string)context.Items["mode"]!;

// An object of the other mode is not found, as Mollie answers it.
Payment? PaymentOf(HttpContext context, string id)
    => payments.TryGetValue(id, out var found) && found.Mode == ModeOf(context) ? found : null;

Customer? CustomerOf(HttpContext context, string id)
    => customers.TryGetValue(id, out var found) && found.Mode == ModeOf(context) ? found : null;

static (long? Minor, string Currency) AmountOf(JsonNode? amount)
{
    var currency = (string?)amount?["currency"] ?? "";
    return (currency.Length == 3 && currency.All(char.IsAsciiLetterUpper) ? Money.Parse((string?)amount?["value"], currency) : null, currency);
}

// One page of a list, from the `from` id on, `limit` long, naming the next page's absolute URL when more follow.
static JsonObject Page(HttpRequest request, string name, IEnumerable<(string Id, JsonObject Json)> items)
{
    var all = items.ToList();
    // No upper bound is applied here, unlike Mollie, whose list endpoints return at most 250 items
    // a page.
    var limit = int.TryParse(request.Query["limit"], out var asked) && asked > 0 ? asked : 50;
    var start = Math.Max(0, all.FindIndex(item => item.Id == request.Query["from"]));
    var page = all.Skip(start).Take(limit).Select(item => (JsonNode)item.Json).ToArray();
    var next = start + limit < all.Count
        ? new JsonObject { ["href"] = $"{request.Scheme}://{request.Host}{request.Path}?from={all[start + limit].Id}&limit={limit}" }
        : null;
    // Only a next link is given, while Mollie's list answers also carry self, previous and
    // documentation links.
    return new JsonObject
    {
        ["count"] = page.Length,
        ["_embedded"] = new JsonObject { [name] = new JsonArray(page) },
        ["_links"] = new JsonObject { ["next"] = next },
    };
}

static IResult Json(JsonNode body, int status = 200) => Results.Text(body.ToJsonString(), "application/hal+json", Encoding.UTF8, status);

static IResult NotFound(string id) => Error(404, "No object exists with token " + id + ".");

static IResult Error(int status, string detail) => Json(new JsonObject
{
    ["status"] = status,
    ["title"] = status switch { 401 => "Unauthorized Request", 404 => "Not Found", _ => "Unprocessable Entity" },
    ["detail"] = detail,
}, status);

// Made in memory at each start, for api.mollie.com and this machine's loopback names.
static X509Certificate2 SelfSignedCertificate(string host)
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(host);
    names.AddDnsName("localhost");
    names.AddIpAddress(System.Net.IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
}
