namespace Renrelia.Hostpanel.Plugins.Mollie.Domain.Enums;

/// <summary>
/// Mollie's lifecycle states of a Mandate object.
/// </summary>
internal enum MollieMandateStatus
{
    /// <summary>Wire value missing or not one Mollie documents.</summary>
    Unknown = 1,

    /// <summary>The mandate can be charged — see <see cref="MollieMandate.IsUsable"/>.</summary>
    Valid,

    /// <summary>Awaiting validation.</summary>
    Pending,

    /// <summary>Declined or revoked.</summary>
    Invalid,
}
