using System;
using System.Collections.Generic;
using Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;

namespace Renrelia.Hostpanel.Plugins.Mollie.Application;

/// <summary>The connection probe's verdict.</summary>
/// <remarks>
/// An accepted API key with no enabled payment method is reported as degraded; otherwise the
/// report is active and lists the enabled methods.
/// </remarks>
internal static class MollieConnectionReports
{
    /// <summary>Up to this many methods are listed by name; beyond it only their count is shown.</summary>
    private const int MaxListed = 10;

    /// <summary>
    /// Builds the status report for the given mode and enabled methods.
    /// </summary>
    public static PluginStatusReport For(MollieMode mode, IReadOnlyList<string> methods)
    {
        // The mode's enum name, lowercased, labels the key in both messages.
        var modeLabel = mode.ToString().ToLowerInvariant();
        // Zero enabled methods is the only degraded case; the key itself still counts as accepted.
        if (methods.Count == 0)
        {
            return new PluginStatusReport(
                PluginHealth.Degraded,
                $"Mollie accepted the {modeLabel} API key, but no payment method is enabled for the profile.");
        }

        // Ten methods are named in full, while eleven show only as "11 methods".
        var listed = methods.Count <= MaxListed ? string.Join(", ", methods) : $"{methods.Count} methods";
        return new PluginStatusReport(
            PluginHealth.Active,
            $"Mollie accepted the {modeLabel} API key. Enabled methods: {listed}.");
    }
}
