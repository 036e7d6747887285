// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>What every payment gateway plugin starts from: its id and its settings.</summary>
public abstract class PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    protected ILogger Logger { get; } = logger;

    /// <summary>The plugin's setting <c>Plugins:{pluginId}:{key}</c>, or null when it is absent.</summary>
    protected string? GetConfig(string key) => configuration[$"Plugins:{pluginId}:{key}"];
}
