using System.Net.Mail;
using System.Text.Json.Nodes;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure;

/// <summary>
/// Builds Mollie v2 request bodies. Pure orchestration over the already-validated
/// domain values, kept free of I/O so the payload shapes — which are the adapter's
/// contract with the live API — are unit-testable without the network.
/// </summary>
internal static class MollieRequests
{
    /// <summary>Metadata key under which the host's refund id travels. Exposed so
    /// the wire decoder reads the same contract this client writes.</summary>
    public const string RefundIdMember = "refundId";

    /// <summary>Metadata key under which a recurring charge carries its
    /// host-computed dedup key.</summary>
    public const string ChargeKeyMember = "chargeKey";

    private const string OrderNumberMember = "orderNumber";
    private const string ClientReferenceMember = "clientReference";

    /// <summary>Mollie sequence types for first and recurring payments.</summary>
    private const string FirstSequence = "first";
    private const string RecurringSequence = "recurring";

    /// <summary>Description of the zero-value first payment that only saves the
    /// method.</summary>
    private const string SaveMethodDescription = "Save payment method";

    /// <summary>
    /// Upper bound the host imposes on a payer email for Mollie — 255 is the
    /// established SMTP mailbox limit and exceeds any value a payer can realistically
    /// type, so it only ever drops an adversarially oversized field rather than a
    /// legitimate one.
    /// </summary>
    private const int MaxEmailLength = 255;

    /// <summary>
    /// Serializes a first-payment request. <paramref name="customerId"/> non-null
    /// attaches the payment to that Mollie customer (saving instruments for future
    /// recurring use, as <c>sequenceType "first"</c>); null leaves it a plain
    /// one-off checkout Mollie does not remember. The <c>orderNumber</c> always
    /// travels in <c>metadata</c>, and a webhook URL is attached when derivable.
    /// The payer-visible description falls back to the order number when the host
    /// supplied no line description.
    /// </summary>
    public static string CreatePayment(PaymentInstruction instruction, MollieCurrency currency, string? customerId)
    {
        // JsonObject escapes every value on serialization, so quotes or control characters in a
        // description cannot alter the body's structure.
        var body = new JsonObject
        {
            ["amount"] = Money(currency, instruction.AmountMinor),
            ["description"] = string.IsNullOrWhiteSpace(instruction.Description) ? instruction.OrderNumber : instruction.Description,
            ["redirectUrl"] = instruction.ReturnUrl,
            ["metadata"] = new JsonObject { [OrderNumberMember] = instruction.OrderNumber },
        };

        // Omitted when the host language has no resolved locale, leaving the choice to Mollie
        // instead of sending an unsupported value.
        var locale = MollieLocales.Resolve(instruction.Language);
        if (locale is not null)
        {
            body["locale"] = locale;
        }

        // An unusable email is dropped rather than sent, so it cannot fail the payment.
        var email = UsableEmail(instruction.PayerEmail);
        if (email is not null)
        {
            body["billingAddress"] = new JsonObject { ["email"] = email };
        }

        var webhookUrl = MollieWebhook.UrlFor(instruction.CallbackBaseUrl);
        if (webhookUrl is not null)
        {
            body["webhookUrl"] = webhookUrl;
        }

        // Without a customer no sequenceType is sent, which keeps the payment a plain one-off.
        if (customerId is not null)
        {
            body["customerId"] = customerId;
            body["sequenceType"] = FirstSequence;
        }

        return body.ToJsonString();
    }

    /// <summary>The zero-value first payment that saves a method without charging
    /// the payer. <paramref name="returnUrl"/> is mandatory here too, so the payer
    /// is returned to the right place.</summary>
    public static string SaveMethod(MollieCurrency currency, string customerId, string returnUrl)
    {
        // The amount comes from the currency's zero-value text instead of converting 0 minor
        // units. No webhook, locale or metadata is attached to this body.
        var body = new JsonObject
        {
            ["amount"] = Amount(currency, MollieCurrencies.ToZeroValueText(currency)),
            ["description"] = SaveMethodDescription,
            ["redirectUrl"] = returnUrl,
            ["customerId"] = customerId,
            ["sequenceType"] = FirstSequence,
        };
        return body.ToJsonString();
    }

    /// <summary>Serializes a recurring-debit request: no instrument member, so
    /// Mollie charges the chosen mandate through the same payments endpoint.</summary>
    public static string RecurringPayment(
        MollieCurrency currency,
        long amountMinor,
        string description,
        string customerId,
        string mandateId,
        string chargeKey) =>
        new JsonObject
        {
            ["amount"] = Money(currency, amountMinor),
            ["description"] = description,
            ["customerId"] = customerId,
            ["mandateId"] = mandateId,
            ["sequenceType"] = RecurringSequence,
            ["metadata"] = new JsonObject { [ChargeKeyMember] = chargeKey },
        }.ToJsonString();

    /// <summary>Serializes a customer record. The <c>clientReference</c> metadata
    /// is the orphan-recovery hook — a customer created but never persisted
    /// locally is found again by listing and reading it — and the record keeps no
    /// other host datum.</summary>
    public static string Customer(string clientReference, string? email, string? name)
    {
        var body = new JsonObject
        {
            ["metadata"] = new JsonObject { [ClientReferenceMember] = clientReference },
        };

        // A blank or whitespace-only name is omitted instead of sent empty; a real one is trimmed
        // first.
        if (!string.IsNullOrWhiteSpace(name))
        {
            body["name"] = name.Trim();
        }

        // Same filter as the payment email: a rejected address leaves the customer without an
        // email member.
        var usableEmail = UsableEmail(email);
        if (usableEmail is not null)
        {
            body["email"] = usableEmail;
        }

        return body.ToJsonString();
    }

    /// <summary>Serializes a refund: the exact provider <c>value</c> (so the host
    /// ledger and Mollie's agree cent for cent) and the stable host refund id.
    /// <paramref name="hostRefundId"/> is included only when supplied, so an
    /// absent one is not serialized as an empty member.</summary>
    public static string Refund(MollieCurrency currency, long amountMinor, string? hostRefundId)
    {
        var body = new JsonObject
        {
            ["amount"] = Money(currency, amountMinor),
        };

        // Only null is skipped; an empty string is still written as the refund id.
        if (hostRefundId is not null)
        {
            body["metadata"] = new JsonObject { [RefundIdMember] = hostRefundId };
        }

        return body.ToJsonString();
    }

    /// <summary>
    /// Both helpers emit the same currency/value pair; value is always text, never a JSON number.
    /// </summary>
    private static JsonObject Money(MollieCurrency currency, long amountMinor) =>
        Amount(currency, MollieCurrencies.ToValueText(amountMinor, currency));

    /// <summary>
    /// Currency is written as the ISO alpha code carried by MollieCurrency.
    /// </summary>
    private static JsonObject Amount(MollieCurrency currency, string valueText) => new()
    {
        ["currency"] = currency.Alpha,
        ["value"] = valueText,
    };

    /// <summary>
    /// A payer email is worth sending to Mollie only when it is genuinely an email.
    /// Mollie validates it as one, so a malformed or oversized value would fail the
    /// charge outright. The value is tested with <see cref="MailAddress"/> and
    /// dropped instead of attached when it does not parse back to itself, leaving
    /// the charge working without it.
    /// </summary>
    private static string? UsableEmail(string? email)
    {
        // Trimming first keeps surrounding spaces from failing the round-trip comparison; the
        // length test runs before parsing, so oversized input is never parsed.
        var trimmed = email?.Trim();

        // Empty, oversized or malformed addresses are never sent to Mollie.
        if (string.IsNullOrEmpty(trimmed) ||
            trimmed.Length > MaxEmailLength ||
            !MailAddress.TryCreate(trimmed, out var address) ||
            !string.Equals(address.Address, trimmed, StringComparison.Ordinal))
        {
            // A display-name form parses, but its Address is only the inner mailbox and differs
            // from the input, so the comparison rejects it.
            return null;
        }

        return trimmed;
    }
}
