// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A request the panel routes to the plugin, and the host that handles it.</summary>
public sealed class PluginCall
{
    public ReadOnlyMemory<byte> Body { get; init; }

    /// <summary>What the host hands its plugin; it may implement the host's APIs.</summary>
    public object? Host { get; init; }
}

/// <summary>The plugin's answer to a routed request.</summary>
public sealed record PluginReply(int Status, ReadOnlyMemory<byte> Body, string ContentType)
{
    public static PluginReply Raw(int status, ReadOnlyMemory<byte> body, string contentType) => new(status, body, contentType);
}

/// <summary>A plugin that answers requests the panel routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}
