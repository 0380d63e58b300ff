/*
 * Gives the shared sync host its Windows side: cloud-folder detection, folder probes, starting,
 * cancelling and ending the worker executable under the install folder, Task Scheduler
 * registration, and modal dialogs. The worker and schedule members all derive from WorkerPath. The
 * schedule methods share one cached scheduler, and SaveSchedule and ReconcileSchedules discard it
 * before use. When the feature is closed, the schedule methods do nothing. Listed failure types
 * come back as false, null or an empty result instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using Microsoft.Win32;
using BraviVo.Desktop.Services;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Esitleme.Windows;
using BraviVo.Presentation;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop.Services;

/// <summary>Windows peers (process, file system, schedules, dialogs) of the shared sync host.</summary>
public sealed class WindowsSyncSystem(
    string installFolder,
    KorunanKokler protectedRoots,
    Func<bool> batteryAllowed,
    bool? featureOpen = null) : ISyncSystem
{
    private readonly string _installFolder = installFolder;
    private readonly Func<bool> _batteryAllowed = batteryAllowed;
    /// <summary>
    /// An explicit argument overrides SyncFeature.OpenInThisBuild; null keeps the build's setting.
    /// </summary>
    private readonly bool _featureOpen = featureOpen ?? SyncFeature.OpenInThisBuild;
    /// <summary>
    /// Built lazily by Scheduler(). Clearing it makes the next build call _batteryAllowed again.
    /// </summary>
    private ZamanlayiciYonetici? _scheduler;

    public KorunanKokler ProtectedRoots { get; } =
        WindowsKorunanKokler.Gercekleriyle(protectedRoots);

    /// <summary>
    /// With installFolder C:\App, this gives C:\App\esitleme\BraviVo.EsitlemeIscisi.exe.
    /// </summary>
    private string WorkerPath => Path.Combine(_installFolder, "esitleme", "BraviVo.EsitlemeIscisi.exe");

    public SyncCloudInfo DetectCloud(string path)
    {
        try
        {
            // Passes both the trimmed path and the path resolved by GercekYolunuBul. A service is
            // reported only when the evidence says Bulutta.
            var evidence = BulutAlgilama.IkiYoldanAlgila(path.Trim(),
                WindowsDosyaSistemi.GercekYolunuBul(path.Trim()));
            return evidence.Bulutta
                ? new SyncCloudInfo(true, evidence.Hizmet)
                : SyncCloudInfo.None;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException)
        {
            // Detection is never a gate: an inaccessible path is simply "no evidence".
            return SyncCloudInfo.None;
        }
    }

    public SyncPathProbe Probe(string path, bool tryWrite)
    {
        var exists = false;
        var listable = false;
        var writable = false;
        long? free = null;

        try
        {
            exists = Directory.Exists(path);
            if (exists)
            {
                // Only the first entry is pulled. An empty folder still counts as listable because
                // MoveNext simply returns false, while a denied listing throws before listable is
                // set.
                using var enumerator = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
                enumerator.MoveNext();
                listable = true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            // Unreachable roots must produce a classified probe, not an unhandled task fault.
        }

        if (exists && tryWrite)
        {
            try
            {
                // CreateNew with a random name never overwrites an existing file. DeleteOnClose
                // removes the file when the using block disposes it, so writable is true only if
                // creating the file succeeded.
                using var temp = new FileStream(
                    Path.Combine(path, ".pusula-deneme-" + Guid.NewGuid().ToString("N")),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                writable = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                or NotSupportedException)
            {
                // Read-only/protected targets are reported by the probe, never thrown.
            }
        }

        // free stays null when the folder is missing or the space query fails.
        if (exists)
        {
            try
            {
                using var space = new WindowsDosyaSistemi();
                free = space.BosYer(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or EsitlemeHatasi)
            {
            }
        }

        // Passing tryWrite lets a caller tell writable=false from an untried write.
        return new SyncPathProbe(exists, listable, writable, tryWrite, free);
    }

    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        return dialog.ShowDialog(Application.Current?.MainWindow) == true
            ? dialog.FolderName
            : null;
    }

    public bool StartWorker(Guid taskId, SyncRunKind kind)
    {
        // A missing worker executable reports failure without attempting a start.
        if (!File.Exists(WorkerPath)) return false;
        try
        {
            var startInfo = new ProcessStartInfo(WorkerPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(WorkerPath),
            };
            // For a Preview run the arguments are "--gorev", the GUID in hyphenated D form, and
            // "--onizle". A kind not listed in the switch adds no mode flag.
            startInfo.ArgumentList.Add("--gorev");
            startInfo.ArgumentList.Add(taskId.ToString("D"));
            switch (kind)
            {
                case SyncRunKind.Preview: startInfo.ArgumentList.Add("--onizle"); break;
                case SyncRunKind.RunAndVerify: startInfo.ArgumentList.Add("--dogrula"); break;
                case SyncRunKind.VerifyOnly: startInfo.ArgumentList.Add("--yalniz-dogrula"); break;
            }
            // The handle is disposed at once while the worker keeps running; only whether a
            // process started is returned.
            using var process = Process.Start(startInfo);
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    public void CancelRun(Guid taskId)
    {
        try
        {
            // Cancellation is a named event derived from the task id. OpenExisting never creates
            // it, so it signals only an event that already exists.
            using var handle = EventWaitHandle.OpenExisting(EsitlemeAdlari.Iptal(taskId));
            _ = handle.Set();
        }
        catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException
            or UnauthorizedAccessException or IOException)
        {
            // No live worker or no rights to its control event: nothing to cancel.
        }
    }

    public bool WorkerAlive(int processId, DateTimeOffset runStarted) =>
        IsciSureci.Calisiyor(processId, WorkerPath, runStarted);

    public bool EndWorker(int processId, DateTimeOffset runStarted)
    {
        // Returns false without ending anything when no matching worker is alive. Otherwise the
        // ending runs in the background with a 10-second grace period, so true means the end was
        // requested, not finished.
        if (!WorkerAlive(processId, runStarted)) return false;
        // A controlled owner end gets a short grace period; run off the UI thread.
        _ = Task.Run(() => IsciSureci.Sonlandir(processId, WorkerPath, runStarted, TimeSpan.FromSeconds(10)));
        return true;
    }

    public bool OpenFolder(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return false;
            // Explorer is started directly, with the path as a single list argument rather than a
            // joined command line.
            using var process = Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = false,
                ArgumentList = { path },
            });
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            return false;
        }
    }

    // ---- Schedules -------------------------------------------------------

    private ZamanlayiciYonetici Scheduler()
    {
        // A missing user SID throws ZamanlayiciHatasi, which every schedule method below catches.
        if (_scheduler is not null) return _scheduler;
        var securityId = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new ZamanlayiciHatasi("ESIT_ZAMAN_KULLANICI");
        // The {id} placeholder is left in the command template. The battery option is read once,
        // when the scheduler is built.
        return _scheduler = new ZamanlayiciYonetici(
            new ComZamanlayiciSistemi(),
            new IscideKomut(WorkerPath, "--gorev {id} --zamanli"),
            _installFolder,
            securityId,
            new ZamanlayiciSecenekleri(_batteryAllowed()));
    }

    public bool SaveSchedule(GorevKaydi task)
    {
        if (!_featureOpen) return false;
        try
        {
            // Rebuilding here picks up the current battery setting.
            _scheduler = null;
            // The second argument is the inverse of the task's paused flag.
            Scheduler().Kaydet(task.Gorev, !task.Duraklatildi);
            return true;
        }
        catch (Exception ex) when (ex is ZamanlayiciHatasi or COMException or InvalidOperationException)
        {
            return false;
        }
    }

    public void RemoveSchedule(Guid taskId)
    {
        if (!_featureOpen) return;
        try { Scheduler().Kaldir(taskId); }
        catch (Exception ex) when (ex is ZamanlayiciHatasi or COMException or InvalidOperationException)
        {
        }
    }

    public SyncScheduleState ReconcileSchedules(
        IReadOnlyList<GorevKaydi> tasks, bool batteryAllowed)
    {
        if (!_featureOpen)
        {
            return new SyncScheduleState(0, 0, 0, false);
        }

        // Counted before the try so the failure path can still report the total.
        var scheduledTasks = tasks.Count(t => ZamanlayiciXml.ZamanliMi(t.Gorev));
        try
        {
            _scheduler = null;
            var pausedIds = tasks.Where(t => t.Duraklatildi).Select(t => t.Gorev.Id).ToHashSet();
            var report = Scheduler().Uyumla(tasks.Select(t => t.Gorev), pausedIds);
            return new SyncScheduleState(
                Registered: report.Kayitli,
                Total: scheduledTasks,
                Failed: report.Hatalar.Count,
                Repaired: report.OnarimYapildi);
        }
        catch (Exception ex) when (ex is ZamanlayiciHatasi or COMException or InvalidOperationException)
        {
            // Task Scheduler itself unavailable: surface as a rule error, fail closed.
            return new SyncScheduleState(0, scheduledTasks, Math.Max(1, scheduledTasks), false);
        }
    }

    // ---- Dialogs ---------------------------------------------------------

    private static Window? ActiveOwner =>
        Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible)
        ?? Owner;

    /// <summary>
    /// The main window is used only while visible. ActiveOwner first looks for an active, visible
    /// window.
    /// </summary>
    private static Window? Owner =>
        Application.Current?.MainWindow is { IsVisible: true } main ? main : null;

    public bool ShowWizard(SyncWizardViewModel wizard)
    {
        var dialog = new SyncWizardDialog(wizard) { Owner = ActiveOwner };
        // Without an owner the dialog centres on the screen instead.
        if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _ = dialog.ShowDialog();
        // The result comes from the view model, not from the dialog's return value.
        return wizard.Saved;
    }

    public bool ShowConsent(SyncConsentViewModel consent)
    {
        var dialog = new SyncConsentDialog(consent) { Owner = ActiveOwner };
        if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _ = dialog.ShowDialog();
        return consent.Confirmed;
    }

    public void ShowNotice()
    {
        var dialog = new SyncNoticeDialog { Owner = ActiveOwner };
        if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _ = dialog.ShowDialog();
    }
}
