/*
 * Converts a deserialized Mollie payment object into the domain MolliePayment by flattening its
 * nested amount, remaining amount, charged-back amount and checkout link into nullable scalars. It
 * also recovers a charge key from the payment's metadata. Absent optional fields pass through as
 * null, except IsCancelable, which becomes false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// Wire shape of Mollie payment objects. Only the fields the core
/// plugin uses are modelled; unknown keys are ignored on
/// deserialization. The wire JSON's camelCase naming is preserved
/// via explicit <see cref="JsonPropertyNameAttribute"/>.
/// </summary>
internal sealed record MolliePaymentWire(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("amount")]
    MollieAmountWire? Amount = null,
    [property: JsonPropertyName("isCancelable")]
    bool? IsCancelable = null,
    [property: JsonPropertyName("_links")]
    MolliePaymentLinksWire? Links = null,
    [property: JsonPropertyName("amountRemaining")]
    MollieAmountWire? AmountRemaining = null,
    [property: JsonPropertyName("sequenceType")]
    string? SequenceType = null,
    [property: JsonPropertyName("customerId")]
    string? CustomerId = null,
    [property: JsonPropertyName("mandateId")]
    string? MandateId = null,
    [property: JsonPropertyName("metadata")]
    JsonElement? Metadata = null,
    [property: JsonPropertyName("amountChargedBack")]
    MollieAmountWire? AmountChargedBack = null)
{
    public MolliePayment ToDomain()
    {
        var chargeKey = ReadChargeKey();
        // Argument order here must match the MolliePayment constructor, since several neighbouring
        // arguments share the type string.
        return new MolliePayment(
            Id,
            Status,
            Links?.Checkout?.Href,
            Amount?.Currency,
            Amount?.Value,
            IsCancelable ?? false,
            AmountRemaining?.Value,
            AmountRemaining?.Currency,
            SequenceType,
            CustomerId,
            MandateId,
            chargeKey,
            AmountChargedBack?.Value,
            AmountChargedBack?.Currency);
    }

    private string? ReadChargeKey()
    {
        // Metadata may be missing, non-object or lack the member. For example, an array, or an
        // object whose charge key member holds a number, falls through to null rather than
        // throwing.
        if (Metadata is not { ValueKind: JsonValueKind.Object } meta
            || !meta.TryGetProperty(MollieRequests.ChargeKeyMember, out var key)
            || key.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // Safe to call because the member was checked to be a JSON string above.
        return key.GetString();
    }
}
