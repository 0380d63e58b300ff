/*
 * Moves files between the host and a plugin's data folder, and mirrors the plugin's database
 * backups into a separate host folder. DeliverAsync and TakeAsync read a file out of the plugin's
 * GivenFolderName box, ReceiveAsync writes a new file into its TakenFolderName box, and Reset
 * empties both boxes. Every read from the plugin's tree goes through OpenHeld, which opens the
 * file exclusively and checks, by the handle's final path and link count, that it really sits at
 * the expected place before any byte is used. Mirror copies recognised, current .db backups into
 * the mirror root under one lock, within the configured limits, and then prunes older mirror
 * copies. Host-side writes go to a randomly named temporary file that is flushed to disk and then
 * moved into place.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using Microsoft.Win32.SafeHandles;

namespace BraviVo.Windows.Plugins;

/// <summary>
/// Results are exchanged through one fixed pair of sandbox boxes (MVP A8).
///
/// Outgoing content is copied to a temporary file beside the target, flushed,
/// and moved into place. Incoming content is written as a new file into the
/// plugin's own box and never over an existing one.
///
/// backup/islem-oncesi is a host mirror, not a result box: the core copies the
/// previous database to a local file under the plugin directory and this
/// writes it under the mirror root. It is read-only in the sandbox, so a
/// plugin cannot carry out a restore it decided on.
/// </summary>
public sealed class PluginHandoffFolder : IPluginHandoff, IPluginBackupMirror, IPluginMailOutbox
{
    /// <summary>
    /// Maps a plugin id to that plugin's data folder; the boxes and the copies folder are resolved
    /// under it.
    /// </summary>
    private readonly Func<string, string> dataDirectory;
    /// <summary>
    /// Maps a plugin id to the host mirror root that Mirror writes into and prunes.
    /// </summary>
    private readonly Func<string, string> mirrorFolder;
    private const string CopiesFolderName = "Yedek";
    private const string CopiesSubFolderName = "otomatik";
    private const string TemporarySuffix = ".gecici";
    private const string GivenFolderName = "giden";
    private const string TakenFolderName = "gelen";
    /// <summary>
    /// Per-day file count, per-file size, total size and keep-newest count used by MirrorCore and
    /// DeleteOlder.
    /// </summary>
    private readonly PluginMirrorLimits _limits;
    /// <summary>
    /// Serialises Mirror calls on this instance, so two runs cannot measure the same limits and
    /// both write.
    /// </summary>
    private readonly object _mirrorGate;

    public PluginHandoffFolder(Func<string, string> dataDirectory, Func<string, string> mirrorFolder,
        PluginMirrorLimits? limits = null)
    {
        this.dataDirectory = dataDirectory;
        this.mirrorFolder = mirrorFolder;
        // With no limits passed, PluginMirrorLimits.Default applies.
        _limits = limits ?? PluginMirrorLimits.Default;
        _mirrorGate = new object();
    }

    /// <summary>Runs while a mirror file is being read, with its path; for tests.</summary>
    internal Action<string>? WhileHeldForTests { get; init; }

    /// <summary>Empties both exchange boxes; a box that is a link is only unlinked.</summary>
    public void Reset(string pluginId)
    {
        var plugin = dataDirectory(pluginId);
        // If the plugin folder is missing or is itself a reparse point, nothing is touched at all.
        if (!Directory.Exists(plugin) || IsReparse(plugin))
            return;
        foreach (var name in new[] { GivenFolderName, TakenFolderName })
        {
            // Each box is handled on its own; a failure in one box is caught below and the loop
            // moves on to the other box.
            var box = Path.Combine(plugin, name);
            try
            {
                // Exists also counts a dangling link, so a broken box link still reaches the
                // unlink branch below.
                if (!Exists(box))
                    continue;
                if (IsReparse(box))
                {
                    // Never through a reparse point; remove the sandbox's own link.
                    Directory.Delete(box, recursive: false);
                    continue;
                }
                // Only the direct entries of the box are enumerated, and each one is deleted by
                // name.
                foreach (var entry in new DirectoryInfo(box).EnumerateFileSystemInfos())
                {
                    try
                    {
                        // Only the name is removed - never follow anything out of the box.
                        if (entry is DirectoryInfo directory)
                            directory.Delete(!directory.Attributes.HasFlag(FileAttributes.ReparsePoint));
                        else
                            entry.Delete();
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* next entry */ }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* next plugin */ }
        }
    }

    /// <summary>
    /// Copies one file from the plugin's GivenFolderName box over target and then removes it from
    /// the box; the result carries either a refusal code and 0, or a null code and the byte count.
    /// </summary>
    public async Task<PluginTransfer> DeliverAsync(string pluginId, string name, string target,
        long maxBytes, CancellationToken cancellationToken)
    {
        // The name must be a plain file name per PluginHandoffNames, so it cannot climb out of the
        // box.
        if (!PluginHandoffNames.IsFileName(name))
            return new PluginTransfer("YETENEK_YOL", 0);

        // BoxFolder reports a missing box as a not-found code and a linked or non-directory box as
        // a path code.
        var box = BoxFolder(pluginId, GivenFolderName, out var refusal);
        if (box is null)
            return new PluginTransfer(refusal, 0);
        // source is used only for the test hook and the final delete; the content itself is read
        // through the held handle.
        var source = Path.Combine(box, name);

        // Read from the plugin's own data tree (never the junction) only after
        // its parents have been checked, and only a regular file of bounded size.
        var (stream, openRefusal) = OpenHeld(dataDirectory(pluginId), Path.Combine(GivenFolderName, name));
        if (stream is null)
            return new PluginTransfer(openRefusal!, 0);
        long length;
        await using (stream)
        {
            // The length is taken from the held handle, which is opened with FileShare.None, so it
            // is the size of the file actually being read.
            length = stream.Length;
            if (length > maxBytes)
                return new PluginTransfer("YETENEK_DOSYA_BUYUK", 0);
            WhileHeldForTests?.Invoke(source);
            // For a target of report.db this gives a name such as report.db.9F03A1C2 followed by
            // TemporarySuffix, the eight hex digits coming from four random bytes, so concurrent
            // deliveries to the same target do not collide.
            var temporary = $"{target}.{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}{TemporarySuffix}";
            try
            {
                // CreateNew fails if the temporary name already exists instead of writing into
                // someone else's file.
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    bufferSize: 64 * 1024, FileOptions.Asynchronous))
                {
                    // The body is read from the handle that was opened and checked
                    // above, not from the path again.
                    if ((await CopyAtMostAsync(stream, output, maxBytes, cancellationToken)) != length)
                        throw new IOException("the size changed");
                    await output.FlushAsync(cancellationToken);
                    // FlushAsync empties the stream buffer; the synchronous Flush with flushToDisk
                    // then asks the OS to write the data to storage before the move makes it
                    // visible.
                    output.Flush(flushToDisk: true);
                }
                // Until this move, target keeps its previous content; the overwrite replaces it in
                // one step.
                File.Move(temporary, target, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // The partial temporary file is removed on any failure, including cancellation,
                // which is then rethrown rather than turned into a code.
                try { File.Delete(temporary); } catch (Exception d) when (d is IOException or UnauthorizedAccessException) { }
                if (e is OperationCanceledException)
                    throw;
                return new PluginTransfer("YETENEK_DOSYA_YAZILAMADI", 0);
            }
        }
        try
        {
            // The box entry is deleted only after the stream is disposed, since the exclusive
            // handle would block the delete; a failed delete does not undo the delivery.
            File.Delete(source);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return new PluginTransfer(null, length);
    }

    /// <summary>
    /// Copies a host file into the plugin's TakenFolderName box under name; an existing file of
    /// that name is never replaced, and the call is refused instead.
    /// </summary>
    public async Task<PluginTransfer> ReceiveAsync(string pluginId, string source, string name,
        long maxBytes, CancellationToken cancellationToken)
    {
        if (!PluginHandoffNames.IsFileName(name))
            return new PluginTransfer("YETENEK_YOL", 0);

        // The source is opened once; its content is copied into a new file in the
        // plugin's own incoming box (<data>\gelen).
        FileStream input;
        try
        {
            // FileShare.Read lets other readers continue but keeps writers out while the content
            // is copied.
            input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new PluginTransfer("YETENEK_DOSYA_OKUNAMADI", 0);
        }
        await using (input)
        {
            // The early size check uses the length at open time; the capped copy below catches
            // later growth.
            if (input.Length > maxBytes)
                return new PluginTransfer("YETENEK_DOSYA_BUYUK", 0);
            var plugin = dataDirectory(pluginId);
            if (!Directory.Exists(plugin) || IsReparse(plugin))
                return new PluginTransfer("YETENEK_YOL", 0);
            var taken = Path.Combine(plugin, TakenFolderName);
            // A missing box is created below, but an existing one that is a reparse point is
            // refused.
            if (Exists(taken) && IsReparse(taken))
                return new PluginTransfer("YETENEK_YOL", 0);
            var local = Path.Combine(taken, name);
            try
            {
                Directory.CreateDirectory(taken);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new PluginTransfer("YETENEK_DOSYA_YAZILAMADI", 0);
            }

            // CreateNew never touches an existing file in the plugin's own folder.
            FileStream output;
            try
            {
                output = new FileStream(local, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                    bufferSize: 64 * 1024, FileOptions.Asynchronous);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new PluginTransfer("YETENEK_DOSYA_YAZILAMADI", 0);
            }
            string? failure = null;
            long copied = 0;
            await using (output)
            {
                // Checks, through the new file's own handle, that its final path equals the plugin
                // folder's final path plus TakenFolderName and name, case-insensitively.
                bool AtDataDir() => IsAt(output.SafeFileHandle, plugin,
                    Path.Combine(TakenFolderName, name));

                // The new file must resolve inside the plugin's own box before
                // anything is copied into it.
                if (!AtDataDir())
                {
                    failure = "YETENEK_YOL";
                }
                else
                {
                    // The copy is capped, so a source that grows after the check
                    // above is still never taken whole.
                    try
                    {
                        // Copying up to maxBytes + 1 detects growth: with maxBytes 100 and a
                        // source that grew to 150 bytes, 101 bytes are copied and the result is
                        // refused as too big.
                        copied = await CopyAtMostAsync(input, output, maxBytes + 1, cancellationToken);
                        if (copied > maxBytes)
                        {
                            failure = "YETENEK_DOSYA_BUYUK";
                        }
                        else
                        {
                            await output.FlushAsync(cancellationToken);
                            output.Flush(flushToDisk: true);
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        failure = "YETENEK_DOSYA_OKUNAMADI";
                    }
                    catch (OperationCanceledException)
                    {
                        // The code is only returned when the caller's token is not cancelled;
                        // ThrowIfCancellationRequested below turns a cancelled token into an
                        // exception after cleanup.
                        failure = "IPTAL";
                    }
                }
            }
            if (failure is not null)
            {
                try
                {
                    // Every failure removes the file created above, so the box never keeps a
                    // partial or refused copy.
                    File.Delete(local);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
                cancellationToken.ThrowIfCancellationRequested();
                return new PluginTransfer(failure, 0);
            }
            return new PluginTransfer(null, copied);
        }
    }

    // Reads a message file from the plugin's outgoing box and removes it afterwards.
    public async Task<(PluginTransfer Result, byte[]? Data)> TakeAsync(string pluginId, string name,
        long maxBytes, CancellationToken cancellationToken)
    {
        // Only a plain file name ending in .ileti is accepted.
        if (!PluginHandoffNames.IsFileName(name) || !name.EndsWith(".ileti", StringComparison.Ordinal))
            return (new PluginTransfer("YETENEK_YOL", 0), null);

        var folder = BoxFolder(pluginId, GivenFolderName, out var refusal);
        if (folder is null)
            return (new PluginTransfer(refusal, 0), null);
        var path = Path.Combine(folder, name);

        byte[]? data = null;
        string? code = null;
        // Opened exclusively through OpenHeld, which refuses links, directories, hard-linked files
        // and files that resolve elsewhere.
        var (stream, openRefusal) = OpenHeld(dataDirectory(pluginId), Path.Combine(GivenFolderName, name));
        if (stream is null)
            return (new PluginTransfer(openRefusal!, 0), null);
        try
        {
            if (stream.Length > maxBytes)
            {
                code = "YETENEK_DOSYA_BUYUK";
            }
            else
            {
                WhileHeldForTests?.Invoke(path);
                // Read while the exclusive handle is held, so nothing can grow
                // or replace the source underneath this check and use.
                using var memory = new MemoryStream((int)stream.Length);
                try
                {
                    // As in ReceiveAsync, up to maxBytes + 1 bytes are copied; a count that
                    // differs from the held length or exceeds maxBytes is reported as unreadable.
                    var copied = await CopyAtMostAsync(stream, memory, maxBytes + 1, cancellationToken);
                    if (copied != stream.Length || copied > maxBytes)
                    {
                        code = "YETENEK_DOSYA_OKUNAMADI";
                    }
                    else
                    {
                        data = memory.ToArray();
                    }
                }
                catch (IOException)
                {
                    code = "YETENEK_DOSYA_OKUNAMADI";
                }
            }
        }
        finally
        {
            // The handle is released before the delete below, because FileShare.None would
            // otherwise block it.
            await stream.DisposeAsync();
        }
        try
        {
            // The message file is removed whether the read succeeded or produced a code; errors
            // from the delete are ignored.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // On success the transfer count is the number of bytes returned.
        return code is null ? (new PluginTransfer(null, data!.Length), data) : (new PluginTransfer(code, 0), null);
    }

    /// <summary>
    /// Returns the mirror root for the plugin as the path resolver gives it, without checking or
    /// creating it.
    /// </summary>
    public string? Folder(string pluginId) => mirrorFolder(pluginId);

    /// <summary>Creates the backup-only mirror folder if it is not linked.</summary>
    public bool EnsureFolder(string pluginId)
    {
        var root = mirrorFolder(pluginId);
        try
        {
            // Linked looks at the folder and up to three parents, so a link anywhere in that chain
            // refuses before anything is created.
            if (Linked(root))
                return false;
            Directory.CreateDirectory(root);
            // Checked again after creation, so the method reports true only when the folder exists
            // and no link sits in that chain at that moment.
            return !Linked(root);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public PluginMirrorOutcome Mirror(string pluginId, DateTimeOffset now)
    {
        // IO and access errors thrown while the lock is held become the folder refusal with zero
        // written and zero pruned.
        lock (_mirrorGate)
        {
            try
            {
                return MirrorCore(pluginId, now);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new PluginMirrorOutcome("YETENEK_YEDEK_KLASOR", 0, 0);
            }
        }
    }

    /// <summary>
    /// Copies recognised, current .db backups from the plugin's copies folder and its islem-oncesi
    /// subfolder into the matching mirror folders, newest first, and then prunes; the outcome
    /// carries an optional refusal, the count written and the count pruned.
    /// </summary>
    private PluginMirrorOutcome MirrorCore(string pluginId, DateTimeOffset now)
    {
        var target = mirrorFolder(pluginId);
        var targetBefore = Path.Combine(target, "islem-oncesi");
        // A linked mirror root or mirror islem-oncesi folder refuses the whole run, before
        // anything is read or pruned.
        if (Linked(target) || Linked(targetBefore))
            return new PluginMirrorOutcome("YETENEK_YEDEK_KLASOR", 0, 0);
        var plugin = dataDirectory(pluginId);
        var copyFolder = Path.Combine(plugin, CopiesFolderName, CopiesSubFolderName);
        var copyBefore = Path.Combine(copyFolder, "islem-oncesi");
        // The plugin folder and each folder down to copyBefore are checked, so the copies can only
        // be read from inside the plugin's own tree.
        foreach (var folder in new[] { plugin, Path.Combine(plugin, CopiesFolderName), copyFolder, copyBefore })
        {
            if (Exists(folder) && IsReparse(folder))
                return new PluginMirrorOutcome("YETENEK_YEDEK_KLASOR", 0, 0);
        }

        var nowMs = now.ToUnixTimeMilliseconds();
        // Each candidate keeps its (source folder, mirror folder) pair, so main copies go to
        // target and islem-oncesi copies go to targetBefore.
        var sources = new[] { (copyFolder, target), (copyBefore, targetBefore) }
            .Where(p => Directory.Exists(p.Item1))
            .SelectMany(p => Directory.EnumerateFiles(p.Item1).Select(Path.GetFileName)
                .Select(n => (Source: p, Name: n!)))
            .Where(c => c.Name.EndsWith(".db", StringComparison.Ordinal) &&
                PluginBackupNames.IsRecognised(c.Name) && PluginBackupNames.IsCurrent(c.Name, nowMs))
            .OrderByDescending(c => PluginBackupNames.NameTime(c.Name))
            .ToList();

        string? folderRefusal = null;
        var written = 0;
        if (sources.Count > 0)
        {
            // The mirror folder is created and the limits are measured only when
            // there is something to copy.
            Directory.CreateDirectory(target);
            if (Linked(target))
                return new PluginMirrorOutcome("YETENEK_YEDEK_KLASOR", 0, 0);
            // Existing mirror files in both folders are counted together against the total-bytes
            // limit.
            var existing = MirrorFiles(target, targetBefore).ToList();
            var existingBytes = existing.Sum(f => f.Length);
            // Files created in the 24 hours before now count toward FilesPerDay; each copy written
            // in this run adds one more.
            var todayCount = existing.Count(f => f.CreationTimeUtc > now.UtcDateTime.AddHours(-24));
            foreach (var source in sources)
            {
                var destination = Path.Combine(source.Source.Item2, source.Name);
                // A name already present in the mirror is skipped and does not count against any
                // limit.
                if (File.Exists(destination) || Directory.Exists(destination))
                    continue;
                if (todayCount >= _limits.FilesPerDay)
                {
                    folderRefusal = "YETENEK_YEDEK_KLASOR";
                    break;
                }
                // The source is opened relative to the plugin folder, so OpenHeld checks the whole
                // path below it; a file that cannot be opened or fails the checks is skipped.
                var (read, _) = OpenHeld(plugin, Path.GetRelativePath(plugin, Path.Combine(source.Source.Item1, source.Name)));
                if (read is null)
                    continue;
                using (read)
                {
                    var available = read.Length;
                    // Files above FileBytes, shorter than the 16-byte SQLite header, or not
                    // starting with it are skipped without stopping the loop.
                    if (available > _limits.FileBytes || available < SqliteHeader.Length || !HasHeader(read))
                        continue;
                    // Unlike the per-file skip above, going over TotalBytes stops the whole run
                    // with a refusal.
                    if (existingBytes + available > _limits.TotalBytes)
                    {
                        folderRefusal = "YETENEK_YEDEK_KLASOR";
                        break;
                    }
                    // Created per destination and checked again, so a link placed in the chain
                    // after the first check still stops the run.
                    Directory.CreateDirectory(source.Source.Item2);
                    if (Linked(source.Source.Item2))
                    {
                        folderRefusal = "YETENEK_YEDEK_KLASOR";
                        break;
                    }
                    var temporary = destination + "." +
                        Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) + TemporarySuffix;
                    try
                    {
                        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            // HasHeader has moved the position 16 bytes in, so the copy starts
                            // again from the first byte.
                            read.Position = 0;
                            if (CopyAtMost(read, output, available) != available)
                                throw new IOException("the size changed");
                            output.Flush(flushToDisk: true);
                        }
                        // overwrite false keeps any file that appeared at the destination in the
                        // meantime.
                        File.Move(temporary, destination, overwrite: false);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        try { File.Delete(temporary); } catch (Exception d) when (d is IOException or UnauthorizedAccessException) { }
                        // If the destination now exists, another writer got there first, and that
                        // file is left as it is while the loop moves to the next source.
                        if (File.Exists(destination))
                            continue;
                        folderRefusal = "YETENEK_YEDEK_KLASOR";
                        break;
                    }
                    // The running totals are updated so the limits checks above see this copy on
                    // the next iteration.
                    written += 1;
                    existingBytes += available;
                    todayCount += 1;
                }
            }
        }
        // Pruning runs even when nothing was copied or a limit refused further copies.
        var pruned = Prune(target, targetBefore, nowMs);
        return new PluginMirrorOutcome(folderRefusal, written, pruned);
    }

    /// <summary>
    /// Lists the files directly in both mirror folders, skipping a folder that does not exist.
    /// </summary>
    private static IEnumerable<FileInfo> MirrorFiles(string target, string targetBefore)
        => new[] { target, targetBefore }.Where(Directory.Exists)
            .SelectMany(d => new DirectoryInfo(d).EnumerateFiles());

    /// <summary>
    /// Applies the PluginBackupNames retention rules to the mirror and returns how many files were
    /// deleted.
    /// </summary>
    private int Prune(string target, string targetBefore, long nowMs)
    {
        // Only non-link files ending in .db with a recognised backup name are candidates for
        // deletion.
        List<string> Names(string path) => Directory.Exists(path)
            ? new DirectoryInfo(path).EnumerateFiles()
                .Where(f => f.LinkTarget is null && f.Name.EndsWith(".db", StringComparison.Ordinal) &&
                    PluginBackupNames.IsRecognised(f.Name))
                .Select(f => f.Name).ToList()
            : new List<string>();
        var mainNames = Names(target);
        // Files in the mirror root that are not old-operation names are treated as daily copies.
        var daily = mainNames.Where(n => !PluginBackupNames.IsOldOperationName(n)).ToList();
        // Old-operation names found in the mirror root are pruned together with the islem-oncesi
        // files, as one group under the before-operation rule.
        var beforeOperation = Names(targetBefore).Select(n => Path.Combine(targetBefore, n))
            .Concat(mainNames.Where(PluginBackupNames.IsOldOperationName).Select(n => Path.Combine(target, n)))
            .ToList();
        var removed = 0;
        removed += DeleteOlder(daily.Select(n => Path.Combine(target, n)).ToList(),
            names => PluginBackupNames.DailyToDelete(names, nowMs));
        removed += DeleteOlder(beforeOperation, PluginBackupNames.BeforeOperationToDelete);
        return removed;
    }

    /// <summary>
    /// Deletes the files whose names the rule selects, except the KeepNewest newest names by name
    /// time, which are always kept.
    /// </summary>
    private int DeleteOlder(List<string> paths, Func<IReadOnlyList<string>, IReadOnlyList<string>> rule)
    {
        // Paths are grouped by file name, so a name selected for deletion removes every path in
        // the list that carries it.
        var folders = paths.GroupBy(Path.GetFileName).ToDictionary(g => g.Key!, g => g.ToList(), StringComparer.Ordinal);
        var names = paths.Select(p => Path.GetFileName(p)!).ToList();
        // With KeepNewest 3 and five names, the three with the latest name time are protected even
        // if the rule lists them.
        var newest = names.OrderByDescending(PluginBackupNames.NameTime).Take(_limits.KeepNewest)
            .ToHashSet(StringComparer.Ordinal);
        var removed = 0;
        foreach (var name in rule(names).Distinct(StringComparer.Ordinal).Where(n => !newest.Contains(n)))
        {
            foreach (var path in folders[name])
            {
                try
                {
                    File.Delete(path);
                    removed += 1;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* next old copy */ }
            }
        }
        return removed;
    }

    /// <summary>
    /// Returns the box folder, or null with a code: the not-found code when the plugin folder or
    /// box is absent, and the path code when either is a reparse point or the box is not a
    /// directory.
    /// </summary>
    private string? BoxFolder(string pluginId, string sub, out string code)
    {
        var plugin = dataDirectory(pluginId);
        var box = Path.Combine(plugin, sub);
        code = "YETENEK_DOSYA_YOK";
        // Exists counts dangling links, so a broken link is reported with the path code rather
        // than as missing.
        if (!Exists(plugin) || !Exists(box))
            return null;
        code = "YETENEK_YOL";
        if (IsReparse(plugin) || IsReparse(box) || !Directory.Exists(box))
            return null;
        return box;
    }

    /// <summary>Opens a regular file exclusively, only if it resolves to root\relative and has a single link.</summary>
    private static (FileStream? stream, string? refusal) OpenHeld(string root, string relative)
    {
        var path = Path.Combine(root, relative);
        try
        {
            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.ReparsePoint) || attributes.HasFlag(FileAttributes.Directory))
                return (null, "YETENEK_YOL");
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return (null, "YETENEK_DOSYA_YOK");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (null, "YETENEK_DOSYA_OKUNAMADI");
        }
        FileStream stream;
        try
        {
            // FileShare.None keeps other writers and deleters out while the caller holds the
            // stream.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None,
                bufferSize: 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return (null, "YETENEK_DOSYA_YOK");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (null, "YETENEK_DOSYA_OKUNAMADI");
        }
        // If GetFileInformationByHandle fails, LinkCount returns 0, so the file is refused as
        // well.
        if (!IsAt(stream.SafeFileHandle, root, relative) || LinkCount(stream.SafeFileHandle) != 1)
        {
            stream.Dispose();
            return (null, "YETENEK_YOL");
        }
        return (stream, "");
    }

    /// <summary>
    /// Compares the handle's final path with the final path of root plus relative; a link anywhere
    /// between them gives a different path and false.
    /// </summary>
    private static bool IsAt(SafeFileHandle file, string root, string relative)
    {
        var actual = FinalPath(file);
        if (actual is null)
            return false;
        var expectedRoot = DirectoryFinalPath(root);
        // Only the root is resolved through its links; relative is appended as given, so it must
        // name the expected location exactly.
        return expectedRoot is not null && string.Equals(actual,
            Path.Combine(expectedRoot, relative), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the first 16 bytes in a loop, because a single Read may return fewer bytes than
    /// requested.
    /// </summary>
    private static bool HasHeader(FileStream stream)
    {
        stream.Position = 0;
        Span<byte> first = stackalloc byte[SqliteHeader.Length];
        var count = 0;
        while (count < first.Length)
        {
            var n = stream.Read(first[count..]);
            if (n == 0)
                break;
            count += n;
        }
        // A file shorter than the header returns false rather than comparing a partial buffer.
        return count == first.Length && MemoryExtensions.SequenceEqual(first, (ReadOnlySpan<byte>)SqliteHeader);
    }

    /// <summary>
    /// Copies until the input ends or limit bytes have been written, and returns the count; each
    /// read asks for no more than the remaining allowance.
    /// </summary>
    private static async Task<long> CopyAtMostAsync(Stream input, Stream output, long limit,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[64 * 1024];
        long copied = 0;
        while (copied < limit)
        {
            var n = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, limit - copied)),
                cancellationToken);
            if (n == 0)
                break;
            await output.WriteAsync(buffer.AsMemory(0, n), cancellationToken);
            copied += n;
        }
        return copied;
    }

    /// <summary>Copies at most <paramref name="limit"/> bytes; callers account for exactly what was written.</summary>
    private static long CopyAtMost(Stream input, Stream output, long limit)
    {
        var buffer = new byte[64 * 1024];
        long copied = 0;
        while (copied < limit)
        {
            var n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, limit - copied));
            if (n == 0)
                break;
            output.Write(buffer, 0, n);
            copied += n;
        }
        return copied;
    }

    /// <summary>Includes dangling links.</summary>
    private static bool Exists(string path) =>
        File.Exists(path) || Directory.Exists(path) ||
        new DirectoryInfo(path).LinkTarget is not null;

    /// <summary>
    /// Throws if the path does not exist; callers only call it once the path is known to exist.
    /// </summary>
    private static bool IsReparse(string path)
    {
        var attributes = File.GetAttributes(path);
        return attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>Linked backup target: the folder or one of its three parents is a link.</summary>
    private static bool Linked(string folder)
    {
        var item = new DirectoryInfo(folder);
        for (var depth = 0; depth < 4 && item is not null; depth++, item = item.Parent)
        {
            if (item.Exists && item.LinkTarget is not null)
                return true;
        }
        return false;
    }

    /// <summary>The root of a folder after its own links have been opened; null when that cannot be done.</summary>
    private static string? DirectoryFinalPath(string folder)
    {
        // Opening a directory handle with CreateFileW needs the backup-semantics flag; only
        // attribute-read access is requested, and all sharing is allowed.
        using var handle = CreateFileW(folder, FileReadAttributes, FileShareAll, IntPtr.Zero,
            OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
        return handle.IsInvalid ? null : FinalPath(handle);
    }

    private const uint FileReadAttributes = 0x80;
    private const uint FileShareAll = 0x7;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] path, uint length, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    /// <summary>
    /// Pack 4 keeps each long at the 4-byte offset of the native structure, whose time fields are
    /// pairs of 32-bit values, so NumberOfLinks is read from the correct place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>
    /// The 16-byte header that starts every SQLite 3 database file, including its terminating zero
    /// byte.
    /// </summary>
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>
    /// Returns the handle's final path without its Win32 prefix, or null when the call fails or the
    /// path does not fit in 1024 characters.
    /// </summary>
    private static string? FinalPath(SafeFileHandle handle)
    {
        var buffer = new char[1024];
        var length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, 0);
        // When the buffer is too small the call returns the size it needs, which is at least the
        // buffer length, so that case is treated as failure.
        if (length == 0 || length >= buffer.Length)
            return null;
        var path = new string(buffer, 0, (int)length);
        // For example \\?\UNC\server\share\x becomes \\server\share\x, and \\?\C:\data\x becomes
        // C:\data\x, matching paths built with Path.Combine.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
            return @"\\" + path[8..];
        return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }

    private static uint LinkCount(SafeFileHandle handle) =>
        GetFileInformationByHandle(handle, out var information) ? information.NumberOfLinks : 0;
}
