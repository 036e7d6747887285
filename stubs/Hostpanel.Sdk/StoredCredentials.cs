// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>The host's client a gateway customer is made for.</summary>
public sealed class CredentialCustomerContext
{
    public string ClientReference { get; init; } = string.Empty;
    public string? Email { get; init; }
    public string? Name { get; init; }
}

public sealed record CredentialCustomerResult(string CustomerRef);

/// <summary>What the host asks a save-method session for.</summary>
public sealed class SaveMethodContext
{
    public string CustomerRef { get; init; } = string.Empty;
    public string ReturnUrl { get; init; } = string.Empty;
}

public sealed record SaveMethodSession(string SessionId, SaveMethodMode Mode, string? ClientToken, string? RedirectUrl);

/// <summary>A saved method as the host lists it.</summary>
public sealed record SavedMethod(string MethodRef, string? Brand, string? Last4, int ExpiryMonth, int ExpiryYear, bool IsDefault)
{
    public SavedMethodKind Kind { get; init; }
}

public sealed record SavedMethodResult(bool Saved, SavedMethod? Method);

/// <summary>A charge against a saved method, under the host's idempotency key.</summary>
public sealed class StoredChargeInstruction
{
    public string CustomerRef { get; init; } = string.Empty;
    public string MethodRef { get; init; } = string.Empty;
    public long AmountMinor { get; init; }
    public string Currency { get; init; } = string.Empty;
    public string IdempotencyKey { get; init; } = string.Empty;
    public string? InvoiceReference { get; init; }
}

public sealed record StoredChargeResult(StoredChargeOutcome Outcome, string? TransactionId, long? AmountMinor, string? Currency, string? Reason);

public sealed record StoredChargeLookup(bool Found, StoredChargeOutcome? Outcome, string? TransactionId, long? AmountMinor, string? Currency, string? Reason);

/// <summary>A plugin that keeps customers' methods and charges them later.</summary>
public interface IStoredCredentialPlugin
{
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);
    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);
    Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);
    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);
    Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct);
    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);
    Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct);
    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}
