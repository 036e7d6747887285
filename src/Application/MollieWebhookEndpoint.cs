using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Application;

/// <summary>
/// Receives Mollie's webhook and asks the host to read the payment it names.
/// </summary>
/// <remarks>
/// Every call, whether or not a payment id can be read from it, is answered with the same empty 200 and
/// nothing is refused by this plugin.
/// </remarks>
internal sealed class MollieWebhookEndpoint : IPluginEndpoints
{
    /// <summary>The content type of every reply.</summary>
    private const string TextContentType = "text/plain; charset=utf-8";

    private const int OkStatus = 200;

    /// <summary>Answers every call with the same empty plain-text 200, asking the host to read a named payment.</summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Null when no payment id can be read from the body.
        var paymentId = MollieWebhook.ReadPaymentId(call.Body.Span);

        // The id asks the host to read the payment it belongs to; nothing more is taken from the sender.
        // A host without the payment API is not asked.
        if (paymentId is not null && call.Host is IPluginHostPaymentApi hostPayment)
        {
            // Only the id is passed on. What the payment is comes from the host's own read, not
            // from the webhook body.
            await hostPayment.RequestOrderReadAsync(paymentId, ct);
        }

        // The reply never varies, so it does not show whether an id was read or a read was
        // requested.
        return PluginReply.Raw(OkStatus, ReadOnlyMemory<byte>.Empty, TextContentType);
    }
}
