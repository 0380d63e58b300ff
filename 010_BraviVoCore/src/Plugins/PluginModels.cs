namespace BraviVo.Core.Plugins;

/*
 * The models shared across the plugin-install steps.
 *
 * These are the small immutable shapes the steps lean on: an installed plugin
 * (id + manifest + pointer), the outcome of opening one for execution, the
 * per-schema claims used at uninstall, the deletion ladder's audit row, the
 * leftover report, and the event journal entry.
 *
 * Keeping the shapes in one file makes the dependency between steps explicit
 * and keeps each step file focused on its own behaviour.
 */

/// <summary>The pointer a plugin's checked copy is kept against.</summary>
/// <param name="Version">The version the pointer resolves to.</param>
/// <param name="ManifestSha256">The SHA-256 of that version's manifest.</param>
/// <param name="Previous">The version that was current before, for rollback.</param>
/// <param name="At">When the pointer was written.</param>
public sealed record PluginPointer(
    string Version,
    string ManifestSha256,
    string Previous,
    DateTimeOffset At)
{
    /// <summary>When this installed copy last proved itself. Absent: whenever the pointer was written.</summary>
    public DateTimeOffset? VerifiedAt { get; init; }

    /// <summary>
    /// When the previous version last proved itself. Absent when nothing was pinned away from.
    /// </summary>
    public DateTimeOffset? PreviousVerifiedAt { get; init; }

    /// <summary>
    /// When this version was last checked: <see cref="VerifiedAt"/> when set, otherwise the time
    /// the pointer was written.
    /// </summary>
    public DateTimeOffset CheckedAt => VerifiedAt ?? At;
}

/// <summary>A plugin known about on disk.</summary>
/// <param name="Id">The plugin's id.</param>
/// <param name="Manifest">Its parsed manifest.</param>
/// <param name="Pointer">Its pointer.</param>
public sealed record PluginInstalled(
    string Id,
    PluginManifest Manifest,
    PluginPointer Pointer);

/// <summary>
/// The open, ready plugin artifact: its manifest plus every checked file held open for the whole
/// of its run. Disposing it releases those handles - every plugin file - but it does NOT kill the
/// worker, so the caller must first let the worker finish or cancel it.
/// </summary>
public sealed class PluginOpened : IDisposable
{
    /// <summary>
    /// These handles hold the checked files open for the whole run. While they stay open, the bytes
    /// that were hashed are the bytes the worker reads. Only Dispose removes entries from this
    /// list, and nothing ever adds to it.
    /// </summary>
    private List<FileStream> held;

    /// <summary>Creates the opened object.</summary>
    /// <param name="installation">The descriptor and verification backed.</param>
    /// <param name="files">Every checked file as (relative path, sha256), in manifest order.</param>
    /// <param name="held">The open handles taken during verification, manifest first.</param>
    public PluginOpened(
        PluginInstallation installation,
        IReadOnlyList<(string Path, string Sha256)> files,
        List<FileStream> held)
    {
        // The list is kept by reference, not copied, so this object owns the caller's handles from
        // here on. If the caller disposes or changes the list afterwards, the handles are released
        // early or HeldFiles goes wrong.
        this.held = held;
        Installation = installation;
        // Files and the held handles are separate lists. HeldFiles counts the held handles, so it
        // can differ from Files.Count: the manifest is held first, and some entries may have no
        // handle at all.
        Files = files;
    }

    /// <summary>Descriptor and verification backed.</summary>
    public PluginInstallation Installation { get; }

    /// <summary>Every checked file as (relative path, sha256), in manifest order.</summary>
    public IReadOnlyList<(string Path, string Sha256)> Files { get; }

    /// <summary>How many checked files are held open.</summary>
    public int HeldFiles => held.Count;

    /// <summary>
    /// Releases every held handle. The worker that reads these files must already have stopped
    /// or been cancelled and terminated.
    /// </summary>
    public void Dispose()
    {
        // Closing the handles is what lets other processes replace or delete the plugin files
        // again. If a worker is still reading when this runs, its reads fail partway through,
        // because the handles it relies on are gone.
        foreach (FileStream stream in held)
        {
            // Each stream is disposed even if one of them is already closed, because disposing a
            // FileStream twice does not throw. An exception from any other cause stops the loop
            // and leaves the remaining handles open and the list not cleared.
            stream.Dispose();
        }

        // Emptying the list makes a second Dispose call a no-op, and HeldFiles then reports zero.
        // The disposed handles are not disposed again.
        held.Clear();
    }
}

/// <summary>Result of opening an installed plugin after verification.</summary>
/// <param name="Ok">Whether verification succeeded.</param>
/// <param name="Code">An error code, or the empty string on success.</param>
/// <param name="Opened">The opened artifact on success.</param>
public sealed record PluginOpenResult(bool Ok, string Code, PluginOpened? Opened);

/// <summary>
/// What the installed bytes claim about schemas, from their own schema files.
/// Used at uninstall, including when the manifest cannot be parsed.
/// </summary>
/// <param name="Schema">Schema tag.</param>
/// <param name="Id">Schema id.</param>
/// <param name="Name">Schema name.</param>
public sealed record PluginSchemaClaim(string Schema, string Id, string Name);

/// <summary>One schema's noted step on the uninstall deletion ladder.</summary>
/// <param name="Id">Plugin id.</param>
/// <param name="Schema">Schema tag.</param>
/// <param name="Name">Schema name.</param>
/// <param name="Stage">The ladder stage reached (<c>commands_removed</c> or <c>cleaned</c>).</param>
public sealed record PluginDeletion(string Id, string Schema, string Name, string Stage);

/// <summary>
/// A schema with no present owner - the warning's payload. The schema may be empty now;
/// <see cref="DeletionPending"/> says whether a previously noted deletion is owed on it.
/// </summary>
/// <param name="Id">Schema id.</param>
/// <param name="Schema">Schema tag.</param>
/// <param name="Name">Schema name.</param>
/// <param name="DeletionPending">Whether a prior deletion note is outstanding.</param>
public sealed record PluginLeftover(string Id, string Schema, string Name, bool DeletionPending);

/// <summary>One lifecycle event's append-only journal entry. Never raw arguments or contacts.</summary>
/// <param name="Operation">Operation name (<c>plugin_removed</c>, <c>plugin_update_rejected</c>, ...).</param>
/// <param name="Id">Plugin id.</param>
/// <param name="Version">Plugin version concerned.</param>
/// <param name="Stage">Stage or ladder position reached.</param>
/// <param name="At">When it happened.</param>
public sealed record PluginJournal(
    string Operation,
    string Id,
    string Version,
    string Stage,
    DateTimeOffset At);
