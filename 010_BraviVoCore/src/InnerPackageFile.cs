/*
 * Immutable record whose properties map to the JSON keys size (a long) and sha256 (a string).
 */
using System.Text.Json.Serialization;

namespace BraviVo.Core;

public sealed record InnerPackageFile(
	[property: JsonPropertyName("size")]
	long Size,

	[property: JsonPropertyName("sha256")]
	string Sha256
);
