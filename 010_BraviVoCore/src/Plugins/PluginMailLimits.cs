/*
 * Caps each plugin's outgoing mail at 60 in the last hour and 200 in the last day. It keeps that
 * plugin's send times, in Unix milliseconds, in a JSON file under folder. TryTake loads the times,
 * checks the allowance, appends one entry per message and rewrites the file through
 * FileMailAccountStore.WriteAtomic. Remaining only reads.
 */
using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>Eklenti basina saatlik ve gunluk e-posta tavani; gonderim zamanlari eklenti
/// kimligiyle adlanan sayac dosyasinda tutulur.</summary>
public sealed class PluginMailLimits
{
    public const int PerHour = 60;
    public const int PerDay = 200;
    const string Suffix = "-eposta-sayac.json";
    /// <summary>
    /// Static, so all instances in the process share one lock.
    /// </summary>
    static readonly object Gate = new();
    string folder;

    public PluginMailLimits(string folder) { this.folder = folder; }

    public string PathFor(string pluginId)
    {
        // Load calls this inside its try but does not catch ArgumentException, so an invalid id
        // throws out of Remaining and TryTake.
        if (!PluginManifestValidator.IsPluginId(pluginId))
            throw new ArgumentException("EKLENTI_KIMLIK", nameof(pluginId));
        return System.IO.Path.Combine(folder, pluginId + Suffix);
    }

    public int Remaining(string pluginId, DateTimeOffset now)
    { lock (Gate) return Remaining(Load(pluginId, now), now); }

    public bool TryTake(string pluginId, int count, DateTimeOffset now)
    { lock (Gate)
        {
            var times = Load(pluginId, now);
            // Nothing is recorded when the request exceeds the allowance; a count of 0 always
            // passes and still rewrites the file.
            if (Remaining(times, now) < count) return false;
            var ms = now.ToUnixTimeMilliseconds();
            for (int i = 0; i < count; i++) times.Add(ms);
            Directory.CreateDirectory(folder);
            // The list came from Load, so entries older than a day are dropped on every write.
            // Write errors propagate to the caller.
            FileMailAccountStore.WriteAtomic(PathFor(pluginId), JsonSerializer.SerializeToUtf8Bytes(
                new { v = 1, t = times }));
            return true;
    } }

    static int Remaining(List<long> times, DateTimeOffset now)
    {
        var hour = now.AddHours(-1).ToUnixTimeMilliseconds();
        // Since times holds only the last day, Count is the daily total. For example, 50 sends in
        // the hour and 180 in the day give min(10, 20) = 10.
        return Math.Max(0, Math.Min(PerHour - times.Count(t => t > hour), PerDay - times.Count));
    }

    List<long> Load(string pluginId, DateTimeOffset now)
    {
        var day = now.AddDays(-1).ToUnixTimeMilliseconds();
        try
        {
            var file = PathFor(pluginId);
            // A missing, malformed or unreadable file counts as no sends.
            if (!File.Exists(file)) return new List<long>();
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(file));
            if (!doc.RootElement.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.Array)
                return new List<long>();
            // Keeps only integer entries newer than 24 hours, and at most the first 210 of them.
            return t.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out _))
                .Select(e => e.GetInt64()).Where(x => x > day).Take(210).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        { return new List<long>(); }
    }
}
