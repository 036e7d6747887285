namespace Renrelia.Hostpanel.Plugins.Mollie.Application.Exceptions;

/// <summary>
/// Raised when a Mollie call fails or does not answer with success; carries the HTTP status and Mollie's title.
/// </summary>
public sealed class MollieApiException(
    string operation,
    int httpStatus,
    string? title = null,
    Exception? innerException = null)
    : Exception(BuildMessage(operation, httpStatus, title), innerException)
{
    /// <summary>
    /// Mollie request has never made it to the service, shown as if it answered without a status.
    /// </summary>
    public const int TransportFailure = 0;

    /// <summary>
    /// HTTP status from Mollie. See TransportFailure.
    /// </summary>
    public int HttpStatus { get; } = httpStatus;

    public string? Title { get; } = title;

    private static string BuildMessage(string operation, int httpStatus, string? title)
    {
        // 0 is TransportFailure, so a request that never got an answer is not shown as an HTTP
        // status.
        var status = httpStatus == TransportFailure ? "no usable response" : $"HTTP {httpStatus}";
        // A title adds a leading space. For example, ("get payment", 404, "Not Found") gives
        // "Mollie get payment failed: HTTP 404 Not Found."
        var name = string.IsNullOrEmpty(title) ? string.Empty : " " + title;

        return $"Mollie {operation} failed: {status}{name}.";
    }
}
