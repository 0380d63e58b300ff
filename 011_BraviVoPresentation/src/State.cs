/*
 * Builds a PortalAssessment for a portal profile: an overall state, a decision code and display
 * rows of checks. The data comes either from a measured inventory snapshot or from a chosen demo
 * scenario. MeasuredAssessor hands the real work to PortalEvaluator and converts its readiness and
 * check states through StatusMapper. DemoAssessor makes up certificate and helper evidence on a
 * fixed clock, picks state and code by scenario rules, and builds its own fixed rows.
 * BehaviourTexts holds constant interface strings, including the demo strip and the list of
 * outgoing data.
 */
using BraviVo.Core;

namespace BraviVo.Presentation;

public sealed record CheckRow(string Title, string Detail, StatusInfo Status);

/// <summary>
/// The status reflects which report produced the decision, not the snapshot's
/// IsDemo field.
/// </summary>
public sealed record PortalAssessment(
    string ProfileId,
    PortalState State,
    string Code,
    IReadOnlyList<CheckRow> Checks,
    bool IsDemo)
{
    /// <summary>
    /// Recomputed on every read from State and IsDemo, so the IsDemo: true that DemoAssessor sets
    /// flows straight into the displayed status.
    /// </summary>
    public StatusInfo Status => StatusMapper.ForPortal(State, IsDemo);

    public string Message => Texts.DecisionMessage(Code);
    public bool IsReady => State == PortalState.Ready;
}

public static class MeasuredAssessor
{
    public static PortalAssessment Assess(
        PortalProfile profile,
        InventorySnapshot? snapshot,
        DateTimeOffset? now = null,
        string? selectedSessionId = null,
        IReadOnlyDictionary<string,string>? latestVersions = null)
    {
        if (snapshot is null)
        {
            // The placeholder evaluation is used only for its list of check ids. Its state and
            // code are discarded, and each row gets the fixed not-yet-checked detail and the
            // NotChecked status.
            var pr = PortalEvaluator.Evaluate(profile, Placeholder);
            return new PortalAssessment(profile.Id, PortalState.NotChecked, "NOT_CHECKED",
                pr.Checks.Select(c => new CheckRow(Texts.CheckTitle(c.Id), "Henüz kontrol yapılmadı.",
                    StatusMapper.NotChecked)).ToArray(), IsDemo: false);
        }
        // The clock, the selected session and the latest-version map are passed through unchanged,
        // so any defaulting of a null value is left to PortalEvaluator.
        var eval = PortalEvaluator.Evaluate(profile, snapshot, now, selectedSessionId, latestVersions);
        return new PortalAssessment(
            profile.Id,
            StatusMapper.FromReadiness(eval.State),
            eval.Code,
            eval.Checks.Select(c => new CheckRow(Texts.CheckTitle(c.Id), Texts.CheckDetail(c),
                StatusMapper.ForCheck(c.State, c.DependsOnPrevious))).ToArray(),
            IsDemo: false);
    }

    /// <summary>
    /// Minimal snapshot used when nothing has been scanned. It has the minimum timestamp, empty
    /// text fields, no installed components, and a PC/SC part in the Unknown state with no readers
    /// and the code NOT_SCANNED.
    /// </summary>
    private static readonly InventorySnapshot Placeholder = new(DateTimeOffset.MinValue, "", "",
        Array.Empty<InstalledComponent>(), new PcscSnapshot(CheckState.Unknown,
        Array.Empty<ReaderObservation>(), "NOT_SCANNED"), Array.Empty<string>());
}

public sealed record DemoScenarioOption(DemoScenario Scenario, string Label);

/// <summary>Demo state is deliberately separate from Snapshot.IsDemo.</summary>
public static class DemoAssessor
{
    /// <summary>
    /// A fixed instant that anchors every demo timestamp, so demo results never depend on the real
    /// clock.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 9, 26, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Entries appear in the order listed. Each one pairs a scenario with its display label.
    /// </summary>
    public static readonly IReadOnlyList<DemoScenarioOption> Options =
    [
        new(DemoScenario.Shared, "Ortak sürücü sorunu"),
        new(DemoScenario.Ready, "Uygun kişisel e-imza"),
        new(DemoScenario.Seal, "Yalnız mali mühür"),
        new(DemoScenario.None, "Kart takılı değil"),
        new(DemoScenario.Expired, "Sertifika süresi dolmuş"),
        new(DemoScenario.Unknown, "Kart türü belirsiz"),
        new(DemoScenario.Multiple, "İki kişisel e-imza"),
        new(DemoScenario.Offline, "İptal kontrolü yapılamadı")
    ];

    /// <summary>
    /// None returns an empty list. Every other scenario starts from one personal card with both
    /// trust states OK and times offset from Now, then changes at most one field. For example,
    /// Expired moves NotAfter to one millisecond before Now, and Offline makes Revocation
    /// Indeterminate.
    /// </summary>
    public static IReadOnlyList<CertificateEvidence> Cards(DemoScenario scenario)
    {
        if (scenario == DemoScenario.None)
            return Array.Empty<CertificateEvidence>();
        var valid = new CertificateEvidence("device-1", CertificateKind.Personal,
            true, Now.AddDays(-1), Now.AddDays(90), TrustState.OK, TrustState.OK, true,
            Now, Now.AddMinutes(5));
        var first = scenario switch
        {
            DemoScenario.Seal => valid with { Kind = CertificateKind.FinancialSeal },
            DemoScenario.Unknown => valid with { Kind = CertificateKind.Unknown },
            DemoScenario.Expired => valid with { NotAfter = Now.AddMilliseconds(-1) },
            DemoScenario.Offline => valid with { Revocation = TrustState.Indeterminate },
            _ => valid
        };
        // Multiple yields two cards that differ only in SessionId, which is why an explicit
        // selection can matter for that scenario.
        return scenario == DemoScenario.Multiple
            ? [first, first with { SessionId = "device-2" }]
            : [first];
    }

    /// <summary>
    /// The first matching rule wins. An id-card requirement is checked before the signature flow,
    /// so such profiles never reach the card rules below. Profiles with neither an id-card
    /// requirement nor a signature flow are always ready.
    /// </summary>
    public static (PortalState State, string Code) Readiness(
        PortalProfile p, DemoScenario scenario, bool repaired, string? selection)
    {
        if (p.Requires.Contains("id-card"))
            return scenario == DemoScenario.None
                ? (PortalState.Blocked, "ID_CARD_NOT_PRESENT")
                : (PortalState.Ready, "LOCAL_ONLY_DEMO");
        if (!p.SignatureFlow) return (PortalState.Ready, "LOCAL_ONLY_DEMO");
        // Middleware counts as broken only for Shared before repair. The same condition makes the
        // middleware row Blocked in Checks.
        bool mw = scenario == DemoScenario.Shared && !repaired;
        if (p.Id == "public-edevlet")
        {
            var evidence = new[] {
                new CheckEvidence("edevlet-helper", CheckState.OK, Now, Now.AddMinutes(5), "demo", "DEMO"),
                new CheckEvidence("middleware", mw ? CheckState.Blocked : CheckState.OK, Now, Now.AddMinutes(5), "demo", "DEMO")
            };
            // Cards is called again here rather than reused. The e-Devlet decision comes entirely
            // from EdevletPolicy using two synthetic helper and middleware evidence items.
            var ed = EdevletPolicy.Evaluate(Cards(scenario), evidence, Now, selection);
            return (StatusMapper.FromReadiness(ed.State), ed.Code);
        }
        // Only the None scenario produces zero cards.
        if (Cards(scenario).Count == 0) return (PortalState.Blocked, "NO_CARD_EVIDENCE");
        if (scenario == DemoScenario.Unknown) return (PortalState.Unknown, "CARD_TYPE_UNKNOWN");
        if (scenario == DemoScenario.Offline) return (PortalState.Unknown, "CERT_TRUST_UNKNOWN");
        if (scenario == DemoScenario.Expired) return (PortalState.Blocked, "CERT_EXPIRED");
        // If a selection is given, Multiple falls through to Ready.
        if (scenario == DemoScenario.Multiple && selection is null) return (PortalState.Selection, "MULTIPLE_CERTIFICATES");
        // Seal is blocked unless the category equals that exact string. Otherwise it reaches the
        // final line like a personal card.
        if (scenario == DemoScenario.Seal && p.Category != "GİB") return (PortalState.Blocked, "PERSONAL_NES_REQUIRED");
        // Example: for Shared on a non-e-Devlet signature profile, no rule above matches.
        // Unrepaired gives Attention with PREREQUISITE_FAILED, and repaired gives Ready.
        return mw ? (PortalState.Attention, "PREREQUISITE_FAILED") : (PortalState.Ready, "LOCAL_ONLY_DEMO");
    }

    public static PortalAssessment Assess(PortalProfile p, DemoScenario scenario, bool repaired, string? selection)
    {
        var (state, code) = Readiness(p, scenario, repaired, selection);
        // The rows are built separately from Readiness and ignore the selection, so the rows and
        // the overall state are not derived from each other.
        return new PortalAssessment(p.Id, state, code, Checks(p, scenario, repaired), IsDemo: true);
    }

    /// <summary>
    /// Shared, Ready, Expired and Offline all fall to the personal default.
    /// </summary>
    public static string DeviceSummary(DemoScenario scenario) => scenario switch
    {
        DemoScenario.None => "Cihaz yok",
        DemoScenario.Seal => "Mali mühür",
        DemoScenario.Unknown => "Tür belirsiz",
        DemoScenario.Multiple => "2 kişisel e-imza",
        _ => "Kişisel e-imza"
    };

    /// <summary>
    /// Row order is fixed: portal access first, then the signature rows if SignatureFlow, then the
    /// id-card rows if required, and last a helper row chosen by profile id.
    /// </summary>
    private static IReadOnlyList<CheckRow> Checks(PortalProfile p, DemoScenario s, bool repaired)
    {
        bool none = s == DemoScenario.None;
        // The validity state is Unknown for Unknown or Offline, Blocked for Expired, and OK
        // otherwise. With no card, the validity row shows Unknown instead.
        var cert = s == DemoScenario.Unknown || s == DemoScenario.Offline ? CheckState.Unknown :
            s == DemoScenario.Expired ? CheckState.Blocked : CheckState.OK;
        var c = new List<CheckRow> { Row("Portal erişimi", "Seçili akış için örnek erişim kontrolü", CheckState.OK) };
        if (p.SignatureFlow)
        {
            c.Add(Row("Kart varlığı", none ? "Takılı kart bulunmadı" : "Okuyucu ve kart ayrı değerlendirildi", none ? CheckState.Blocked : CheckState.OK));
            // The type row is Unknown without a card or for an unknown type. Seal is Blocked
            // outside the matching category, the same test Readiness uses.
            c.Add(Row("Sertifika türü", none ? "Kart bulunmadığı için tür doğrulanamadı" : s switch
            {
                DemoScenario.Unknown => "Sağlayıcı policy kanıtı eksik",
                DemoScenario.Seal => "Mali mühür",
                _ => "Kişisel nitelikli elektronik sertifika"
            }, none || s == DemoScenario.Unknown ? CheckState.Unknown :
                s == DemoScenario.Seal && p.Category != "GİB" ? CheckState.Blocked : CheckState.OK));
            c.Add(Row("Sertifika geçerliliği", "Süre, güven zinciri ve iptal kontrolü", none ? CheckState.Unknown : cert));
            c.Add(Row("Ortak e-imza altyapısı", "Seçili kart ailesinin gerekli ara yazılımı",
                none || s == DemoScenario.Unknown ? CheckState.Unknown :
                s == DemoScenario.Shared && !repaired ? CheckState.Blocked : CheckState.OK));
        }
        if (p.Requires.Contains("id-card"))
        {
            c.Add(Row("Kart okuyucu", "Örnek okuyucu kontrolü", CheckState.OK));
            c.Add(Row("T.C. Kimlik Kartı", none ? "Takılı kart bulunmadı" : "Okuyucuda kart var; türünü resmî Kimlik Kartı Uygulaması doğrular", none ? CheckState.Blocked : CheckState.OK));
        }
        // The helper row is always OK. Profile ids not listed here get the generic title.
        c.Add(Row(p.Id switch
        {
            "public-edevlet" => "Resmî e-Devlet yardımcı uygulaması",
            "public-edevlet-kimlik" => "e-Devlet Kapısı Kimlik Kartı Uygulaması",
            "public-ekap" => "ArkSigner hazırlığı",
            _ => "İşleme özel bileşenler"
        }, "Örnek doğrulanmış yardımcı program kontrolü", CheckState.OK));
        return c;
    }

    /// <summary>
    /// Demo rows pass false for the dependency flag and an extra true argument to ForCheck, while
    /// measured rows use the two-argument call with each check's own DependsOnPrevious.
    /// </summary>
    private static CheckRow Row(string title, string detail, CheckState state)
        => new(title, detail, StatusMapper.ForCheck(state, false, true));
}

/// <summary>Sabit arayüz metinleri.</summary>
public static class BehaviourTexts
{
    // İlk adımlar kartı
    public const string FirstStepsTitle = "İlk adımlar";
    public const string FirstStepsReady = "Hazırsınız.";
    public const string FirstStepsHide = "Bu kartı gizle";
    public const string FirstStepsDone = "Tamamlandı";

    // Arama boş hâli
    public const string SearchClear = "Aramayı temizle";
    /// <summary>
    /// The record noun is concatenated into the sentence, and a null noun concatenates as nothing.
    /// </summary>
    public static string SearchEmpty(string record) => "Bu aramayla " + record + " bulunamadı.";

    // Süzgeç boş hâli
    public const string FilterClear = "Süzgeçleri temizle";
    public static string FilterEmpty(string record) => "Bu süzgeçlerle " + record + " bulunamadı.";

    // Kaydetmeden çık
    public const string LeaveFormTitle = "Kaydetmeden çıkılsın mı?";
    public const string LeaveFormMessage = "Yazdıklarınız kaybolacak.";
    public const string LeaveFormConfirm = "Kaydetmeden çık";

    // Genel
    public const string Saving = "Kaydediliyor…";
    public const string Irreversible = "Bu işlem geri alınamaz.";

    // Excel / dosya
    public const string ExportExcel = "Excel'e aktar";
    public const string PersonalDataFile = "Bu dosya kişisel veri içerir; paylaşırken dikkat edin.";

    // Klavye kısayolları
    public const string ShortcutsTitle = "Klavye kısayolları";
    public const string ShortcutKeyColumn = "Tuş";
    public const string ShortcutActionColumn = "İş";

    /// <summary>
    /// Each pair is the key text shown in the first column and its action label shown in the
    /// second.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Shortcuts =
    [
        ("F1", "Kullanım kılavuzu"),
        ("Ctrl+F ya da “/”", "Listenin arama kutusu (“/” yazı alanında değilken; listesi olmayan sayfada tarayıcının araması)"),
        ("Ctrl+S, Ctrl+Enter", "Formu kaydeder"),
        ("Esc", "Pencereyi ya da çekmeceyi kapatır (değişiklik varsa önce sorar)"),
        ("↑ ↓ Enter Esc", "Seçim pencerelerinde gezinir, seçer, kapatır"),
    ];

    // Dışarı giden veri — tam olarak üç kalem
    public const string OutgoingTitle = "Dışarı giden veri";
    public const string OutgoingIntro = "Bu uygulama kullanım bilgisi ya da çökme raporu göndermez. Dışarı yalnız şunlar gider:";

    /// <summary>
    /// OutgoingFor(true) builds a new list that reuses the first two items and replaces the third
    /// with a longer text. OutgoingFor(false) returns this same shared list.
    /// </summary>
    public static readonly IReadOnlyList<string> Outgoing =
    [
        "Güncelleme denetimi: bravivo.tr'ye uygulama adı, sürümü ve bilgisayarınızın IP adresi.",
        "Sizin başlattığınız işler: e-posta, e-Belge, WhatsApp, destek.",
        "Kart okununca sertifika sağlayıcısına iptal sorgusu; onayladığınız indirmeler (resmî kurulum paketleri, BraviVo uygulamaları, veritabanı bileşeni).",
    ];

    /// <summary>Uygulama kuruluysa üçüncü kalem ek indirmeleri ve uygulama listesi denetimini de sayar.</summary>
    public static IReadOnlyList<string> OutgoingFor(bool apps) => apps
        ? [Outgoing[0], Outgoing[1],
           "Kart okununca sertifika sağlayıcısına iptal sorgusu; onayladığınız indirmeler (resmî kurulum paketleri, BraviVo uygulamaları, veritabanı bileşeni, Python bileşeni, Node bileşeni); bir uygulama kuruluyken açılışta ve günde bir kez uygulama listesi, Node bileşeniyle çalışan bir uygulama kuruluyken Node bileşeninin sürüm bilgisi ve güvenlik güncellemesi."]
        : Outgoing;

    // Demo şeridi
    public const string DemoStrip = "Demo · Kayıtlar program kapanınca silinir · Gerçek kişi bilgisi girmeyin.";
    /// <summary>
    /// The leading space lets the suffix be appended directly to a name.
    /// </summary>
    public const string DemoSuffix = " (Demo)";
}
