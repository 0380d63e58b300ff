/*
 * Immutable record whose two string properties map to the JSON keys upgrade_code and source.
 */
using System.Text.Json.Serialization;

namespace BraviVo.Core;

public sealed record InstallerRemoval(
	[property: JsonPropertyName("upgrade_code")]
	string UpgradeCode,

	[property: JsonPropertyName("source")]
	string Source
);
