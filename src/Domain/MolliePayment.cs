using System;
using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Mollie.Domain;

/// <summary>
/// A Mollie payment, parsed off the API into the shape the plugin uses.
/// </summary>
/// <param name="Id">tr_… — the handle the host stores and every later call addresses.</param>
/// <param name="Status">Raw wire status token.</param>
/// <param name="CheckoutUrl">Where the buyer completes the payment, when present.</param>
/// <param name="CurrencyCode">Charge currency.</param>
/// <param name="Value">Charge amount as sent on the wire.</param>
/// <param name="IsCancelable">Whether the payment may still be canceled.</param>
/// <param name="RemainingValue">Amount still available, when present.</param>
/// <param name="RemainingCurrencyCode">Its currency.</param>
/// <param name="SequenceType">How this charge relates to a recurring sequence (oneoff · first · recurring).</param>
/// <param name="CustomerId">cst_… — present only on payments tied to a customer.</param>
/// <param name="MandateId">mdt_… — present once a mandate exists.</param>
/// <param name="ChargeKey">The host's round-trip charge key, echoed back as metadata, when present.</param>
/// <param name="ChargedBackValue">Charged-back amount, when present.</param>
/// <param name="ChargedBackCurrencyCode">Its currency.</param>
internal sealed record MolliePayment(
    string Id,
    string Status,
    string? CheckoutUrl,
    string? CurrencyCode,
    string? Value,
    bool IsCancelable,
    string? RemainingValue = null,
    string? RemainingCurrencyCode = null,
    string? SequenceType = null,
    string? CustomerId = null,
    string? MandateId = null,
    string? ChargeKey = null,
    string? ChargedBackValue = null,
    string? ChargedBackCurrencyCode = null)
{
    /// <summary>
    /// Ordinal equality of this payment's id with the requested one.
    /// </summary>
    public bool IsFor(string requestedId) => string.Equals(Id, requestedId, StringComparison.Ordinal);
}

/// <summary>
/// One page of the payment list.
/// </summary>
/// <param name="Payments">The payments on this page.</param>
/// <param name="After">The cursor that continues past this page; null once there are no more.</param>
internal sealed record MolliePaymentPage(IReadOnlyList<MolliePayment> Payments, string? After);
