using System.Runtime.InteropServices;
using BraviVo.Core;

namespace BraviVo.Desktop.Services;

/// <summary>The smart-card service (winscard.dll): readers, card presence and the answer-to-reset.</summary>
internal static class Winscard
{
    public const int Ok = 0;
    public const int Cancelled = unchecked((int)0x80100002);
    public const int Timeout = unchecked((int)0x8010000A);
    public const int NoService = unchecked((int)0x8010001D);
    public const int NoReaders = unchecked((int)0x8010002E);
    public const uint StateChanged = 0x2, StatePresent = 0x20;
    public const string PnpNotification = @"\\?PnP?\Notification";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ReaderState
    {
        public string Reader;
        public nint UserData;
        public uint CurrentState;
        public uint EventState;
        public uint AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] Atr;
    }

    [DllImport("winscard.dll")]
    public static extern int SCardEstablishContext(uint scope, nint reserved1, nint reserved2, out nint context);

    [DllImport("winscard.dll")]
    public static extern int SCardReleaseContext(nint context);

    [DllImport("winscard.dll")]
    public static extern int SCardCancel(nint context);

    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    public static extern int SCardListReaders(nint context, string? groups, char[]? readers, ref int length);

    [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
    public static extern int SCardGetStatusChange(nint context, uint timeout, [In, Out] ReaderState[] states, int count);

    /// <summary>The reader names, empty when there is none; null with the error otherwise.</summary>
    public static string[]? Readers(nint context, out int error)
    {
        var length = 0;
        error = SCardListReaders(context, null, null, ref length);
        if (error == NoReaders) return [];
        if (error != Ok) return null;
        var buffer = new char[length];
        error = SCardListReaders(context, null, buffer, ref length);
        if (error == NoReaders) return [];
        return error == Ok ? new string(buffer, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries) : null;
    }

    public static ReaderState State(string reader, uint current = 0) =>
        new() { Reader = reader, CurrentState = current, Atr = new byte[36] };
}

/// <summary>Counts readers and cards once, read-only; reader names never leave this class.</summary>
internal static class PcscPresenceProbe
{
    public static PcscSnapshot Scan(IReadOnlyList<CardFamilyAtrs>? families)
    {
        if (Winscard.SCardEstablishContext(2, 0, 0, out var context) is var opened and not Winscard.Ok)
            return new PcscSnapshot(CheckState.Unknown, [], opened == Winscard.NoService ? "PCSC_NO_SERVICE" : "PCSC_UNAVAILABLE");
        try
        {
            if (Winscard.Readers(context, out _) is not { } readers) return new PcscSnapshot(CheckState.Unknown, [], "PCSC_UNAVAILABLE");
            if (readers.Length == 0) return new PcscSnapshot(CheckState.OK, [], "NO_READER");
            var states = readers.Select(r => Winscard.State(r)).ToArray();
            if (Winscard.SCardGetStatusChange(context, 0, states, states.Length) is not (Winscard.Ok or Winscard.Timeout))
                return new PcscSnapshot(CheckState.Unknown, [], "PCSC_UNAVAILABLE");
            var observed = states.Select((s, i) =>
            {
                var present = (s.EventState & Winscard.StatePresent) != 0;
                return new ReaderObservation("reader-" + (i + 1), present ? CheckState.OK : CheckState.NotApplicable,
                    present && families is not null ? CardAtrMatcher.Family(s.Atr.AsSpan(0, (int)Math.Min(s.AtrLength, 36)), families) : null);
            }).ToArray();
            return new PcscSnapshot(CheckState.OK, observed, "READERS_PRESENT");
        }
        finally
        {
            Winscard.SCardReleaseContext(context);
        }
    }
}

/// <summary>
/// Raises <see cref="Changed"/> when a reader or card comes or goes. One background thread waits
/// in the smart-card service; Dispose cancels the wait.
/// </summary>
internal sealed class PcscChangeMonitor : IDisposable
{
    private readonly Thread _thread;
    private nint _context;
    private volatile bool _stopped;

    private PcscChangeMonitor() => _thread = new Thread(Watch) { IsBackground = true, Name = "pcsc-izleme" };

    public event EventHandler? Changed;

    public static PcscChangeMonitor CreateNative() => new();

    public void Start() => _thread.Start();

    private void Watch()
    {
        while (!_stopped)
        {
            // The service starts with the first reader on Windows; until then it is looked for again.
            if (Winscard.SCardEstablishContext(2, 0, 0, out var context) != Winscard.Ok)
            {
                Thread.Sleep(2000);
                continue;
            }
            _context = context;
            try
            {
                var states = Watched(context);
                while (!_stopped)
                {
                    var result = Winscard.SCardGetStatusChange(context, uint.MaxValue, states, states.Length);
                    if (result == Winscard.Timeout) continue;
                    if (result != Winscard.Ok) break;
                    var readersChanged = (states[^1].EventState & Winscard.StateChanged) != 0;
                    if (states.Any(s => (s.EventState & Winscard.StateChanged) != 0))
                        Changed?.Invoke(this, EventArgs.Empty);
                    states = readersChanged
                        ? Watched(context)
                        : states.Select(s => s with { CurrentState = s.EventState & ~Winscard.StateChanged }).ToArray();
                }
            }
            finally
            {
                _context = 0;
                Winscard.SCardReleaseContext(context);
            }
            if (!_stopped) Thread.Sleep(1000);
        }
    }

    /// <summary>The readers as they are now, plus the plug-and-play entry that reports new readers.</summary>
    private static Winscard.ReaderState[] Watched(nint context)
    {
        var readers = Winscard.Readers(context, out _) ?? [];
        var states = readers.Select(r => Winscard.State(r)).Append(Winscard.State(Winscard.PnpNotification, (uint)readers.Length << 16)).ToArray();
        // The first call only learns the current state, so a card already present is no change.
        Winscard.SCardGetStatusChange(context, 0, states, states.Length);
        return states.Select(s => s with { CurrentState = s.EventState & ~Winscard.StateChanged }).ToArray();
    }

    public void Dispose()
    {
        _stopped = true;
        if (_context != 0) Winscard.SCardCancel(_context);
    }
}
