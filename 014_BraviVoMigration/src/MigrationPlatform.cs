/*
 * Windows implementations of the services the migration engine uses: the current user's folders,
 * file operations, a file-based lock, an append-only log, per-user registry entries, process
 * launching and waiting, named single-instance locks with exit events, and shortcut targets. Each
 * class handles one concern and keeps no state beyond its constructor arguments. Several methods
 * turn expected failures into return values rather than exceptions. For example, the lock returns
 * null on timeout, the log drops lines it cannot write, and process waits report a missing process
 * as exited.
 */
using System.Diagnostics;
using BraviVo.Windows;
using Microsoft.Win32;

namespace BraviVo.Migration;

/// <summary>Kullanıcının klasörleri; göç yolları bunlara göre kurulur.</summary>
public sealed record MigrationRoots(string LocalAppData, string Documents, string Desktop, string Programs)
{
    public static MigrationRoots ForCurrentUser() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs));
}

/// <summary>Göçün dosya sistemi işlemleri.</summary>
public sealed class MigrationFileSystem
{
    /// <summary>
    /// FileShare.Read lets other readers open the file but blocks writers while this stream is
    /// open.
    /// </summary>
    public Stream OpenRead(string path) => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>Read-only files (such as register backups) are cleared first; a missing folder is no error.</summary>
    public void DeleteDirectory(string path)
    {
        if (!Directory.Exists(path)) return;
        // Directory.Delete with recursive true throws on a read-only file, so every file is reset
        // to Normal beforehand.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            File.SetAttributes(file, FileAttributes.Normal);
        Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// Directory.Move throws if the target already exists or lies on another volume.
    /// </summary>
    public void MoveDirectory(string from, string to) => Directory.Move(from, to);

    public long AvailableFreeSpace(string path) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}

/// <summary>Göç kilidi: paylaşımsız açık tutulan bir dosya.</summary>
public sealed class FileMigrationLock(string path) : IMigrationLock
{
    public IDisposable? TryAcquire(TimeSpan wait)
    {
        var deadline = DateTimeOffset.UtcNow + wait;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        while (true)
        {
            // FileShare.None makes every other opener fail with IOException while the returned
            // stream lives, and disposing the stream releases the lock. Attempts repeat every 100
            // ms until the deadline and then return null. A zero wait means exactly one attempt.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTimeOffset.UtcNow < deadline) { Thread.Sleep(100); }
            catch (IOException) { return null; }
        }
    }
}

/// <summary>Göç günlüğü: her satır zaman damgasıyla eklenir; yazılamayan satır atlanır.</summary>
public sealed class MigrationLogFile(string path) : IMigrationLog
{
    public void Write(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The "O" format gives a round-trip ISO 8601 timestamp, and line breaks inside the
            // message become spaces so each entry stays on one line.
            File.AppendAllText(path, DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture)
                                     + " " + line.ReplaceLineEndings(" ") + Environment.NewLine);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Kullanıcı kayıt defteri: Inno kaldırma kaydı, başlangıç değeri ve bağlantı şeması.</summary>
public sealed class RegistryMigrationRegistry(Func<RegistryKey> root) : IMigrationRegistry
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public UninstallInfo Uninstall(string appId)
    {
        // Inno Setup names the entry after the AppId with an "_is1" suffix.
        using var key = root().OpenSubKey(UninstallKey + appId + "_is1");
        // A missing entry is reported as not present, with empty strings and null flags.
        if (key is null) return new UninstallInfo(false, "", false, "", null, null);
        // DoNotExpandEnvironmentNames keeps %VARIABLES% raw, and the third argument records
        // whether the value was stored as an expandable string.
        var command = key.GetValue("UninstallString", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        return new UninstallInfo(true, command ?? "",
            command is not null && key.GetValueKind("UninstallString") == RegistryValueKind.ExpandString,
            key.Name, Flag(key, "NoModify"), Flag(key, "NoRepair"))
        {
            InstallLocation = key.GetValue("InstallLocation") as string,
            DisplayVersion = key.GetValue("DisplayVersion") as string
        };
    }

    /// <summary>
    /// A non-zero DWORD means true and zero means false; a missing value or one of another type
    /// gives null.
    /// </summary>
    private static bool? Flag(RegistryKey key, string name) => key.GetValue(name) is int value ? value != 0 : null;

    public string? RunValue(string name)
    {
        using var key = root().OpenSubKey(RunKey);
        return key?.GetValue(name) as string;
    }

    public void SetRunValue(string name, string command)
    {
        using var key = root().CreateSubKey(RunKey, writable: true);
        // CreateSubKey also creates the Run key when it is missing.
        key.SetValue(name, command, RegistryValueKind.String);
    }

    public void DeleteRunValue(string name)
    {
        using var key = root().OpenSubKey(RunKey, writable: true);
        // A missing key or value is not an error here.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }

    public string? LinkCommand(string scheme)
    {
        using var key = root().OpenSubKey(@"Software\Classes\" + scheme + @"\shell\open\command");
        // GetValue(null) reads the key's default value, which holds the open command.
        return key?.GetValue(null) as string;
    }

    /// <summary>Same layout as <see cref="AppLinkRegistration"/>.</summary>
    public void SetLink(string scheme, string description, string exePath)
    {
        using var key = root().CreateSubKey(@"Software\Classes\" + scheme, writable: true);
        key.SetValue(null, description, RegistryValueKind.String);
        // An empty "URL Protocol" value is what marks the class key as a URL scheme for the
        // Windows shell.
        key.SetValue("URL Protocol", "", RegistryValueKind.String);
        using var command = key.CreateSubKey(@"shell\open\command", writable: true);
        command.SetValue(null, new AppLinkRegistration(exePath).Command, RegistryValueKind.String);
    }
}

/// <summary>Kurucu, kaldırıcı ve uygulama süreçleri.</summary>
public sealed class SystemMigrationProcesses : IMigrationProcesses
{
    public async Task<int> RunAndWaitAsync(string exe, IReadOnlyList<string> arguments,
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The child process runs directly, without the shell, in the executable's own folder.
        using var process = Process.Start(Info(exe, arguments, Path.GetDirectoryName(exe)!))
                            ?? throw new InvalidOperationException("GOC_PROCESS_NOT_STARTED");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try { await process.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        { throw new TimeoutException("GOC_PROCESS_TIMEOUT"); }
        return process.ExitCode;
    }

    public void Start(string exe, IReadOnlyList<string> arguments, string workingDirectory) =>
        Process.Start(Info(exe, arguments, workingDirectory))?.Dispose();

    public async Task<bool> WaitForExitAsync(int processId, DateTimeOffset startedAt, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        Process process;
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return true; }
        using (process)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(timeout);
            try
            {
                // A reused id with another start time is a different process: the awaited one is gone.
                if ((DateTimeOffset)process.StartTime != startedAt) return true;
                await process.WaitForExitAsync(limit.Token);
                return true;
            }
            catch (InvalidOperationException) { return true; }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return false; }
        }
    }

    public (int Id, DateTimeOffset StartedAt) Current
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            // This id and start-time pair is the one WaitForExitAsync compares against to tell a
            // reused id apart.
            return (process.Id, process.StartTime);
        }
    }

    private static ProcessStartInfo Info(string exe, IReadOnlyList<string> arguments, string workingDirectory)
    {
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = workingDirectory };
        // ArgumentList quotes each argument separately, so spaces inside paths need no manual
        // quoting.
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        return info;
    }
}

/// <summary>Uygulama kopyaları: tek kopya kilidi (mutex) ve çıkış olayı.</summary>
public sealed class NamedAppInstances : IAppInstances
{
    public bool IsRunning(string lockName) => NamedLock.Exists(lockName);

    public bool RequestExit(string exitEvent)
    {
        try
        {
            // The result is false when no program has created the event; otherwise it is the
            // result of Set.
            if (!EventWaitHandle.TryOpenExisting(exitEvent, out var handle)) return false;
            using (handle) return handle.Set();
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException
                                          or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        { return false; }
    }

    /// <summary>The open mutex handle is what makes the lock exist; a lock someone else made is not held.</summary>
    public IDisposable? Hold(string lockName)
    {
        // With initiallyOwned false the mutex is not owned, only its handle is kept open.
        // createdNew is true only when no other handle to that name exists.
        var mutex = new Mutex(false, lockName, out var createdNew);
        if (createdNew) return mutex;
        mutex.Dispose();
        return null;
    }
}

/// <summary>Kısayol hedefini kabuk bağlantısından okur.</summary>
public sealed class ShellShortcutReader : IShortcutReader
{
    public string? Target(string path) => ShellShortcutFiles.Instance.Target(path);
}
