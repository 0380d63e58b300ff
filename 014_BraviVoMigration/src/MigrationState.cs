/*
 * Persists migration progress as an indented JSON document so it survives across runs.
 * MigrationState holds the current step plus the flags and counters recorded along the way.
 * MigrationStateStore loads it with retries and validation, and saves it through a temporary file.
 * A missing file and a damaged file both load as null, and Unreadable tells them apart.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Migration;

public sealed class MigrationState
{
    /// <summary>
    /// Load treats any file whose Format differs from this value as unreadable.
    /// </summary>
    public const int CurrentFormat = 1;

    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public int Format { get; set; } = CurrentFormat;

    /// <summary>
    /// Steps are stored by name; a numeric step that the converter still accepts is caught by the
    /// Enum.IsDefined check in Load.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter<MigrationStep>))]
    public MigrationStep Step { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter<MigrationMode>))]
    public MigrationMode Mode { get; set; }

    public string? Version { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset? StartedAt { get; set; }

    public bool InstalledByMigration { get; set; }
    public bool HadDesktopShortcut { get; set; }
    public bool RunWasEnabled { get; set; }
    public bool TemplatesMoved { get; set; }
    public bool LinkWasLegacy { get; set; }

    public bool DataCopyStarted { get; set; }
    public int Tables { get; set; }
    public long Rows { get; set; }
    public int RegisterRecords { get; set; }
    public int UnreadableRecords { get; set; }
    public int Files { get; set; }
    public Dictionary<string, string>? DatabaseDigests { get; set; }
    public DateTimeOffset? CommittedAt { get; set; }

    public int? BridgeProcessId { get; set; }
    public DateTimeOffset? BridgeStartedAt { get; set; }

    public bool RunSwitched { get; set; }
    public string? ArchiveName { get; set; }
    public DateTimeOffset? ArchivedAt { get; set; }
    public bool OldUninstalled { get; set; }
    public bool OldUninstallSkipped { get; set; }
    public bool OldUninstallNoticeShown { get; set; }
    public bool NewExeUnavailableNoticeShown { get; set; }

    public string? ArchivePendingName { get; set; }
    public DateTimeOffset? ArchivePendingAt { get; set; }
    public bool LinkSwitched { get; set; }
    public bool ShortcutsCleaned { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }
    public bool WelcomePending { get; set; }
    public DateTimeOffset? BackupDeletedAt { get; set; }

    public string? FailureCode { get; set; }
    public bool FailureTransient { get; set; }
    public string? FailedVersion { get; set; }
    public DateTimeOffset? FailedAt { get; set; }

    public int RollbackAttempts { get; set; }
    public bool RollbackIncomplete { get; set; }
    public string? LastWarning { get; set; }

    /// <summary>
    /// None, RollingBack and Failed fall in neither IsBeforeCommit nor IsCommitted.
    /// </summary>
    public bool IsBeforeCommit => Step is MigrationStep.Started or MigrationStep.Installed
        or MigrationStep.Copying or MigrationStep.Committing;

    public bool IsCommitted => Step is MigrationStep.Committed or MigrationStep.Launched
        or MigrationStep.Completed or MigrationStep.BackupDeleted;
}

public sealed class MigrationStateStore
{
    /// <summary>
    /// The defaults give up to four reads with 150 ms pauses between them; init lets a caller
    /// change both.
    /// </summary>
    public MigrationStateStore(string path)
    {
        Path = path;
        ReadAttempts = 4;
        ReadPause = 150;
    }

    public string Path { get; }

    public int ReadAttempts { get; init; }

    public int ReadPause { get; init; }

    /// <summary>
    /// Set by each Load: null with Unreadable false means there is no file, and null with true
    /// means a file that could not be used.
    /// </summary>
    public bool Unreadable { get; private set; }

    public MigrationState? Load()
    {
        Unreadable = false;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (!File.Exists(Path)) return null;
                // Files over 64 KiB are rejected without being read.
                if (new FileInfo(Path).Length > 64 * 1024)
                {
                    Unreadable = true;
                    return null;
                }
                var state = JsonSerializer.Deserialize<MigrationState>(File.ReadAllBytes(Path), MigrationState.Json);
                if (state is null || state.Format != MigrationState.CurrentFormat ||
                    !Enum.IsDefined(state.Step))
                {
                    Unreadable = true;
                    return null;
                }
                return state;
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < ReadAttempts)
            {
                Thread.Sleep(ReadPause);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or NotSupportedException)
            {
                Unreadable = true;
                return null;
            }
        }
    }

    public void Save(MigrationState state)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var temp = Path + ".tmp";
        // FileMode.Create truncates any temp file left over from an interrupted save.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, state, MigrationState.Json);
            // Flushes to disk before the rename so the file moved into place holds the full
            // content.
            stream.Flush(true);
        }
        // Replacing Path in a single move keeps Load from seeing a partly written state file.
        File.Move(temp, Path, overwrite: true);
    }
}
