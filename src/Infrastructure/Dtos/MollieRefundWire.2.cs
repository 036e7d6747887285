using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Mollie.Domain;

namespace Renrelia.Hostpanel.Plugins.Mollie.Infrastructure.Dtos;

/// <summary>
/// A Mollie refund as it arrives on the wire. The status is carried up as
/// Mollie's own string rather than projected to a refund state here; that
/// projection is left to the application.
/// </summary>
internal sealed record MollieRefundWire(
	[property: JsonPropertyName("id")] string Id,
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("metadata")] JsonElement? Metadata = null)
{
	/// <summary>
	/// Maps the wire refund to the domain refund.
	/// </summary>
	/// <returns>The domain refund, carrying the panel refund id pulled back
	/// out of the metadata this plugin wrote.</returns>
	public MollieRefund ToDomain()
	{
		return new MollieRefund(Id, Status, ReadHostRefundId());
	}

	/// <summary>
	/// Pulls the panel refund id back out of the metadata this plugin wrote.
	/// </summary>
	/// <returns>The host refund id, or <c>null</c> on a refund made outside
	/// the panel.</returns>
	private string? ReadHostRefundId()
	{
		// Metadata is absent on a refund made outside the panel, and a value that is not a JSON
		// object carries no panel id either; both yield null.
		if (Metadata is not { ValueKind: JsonValueKind.Object } metadata)
		{
			return null;
		}

		// The kind is checked before GetString because GetString throws on any kind other than a
		// string or null, so a numeric refundId yields null instead.
		return metadata.TryGetProperty("refundId", out JsonElement value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;
	}
}
