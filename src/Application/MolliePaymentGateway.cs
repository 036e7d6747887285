using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;
using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Mollie.Infrastructure;
using Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Mollie.Application;

/// <summary>Takes payments for the hosting panel through Mollie.</summary>
public sealed class MolliePaymentGateway :
    PaymentGatewayBase,
    IPaymentPlugin,
    IPaymentCancelPlugin,
    IPaymentRefundStatePlugin,
    IStoredCredentialPlugin,
    IPluginStatus,
    IPluginEndpoints
{
    public const string PluginId = "mollie";

    private const string TestModeName = "test";
    private const string LiveModeName = "live";

    // The statuses Mollie refuses a remaining action with.
    private const int NotFoundStatus = 404;
    private const int UnprocessableStatus = 422;

    private readonly ILogger<MolliePaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly IPluginStore _store;
    /// <summary>
    /// One PluginHttp per gateway, shared by every client the gateway creates.
    /// </summary>
    private readonly PluginHttp _pluginHttp = new(TimeProvider.System);

    public MolliePaymentGateway(
        IConfiguration configuration,
        ILogger<MolliePaymentGateway> logger,
        IHttpClientFactory httpClientFactory,
        IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), store) { }

    internal MolliePaymentGateway(
        IConfiguration configuration,
        ILogger<MolliePaymentGateway> logger,
        HttpClient httpClient,
        IPluginStore store)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        _store = store;
    }

    // -------------------------------------------------------------- capability

    public string CurrencyCode => ConfiguredCurrency().Numeric;

    /// <summary>
    /// This checks only that Mollie settles in the currency, not that it matches the configured
    /// currency.
    /// </summary>
    public bool AcceptsCurrency(string currencyNumeric)
        => MollieCurrencies.FromNumeric(currencyNumeric) is not null;

    // ---------------------------------------------------------------- payment

    /// <remarks>Throws: <see cref="ArgumentNullException"/>, <see cref="ArgumentException"/>,
    /// <see cref="InvalidOperationException"/> and <see cref="MollieApiException"/>. Does not retry.</remarks>
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        RequireHttpsReturnUrl(instruction.ReturnUrl, nameof(instruction));

        // Only a customer id is kept; a mandate id is never sent as the payment's customerId.
        var customerId = instruction.SavePaymentMethod && MollieIdentifiers.IsCustomerId(instruction.CustomerRef)
            ? instruction.CustomerRef : null;

        // A null currency falls back to the configured one. An unsupported numeric code throws
        // ArgumentException.
        var currency = CurrencyOf(instruction.Currency);

        // The id keys on who will be charged now, so a remembered method and a one-off
        // card asked of the same customer never answer with each other's payment.
        var idempotencyKey = MollieRequestIds.ForPayment(
            instruction.OrderNumber, instruction.AmountMinor, currency.Alpha, instruction.ReturnUrl, customerId);

        // Mode and key are read each time a client is created, and a missing or mismatched key
        // throws InvalidOperationException before any request.
        var client = CreateClient();
        var payment = await client.CreatePaymentAsync(instruction, currency, customerId, idempotencyKey, ct);
        // Anything but a non-empty id and an https URL on a Mollie host throws before the caller
        // could redirect a customer to it.
        var (gatewayPaymentId, checkoutUrl) = RequireMollieCheckout(payment);

        return new PaymentSession(gatewayPaymentId, checkoutUrl);
    }

    /// <summary>The host's read of a payment, asked of Mollie with the configured API key.</summary>
    /// <remarks>Throws: <see cref="ArgumentException"/>, <see cref="MollieApiException"/> and
    /// <see cref="InvalidOperationException"/>. Does not retry.</remarks>
    public async Task<GatewayPaymentStatus> GetPaymentStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        var payment = await CreateClient().GetPaymentAsync(gatewayOrderId, ct);
        return MolliePaymentStatusMapper.Map(payment, gatewayOrderId, _logger);
    }

    /// <summary>The gateway's configured status, asked of Mollie with the configured API key.</summary>
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        MollieMode mode;
        IMollieApi client;

        try
        {
            mode = ConfiguredMode();
            // The result is discarded; the call is made so that a missing or unsupported currency
            // shows up as an Error status instead of being thrown.
            ConfiguredCurrency();
            client = CreateClient(mode);
        }
        catch (InvalidOperationException failure)
        {
            // Configuration faults are reported as a status, never thrown, so the panel can show
            // them.
            return new PluginStatusReport(PluginHealth.Error, failure.Message);
        }

        // 401 and 403 are told apart from other API failures, so a wrong key reads as a key
        // problem and not as an outage.
        try
        {
            var methods = await client.ListMethodsAsync(ct);
            return MollieConnectionReports.For(mode, methods);
        }
        catch (MollieApiException failure) when (IsRefusedKey(failure))
        {
            return new PluginStatusReport(
                PluginHealth.Error,
                "Mollie refused the " + ModeName(mode) + " API key.");
        }
        catch (MollieApiException failure)
        {
            return new PluginStatusReport(
                PluginHealth.Error,
                "Mollie could not be asked: " + failure.Message);
        }
    }

    /// <inheritdoc />
    /// <remarks>Throws: <see cref="ArgumentException"/>, <see cref="MollieApiException"/> and
    /// <see cref="InvalidOperationException"/> (test/live mismatch or an answer for another
    /// payment). Does not retry.</remarks>
    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        var client = CreateClient();
        MolliePayment payment;

        try
        {
            payment = await client.GetPaymentAsync(gatewayOrderId, ct);
        }
        catch (MollieApiException failure) when (failure.HttpStatus == NotFoundStatus)
        {
            // A payment the configured key cannot find counts as final only when the other mode
            // cannot find it either; if the other mode has it, this throws rather than telling the
            // caller nothing is left to cancel.
            await ThrowWhenInTheOtherModeAsync(gatewayOrderId, ct);
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyFinal, null);
        }

        // An answer for another payment must never drive the cancel, or the status checks below
        // would be about the wrong payment.
        if (!payment.IsFor(gatewayOrderId))
        {
            throw new InvalidOperationException(
                "Mollie: the answer is not for the payment that was asked for, so it cannot be cancelled.");
        }

        // `canceled` also covers the sweep Mollie runs a few minutes after a customer
        // leaves an unfinished hosted page — a payment nobody cancelled is already
        // dead, which reads as terminal rather than as one pressed now.
        if (MollieWire.Parse(payment.Status, MolliePaymentStatus.Unknown) == MolliePaymentStatus.Canceled)
        {
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyCancelled, payment.Id);
        }

        // Canceled is tested first because a canceled payment is also not cancelable, and would
        // otherwise report AlreadyFinal instead of AlreadyCancelled.
        if (!payment.IsCancelable)
        {
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyFinal, payment.Id);
        }

        try
        {
            await client.CancelPaymentAsync(gatewayOrderId, ct);
        }
        catch (MollieApiException failure) when (failure.HttpStatus == UnprocessableStatus)
        {
            // Paid, expired or already canceled: cancelable a moment ago, final now.
            return new PaymentCancelResult(PaymentCancelOutcome.AlreadyFinal, payment.Id);
        }

        // Reached only when the cancel request returned without an error.
        return new PaymentCancelResult(PaymentCancelOutcome.Cancelled, payment.Id);
    }

    // --------------------------------------------------------------- refunds

    /// <remarks>Throws: <see cref="ArgumentException"/>, <see cref="ArgumentOutOfRangeException"/>,
    /// <see cref="MollieApiException"/> and <see cref="InvalidOperationException"/>. Does not retry.</remarks>
    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
        => (await RefundCoreAsync(gatewayOrderId, amountMinor, hostRefundId: null, currencyNumeric: null, ct))
            .Id
            ?? throw new MollieApiException("create refund", MollieApiException.TransportFailure);

    /// <inheritdoc />
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
        => (await StartRefundAsync(instruction, ct)).GatewayReference;

    /// <remarks>Throws: <see cref="ArgumentException"/>, <see cref="ArgumentOutOfRangeException"/>,
    /// <see cref="MollieApiException"/> and <see cref="InvalidOperationException"/>. Does not retry.</remarks>
    public async Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // The refund id is both what the recovery lookup matches and what the idempotency key is
        // derived from, so it cannot be blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.RefundId);

        var refund = await RefundCoreAsync(
            instruction.GatewayOrderId,
            instruction.AmountMinor,
            instruction.RefundId,
            instruction.Currency,
            ct);

        return StateOf(refund)
               ?? throw new MollieApiException("create refund", MollieApiException.TransportFailure, MollieRefundStatus.Unknown.ToString());
    }

    /// <remarks>Throws: <see cref="ArgumentException"/>, <see cref="MollieApiException"/> and
    /// <see cref="InvalidOperationException"/> (the refund's status is unknown, or its
    /// answer is not for the refund that was asked for). Does not retry.</remarks>
    public async Task<PaymentRefundResult?> GetRefundStateAsync(
        RefundInstruction instruction,
        string gatewayReference,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // Mollie refunds are looked up under their payment, so the payment id is required as well
        // as the refund id.
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.GatewayOrderId);

        // A hostpanel refund id names nothing Mollie keeps, so it cannot find the
        // refund it is asked about.
        if (!MollieIdentifiers.IsRefundId(gatewayReference))
        {
            throw new ArgumentException("The reference is not a Mollie refund id.", nameof(gatewayReference));
        }

        var refund = await CreateClient().GetRefundAsync(instruction.GatewayOrderId, gatewayReference, ct);

        // The ordinal comparison means an id differing only in case counts as another refund.
        if (!string.Equals(refund.Id, gatewayReference, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Mollie: the answer is not for the refund that was asked for.");
        }

        // Failed and Canceled are reported as a failed refund here, although StateOf maps them to
        // null. An unknown status throws rather than being read as pending or done.
        return MollieWire.Parse(refund.Status, MollieRefundStatus.Unknown) switch
        {
            MollieRefundStatus.Failed or MollieRefundStatus.Canceled => PaymentRefundResult.Failed(gatewayReference),
            MollieRefundStatus.Unknown => throw new InvalidOperationException(
                "Mollie: the refund has a status this plugin does not know, so its state is not known."),
            _ => StateOf(refund),
        };
    }

    private async Task<MollieRefund> RefundCoreAsync(
        string gatewayOrderId,
        long amountMinor,
        string? hostRefundId,
        string? currencyNumeric,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        if (amountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor, "A refund amount must be positive.");
        }

        var client = CreateClient();
        var payment = await client.GetPaymentAsync(gatewayOrderId, ct);

        if (!payment.IsFor(gatewayOrderId))
        {
            throw new InvalidOperationException(
                "Mollie: the answer is not for the payment that was asked for, so it cannot be refunded.");
        }

        // A status this plugin cannot parse becomes Unknown and counts as not paid.
        if (MollieWire.Parse(payment.Status, MolliePaymentStatus.Unknown) != MolliePaymentStatus.Paid)
        {
            throw new InvalidOperationException("Mollie: the payment is not paid, so it cannot be refunded.");
        }

        // The refund is in the payment's own currency. The instruction's currency is only compared
        // with it, and a null currency, as the first RefundAsync overload passes, skips that
        // comparison.
        var currency = MollieCurrencies.FromAlpha(payment.CurrencyCode)
         ?? throw new InvalidOperationException(
             "Mollie: the payment is in a currency this plugin does not settle in, so it cannot be refunded.");

        if (currencyNumeric is not null
            && !string.Equals(currencyNumeric, currency.Numeric, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Mollie: the payment is not in the currency the refund is in, so it cannot be refunded.");
        }

        // Finish the work an earlier attempt may already have asked for. Mollie holds
        // idempotency keys for 24 hours only: once the key has lapsed a new refund could
        // still be taken. So the refunds already on this payment are asked for, and one
        // that names this hostpanel refund answers for it.
        if (hostRefundId is not null)
        {
            // This lookup must run before RequireRefundable: once an earlier attempt's refund was
            // taken, the remaining amount has already shrunk, so testing the remainder first could
            // refuse the retry of a refund that went through.
            var earlier = await FindEarlierRefundAsync(client, gatewayOrderId, hostRefundId, ct);

            if (earlier is not null)
            {
                return earlier;
            }
        }

        RequireRefundable(payment, currency, amountMinor);

        // With a hostpanel refund id, the key is derived from it, so a repeat of the same refund
        // carries the same key. Without one, no recovery lookup ran and the key is built from no
        // part of the request.
        var idempotencyKey = hostRefundId is null
            ? MollieRequestIds.ForRefund()
            : MollieRequestIds.ForRefund(hostRefundId);

        var refund = await client.CreateRefundAsync(
            gatewayOrderId, currency, amountMinor, hostRefundId, idempotencyKey, ct);

        var status = MollieWire.Parse(refund.Status, MollieRefundStatus.Unknown);
        if (string.IsNullOrEmpty(refund.Id) || !IsAccepted(status))
        {
            _logger.LogWarning(
                "Mollie refund of payment {PaymentId} ended with status {Status}",
                gatewayOrderId, status);

            // Mollie took the refund and ruled it failed, so nothing is owed back; the
            // next attempt asks again and gets a new one.
            throw new MollieApiException("create refund", MollieApiException.TransportFailure, status.ToString());
        }

        return refund;
    }

    private static PaymentRefundResult? StateOf(MollieRefund refund)
    {
        // Without an id there is nothing for a recovery to find, so no state is reported —
        // it is not a failed refund.
        if (string.IsNullOrEmpty(refund.Id))
        {
            return null;
        }

        return MollieWire.Parse(refund.Status, MollieRefundStatus.Unknown) switch
        {
            MollieRefundStatus.Queued or MollieRefundStatus.Pending or MollieRefundStatus.Processing
                => PaymentRefundResult.Pending(refund.Id),
            MollieRefundStatus.Refunded => PaymentRefundResult.Completed(refund.Id),
            _ => null,
        };
    }

    // True for a refund Mollie took and has not failed, so a refund Mollie refused
    // can be asked for again.
    private static bool IsAccepted(MollieRefundStatus status)
        => status is MollieRefundStatus.Queued
            or MollieRefundStatus.Pending
            or MollieRefundStatus.Processing
            or MollieRefundStatus.Refunded;

    private static void RequireRefundable(MolliePayment payment, MollieCurrency currency, long amountMinor)
    {
        // "Null/omitted if the value has already been fully refunded." — the precondition
        // a caller may assume is exactly what this check tests.
        var remainingMinor = string.Equals(payment.RemainingCurrencyCode, currency.Alpha, StringComparison.OrdinalIgnoreCase)
            ? MollieCurrencies.ToMinor(payment.RemainingValue, currency)
            : null;

        // Also null when the remaining amount is in a currency other than the payment's. The
        // comparison ignores case.
        if (remainingMinor is null)
        {
            throw new InvalidOperationException(
                "Mollie: the payment does not say how much of it can still be refunded, so it cannot be refunded.");
        }

        // For example, if the remainder converts to 1000 minor units, a refund of 1000 passes and
        // 1001 throws.
        if (amountMinor > remainingMinor)
        {
            throw new InvalidOperationException("Mollie: the refund would be more than the payment still holds.");
        }
    }

    // Looks on the first page of the payment's refunds for an accepted one made under
    // the hostpanel refund id.
    private static async Task<MollieRefund?> FindEarlierRefundAsync(
        IMollieApi client,
        string paymentId,
        string hostRefundId,
        CancellationToken ct)
    {
        var page = await client.ListRefundsAsync(paymentId, ct);

        // Only accepted refunds count, so a refund that failed under the same hostpanel refund id
        // does not stop a new one from being asked for.
        var found = page.Refunds.FirstOrDefault(refund =>
            refund.HostRefundId == hostRefundId
            && IsAccepted(MollieWire.Parse(refund.Status, MollieRefundStatus.Unknown)));

        // A match on the first page answers even when more pages exist; only a miss needs the
        // whole list.
        if (found?.Id is not null)
        {
            return found;
        }

        // More refunds than fit on a page and an accepted one among them not found:
        // answering "nothing to recover" here would let a second refund be asked for, so say so.
        if (page.HasMore)
        {
            throw new InvalidOperationException(
                "Mollie: the payment has more refunds than one page lists, so a retry cannot be told from a new refund.");
        }

        // Reached only when the single page held every refund on the payment and none of them
        // matched.
        return null;
    }

    // Another test/live setting than the one the plugin works in looks exactly like a
    // payment that does not exist under the configured key — so the cross check runs
    // only once the initial answer already failed: the ordinary path asks Mollie a
    // single time, not twice.
    private async Task ThrowWhenInTheOtherModeAsync(string paymentId, CancellationToken ct)
    {
        var mode = ConfiguredMode();
        var other = mode == MollieMode.Test ? MollieMode.Live : MollieMode.Test;

        // Without a key of the right kind for the other mode the cross-check cannot look anything
        // up, so the 404 stands.
        if (!HasUsableApiKey(other))
        {
            return;
        }

        try
        {
            // Only a successful lookup reaches the throw below; any failure other than 404, a
            // refused key included, propagates out of the cancel call.
            await CreateClient(other).GetPaymentAsync(paymentId, ct);
        }
        catch (MollieApiException failure) when (failure.HttpStatus == NotFoundStatus)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Mollie: the payment exists in {ModeName(other)} mode, but the plugin is set to {ModeName(mode)} mode. " +
            "Set the 'mode' setting to match the payment.");
    }

    // ---------------------------------------------------------- plugin endpoint

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
        => await new MollieWebhookEndpoint().HandleAsync(call, ct);

    // ------------------------------------------------------- stored credentials

    /// <inheritdoc />
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(
        CredentialCustomerContext context, CancellationToken ct)
        => await new MollieStoredMethods(CreateClient(), _store).EnsureCustomerAsync(context, ct);

    /// <inheritdoc />
    public async Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Only a customer id is kept; a mandate id is never sent as the payment's customerId.
        if (!MollieIdentifiers.IsCustomerId(context.CustomerRef))
        {
            throw new ArgumentException("The customer is not a Mollie customer id.", nameof(context));
        }

        RequireHttpsReturnUrl(context.ReturnUrl, nameof(context));

        // A save-method payment is always made in the configured currency.
        var payment = await CreateClient().CreateSaveMethodPaymentAsync(
            ConfiguredCurrency(),
            context.CustomerRef,
            context.ReturnUrl,
            MollieRequestIds.ForSaveMethod(),
            ct);

        var (gatewayPaymentId, checkoutUrl) = RequireMollieCheckout(payment);

        return new SaveMethodSession(gatewayPaymentId, SaveMethodMode.Redirect, null, checkoutUrl);
    }

    /// <inheritdoc />
    public async Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct)
        => await new MollieStoredMethods(CreateClient(), _store).CompleteAsync(sessionId, ct);

    /// <inheritdoc />
    /// <remarks>Throws: <see cref="ArgumentNullException"/>, <see cref="ArgumentException"/>,
    /// <see cref="InvalidOperationException"/> and <see cref="MollieApiException"/>.</remarks>
    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // Unlike CreatePaymentAsync, a stored charge has no fallback to the configured currency.
        var currency = MollieCurrencies.FromNumeric(instruction.Currency)
         ?? throw new ArgumentException("Mollie does not settle in the currency of the charge.", nameof(instruction));

        return await new MollieStoredCharges(CreateClient(), _logger).ChargeAsync(instruction, currency, ct);
    }

    /// <inheritdoc />
    /// <remarks>Throws: <see cref="ArgumentException"/>, <see cref="MollieApiException"/> and
    /// <see cref="InvalidOperationException"/>.</remarks>
    public async Task<StoredChargeLookup> FindChargeAsync(
        string customerRef, string idempotencyKey, CancellationToken ct)
        => await new MollieStoredCharges(CreateClient(), _logger).FindAsync(customerRef, idempotencyKey, ct);

    /// <inheritdoc />
    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
        => await new MollieStoredMethods(CreateClient(), _store).ListAsync(customerRef, ct);

    /// <inheritdoc />
    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await new MollieStoredMethods(CreateClient(), _store).SetDefaultAsync(customerRef, methodRef, ct);

    /// <inheritdoc />
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await new MollieStoredMethods(CreateClient(), _store).RemoveAsync(customerRef, methodRef, ct);

    // ------------------------------------------------------------------ helpers

    private static bool IsRefusedKey(MollieApiException failure)
        => failure.HttpStatus is 401 or 403;

    private static (string PaymentId, string CheckoutUrl) RequireMollieCheckout(MolliePayment payment)
    {
        // An empty id counts as missing, just like a null one.
        if (payment.Id is { Length: > 0 } id
            && payment.CheckoutUrl is { } checkoutUrl
            && MollieHosts.IsMollieHttpsUrl(checkoutUrl))
        {
            return (id, checkoutUrl);
        }

        throw new MollieApiException("create payment", MollieApiException.TransportFailure);
    }

    private static void RequireHttpsReturnUrl(string? returnUrl, string parameterName)
    {
        // Uri.TryCreate returns false for a null string, so a missing URL throws like a malformed
        // one.
        if (!Uri.TryCreate(returnUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", parameterName);
        }
    }

    private IMollieApi CreateClient()
        => CreateClient(ConfiguredMode());

    private IMollieApi CreateClient(MollieMode mode)
    {
        var setting = ApiKeySetting(mode);
        var apiKey = ConfiguredApiKey(mode)
                     ?? throw new InvalidOperationException($"Mollie: '{setting}' setting is required.");

        // A key whose prefix does not match its mode fails here, before any request, so a live key
        // under test_api_key is never used.
        if (!MollieApiKeys.Matches(mode, apiKey))
        {
            throw new InvalidOperationException(
                $"Mollie: the '{setting}' setting must start with '{MollieApiKeys.Prefix(mode)}'.");
        }

        return new MollieApiClient(_http, _pluginHttp, apiKey, _logger);
    }

    // True when the mode has the right kind of key typed in: the cross-check only
    // means anything against a key that can look up payments at all.
    private bool HasUsableApiKey(MollieMode mode)
    {
        var apiKey = ConfiguredApiKey(mode);

        return apiKey is not null && MollieApiKeys.Matches(mode, apiKey);
    }

    /// <summary>
    /// A value that is only whitespace counts as no key.
    /// </summary>
    private string? ConfiguredApiKey(MollieMode mode)
        => GetConfig(ApiKeySetting(mode)) is { } apiKey && apiKey.Trim() is { Length: > 0 } trimmed
            ? trimmed
            : null;

    private static string ApiKeySetting(MollieMode mode)
        => mode == MollieMode.Test ? MollieConfigKeys.TestApiKey : MollieConfigKeys.LiveApiKey;

    private static string ModeName(MollieMode mode)
        => mode == MollieMode.Test ? TestModeName : LiveModeName;

    /// <summary>
    /// The mode is trimmed and lowercased, so " Test " is accepted. A missing value fails the same
    /// way as an unknown one.
    /// </summary>
    private MollieMode ConfiguredMode()
        => GetConfig(MollieConfigKeys.Mode) is { } mode
            ? mode.Trim().ToLowerInvariant() switch
            {
                TestModeName => MollieMode.Test,
                LiveModeName => MollieMode.Live,
                _ => throw new InvalidOperationException($"Mollie: the 'mode' setting must be '{TestModeName}' or '{LiveModeName}'."),
            }
            : throw new InvalidOperationException($"Mollie: the 'mode' setting must be '{TestModeName}' or '{LiveModeName}'.");

    private MollieCurrency CurrencyOf(string? numeric)
        => numeric is not null
            ? MollieCurrencies.FromNumeric(numeric)
              ?? throw new ArgumentException("Mollie does not settle in the currency of the payment.", nameof(numeric))
            : ConfiguredCurrency();

    /// <summary>
    /// This setting holds the alphabetic currency code, whereas instructions carry numeric codes.
    /// </summary>
    private MollieCurrency ConfiguredCurrency()
        => GetConfig(MollieConfigKeys.Currency) is { } currency && currency.Trim() is { Length: > 0 } trimmed
            ? MollieCurrencies.FromAlpha(trimmed)
              ?? throw new InvalidOperationException($"Mollie: '{trimmed}' is not a currency Mollie settles in.")
            : throw new InvalidOperationException("Mollie: the 'currency' setting is required.");
}
