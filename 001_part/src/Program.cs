using System.Globalization;
using System.Text.Json;
using BraviVo.Core;

/// <summary>
/// Ayrı işlem olmasının tek nedeni budur: çalışan bir EXE kendisini
/// değiştiremez. Çıkan, değiştirilen, başlatılan.
///
/// Bütünlük, paketin kendi denetim toplamı listesine karşı doğrulanır.
/// </summary>
class Program
{
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBoxW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    internal static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    static int Main(string[] args)
    {
        Program.args = args;
        esitlemeDur = null;
        target = Arg("--target");
        result = Arg("--result");
        string version = Arg("--version") ?? "";

        string message = Validate();

        // exit kodu "başarı/başarısızlık" ikilisinden ibaret; gerçek sonuç
        // kodunu --result ile verilen dosyadan okunabilir kılıyoruz.
        if (result != null)
        {
            try
            {
                // Time is written in invariant UTC ISO form so that readers on any locale parse it
                // the same way.
                string resultJson = JsonSerializer.Serialize(
                    new { code = message, version = version, time = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) });
                // UTF-8 is written without a byte order mark.
                File.WriteAllText(result, resultJson, new System.Text.UTF8Encoding(false));
            }
            catch (IOException) {/* tanı yazılamadı; sonuç yine de exit kodunda kalır */}
            catch (UnauthorizedAccessException) {/* */}
        }

        // Geri alma da başarısız olduysa kullanıcı yedeğin yerini bilmeli.
        if (message == "UPDATE_ROLLBACK_FAILED")
        {
            MessageBoxW(0, "Güncelleme tamamlanamadı ve eski sürüm geri yüklenemedi (kod: " + message + "). Eski sürümün dosyaları şu klasörde duruyor:\n" + Arg("--backup"),
                "Calvavia Pusula", 0x10);
            return 2;
        }

        // Only a known target is restarted. Argument errors and a still-running application are
        // excluded, because in both cases the installed tree was never touched.
        bool restart = Arg("--restart") == "yes" && target != null
            // İnvalid argümanlar da güvenli değil: hedef bilinmiyor, masaüstü
            // uygulamasını bilinmeyen bir ağaçtan başlatmak olanaklı değil.
            && message is not ("UPDATE_ARGUMENTS_INVALID" or "UPDATE_APP_STILL_RUNNING");
        // Hedefte bulunan ilk yürütülebilir dosya başlatılır: önce güncel ad,
        // sonra eski ad.
        if (restart)
        {
            try
            {
                string? exe = new[] { "CalvaviaPusula.exe", "BraviVo.Desktop.exe" }.Select((name) => Path.Combine(target!, name)).FirstOrDefault(File.Exists);
                if (exe != null)
                {
                    System.Diagnostics.ProcessStartInfo start = new(exe)
                    {
                        UseShellExecute = false,
                        WorkingDirectory = target
                    };
                    System.Diagnostics.Process.Start(start)?.Dispose();
                }
            }
            // Yeniden başlatma başarısız olsa da kurulum bozulmadı;
            // sonuç kodu değişmez.
            catch (System.ComponentModel.Win32Exception) {/* */}
        }

        // Only UPDATE_APPLIED maps to 0. Every other code, including UPDATE_ROLLED_BACK, maps to
        // 1, and rollback failure has already returned 2.
        return message == "UPDATE_APPLIED" ? 0 : 1;
    }

    static string? Arg(string name)
    {
        int at = Array.IndexOf(args, name);
        // When a flag is the last argument and has no value after it, the result is null, the same
        // as when the flag is absent.
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    static string[] args = [];
    static string? target, result;
    static System.Threading.EventWaitHandle? esitlemeDur;

    // ---- Sınama ----

    static string? staged, sums, backup;
    static int pid;

    static string Validate()
    {
        staged = Arg("--staged");
        sums = Arg("--sums");
        backup = Arg("--backup");
        // Karar sınırı: bundan sonra bilinmeyene dokunmuyoruz. PID sayı değilse
        // ya da yol mutlak değilse güncelleyici hiçbir şey yapmaz.
        if (!int.TryParse(Arg("--pid"), NumberStyles.None, CultureInfo.InvariantCulture, out pid)
            || staged is null || target is null || sums is null || backup is null || result is null
            || !Path.IsPathFullyQualified(staged) || !Path.IsPathFullyQualified(target) || !Path.IsPathFullyQualified(backup))
            return "UPDATE_ARGUMENTS_INVALID";

        // --pid-start verilmezse (eski istemci) başlangıç zamanı denetlenmez.
        long? pidStart = null;
        string? pidStartRaw = Arg("--pid-start");
        if (pidStartRaw != null)
        {
            // Verilmiş ama ayrıştırılamayan bir başlangıç zamanı reddedilir.
            if (!long.TryParse(pidStartRaw, NumberStyles.None, CultureInfo.InvariantCulture, out long at) || at <= 0)
                return "UPDATE_ARGUMENTS_INVALID";
            pidStart = at;
        }
        // Kendi başlangıç zamanı okunamazsa üst sınır olarak long.MaxValue kullanılır.
        long self = UpdaterExit.CurrentProcessStart();
        // The process's own start time is the upper bound for the waited process's start time.
        // When it can't be read, long.MaxValue lets any start time pass.
        string? exited = UpdaterExit.WaitOrEnd(pid, pidStart, self > 0 ? self : long.MaxValue,
            target!,
            TimeSpan.FromSeconds(90), TimeSpan.FromSeconds(15));
        if (exited != null) return exited;
        // The sync process is only told to stop after the application has exited. Settling happens
        // before the package is read, so the installer does not replace files while a sync holds
        // them.
        SettleForInstall();

        string? problem = ReleasePackage.VerifyDirectory(staged!, out System.Collections.Generic.IReadOnlyList<(string relative, string hash)>? files, out string? liveId);
        if (problem != null) return problem;
        // The package is checked against the sums identifier passed on the command line, so files
        // that changed after staging are rejected rather than installed.
        if (!string.Equals(liveId, sums, StringComparison.Ordinal)) return "UPDATE_STAGE_CHANGED";

        // Hedef bizim kurduğumuz ağaç mı: hem SHA256SUMS.txt hem de
        // yürütülebilir dosyalardan biri bulunmalı. Biri eksikse bu
        // boş bir klasör ya da bizimkinden olmayan bir şeydir;
        // "kimlik belgesi yok"u "bizimdir" diye okumuyoruz.
        string sumsPath = Path.Combine(target!, "SHA256SUMS.txt");
        if (!File.Exists(sumsPath) || (!File.Exists(Path.Combine(target!, "CalvaviaPusula.exe")) && !File.Exists(Path.Combine(target!, "BraviVo.Desktop.exe"))))
            return "UPDATE_TARGET_UNKNOWN";
        var oldList = ReleasePackage.ParseSums(File.ReadAllText(sumsPath));
        if (oldList is null) return "UPDATE_TARGET_UNKNOWN";

        // Kurulum geri alındıysa en fazla üç tur yeniden denenir.
        string outcome = "UPDATE_ROLLED_BACK";
        // Each rollback retry writes its backup to a separate path, e.g. backup "C:\bak" becomes
        // "C:\bak-1" and then "C:\bak-2", so a later attempt never overwrites the copy an earlier
        // attempt left behind. The loop stops as soon as the outcome is anything other than
        // UPDATE_ROLLED_BACK.
        for (int r = 0; r < 3 && outcome == "UPDATE_ROLLED_BACK"; r++)
        {
            // İlk deneme --backup yolunu, sonrakiler numaralı yedek yollarını kullanır.
            if (r > 0)
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(2));
            string rollbackPath = r == 0 ? backup! : backup + "-" + r.ToString(CultureInfo.InvariantCulture);
            outcome = UpdateInstaller.Apply(staged!, files!.Select((f) => f.relative).ToArray(), target!, oldList.Select((f) => f.Path).ToArray(), rollbackPath);
        }
        return outcome;
    }

    // ---- Esitleme bekci islemi siper ----

    // Eşitleme sürecine durma işareti verilir ve kuyruk mutex'i
    // kalkana kadar (en fazla 50 × 200 ms) beklenir.
    static void SettleForInstall()
    {
        try
        {
            // A manual-reset event stays signalled for every waiter until it is reset, so a sync
            // process that checks it late still sees the stop request.
            esitlemeDur = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, "Local\\BraviVo.Esitleme.Dur");
            esitlemeDur.Set();
            for (int i = 0; i < 50; i++)
            {
                // The queue mutex's absence is taken to mean the sync has finished, and the loop
                // stops early. Otherwise it waits at most about 10 seconds.
                if (!System.Threading.Mutex.TryOpenExisting("Local\\BraviVo.Esitleme.Kuyruk", out Mutex? kuyruk))
                    break;
                // Only existence is probed here; the handle is released immediately without being
                // acquired.
                kuyruk.Dispose();
                System.Threading.Thread.Sleep(200);
            }
        }
        // Eşitleme nesnelerine erişilemezse kurulum durdurulmaz.
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException or System.Threading.WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        { }
    }
}
