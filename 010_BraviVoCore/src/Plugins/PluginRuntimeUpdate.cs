namespace BraviVo.Core.Plugins;

/// <summary>
/// Çalışma zamanı bileşenini değiştiren kurulum/güncelleme yolunun sırası:
/// önce ilgili eklentilerin süreçleri kapanır, sonra değişiklik uygulanır.
/// Süreç açıkken çalıştırıcı dosyaları üzerine yazılmasın.
/// </summary>
public static class PluginRuntimeUpdate
{
    /// <summary>
    /// Eklenti Python çalışma zamanı gerektiriyor mu.
    /// </summary>
    public static bool Python(PluginManifest manifest) =>
        PluginRequirements.For(manifest).NeedsPython;

    /// <summary>
    /// Önce kapatma, sonra uygulama. Döndürdüğü <b>Closed</b> listesi
    /// durdurmadan ÖNCE alınır. Uygulama bir istisna fırlatırsa süreçler
    /// kapatılmış olarak kalır: burada yeniden başlatılmazlar.
    /// </summary>
    public static async Task<(T Value, IReadOnlyList<string> Closed)>
        ApplyWithStoppedAsync<T>(
            PluginSupervisor supervisor,
            Func<PluginManifest, bool> uses,
            Func<Task<T>> apply)
    {
        // Taken before stopping, since afterwards nothing matching would still be running; the
        // caller can use it to restart these plugins.
        var closed = supervisor.RunningWhere(uses);

        // Stopping finishes before apply starts so runtime files are not replaced while in use.
        await supervisor.StopWhereAsync(uses).ConfigureAwait(false);
        var value = await apply().ConfigureAwait(false);

        return (value, closed);
    }
}
