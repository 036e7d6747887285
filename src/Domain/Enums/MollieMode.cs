namespace Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;

/// <summary>
/// The environment an API key is for.
/// </summary>
internal enum MollieMode
{
    /// <summary>
    /// Numbering starts at 1, so the zero default is neither mode.
    /// </summary>
    Test = 1,
    Live = 2,
}
