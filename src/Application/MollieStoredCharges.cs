using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Mollie.Application;

/// <summary>Charges stored mandates and finds earlier charges again.</summary>
internal sealed class MollieStoredCharges
{
    /// <summary>The answer when Mollie says there is no such mandate, returned as data rather than raised.</summary>
    private const int NotFoundStatus = 404;
    /// <summary>The answer Mollie gives a charge it will not process; it is reported as refused.</summary>
    private const int UnprocessableStatus = 422;

    /// <summary>
    /// The description a charge is given when the host hands over no invoice reference.
    /// </summary>
    private const string FallbackDescription = "Hostpanel charge";

    /// <summary>
    /// How many pages the search reads before giving up with an error rather than reading without end.
    /// </summary>
    private const int MaxSearchPages = 10;

    private readonly IMollieApi _api;
    private readonly ILogger _logger;

    public MollieStoredCharges(IMollieApi api, ILogger logger)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Charges the stored mandate with a recurring payment, and reports what happened.
    /// </summary>
    /// <remarks>
    /// Mollie charges through the customer, naming the mandate.
    ///
    /// The charge is refused before anything is created when the mandate is gone or cannot be charged. A charge
    /// that Mollie will not process comes back refused as well rather than being raised.
    ///
    /// The host's key is recorded on the payment and a request id built from it is sent with the call, so a
    /// charge can be found again by <see cref="FindAsync"/>.
    ///
    /// The payment that comes back goes through the same mapping as any other payment.
    /// </remarks>
    public async Task<StoredChargeResult> ChargeAsync(
        StoredChargeInstruction instruction,
        MollieCurrency currency,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // The key becomes both the charge key recorded on the payment and the source of the
        // request id, so it must have content.
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.IdempotencyKey);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);

        // Both references have to be in Mollie's own shape before either of them is sent anywhere.
        if (!MollieIdentifiers.IsCustomerId(instruction.CustomerRef)
            || !MollieIdentifiers.IsMandateId(instruction.MethodRef))
        {
            throw new ArgumentException("The customer or the method is not a Mollie id.", nameof(instruction));
        }

        // This check comes first so that no payment is created for a mandate that is gone or
        // cannot be charged.
        if (!await IsChargeableAsync(instruction.CustomerRef, instruction.MethodRef, ct))
        {
            return Result(StoredChargeOutcome.Refused, null);
        }

        var description = string.IsNullOrWhiteSpace(instruction.InvoiceReference)
            ? FallbackDescription
            : instruction.InvoiceReference;

        MolliePayment payment;
        try
        {
            // The host's key goes in as the charge key that FindAsync matches on. The request id
            // built from that key goes in as the idempotency key.
            payment = await _api.CreateRecurringPaymentAsync(
                currency,
                instruction.AmountMinor,
                description,
                instruction.CustomerRef,
                instruction.MethodRef,
                instruction.IdempotencyKey,
                MollieRequestIds.ForCharge(instruction.IdempotencyKey),
                ct);
        }
        catch (MollieApiException ex) when (ex.HttpStatus == UnprocessableStatus)
        {
            // Mollie would not process the charge, which is the same answer as the check above.
            return Result(StoredChargeOutcome.Refused, null);
        }

        // A new payment has no earlier id to be checked against, so its own id is the one asked
        // about. RequirePaymentId throws before any mapping when that id is empty.
        var status = MolliePaymentStatusMapper.Map(payment, RequirePaymentId(payment), _logger);
        return Result(OutcomeOf(status), status);
    }

    /// <summary>
    /// Asks what a charge resolved to, for when the host stopped listening part way through a run.
    /// </summary>
    /// <remarks>
    /// A found answer is read and mapped the same way a live charge would have been.
    ///
    /// The key is matched against the key each of the customer's payments recorded, reading the payments page
    /// by page. <see cref="MaxSearchPages"/> bounds the search.
    /// </remarks>
    public async Task<StoredChargeLookup> FindAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);

        if (!MollieIdentifiers.IsCustomerId(customerRef))
        {
            throw new ArgumentException("The customer is not a Mollie customer id.", nameof(customerRef));
        }

        string? from = null;

        // At most MaxSearchPages pages are read. If the last page read still names a next page,
        // the loop ends and the method throws.
        for (var page = 0; page < MaxSearchPages; page++)
        {
            // Each page names where the next one starts.
            var listing = await _api.ListCustomerPaymentsAsync(customerRef, from, ct);

            // The key is matched ordinally, and the first matching payment on a page is taken.
            if (listing.Payments.FirstOrDefault(p => string.Equals(
                    p.ChargeKey,
                    idempotencyKey,
                    StringComparison.Ordinal)) is { } found)
            {
                // The same read and the same mapping as the live charge's.
                var status = MolliePaymentStatusMapper.Map(
                    found,
                    RequirePaymentId(found),
                    _logger);
                var result = Result(OutcomeOf(status), status);

                // Found is true even when the charge was refused or is pending. In those cases
                // Result leaves the id, amount and currency null.
                return new StoredChargeLookup(
                    true,
                    result.Outcome,
                    result.TransactionId,
                    result.AmountMinor,
                    result.Currency,
                    null);
            }

            // A page that names no next page is the last one.
            if (listing.After is null)
            {
                // The last page was read and no payment carries the key.
                return new StoredChargeLookup(false, null, null, null, null, null);
            }

            from = listing.After;
        }

        // Reporting none found here could not be told apart from a charge that sits on a page that
        // was never read.
        throw new InvalidOperationException(
            "Mollie: the customer has more payments than a search reads, so the charge cannot be told from none.");
    }

    /// <summary>
    /// Whether the mandate is still there, still usable, and is the one that was asked for.
    /// </summary>
    /// <remarks>
    /// Read from Mollie rather than kept locally, so a mandate that was revoked since the last look is found
    /// here and the charge is refused.
    ///
    /// A mandate is read under its customer, and the answer is checked to be the mandate that was asked for.
    /// </remarks>
    private async Task<bool> IsChargeableAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        MollieMandate mandate;
        try
        {
            mandate = await _api.GetMandateAsync(customerRef, methodRef, ct);
        }
        catch (MollieApiException ex) when (ex.HttpStatus == NotFoundStatus)
        {
            return false;
        }

        // An answer for another mandate is raised as a broken response, not reported as a refusal.
        if (!mandate.IsFor(methodRef))
        {
            throw new InvalidOperationException(
                "Mollie: the answer is not for the mandate that was asked for.");
        }

        return mandate.IsUsable;
    }

    /// <summary>
    /// A payment that came back with no id to tell it by is a broken answer rather than a charge with nothing in it.
    /// </summary>
    private static string RequirePaymentId(MolliePayment payment)
    {
        if (string.IsNullOrEmpty(payment.Id))
        {
            throw new InvalidOperationException("Mollie: a payment came back without an id.");
        }

        return payment.Id;
    }

    /// <summary>
    /// A paid payment is charged, a failed or reversed one is refused, and one still pending is reported as pending.
    /// </summary>
    private static StoredChargeOutcome OutcomeOf(GatewayPaymentStatus status)
    {
        // Any state outside these four throws rather than being guessed.
        return status.State switch
        {
            GatewayPaymentState.Paid => StoredChargeOutcome.Charged,
            GatewayPaymentState.Failed or GatewayPaymentState.Reversed => StoredChargeOutcome.Refused,
            GatewayPaymentState.Pending => StoredChargeOutcome.Pending,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status.State, "Unknown payment state."),
        };
    }

    /// <summary>
    /// A refusal from the mandate check comes in with no status, so it carries no figures either.
    /// </summary>
    private static StoredChargeResult Result(StoredChargeOutcome outcome, GatewayPaymentStatus? status)
    {
        // A charge that went through carries the figure the provider confirmed, which is what the host books
        // the invoice against, so it is never invented or rounded here.
        return outcome != StoredChargeOutcome.Charged || status is null
            ? new StoredChargeResult(outcome, null, null, null, null)
            : new StoredChargeResult(outcome, status.TransactionId, status.AmountMinor, status.Currency, null);
    }
}
