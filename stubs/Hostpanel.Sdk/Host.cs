// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>The host's payment side, as a plugin may ask it.</summary>
public interface IPluginHostPaymentApi
{
    /// <summary>Asks the host to read the order's payment through the plugin.</summary>
    Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct);
}
