namespace BraviVo.Core;

/// <summary>
/// One request on the parent-worker channel: protocol version, request id,
/// operation, and optionally the <see cref="Module"/> pin the request is
/// addressed by.
/// </summary>
public sealed record WorkerRequest(
	int ProtocolVersion,
	string RequestId,
	string Operation,
	WorkerModule? Module = null);

/// <summary>
/// The parent-side pin a request is verified against: the module location,
/// the provider architecture as a tag, and the expected publisher
/// certificate set.
/// </summary>
public sealed record WorkerModule(
	string ModuleRoot,
	string ModulePath,
	string Architecture,
	IReadOnlyList<string> PublisherSha256)
{
	/// <summary>The pin of a resolved provider registration.</summary>
	public static WorkerModule From(ProviderProfile profile) => new(
		profile.ModuleRoot.ToString(),
		profile.ModulePath,
		WorkerProtocol.ArchitectureName(profile.Architecture),
		profile.PublisherSha256);
}

/// <summary>
/// One slot candidate reported by the worker, with its index and its
/// token-present, hardware, removable and recognized flags.
/// </summary>
public sealed record WorkerSlot(int Index, bool TokenPresent, bool Hardware, bool Removable, bool Recognized);

/// <summary>A certificate in the worker's reply: its slot and its DER encoding as text.</summary>
public sealed record WorkerCertificate(int Slot, string Der);

/// <summary>The identity of the library instance the worker loaded.</summary>
public sealed record WorkerLibrary(
	string Manufacturer,
	string Description,
	string LibraryVersion,
	string CryptokiVersion);

/// <summary>
/// The worker's one-line reply: state ("ok", "unknown" or "error"), code, the
/// worker's architecture and operations, and what the listing found.
/// </summary>
public sealed record WorkerResponse(
	int ProtocolVersion,
	string RequestId,
	string State,
	string Code,
	string Architecture,
	IReadOnlyList<string> Operations,
	IReadOnlyList<string> Warnings,
	string? Detail,
	WorkerLibrary? Library,
	IReadOnlyList<WorkerSlot>? Slots,
	IReadOnlyList<WorkerCertificate>? Certificates);

/// <summary>
/// The parent-worker wire format: one UTF-8 JSON object per line, camelCase,
/// unknown members refused, at most a given number of bytes.
/// </summary>
public static class WorkerProtocol
{
	public static IReadOnlyList<string> Operations { get; } = ["capabilities", "list-public-certificates"];

	private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
	{
		UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
		RespectNullableAnnotations = true,
		RespectRequiredConstructorParameters = true,
		AllowDuplicateProperties = false,
	};

	public static string ArchitectureName(WorkerArchitecture architecture) => architecture switch
	{
		WorkerArchitecture.X64 => "x64",
		WorkerArchitecture.X86 => "x86",
		_ => throw new ArgumentOutOfRangeException(nameof(architecture)),
	};

	/// <summary>
	/// Reads one message; an empty, oversized, non-UTF-8, multi-line or
	/// ill-typed line gives null. One trailing newline is allowed.
	/// </summary>
	public static T? TryParse<T>(ReadOnlySpan<byte> line, int maxBytes) where T : class
	{
		if (line.Length > 0 && line[^1] == (byte)'\n') line = line[..^1];
		if (line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];
		if (line.Length == 0 || line.Length > maxBytes || line.IndexOfAny((byte)'\n', (byte)'\r') >= 0) return null;
		try
		{
			return System.Text.Json.JsonSerializer.Deserialize<T>(line, Options);
		}
		catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException or ArgumentException or InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>One line: the JSON object and a newline.</summary>
	public static byte[] Serialize<T>(T message) =>
		[.. System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(message, Options), (byte)'\n'];
}
