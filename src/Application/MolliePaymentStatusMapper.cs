using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;
using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Mollie.Application;

/// <summary>Turns what Mollie says about a payment into what the host is told.</summary>
/// <remarks>
/// The answer is not simply believed. A paid payment is checked against the id that was asked about and
/// must carry a currency and an amount that can be read; otherwise it is reported as pending.
///
/// Charges against a stored mandate go through the same mapping, so the same checks apply to them.
/// </remarks>
internal static class MolliePaymentStatusMapper
{
    private const string ChargebackWord = "chargeback";

    /// <summary>Maps a payment onto the host's words, given the id that was asked about.</summary>
    public static GatewayPaymentStatus Map(MolliePayment payment, string requestedId, ILogger logger)
    {
        // A status text that Mollie does not document parses as Unknown and falls to the default
        // branch, so it is reported as pending rather than failed or paid.
        switch (MollieWire.Parse(payment.Status, MolliePaymentStatus.Unknown))
        {
            // Authorized means no money has been taken yet, so it is held as pending like open and
            // pending.
            case MolliePaymentStatus.Open or MolliePaymentStatus.Pending or MolliePaymentStatus.Authorized:
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, payment.Status);
            case MolliePaymentStatus.Paid:
                return MapPaid(payment, requestedId, MolliePaymentStatus.Paid, logger);

            // A payment that lapsed, was cancelled or was refused resolves to Failed: nothing was taken and
            // the customer may try again.
            case MolliePaymentStatus.Failed or MolliePaymentStatus.Expired or MolliePaymentStatus.Canceled:
                return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, payment.Status);
            // Unknown stays pending, so the host asks about the payment again instead of closing
            // it on a word it cannot read.
            default:
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, payment.Status);
        }
    }

    /// <summary>
    /// Paid is only handed over when the id, the currency and the amount all check out, because the host
    /// books what this says. Otherwise the payment is reported as pending, so it is asked about again later.
    /// </summary>
    private static GatewayPaymentStatus MapPaid(
        MolliePayment payment,
        string requestedId,
        MolliePaymentStatus status,
        ILogger logger)
    {
        // An unrecognised currency code gives null here, and that alone is enough to hold the
        // payment as pending.
        var currency = MollieCurrencies.FromAlpha(payment.CurrencyCode);
        var amountMinor = currency is null
            ? null
            : MollieCurrencies.ToMinor(payment.Value, currency);

        // Any one failed check is enough, and the warning does not say which one failed.
        if (!payment.IsFor(requestedId) || currency is null || amountMinor is null)
        {
            logger.LogWarning(
                "Mollie payment {PaymentId} reads {Status} but its id, currency or amount does not check out, " +
                "so it is reported as pending",
                requestedId, status);
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, payment.Status);
        }

        // No amount charged back means no chargeback, so the payment is paid with the amount and
        // currency read above.
        return payment.ChargedBackValue is null
            ? new GatewayPaymentStatus(GatewayPaymentState.Paid, payment.Id, payment.Status, amountMinor, currency.Numeric)
            : MapChargedBack(payment, requestedId, currency, amountMinor.Value, logger);
    }

    /// <summary>
    /// A payment that Mollie reports as charged back. It is reversed when the amount charged back is at least
    /// the whole of what was charged. A partial chargeback is kept as paid: the host has no state for part of a
    /// payment going back. An amount charged back that cannot be read, or is in another currency, is reported
    /// as pending.
    /// </summary>
    private static GatewayPaymentStatus MapChargedBack(
        MolliePayment payment,
        string requestedId,
        MollieCurrency currency,
        long amountMinor,
        ILogger logger)
    {
        // An amount charged back in another currency is treated as unreadable. Comparing it with
        // the charge would mix units.
        var reversedMinor = string.Equals(payment.ChargedBackCurrencyCode, currency.Alpha, StringComparison.OrdinalIgnoreCase)
            ? MollieCurrencies.ToMinor(payment.ChargedBackValue, currency)
            : null;

        if (reversedMinor is null)
        {
            logger.LogWarning(
                "Mollie payment {PaymentId} reports an amount charged back that cannot be read, so it is reported as pending",
                requestedId);
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, payment.Status);
        }

        // For example, a charge of 1000 minor units with 1000 charged back is reversed. With 400
        // charged back it stays paid at 1000.
        if (reversedMinor >= amountMinor)
        {
            // Mollie's own status still reads paid here, so the chargeback word is reported in its
            // place, with no transaction id.
            return new GatewayPaymentStatus(GatewayPaymentState.Reversed, null, ChargebackWord);
        }

        logger.LogWarning(
            "Mollie payment {PaymentId} is partly charged back, which the host has no state for, so it stays paid",
            requestedId);
        // The full amount charged is reported, not the amount left after the partial chargeback.
        return new GatewayPaymentStatus(GatewayPaymentState.Paid, payment.Id, payment.Status, amountMinor, currency.Numeric);
    }
}
