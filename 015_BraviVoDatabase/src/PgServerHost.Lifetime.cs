namespace BraviVo.Database;

public sealed partial class PgServerHost
{
    /// <summary>
    /// Boşta kalma zamanlayıcısının işi: kilit altında kiralama yoksa sunucu durdurulur. Dönen görev
    /// beklenmediği için hatalar burada yutulur.
    /// </summary>
    private async Task IdleStopAsync()
    {
        try
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // AcquireAsync counts its lease before it waits for the gate, so a lease taken since
                // the timer fired is seen here and the server stays up.
                lock (_leaseLock)
                {
                    if (_leases > 0 || _disposed) return;
                    _idleTimer?.Dispose();
                    _idleTimer = null;
                }
                await StopLocked(CancellationToken.None).ConfigureAwait(false);
            }
            finally { _gate.Release(); }
        }
        catch (Exception)
        {
            // The next lease starts the server again whatever state this left.
        }
    }

    /// <summary>
    /// Bu ana bilgisayarın başlattığı sunucu pg_ctl ile durdurulur (işi kapatmak onu ani keserdi);
    /// sonra tutamaklar ve örnek kilidi bırakılır.
    /// </summary>
    public void Dispose()
    {
        lock (_leaseLock)
        {
            if (_disposed) return;
            _disposed = true;
            _idleTimer?.Dispose();
            _idleTimer = null;
        }
        _gate.Wait();
        try
        {
            if (_process is not null) StopLocked(CancellationToken.None).GetAwaiter().GetResult();
            _process?.Dispose();
            _process = null;
            _job?.Dispose();
            _job = null;
            ReleaseInstanceLock();
        }
        finally { _gate.Release(); }
    }
}
