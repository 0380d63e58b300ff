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
