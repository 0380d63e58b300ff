/*
 * Turns three kinds of stop request into two cancellation tokens: YeniDosyaDur is cancelled as
 * soon as any request arrives, and Zorla is cancelled after a tolerance that depends on the
 * source. A watcher thread waits on a named stop event (suffixed with AdEki) and a per-task cancel
 * event, a hidden window reports session end, and POSIX signals are intercepted. Every source
 * funnels into Iste, which keeps only the first reason. Baslat must be called after construction
 * to start listening, and Dispose wakes the watcher before disposing the registrations and handles
 * it feeds from.
 */
using System.Runtime.InteropServices;
using BraviVo.Esitleme;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// Durma isteğini üç kaynaktan toplar: güncelleme, kullanıcı
/// iptali ve oturum kapanışı. Kullanıcı isteği hemen zorlar;
/// diğerleri tolerans süresi tanır.
/// </summary>
public sealed class Durdurma : IDisposable
{
    private readonly EventWaitHandle _dur;
    private readonly EventWaitHandle _iptal;
    private readonly IsciOrtami _ortam;
    private readonly CancellationTokenSource _yeni = new();
    private readonly CancellationTokenSource _zorla = new();
    private readonly ManualResetEventSlim _bitti = new();
    private readonly List<IDisposable> _kayitlar = [];
    /// <summary>
    /// Holds a DurmaNedeni as an int so Interlocked and Volatile can work on it; it stays 0 until
    /// the first request.
    /// </summary>
    private int _neden;

    public Durdurma(IsciOrtami ortam, Guid gorevId)
    {
        _ortam = ortam;
        // Named in the Local namespace, so other processes in the same session can open it by
        // name; AdEki keeps separately configured instances apart.
        _dur = new(false, EventResetMode.ManualReset, "Local\\BraviVo.Esitleme.Dur" + ortam.AdEki);
        _iptal = new(false, EventResetMode.ManualReset, EsitlemeAdlari.Iptal(gorevId));
    }

    public CancellationToken YeniDosyaDur => _yeni.Token;
    public CancellationToken Zorla => _zorla.Token;
    /// <summary>
    /// True once any request has arrived, because every request cancels _yeni first.
    /// </summary>
    public bool Istendi => _yeni.IsCancellationRequested;
    public DurmaNedeni Neden => (DurmaNedeni)Volatile.Read(ref _neden);

    /// <summary>Süreç bunu bekleyebilir.</summary>
    public WaitHandle DurOlayi => _dur;

    /// <summary>
    /// Görev iptali için ayrı tutamaç.
    /// </summary>
    public WaitHandle IptalOlayi => _iptal;

    /// <summary>
    /// Must run once after construction; until then only direct calls to Iste can stop the work.
    /// </summary>
    public void Baslat()
    {
        _izleyici = new(Izle) { IsBackground = true, Name = "Esitleme.Durdurma" };
        _izleyici.Start();

        // The listener calls Iste from its own window thread, with OturumKapanisToleransi (3 s by
        // default).
        _kayitlar.Add(new OturumDinleyicisi(() => Iste(
            DurmaNedeni.Oturum, _ortam.OturumKapanisToleransi)));

        // Etkileşimli uçbirimden çalıştırıldığında Ctrl+C süreci anında
        // öldürür; indirme yarım kalırdı. İptal İSTEĞİ diliriz ve
        // süreci ancak tolerans süresinin sonunda sonlandırırız.
        // Desteklenmeyen sinyaller atlanır.
        Action<PosixSignalContext> sonlandir = c =>
        {
            // Setting Cancel suppresses the runtime's default handling of this signal, so the
            // process keeps running until the work reacts to Zorla.
            c.Cancel = true;
            Iste(DurmaNedeni.Oturum, _ortam.OturumKapanisToleransi);
        };
        foreach (var sinyal in new[]
        {
            PosixSignal.SIGINT, PosixSignal.SIGQUIT, PosixSignal.SIGTERM, PosixSignal.SIGHUP,
        })
        {
            try { _kayitlar.Add(PosixSignalRegistration.Create(sinyal, sonlandir)); }
            catch (Exception ex) when (ex is PlatformNotSupportedException
                or InvalidOperationException) { }
        }
    }

    private Thread? _izleyici;

    /// <summary>
    /// Waits once, and the first signalled handle decides the reason: index 1 (_iptal) is a user
    /// cancel with zero tolerance, so Zorla fires at once, while index 0 (_dur) is an update stop
    /// with DurmaTolerans, 8 s by default.
    /// </summary>
    private void Izle()
    {
        var sinyaller = new WaitHandle[] { _dur, _iptal, _bitti.WaitHandle };
        var dizin = WaitHandle.WaitAny(sinyaller);
        // Index 2 is _bitti, set by Dispose, so the thread exits without requesting a stop.
        if (dizin == 2) return;
        Iste(dizin == 1 ? DurmaNedeni.Kullanici : DurmaNedeni.Guncelleme,
             dizin == 1 ? TimeSpan.Zero : _ortam.DurmaTolerans);
    }

    /// <summary>
    /// May be called concurrently from the watcher, the session window thread and signal handlers.
    /// </summary>
    public void Iste(DurmaNedeni neden, TimeSpan tolerans)
    {
        // Stores the reason only while _neden is still 0, so the first request's reason is kept
        // and later ones do not overwrite it.
        Interlocked.CompareExchange(ref _neden, (int)neden, 0);
        // Signals or the session window can still call in after Dispose has disposed the token
        // sources; the ObjectDisposedException is ignored then.
        try
        {
            _yeni.Cancel();
            // Example: with a 3 s tolerance, YeniDosyaDur is cancelled now and Zorla three seconds
            // later; a zero or negative tolerance cancels both together.
            if (tolerans <= TimeSpan.Zero) _zorla.Cancel();
            else _zorla.CancelAfter(tolerans);
        }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // Wakes the watcher through _bitti so it returns without recording a stop, then waits at
        // most 500 ms for it.
        _bitti.Set();
        _izleyici?.Join(500);
        // Disposing the session listener and signal registrations stops further callbacks; a
        // failure in one does not prevent the others from being disposed.
        foreach (var k in _kayitlar)
        {
            try { k.Dispose(); }
            catch (Exception) { }
        }
        _dur.Dispose(); _iptal.Dispose();
        _yeni.Dispose(); _zorla.Dispose(); _bitti.Dispose();
    }

    private sealed class Cikis : IDisposable
    {
        private Action _eylem;

        public Cikis(Action eylem)
        {
            _eylem = eylem;
        }

        public void Dispose()
        {
            _eylem();
        }
    }
}

/// <summary>
/// Oturum kapanışı iletilerini yakalayan gizli pencere.
/// </summary>
internal sealed class OturumDinleyicisi : IDisposable
{
    private const uint WmClose = 0x0010;
    private const uint WmQueryEndSession = 0x0011;
    private const uint WmEndSession = 0x0016;

    private readonly Action _oturumBitiyor;
    /// <summary>
    /// Kept in a field so the delegate stays alive while the native window class holds the function
    /// pointer made from it.
    /// </summary>
    private readonly WndProc _proc;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _hazir = new();
    private nint _pencere;

    /// <summary>
    /// Starts an STA thread that owns the window and its message loop, then waits up to 2 s for it
    /// to signal that creation succeeded or failed.
    /// </summary>
    public OturumDinleyicisi(Action oturumBitiyor)
    {
        _oturumBitiyor = oturumBitiyor;
        _proc = Isle;
        _thread = new(Calis) { IsBackground = true, Name = "Esitleme.Oturum" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        _hazir.Wait(2000);
    }

    public bool Calisiyor => _pencere != default;

    /// <summary>
    /// Creation and the message loop share this thread because Windows delivers a window's messages
    /// only to the thread that created it.
    /// </summary>
    private void Calis()
    {
        // The finally releases the constructor's wait even if registration or creation fails or
        // throws.
        try
        {
            var ornek = GetModuleHandleW(null);
            // Sınıf adı süreç kimliğiyle benzersiz kılınır.
            var sinif = "BraviVo.Esitleme.Oturum." + Environment.ProcessId;
            var sinifBilgisi = new WndClass
            {
                WndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                Instance = ornek,
                ClassName = sinif,
            };
            // A zero atom means registration failed; _pencere then stays default and no message
            // loop runs.
            if (RegisterClassW(ref sinifBilgisi) == 0) return;

            _pencere = CreateWindowExW(0, sinif, null, 0,
                0, 0, 0, 0, nint.Zero, nint.Zero, ornek, nint.Zero);
        }
        finally { _hazir.Set(); }

        if (_pencere == default) return;

        // Runs until GetMessageW returns 0 for the quit message posted on WM_CLOSE, or -1 on
        // error.
        while (GetMessageW(out var msg, nint.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
    }

    /// <summary>
    /// Runs on the window thread; callback exceptions are caught so they do not escape into the
    /// native caller.
    /// </summary>
    private nint Isle(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WmQueryEndSession:
                try { _oturumBitiyor(); } catch (Exception) { }
                // Returning 1 lets the session end; the stop request has already been made.
                return 1;
            case WmEndSession:
                // A nonzero wParam means the session is really ending; zero means the end was
                // cancelled, so no request is made.
                if (wParam != default)
                {
                    try { _oturumBitiyor(); } catch (Exception) { }
                }
                return 0;
            // Dispose posts WM_CLOSE; destroying the window and posting quit ends the loop in
            // Calis.
            case WmClose:
                DestroyWindow(hwnd);
                PostQuitMessage(0);
                return 0;
        }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // Posting hands the close to the window thread that owns the window; the join then waits
        // up to 1 s for the loop to finish.
        if (_pencere != default) PostMessageW(_pencere, WmClose, default, default);
        _thread.Join(1000);
        _hazir.Dispose();
    }

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Field order mirrors the native MSG structure so GetMessageW can fill it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClass
    {
        public uint Style;
        public nint WndProc;
        public int ClsExtra, WndExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName;
        public string ClassName;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassW(ref WndClass c);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(
        uint exStyle, string className, string? title, uint style,
        int x, int y, int w, int h,
        nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessageW(out Msg m, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref Msg m);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessageW(ref Msg m);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern void PostQuitMessage(int code);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);
}
