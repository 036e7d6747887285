using Hostpanel.Sdk.Plugins.StoredCredentials;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.Mollie.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;
using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Mollie.Application;

/// <summary>
/// Saved methods, read from Mollie's mandates rather than kept beside them.
/// </summary>
/// <remarks>
/// A saved method is a mandate at Mollie, and everything about it is read back from Mollie each time. The
/// plugin store keeps only the Mollie customer id made for each client reference and the mandate a customer
/// chose as the default.
/// </remarks>
internal sealed class MollieStoredMethods
{
    /// <summary>The answer when Mollie says there is no such resource, returned as data rather than raised.</summary>
    private const int NotFoundStatus = 404;

    /// <summary>The sequence type of the payment that first set up a mandate.</summary>
    private const string FirstSequence = "first";

    /// <summary>
    /// Prefix of the store key that records a customer's chosen default mandate. Mollie has no default flag
    /// on a mandate, so the choice is kept here, per Mollie customer.
    /// </summary>
    private const string DefaultKeyPrefix = "default:";

    private readonly IMollieApi _api;
    private readonly IPluginStore _store;

    public MollieStoredMethods(IMollieApi api, IPluginStore store)
    {
        _api = api;
        _store = store;
    }

    /// <summary>
    /// Finds the Mollie customer made for this client reference, or makes one.
    /// </summary>
    /// <remarks>
    /// The customer id is kept in the plugin store under a key built from the client reference. Only when no
    /// usable id is kept is a customer created at Mollie, with that same key as the idempotency key.
    /// </remarks>
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(
        CredentialCustomerContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        // One value serves as both the store key and the idempotency key of the create call. A
        // retried create therefore sends the same key.
        var requestId = MollieRequestIds.ForCustomer(context.ClientReference);
        var storedId = await _store.GetAsync(requestId, ct);

        // A missing stored value, or one not in Mollie's shape, leads to a new customer being
        // created.
        if (MollieIdentifiers.IsCustomerId(storedId))
        {
            return new CredentialCustomerResult(storedId);
        }

        var customerId = await _api.CreateCustomerAsync(
            context.ClientReference,
            context.Email,
            context.Name,
            requestId,
            ct);

        // A response without a usable id is a Mollie failure rather than a missing customer, so it is
        // raised where it happened instead of surfacing later as a charge against nothing.
        if (!MollieIdentifiers.IsCustomerId(customerId))
        {
            // TransportFailure makes the message read "no usable response".
            throw new MollieApiException("create customer", MollieApiException.TransportFailure);
        }

        // The id is stored only after it has passed the shape check.
        await _store.SetAsync(requestId, customerId, ct);
        return new CredentialCustomerResult(customerId);
    }

    /// <summary>
    /// Reads a completed session back from Mollie and makes the saved method from what it found.
    /// </summary>
    /// <remarks>
    /// The session is a Mollie payment, and what is kept is the mandate it set up rather than the payment.
    /// A session Mollie does not know, or one that set up no usable mandate, saves nothing rather than failing.
    /// </remarks>
    public async Task<SavedMethodResult> CompleteAsync(string sessionId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        MolliePayment session;
        try
        {
            session = await _api.GetPaymentAsync(sessionId, ct);
        }
        catch (MollieApiException ex) when (ex.HttpStatus == NotFoundStatus)
        {
            return NothingSaved;
        }

        // A session answer carrying another id is raised, not treated as nothing saved.
        if (!session.IsFor(sessionId))
        {
            throw new InvalidOperationException(
                "Mollie: the answer is not for the session that was asked for.");
        }

        var method = await SavedMethodOfAsync(session, ct);

        return method is null
            ? NothingSaved
            : new SavedMethodResult(true, method);
    }

    /// <summary>
    /// Builds the saved method from a paid first payment and the mandate it set up, when there is one.
    /// </summary>
    /// <remarks>
    /// Returns null unless the payment is a paid first payment naming a customer and a mandate in Mollie's
    /// shape, and that mandate can be found and charged.
    /// </remarks>
    public async Task<SavedMethod?> SavedMethodOfAsync(MolliePayment payment, CancellationToken ct)
    {
        // The sequence type is compared ordinally and case-sensitively. Only a paid payment of the
        // first sequence can have set up a mandate to keep.
        if (string.Equals(payment.SequenceType, FirstSequence, StringComparison.Ordinal)
            && MollieWire.Parse(payment.Status, MolliePaymentStatus.Unknown) == MolliePaymentStatus.Paid
            && payment.CustomerId is { } customerId
            && payment.MandateId is { } mandateId
            && MollieIdentifiers.IsCustomerId(customerId)
            && MollieIdentifiers.IsMandateId(mandateId))
        {
            var mandate = await FindMandateAsync(customerId, mandateId, ct);

            if (mandate is not null && mandate.IsUsable)
            {
                // A method made here is never marked default. The default is settled only when the
                // methods are listed.
                return ToMethod(mandateId, mandate, isDefault: false);
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the mandates a customer currently holds and returns the ones that can be charged, in Mollie's order.
    /// </summary>
    /// <remarks>
    /// A mandate that cannot be charged is left out rather than listed as something that will fail.
    ///
    /// The default is the mandate recorded in the store when it is among the usable ones; otherwise it is the
    /// first in Mollie's order.
    /// </remarks>
    public async Task<IReadOnlyList<SavedMethod>> ListAsync(string customerRef, CancellationToken ct)
    {
        RequireCustomerId(customerRef);

        var usable = new List<(string Id, MollieMandate Mandate)>();

        foreach (var mandate in await _api.ListMandatesAsync(customerRef, ct))
        {
            // A mandate with no id, or an id not in Mollie's shape, is left out even when it is
            // usable.
            if (mandate.Id is { } id
                && MollieIdentifiers.IsMandateId(id)
                && mandate.IsUsable)
            {
                usable.Add((id, mandate));
            }
        }

        // With nothing usable, the stored default is never read.
        if (usable.Count == 0)
        {
            return [];
        }

        var preferred = await _store.GetAsync(DefaultKeyPrefix + customerRef, ct);
        // A stored default that is no longer among the usable mandates falls back to the first,
        // without rewriting the store. With usable A and B and stored C, A is the default.
        var defaultId = usable.Any(m => m.Id == preferred) ? preferred : usable[0].Id;

        return [.. usable.Select(m => ToMethod(m.Id, m.Mandate, m.Id == defaultId))];
    }

    /// <summary>
    /// Records a mandate as the customer's default. Mollie has no default flag on a mandate, so the choice is
    /// recorded in the store.
    /// </summary>
    /// <remarks>
    /// The mandate has to be found and chargeable, or nothing is recorded.
    /// </remarks>
    public async Task SetDefaultAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        RequireCustomerId(customerRef);
        RequireMandateId(methodRef);

        var mandate = await FindMandateAsync(customerRef, methodRef, ct);

        if (mandate is null || !mandate.IsUsable)
        {
            throw new InvalidOperationException(
                "Mollie: the mandate is not the customer's or cannot be charged, so it is not made the default.");
        }

        // There is one key per customer, so a new choice overwrites the earlier one.
        await _store.SetAsync(DefaultKeyPrefix + customerRef, methodRef, ct);
    }

    /// <summary>
    /// Revokes the mandate at Mollie, which ends what can be charged against it.
    /// </summary>
    /// <remarks>
    /// A mandate Mollie no longer has is already gone, so nothing is raised about it. When the recorded
    /// default names this mandate, the default is removed with it.
    /// </remarks>
    public async Task RemoveAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        RequireCustomerId(customerRef);
        RequireMandateId(methodRef);

        try
        {
            // The revoke happens before the default is cleared. Any failure other than 404
            // propagates and leaves the recorded default in place.
            await _api.RevokeMandateAsync(customerRef, methodRef, ct);
        }
        catch (MollieApiException ex) when (ex.HttpStatus == NotFoundStatus)
        {
            // Already gone is already what was asked for.
        }

        var defaultKey = DefaultKeyPrefix + customerRef;

        // The default is removed only when it names this mandate exactly. A default naming another
        // mandate is kept.
        if (string.Equals(await _store.GetAsync(defaultKey, ct), methodRef, StringComparison.Ordinal))
        {
            await _store.RemoveAsync(defaultKey, ct);
        }
    }

    /// <summary>
    /// Reads a mandate Mollie holds under a customer, or returns null when there is none.
    /// The answer is checked to be the mandate that was asked for.
    /// </summary>
    private async Task<MollieMandate?> FindMandateAsync(string customerId, string mandateId, CancellationToken ct)
    {
        MollieMandate mandate;
        try
        {
            mandate = await _api.GetMandateAsync(customerId, mandateId, ct);
        }
        catch (MollieApiException ex) when (ex.HttpStatus == NotFoundStatus)
        {
            return null;
        }

        if (!mandate.IsFor(mandateId))
        {
            throw new InvalidOperationException(
                "Mollie: the answer is not for the mandate that was asked for.");
        }

        return mandate;
    }

    /// <summary>
    /// Turns what Mollie says about a mandate into the method the host is given, referenced by the mandate id.
    /// </summary>
    private static SavedMethod ToMethod(string id, MollieMandate mandate, bool isDefault)
    {
        return new SavedMethod(id, mandate.Brand, mandate.Last4, mandate.ExpiryMonth, mandate.ExpiryYear, isDefault)
        {
            Kind = mandate.Kind,
        };
    }

    /// <summary>The outcome when nothing qualified to be kept, which is an answer rather than a failure.</summary>
    public static SavedMethodResult NothingSaved { get; } = new(false, null);

    private static void RequireCustomerId(string customerRef)
    {
        if (!MollieIdentifiers.IsCustomerId(customerRef))
        {
            throw new ArgumentException("The customer reference is not a Mollie customer id.", nameof(customerRef));
        }
    }

    private static void RequireMandateId(string methodRef)
    {
        if (!MollieIdentifiers.IsMandateId(methodRef))
        {
            throw new ArgumentException("The method reference is not a Mollie mandate id.", nameof(methodRef));
        }
    }
}
