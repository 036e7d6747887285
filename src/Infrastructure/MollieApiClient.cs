using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;
using Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure;

/// <summary>
/// The adapter's single HTTP edge — the only type in the assembly that issues
/// real Mollie traffic. The payload shapes live in <see cref="MollieRequests"/>
/// and the wire decoding in the <c>Dtos</c> records' <c>ToDomain</c>, so this client
/// is only the transport itself.
/// </summary>
/// <remarks>
/// Made by <c>MolliePaymentGateway</c> for each call, with the API key of the mode it asks in.
///
/// <para>
/// The client retains the <c>test_</c> or <c>live_</c> API key for every request, which is why
/// the outbound gateway's SSRF guarantee — refusing the host before handing it
/// the key — is what makes key injection safe, and why <see cref="SendAsync"/>
/// re-checks the redirect target: following one is a network fetch the guard
/// has to have seen.
/// </para>
/// </remarks>
internal sealed class MollieApiClient : IMollieApi
{
    /// <summary>
    /// The same 30-second budget is handed separately to the send and to the bounded body read, so
    /// each stage is limited on its own.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Case-insensitive options used to decode every response body,
    /// success and error alike.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private const string BearerScheme = "Bearer";
    /// <summary>
    /// Sent only on POSTs; every GET and DELETE below passes a null key, so no such header appears
    /// on them.
    /// </summary>
    private const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>
    /// These names go into log lines and into MollieApiException; they hold no identifier, so no
    /// per-request value is logged through them.
    /// </summary>
    private const string CreatePaymentOperation = "create payment";
    private const string CreateCustomerOperation = "create customer";
    private const string ListMandatesOperation = "list mandates";
    private const string GetMandateOperation = "get mandate";
    private const string RevokeMandateOperation = "revoke mandate";
    private const string CreateRecurringPaymentOperation = "create recurring payment";
    private const string ListCustomerPaymentsOperation = "list customer payments";
    private const string ListMethodsOperation = "list methods";

    /// <summary>Bounds the body <see cref="ReadBoundedAsync"/> will materialise,
    /// so a hostile or misbehaving Mollie must not be able to exhaust the
    /// worker. Mollie's v2 bodies are a few kilobytes at most.</summary>
    private const int MaxResponseBytes = 1024 * 1024;

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly string _apiKey;
    private readonly ILogger _logger;

    /// <param name="http">The host's named <c>mollie</c> client;
    /// it owns the dedicated <c>SocketsHttpHandler</c>, connect callback and
    /// response-header timeout. It must have automatic redirects disabled.</param>
    /// <param name="pluginHttp">The SDK transport that single-flights the
    /// request, arms the body timeout as a sibling, and rejects a redirect to a
    /// non-final host. Without <see cref="PluginHttp.EnsureFinalHost"/> the key
    /// rides an <c>Authorization</c> header the guard never saw.</param>
    /// <param name="apiKey">Mollie <c>test_</c> or <c>live_</c> key — a plugin-kernel secret,
    /// revealed once from the encrypted store and retained only by this client.</param>
    public MollieApiClient(HttpClient http, PluginHttp pluginHttp, string apiKey, ILogger logger)
    {
        // A null, empty or whitespace key fails at construction, so a missing secret surfaces when
        // the client is built rather than as a rejected first request.
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _http = http;
        _pluginHttp = pluginHttp;
        _apiKey = apiKey;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<MolliePayment> CreatePaymentAsync(
        PaymentInstruction instruction,
        MollieCurrency currency,
        string? customerId,
        string idempotencyKey,
        CancellationToken ct)
    {
        var body = MollieRequests.CreatePayment(instruction, currency, customerId);
        // The caller's idempotency key travels with the POST, so a retry with the same key is
        // presented to Mollie as the same request rather than a second payment.
        var text = await SendAsync(HttpMethod.Post, MollieEndpoints.Payments, CreatePaymentOperation, body, idempotencyKey, ct);
        return Read<MolliePaymentWire>(text, CreatePaymentOperation).ToDomain();
    }

    /// <inheritdoc />
    public async Task<MolliePayment> CreateSaveMethodPaymentAsync(
        MollieCurrency currency,
        string customerId,
        string returnUrl,
        string idempotencyKey,
        CancellationToken ct)
    {
        var body = MollieRequests.SaveMethod(currency, customerId, returnUrl);
        // Logged and reported under the same operation name as an ordinary payment, since both
        // post to the payments endpoint.
        var text = await SendAsync(HttpMethod.Post, MollieEndpoints.Payments, CreatePaymentOperation, body, idempotencyKey, ct);
        return Read<MolliePaymentWire>(text, CreatePaymentOperation).ToDomain();
    }

    /// <inheritdoc />
    public async Task<MolliePayment> GetPaymentAsync(string paymentId, CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Get, MollieEndpoints.Payment(paymentId), "get payment", null, null, ct);
        return Read<MolliePaymentWire>(text, "get payment").ToDomain();
    }

    /// <inheritdoc />
    public async Task<MolliePayment> CancelPaymentAsync(string paymentId, CancellationToken ct)
    {
        // The DELETE answer is decoded as the payment itself, so the caller sees its resulting
        // state.
        var text = await SendAsync(HttpMethod.Delete, MollieEndpoints.Payment(paymentId), "cancel payment", null, null, ct);
        return Read<MolliePaymentWire>(text, "cancel payment").ToDomain();
    }

    /// <inheritdoc />
    public async Task<MollieRefund> CreateRefundAsync(
        string paymentId,
        MollieCurrency currency,
        long amountMinor,
        string? hostRefundId,
        string idempotencyKey,
        CancellationToken ct)
    {
        var body = MollieRequests.Refund(currency, amountMinor, hostRefundId);
        var text = await SendAsync(HttpMethod.Post, MollieEndpoints.Refunds(paymentId), "create refund", body, idempotencyKey, ct);
        return Read<MollieRefundWire>(text, "create refund").ToDomain();
    }

    /// <inheritdoc />
    public async Task<MollieRefundPage> ListRefundsAsync(string paymentId, CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Get, MollieEndpoints.RefundList(paymentId), "list refunds", null, null, ct);
        return Read<MollieRefundListWire>(text, "list refunds").ToDomain();
    }

    /// <inheritdoc />
    public async Task<MollieRefund> GetRefundAsync(string paymentId, string refundId, CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Get, MollieEndpoints.Refund(paymentId, refundId), "get refund", null, null, ct);
        return Read<MollieRefundWire>(text, "get refund").ToDomain();
    }

    /// <inheritdoc />
    public async Task<string?> CreateCustomerAsync(string clientReference, string? email, string? name, string idempotencyKey, CancellationToken ct)
    {
        var body = MollieRequests.Customer(clientReference, email, name);
        var text = await SendAsync(HttpMethod.Post, MollieEndpoints.Customers, CreateCustomerOperation, body, idempotencyKey, ct);
        return Read<MollieCustomerWire>(text, CreateCustomerOperation).Id;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<MollieMandate>> ListMandatesAsync(string customerId, CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Get, MollieEndpoints.MandateList(customerId), ListMandatesOperation, null, null, ct);
        return Read<MollieMandateListWire>(text, ListMandatesOperation).ToDomain();
    }

    /// <inheritdoc />
    public async Task<MollieMandate> GetMandateAsync(string customerId, string mandateId, CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Get, MollieEndpoints.Mandate(customerId, mandateId), GetMandateOperation, null, null, ct);
        return Read<MollieMandateWire>(text, GetMandateOperation).ToDomain();
    }

    /// <inheritdoc />
    public async Task RevokeMandateAsync(string customerId, string mandateId, CancellationToken ct) =>
        await SendAsync(HttpMethod.Delete, MollieEndpoints.Mandate(customerId, mandateId), RevokeMandateOperation, null, null, ct);

    /// <inheritdoc />
    public async Task<MolliePayment> CreateRecurringPaymentAsync(
        MollieCurrency currency,
        long amountMinor,
        string description,
        string customerId,
        string mandateId,
        string chargeKey,
        string idempotencyKey,
        CancellationToken ct)
    {
        var body = MollieRequests.RecurringPayment(currency, amountMinor, description, customerId, mandateId, chargeKey);
        var text = await SendAsync(HttpMethod.Post, MollieEndpoints.Payments, CreateRecurringPaymentOperation, body, idempotencyKey, ct);
        return Read<MolliePaymentWire>(text, CreateRecurringPaymentOperation).ToDomain();
    }

    /// <inheritdoc />
    public async Task<MolliePaymentPage> ListCustomerPaymentsAsync(string customerId, string? from, CancellationToken ct)
    {
        // A null from lists from the start; a payment id continues the listing from that entry.
        var text = await SendAsync(HttpMethod.Get, MollieEndpoints.CustomerPayments(customerId, from), ListCustomerPaymentsOperation, null, null, ct);
        return Read<MolliePaymentListWire>(text, ListCustomerPaymentsOperation).ToDomain();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ListMethodsAsync(CancellationToken ct)
    {
        var text = await SendAsync(HttpMethod.Get, MollieEndpoints.Methods, ListMethodsOperation, null, null, ct);
        return Read<MollieMethodListWire>(text, ListMethodsOperation).ToIds();
    }

    /// <summary>
    /// Sends one API request and returns its body on success. Every failure is
    /// translated to a <see cref="MollieApiException"/> here, so the operation
    /// methods never see an <see cref="HttpRequestException"/> or an
    /// <see cref="OperationCanceledException"/> raised merely by the wall
    /// clock's <see cref="CancellationTokenSource"/>.
    /// </summary>
    private async Task<string> SendAsync(
        HttpMethod method,
        string path,
        string operation,
        string? jsonBody,
        string? idempotencyKey,
        CancellationToken ct)
    {
        // Every request goes to the fixed base address; only the path varies, and MollieEndpoints
        // escapes each segment it inserts.
        using var request = new HttpRequestMessage(method, MollieEndpoints.BaseAddress + path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Authorization = new AuthenticationHeaderValue(BearerScheme, _apiKey);
        if (idempotencyKey is not null)
        {
            // Added without header-value parsing, so the key is sent verbatim.
            request.Headers.TryAddWithoutValidation(IdempotencyHeader, idempotencyKey);
        }
        if (jsonBody is not null)
        {
            // The body is sent as UTF-8 JSON, with the content type set to match; requests without
            // a body send no content at all.
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        try
        {
            // The response is disposed when the try block ends, on success and failure alike.
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);
            // Runs before any body byte is read, so a response from a host other than the one
            // requested is never decoded.
            PluginHttp.EnsureFinalHost(response, request.RequestUri);
            // Read even for a non-2xx status, because Failure needs the error body; the 1 MiB cap
            // therefore bounds error bodies too.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);
            // Invalid UTF-8 sequences become replacement characters instead of throwing, so a
            // garbled body reaches the JSON decoder and fails there.
            var text = Encoding.UTF8.GetString(bytes);

            // The typed fault carries no URL, key or body text, so it cannot leak
            // a secret into a log line.
            return response.IsSuccessStatusCode
                ? text
                : throw Failure(operation, (int)response.StatusCode, text);
        }
        catch (PluginHttpException ex)
        {
            // Only PluginHttpException is translated here; HTTP-level failures were already turned
            // into MollieApiException above.
            throw Transport(operation, ex);
        }
    }

    private MollieApiException Transport(string operation, PluginHttpException ex)
    {
        // PluginHttp's own surface: every HttpRequestException (refused connection,
        // DNS failure, reset socket, TLS alert), every OperationCanceledException a
        // timeout can raise, and the typed Refused/Status/OverCapacity faults. None
        // include the request URI, the key or the body text.
        _logger.LogWarning("Mollie {Operation} failed in transport: {Fault}", operation, ex.Fault);
        // TransportFailure marks "no usable HTTP answer", the same value Read uses for an
        // undecodable success body.
        return new MollieApiException(operation, MollieApiException.TransportFailure);
    }

    /// <summary>
    /// Projects a non-2xx response onto an exception. Mollie's JSON error body is
    /// decoded only to recover its <c>title</c>, which is a short prose summary
    /// that never echoes the request; <c>field</c> is deliberately not surfaced
    /// to keep the message user-safe.
    /// </summary>
    private MollieApiException Failure(string operation, int httpStatus, string text)
    {
        // Stays null when the body is HTML, empty or lacks a title; the exception then carries
        // only the operation and status.
        string? title = null;
        try
        {
            // A literal JSON null yields a null record, which ?. turns into a null title; a
            // non-object body such as an array throws JsonException and is caught below.
            title = JsonSerializer.Deserialize<MollieErrorWire>(text, JsonOptions)?.Title;
        }
        catch (JsonException)
        {
            // The gateway's own error pages are HTML; the status code carries the
            // diagnosis on its own.
        }

        // A null title is logged as an empty value; the body text itself is never logged.
        _logger.LogWarning("Mollie {Operation} answered HTTP {Status} {Title}", operation, httpStatus, title);
        return new MollieApiException(operation, httpStatus, title);
    }

    /// <summary>
    /// Decodes a success body that is expected to match the endpoint's
    /// documented shape; anything else means the adapter and the API have
    /// diverged, which must fail loudly rather than settle a charge on guessed
    /// data.
    /// </summary>
    private static T Read<T>(string text, string operation) where T : class
    {
        try
        {
            // A body of literal null deserializes to null and is treated as a mismatch like
            // malformed JSON; members merely absent do not throw and arrive as null on the record.
            return JsonSerializer.Deserialize<T>(text, JsonOptions)
                ?? throw new MollieApiException(operation, MollieApiException.TransportFailure);
        }
        catch (JsonException ex)
        {
            // The JsonException is kept as the cause, so its path and position remain available
            // for diagnosis.
            throw new MollieApiException(operation, MollieApiException.TransportFailure, null, ex);
        }
    }

}
