/*
 * Defines constant string keys for the test and live API key, mode and currency settings.
 */
namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Configuration;

internal static class MollieConfigKeys
{
    public const string TestApiKey = "test_api_key";
    public const string LiveApiKey = "live_api_key";
    public const string Mode = "mode";
    public const string Currency = "currency";
}
