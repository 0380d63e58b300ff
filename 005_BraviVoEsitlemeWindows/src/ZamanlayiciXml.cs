/*
 * Builds the Task Scheduler XML that is registered for a sync task. ZamanliMi and AgYoluVarMi
 * classify the task; Uret validates it and then writes the document with XmlWriter into a
 * StringBuilder, calling TetikYaz for the single trigger. The output holds no varying values, only
 * a fixed description and a fixed date part, so the same inputs always give the same text. Ozetle
 * in the other part of this class reduces both this text and a registered definition for
 * comparison.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace BraviVo.Esitleme.Windows;

/// <summary>Pusula'nın ürettiği Görev Zamanlayıcı görev tanımı. Biçim belgelenmiş Task Scheduler XML'idir.</summary>
public static partial class ZamanlayiciXml
{
    /// <summary>
    /// Task Scheduler namespace; Ozetle looks up every element under it.
    /// </summary>
    public const string Ad = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Date part of every StartBoundary; only the time of day varies.
    /// </summary>
    public const string SabitTarih = "2026-01-01";
    /// <summary>
    /// Ozetle summarizes this as 86400 seconds.
    /// </summary>
    public const string EnUzunSure = "PT24H";
    public const string Aciklama = "Calvavia Pusula Eşitleme zamanlı çalışması. Bu kaydı Pusula yönetir; elle değiştirmeyin, Pusula açılırken onarılır.";

    /// <summary>Görevin Görev Zamanlayıcı'ya kaydedilecek bir zamanlaması var mı?</summary>
    public static bool ZamanliMi(EsitlemeGorevi gorev) =>
        gorev.Zamanlama.Tur is ZamanlamaTuru.Gunluk or ZamanlamaTuru.SecilenGunler or ZamanlamaTuru.SaatteBir;

    /// <summary>Kaynağı ya da hedefi ağ yolu olan klasör çifti var mı?</summary>
    public static bool AgYoluVarMi(EsitlemeGorevi gorev) => gorev.Ciftler.Any(c =>
        c.Kaynak.StartsWith("\\\\", StringComparison.Ordinal) || c.Hedef.StartsWith("\\\\", StringComparison.Ordinal));

    /// <summary>Görevin zamanlamasından Görev Zamanlayıcı XML'ini üretir; zamanlama, işçi komutu ve
    /// kullanıcı SID'i önce doğrulanır.</summary>
    public static string Uret(EsitlemeGorevi gorev, IscideKomut isci, string kurulumKlasoru, string kullaniciSid,
        ZamanlayiciSecenekleri? secenekler = null, bool etkin = true)
    {
        // By default PildeCalis is false, so runs neither start nor continue on battery.
        secenekler ??= new ZamanlayiciSecenekleri(false);

        // All checks run before any writing, so a failure never leaves partial XML.
        if (!ZamanliMi(gorev))
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_ZAMANLAMA_YOK");
        }

        if (!gorev.Zamanlama.Gecerli)
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_ZAMANLAMA_GECERSIZ");
        }

        isci.Dogrula(kurulumKlasoru);
        if (!ZamanlayiciIsimleri.SidGecerli(kullaniciSid))
        {
            throw new ZamanlayiciHatasi("ESIT_ZAMAN_KULLANICI");
        }

        var sb = new StringBuilder();
        var ayar = new XmlWriterSettings
        {
            Indent = true,
            OmitXmlDeclaration = false,
            CheckCharacters = true,
            NewLineHandling = NewLineHandling.Replace,
        };

        // The declaration names the writer's Encoding, which Yazici fixes as UTF-16 to match the
        // in-memory string.
        using (var w = XmlWriter.Create(new Yazici(sb), ayar))
        {
            w.WriteStartDocument();
            // Children written without a namespace argument take this in-scope default namespace,
            // so Ozetle finds them under Ad.
            w.WriteStartElement("Task", Ad);
            w.WriteAttributeString("version", "1.4");

            // Tarih, gün, ay, yıl ya da başka bir değer bu dosyaya yazılmaz; aksi halde kurulan görevle Pusula'daki tanım sürekli ayrışır.
            w.WriteStartElement("RegistrationInfo");
            w.WriteElementString("Description", Aciklama);
            w.WriteEndElement();

            w.WriteStartElement("Triggers");
            TetikYaz(w, gorev.Zamanlama);
            w.WriteEndElement();

            // Çalıştıran kullanıcının SID'i görev verisinin içinde yazar; sabit desen değil.
            w.WriteStartElement("Principals");
            w.WriteStartElement("Principal");
            // The id matches the Context attribute on Actions, which ties the action to this
            // principal.
            w.WriteAttributeString("id", "Author");
            w.WriteElementString("UserId", kullaniciSid);
            w.WriteElementString("LogonType", "InteractiveToken");
            w.WriteElementString("RunLevel", "LeastPrivilege");
            w.WriteEndElement();
            w.WriteEndElement();

            // Pil ayarları seçeneklere, ağ koşulu klasör çiftlerinde ağ yolu olup olmadığına bağlıdır.
            w.WriteStartElement("Settings");
            w.WriteElementString("MultipleInstancesPolicy", "IgnoreNew");
            // Both battery elements are the inverse of PildeCalis: true options write false for
            // each.
            w.WriteElementString("DisallowStartIfOnBatteries", Bool(!secenekler.PildeCalis));
            w.WriteElementString("StopIfGoingOnBatteries", Bool(!secenekler.PildeCalis));
            w.WriteElementString("AllowHardTerminate", "true");
            // Written as true, unlike Ozetle's default of false for a missing element.
            w.WriteElementString("StartWhenAvailable", "true");
            // True only when some pair's source or target starts with two backslashes.
            w.WriteElementString("RunOnlyIfNetworkAvailable", Bool(AgYoluVarMi(gorev)));

            w.WriteStartElement("IdleSettings");
            w.WriteElementString("StopOnIdleEnd", "false");
            w.WriteElementString("RestartOnIdle", "false");
            w.WriteEndElement();

            w.WriteElementString("AllowStartOnDemand", "true");
            // A task can be registered disabled; Ozetle's enabled line then reads false.
            w.WriteElementString("Enabled", Bool(etkin));
            w.WriteElementString("Hidden", "false");
            w.WriteElementString("RunOnlyIfIdle", "false");
            w.WriteElementString("WakeToRun", "false");

            // Çalışma süresine 24 saatlik üst sınır konur.
            w.WriteElementString("ExecutionTimeLimit", EnUzunSure);
            // AllowHardTerminate, AllowStartOnDemand, Hidden, RestartOnIdle and Priority are not
            // part of Ozetle's summary, so changes to them are not detected there.
            w.WriteElementString("Priority", "7");
            w.WriteEndElement();

            w.WriteStartElement("Actions");
            w.WriteAttributeString("Context", "Author");
            w.WriteStartElement("Exec");
            w.WriteElementString("Command", isci.ExeYolu);
            w.WriteElementString("Arguments", isci.Argumanlar(gorev.Id));
            // The working directory is the worker's own folder, as SurecBaslatici also does.
            w.WriteElementString("WorkingDirectory", Path.GetDirectoryName(isci.ExeYolu));
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteEndElement();
            w.WriteEndDocument();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Emits lowercase literals, the form Task Scheduler booleans use and Ozetle compares.
    /// </summary>
    private static string Bool(bool b) => b ? "true" : "false";

    private sealed class Yazici : StringWriter
    {
        public Yazici(StringBuilder sb) : base(sb, CultureInfo.InvariantCulture) { }
        public override Encoding Encoding => Encoding.Unicode;
    }

    /// <summary>
    /// A missing Saat is written as midnight; 07:30 gives the fixed date followed by T07:30:00,
    /// with no offset, so the time is read as local wall-clock time.
    /// </summary>
    private static void TetikYaz(XmlWriter w, Zamanlama z)
    {
        // StartBoundary ofsetsiz yerel saattir; tarih sabittir.
        string duvarSaati = (z.Saat ?? TimeOnly.MinValue).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        string sinir = $"{SabitTarih}T{duvarSaati}";

        switch (z.Tur)
        {
            case ZamanlamaTuru.Gunluk:
                w.WriteStartElement("CalendarTrigger");
                w.WriteElementString("StartBoundary", sinir);
                w.WriteElementString("Enabled", "true");
                w.WriteStartElement("ScheduleByDay");
                w.WriteElementString("DaysInterval", "1");
                w.WriteEndElement();
                w.WriteEndElement();
                break;

            // The sort key maps Monday 1 to 0, Saturday 6 to 5 and Sunday 0 to 6.
            case ZamanlamaTuru.SecilenGunler:
                w.WriteStartElement("CalendarTrigger");
                w.WriteElementString("StartBoundary", sinir);
                w.WriteElementString("Enabled", "true");
                w.WriteStartElement("ScheduleByWeek");
                w.WriteStartElement("DaysOfWeek");
                // Günler pazartesiden başlayarak sıralanır.
                foreach (DayOfWeek gun in z.Gunler.OrderBy(g => ((int)g + 6) % 7))
                {
                    w.WriteElementString(gun.ToString(), "");
                }
                w.WriteEndElement();
                w.WriteElementString("WeeksInterval", "1");
                w.WriteEndElement();
                w.WriteEndElement();
                break;

            // SaatAraligi 3 gives PT3H. Repetition precedes StartBoundary as the schema's trigger
            // sequence requires, and no Duration is written.
            case ZamanlamaTuru.SaatteBir:
                w.WriteStartElement("TimeTrigger");
                w.WriteStartElement("Repetition");
                w.WriteElementString("Interval", $"PT{z.SaatAraligi!.Value.ToString(CultureInfo.InvariantCulture)}H");
                w.WriteEndElement();
                w.WriteElementString("StartBoundary", sinir);
                w.WriteElementString("Enabled", "true");
                w.WriteEndElement();
                break;

            // Uret has already rejected other kinds through ZamanliMi.
            default:
                throw new ZamanlayiciHatasi("ESIT_ZAMAN_ZAMANLAMA_YOK");
        }
    }
}
