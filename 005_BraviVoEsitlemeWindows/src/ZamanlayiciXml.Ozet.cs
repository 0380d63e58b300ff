/*
 * Reduces a Task Scheduler XML definition to a newline-joined text summary, so that two
 * definitions can be compared regardless of whitespace, letter case, element order or omitted
 * elements. Ozetle reads principals, settings, actions and triggers; TetikOzeti turns each trigger
 * into one pipe-joined line; Sure, Normal and Yol normalize durations, text and paths. Actions and
 * trigger lines are sorted ordinally, so their order in the file has no effect. Malformed XML, or
 * a root that is not Task in namespace Ad, throws XmlException.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace BraviVo.Esitleme.Windows;

public static partial class ZamanlayiciXml
{
    /// <summary>Görev tanımının karşılaştırmada kullanılan özetini satır satır üretir. Eksik öğeler
    /// Görev Zamanlayıcı'nın varsayılanıyla özetlenir.</summary>
    public static string Ozetle(string xml)
    {
        var doc = XDocument.Parse(xml, LoadOptions.None);
        XNamespace ns = Ad;

        XElement? kok = doc.Root ?? throw new XmlException("not a task definition");
        // A Task element without the Ad namespace is rejected as well.
        if (kok.Name != ns + "Task")
        {
            throw new XmlException("not a task definition");
        }

        XElement? ayarlar = kok.Element(ns + "Settings");
        // When Settings or the element is absent, the default is used and then normalized like a
        // real value.
        string degerAl(string ad, string varsayilan) =>
            Normal(ayarlar?.Element(ns + ad)?.Value ?? varsayilan);
        string idleAl(string ad, string varsayilan) =>
            Normal(ayarlar?.Element(ns + "IdleSettings")?.Element(ns + ad)?.Value ?? varsayilan);

        // Only the first principal's logon type and run level are summarized; the count records
        // any extra principals.
        List<XElement> sorumlular = kok.Element(ns + "Principals")?.Elements(ns + "Principal").ToList() ?? [];

        // Missing values take defaults: for example, an absent ExecutionTimeLimit becomes PT72H,
        // which summarizes as 259200, while the PT24H written by Uret gives 86400.
        var ozet = new List<string>
        {
            $"principals={sorumlular.Count}",
            "logon=" + Normal(sorumlular.FirstOrDefault()?.Element(ns + "LogonType")?.Value ?? "InteractiveToken"),
            "runlevel=" + Normal(sorumlular.FirstOrDefault()?.Element(ns + "RunLevel")?.Value ?? "LeastPrivilege"),
            "instances=" + degerAl("MultipleInstancesPolicy", "IgnoreNew"), // desen: IgnoreNew
            "disallowBattery=" + degerAl("DisallowStartIfOnBatteries", "true"),
            "stopBattery=" + degerAl("StopIfGoingOnBatteries", "true"),
            "startWhenAvailable=" + degerAl("StartWhenAvailable", "false"),
            "network=" + degerAl("RunOnlyIfNetworkAvailable", "false"),
            "enabled=" + degerAl("Enabled", "true"),
            "runOnlyIfIdle=" + degerAl("RunOnlyIfIdle", "false"),
            "wake=" + degerAl("WakeToRun", "false"),
            // Süre, yazım biçiminden bağımsız kıyaslansın diye saniyeye çevrilir.
            "limit=" + Sure(degerAl("ExecutionTimeLimit", "PT72H")), // desen: 24 h
            "idleStop=" + idleAl("StopOnIdleEnd", "true"), // desen: false
        };

        // Every child of Actions counts, whatever its kind.
        List<XElement> eylemler = kok.Element(ns + "Actions")?.Elements().ToList() ?? [];
        ozet.Add("actions=" + eylemler.Count);

        // Exec dışındaki eylemler yalnız adlarıyla özetlenir.
        foreach (XElement e in eylemler.OrderBy(e => e.Name.LocalName, StringComparer.Ordinal))
        {
            // OrderBy is stable, so several Exec entries keep their document order relative to one
            // another.
            if (e.Name != ns + "Exec")
            {
                ozet.Add("action=" + e.Name.LocalName);
                continue;
            }
            // Yol makes a quoted "C:\X\a.exe" and an unquoted c:\x\a.exe summarize identically.
            ozet.Add("exec.command=" + Yol(e.Element(ns + "Command")?.Value));
            ozet.Add("exec.args=" + Normal(e.Element(ns + "Arguments")?.Value ?? ""));
            ozet.Add("exec.dir=" + Yol(e.Element(ns + "WorkingDirectory")?.Value));
        }

        List<XElement> tetikler = kok.Element(ns + "Triggers")?.Elements().ToList() ?? [];
        ozet.Add("triggers=" + tetikler.Count);
        // Each trigger line is built first, then the lines are sorted as whole strings.
        ozet.AddRange(tetikler.Select(t => TetikOzeti(t, ns)).OrderBy(s => s, StringComparer.Ordinal));

        return string.Join('\n', ozet);
    }

    /// <summary>Tek bir tetiğin özet satırı.</summary>
    private static string TetikOzeti(XElement t, XNamespace ns)
    {
        // Enabled defaults to true; a missing Repetition leaves every= and for= empty.
        var kalem = new List<string>
        {
            "trigger=" + t.Name.LocalName,
            "start=" + Normal(t.Element(ns + "StartBoundary")?.Value ?? ""),
            "on=" + Normal(t.Element(ns + "Enabled")?.Value ?? "true"),
            "end=" + Normal(t.Element(ns + "EndBoundary")?.Value ?? ""),
            "every=" + Sure(Normal(t.Element(ns + "Repetition")?.Element(ns + "Interval")?.Value ?? "")),
            "for=" + Sure(Normal(t.Element(ns + "Repetition")?.Element(ns + "Duration")?.Value ?? "")),
        };

        if (t.Element(ns + "ScheduleByDay") is { } gunlukler)
        {
            kalem.Add("day=" + Normal(gunlukler.Element(ns + "DaysInterval")?.Value ?? "1"));
        }
        if (t.Element(ns + "ScheduleByWeek") is { } haftaliklar)
        {
            kalem.Add("week=" + Normal(haftaliklar.Element(ns + "WeeksInterval")?.Value ?? "1"));
            // Day names are sorted alphabetically rather than in weekday order, so writing order
            // does not matter.
            kalem.Add("days=" + string.Join(',', (haftaliklar.Element(ns + "DaysOfWeek")?.Elements()
                .Select(x => x.Name.LocalName) ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.Ordinal)));
        }
        // Monthly schedules are recorded only by their presence, without details.
        if (t.Element(ns + "ScheduleByMonth") != null)
        {
            kalem.Add("month");
        }

        return string.Join('|', kalem);
    }

    /// <summary>ISO 8601 süreyi saniyeye çevirir; ayrıştırılamazsa dizgeyi olduğu gibi döndürür.</summary>
    private static string Sure(string s)
    {
        // Empty input stays empty, so a missing interval is not turned into zero.
        if (s.Length == 0)
        {
            return s;
        }
        try
        {
            // Normal has already lowercased the value, and XmlConvert needs uppercase designators:
            // "pt24h" becomes "PT24H", giving 86400.
            return XmlConvert.ToTimeSpan(s.ToUpperInvariant()).TotalSeconds.ToString(CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            // An unparseable duration stays as text, so it still compares by spelling.
            return s;
        }
    }

    /// Kırpar ve küçük harfe çevirir.
    private static string Normal(string s) =>
        s.Trim().ToLowerInvariant();

    /// Yolu tırnaklardan ve sondaki ters bölülerden arındırıp küçük harfe çevirir.
    private static string Yol(string? s)
    {
        string y = (s ?? "").Trim();
        // Only a single pair of quotes is stripped, and only when they are at both ends; every
        // trailing backslash is trimmed, so C:\App\ becomes c:\app.
        if (y.Length >= 2 && y[0] == '"' && y[^1] == '"')
        {
            y = y[1..^1];
        }
        return y.TrimEnd('\\').ToLowerInvariant();
    }
}
