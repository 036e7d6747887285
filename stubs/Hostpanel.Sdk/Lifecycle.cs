// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>What the panel shows of a plugin's connection.</summary>
public sealed record PluginStatusReport(PluginHealth Health, string Message);

/// <summary>A plugin that can tell the panel how its connection stands.</summary>
public interface IPluginStatus
{
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}
