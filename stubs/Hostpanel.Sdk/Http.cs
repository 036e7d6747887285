// Stand-in for the hosting panel's plugin SDK (Hostpanel.Sdk), which no registry serves: only what the Mollie plugin uses.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>What a plugin's HTTP call failed on.</summary>
public enum PluginHttpFault { SendFailed, TimedOut, TooLarge, OtherHost }

/// <summary>A plugin's HTTP call that brought back no usable answer; it carries no URL, key or body.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? innerException = null)
    : Exception($"Plugin HTTP call failed: {fault}.", innerException)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>The host's HTTP transport for plugins: every stage under its own time budget.</summary>
public sealed class PluginHttp(TimeProvider timeProvider)
{
    /// <summary>Sends and returns once the headers are in.</summary>
    /// <exception cref="PluginHttpException">The send failed or the timeout ran out.</exception>
    /// <exception cref="OperationCanceledException">The caller cancelled.</exception>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
        => WithinAsync(timeout, ct, token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>Reads the body, at most <paramref name="maxBytes"/> of it, within the timeout.</summary>
    /// <exception cref="PluginHttpException">The body is larger, or the timeout ran out.</exception>
    public Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
        => WithinAsync(timeout, ct, async token =>
        {
            await using var body = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await body.ReadAsync(chunk, token)) > 0)
            {
                if (buffer.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        });

    /// <summary>
    /// Runs one stage under its own budget: a failed send or the budget running out becomes a
    /// <see cref="PluginHttpException"/>, while the caller's own cancellation stays as it is.
    /// </summary>
    private async Task<T> WithinAsync<T>(TimeSpan timeout, CancellationToken ct, Func<CancellationToken, Task<T>> stage)
    {
        using var budget = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, budget.Token);
        try
        {
            return await stage(linked.Token);
        }
        catch (HttpRequestException ex)
        {
            throw new PluginHttpException(PluginHttpFault.SendFailed, ex);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, ex);
        }
    }

    /// <summary>Throws when the answered request is on another host than the one requested.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri? requestedUri)
    {
        if (!string.Equals(response.RequestMessage?.RequestUri?.Host, requestedUri?.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.OtherHost);
        }
    }
}
