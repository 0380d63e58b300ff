namespace BraviVo.Core.Plugins;

public sealed partial class FileOutCapability
{
    /// <summary>
    /// Until the declared total has arrived the plugin gets the token and the next offset. The
    /// last chunk ends the export: the entry is dropped and the buffered bytes are written to the
    /// path the user picked.
    /// </summary>
    private CapabilityOutcome Continue(string pluginId, Pending pending)
    {
        lock (_gate)
        {
            if (pending.Data.Length < pending.Total)
                return CapabilityOutcome.Done(new { dosya_jeton = pending.Token, ofset = pending.Data.Length });
            if (_pending.TryGetValue(pluginId, out var current) && current == pending) _pending.Remove(pluginId);
        }
        try
        {
            using var file = new FileStream(pending.Path, FileMode.Create, FileAccess.Write, FileShare.None);
            pending.Data.WriteTo(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return CapabilityOutcome.Fail("YETENEK_DOSYA_YAZILAMADI");
        }
        finally
        {
            pending.Data.Dispose();
        }
        return CapabilityOutcome.Done(new { bytes = pending.Total });
    }
}
