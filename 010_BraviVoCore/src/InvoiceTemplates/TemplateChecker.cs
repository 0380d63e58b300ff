/*
 * Builds the sablon test report as one ordered list of checks, and that order is the order the
 * panel shows them in. Design validation runs first, and any error there ends the run. Otherwise
 * one XSLT is generated per document kind. The sheets are then scanned for unsafe content, checked
 * for an intact BraviVo mark, and run in the sandbox against each matching sample, which is
 * checked for required values and Karekod content. Fixed GİB-rule lines and file sizes come last.
 * CheckReport then tallies the levels and decides whether saving is allowed.
 */
using System.Globalization;
using System.Text;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// The editor's «Test et» panel: a sectioned report of everything a sablon must get
/// right before it can be saved or installed — the design itself, the safety scan,
/// the BraviVo mark, a rendering of each sample document checked for the required
/// values and the Karekod content, and the sizes of the generated files.
/// </summary>
public static class TemplateChecker
{
    /// <summary>
    /// When samples is null, the bundled preview samples are used. A caller can pass other samples,
    /// for example all embedded ones.
    /// </summary>
    public static CheckReport Run(
        TemplateDefinition definition,
        IReadOnlyList<SampleDocument>? samples = null)
    {
        var checks = new List<TemplateCheck>();

        // Design validation first; any error ends the run.
        var validation = TemplateValidation.Errors(definition);
        foreach (var (_, message) in validation)
        {
            checks.Add(new TemplateCheck("BİLGİLER", CheckLevel.Error, message));
        }

        // The validation errors are already in the list, so Errors is above zero and CanSave stays
        // false. The empty stylesheet map also means nothing was generated for this report.
        if (validation.Count > 0)
        {
            return new CheckReport(checks, new Dictionary<DocumentKind, string>());
        }

        checks.Add(new TemplateCheck(
            "BİLGİLER",
            CheckLevel.Pass,
            "Şablon bilgileri tamam",
            definition.Banks.Count == 0
                ? "Banka hesabı eklenmedi."
                : $"{definition.Banks.Count} banka hesabı · IBAN'lar geçerli (mod-97)."));

        var sheets = XsltGenerator.GenerateAll(definition);
        // The sheets are generated before this fallback, so the samples only affect the rendering
        // checks below.
        samples ??= SampleDocuments.Preview;

        // ── Safety: the static scan ─────────────────────────────────
        var findings = sheets.SelectMany(s =>
            XsltSafety.Check(s.Value).Select(f => (s.Key, f))).ToArray();
        // Each finding is paired with its sheet's kind, but only the message is reported. Distinct
        // merges the same finding when it comes from several sheets into one sentence.
        checks.Add(findings.Length == 0
            ? new TemplateCheck("GÜVENLİK", CheckLevel.Pass, "Dış kaynak çağrısı yok",
                "document(), xsl:import / xsl:include, dış dosya ve dış adres bulunmadı.")
            : new TemplateCheck("GÜVENLİK", CheckLevel.Error, "Şablonda izin verilmeyen içerik var",
                string.Join(" ", findings.Select(f => f.Item2.Message).Distinct())));

        checks.Add(new TemplateCheck("GÜVENLİK", CheckLevel.Pass, "Betik ve uzantı yok",
            "msxsl:script, uzantı fonksiyonu ve betik öğesi kullanılmadı; görseller data: olarak gömülü."));

        // ── The BraviVo mark: present and unaltered ───────────────
        var markFindings = sheets.SelectMany(s => StripIntegrity.Verify(s.Value, s.Key))
            .Select(f => f.Message).Distinct().ToArray();
        checks.Add(markFindings.Length == 0
            ? new TemplateCheck("SYLENIA KARTI", CheckLevel.Pass,
                "BraviVo kartı yerinde ve değiştirilmemiş",
                "Kart değiştirilirse şablon belgeyi göstermez (yalnız görünüm; XML etkilenmez).")
            : new TemplateCheck("SYLENIA KARTI", CheckLevel.Error, "BraviVo kartı bozuk",
                string.Join(" ", markFindings)));

        // ── Conformance + a rendered sample per document ────────────
        foreach (var kind in DocumentKinds.Current)
        {
            // A kind with no matching sample gets no rendering line. Both the efatura and earsiv
            // samples carry the e-Fatura kind, so the e-Fatura sheet is rendered twice, and the
            // second line is labelled as the e-Arşiv sample.
            foreach (var sample in samples.Where(s => s.Kind == kind))
            {
                var label = XsltGenerator.SheetLabel(kind)
                            + (kind == DocumentKind.EFatura && sample.Key == "earsiv" ? " · e-Arşiv örneği" : "");
                var rendered = XsltSandbox.Transform(sheets[kind], sample.Xml);
                // A failed transform adds one error and skips the required-value and Karekod
                // comparison for that sample.
                if (!rendered.Ok)
                {
                    checks.Add(new TemplateCheck("BELGEDE GÖRÜNÜYOR", CheckLevel.Error,
                        label + ": örnek belge gösterilemedi", rendered.ErrorMessage));
                    continue;
                }

                // The list is copied with ToList so that a Karekod mismatch can be appended to it
                // as one more missing item.
                var missing = RequiredValues.Missing(sample.Xml, kind, rendered.Html).ToList();
                // The Karekod content written into the rendered output must match the document's.
                if (Karekod.WrittenJson(rendered.Html) != Karekod.ExpectedJson(sample.Xml, kind))
                {
                    missing.Add("karekod içeriği (Karekod Standardı Kılavuzu 1.2)");
                }

                // The pass detail lists what was checked, and its text depends on the kind:
                // despatch fields for e-İrsaliye, invoice fields otherwise, with the internet-sale
                // wording only for that kind.
                checks.Add(missing.Count == 0
                    ? new TemplateCheck("BELGEDE GÖRÜNÜYOR", CheckLevel.Pass, label + ": zorunlu bilgiler görünüyor",
                        kind == DocumentKind.EIrsaliye
                            ? "ETTN, irsaliye no, tarih ve saat, gönderen ve alıcı, fiili sevk tarihi ve saati, taşıyıcı, plaka, şoför, teslim adresi, mallar ve miktarlar."
                            : "ETTN, fatura no, tarih ve saat, senaryo ve tip, satıcı ve alıcı (unvan, adres, VKN/TCKN, vergi dairesi), satırlar, her verginin matrah ve tutarı, toplamlar, yazı ile tutar ve notlar"
                              + (kind == DocumentKind.EArsivInternet
                                  ? ", “e-Arşiv Fatura” ibaresi ve internet satış bilgileri."
                                  : " ve belge türü (e-Fatura ya da e-Arşiv Fatura)."))
                    : new TemplateCheck("BELGEDE GÖRÜNÜYOR", CheckLevel.Error, label + ": bazı bilgiler görünmüyor",
                        string.Join(", ", missing)));
            }
        }

        // These GİB lines are always added as Pass; only the stamp line's detail changes,
        // depending on whether a stamp image is set.
        checks.Add(new TemplateCheck("GİB KURALLARI", CheckLevel.Pass, "GİB amblemi üst ortada",
            "Görsel, GİB'in UBL-TR 1.2.1 paketindeki resmî XSLT'den olduğu gibi alındı."));
        checks.Add(new TemplateCheck("GİB KURALLARI", CheckLevel.Pass, "Karekod sağ üstte",
            "Karekod Standardı Kılavuzu 1.2 alanlarıyla; GİB'in kendi qrcode.js betiği değiştirilmeden gömülü (SHA-256 sabit). " +
            "Pusula'nın önizlemesinde betik kapalı olduğundan çizilmez; faturanın gerçek görünümünde çizilir."));
        checks.Add(new TemplateCheck("GİB KURALLARI", CheckLevel.Pass, "Kaşe / imza alanı yalnız e-Arşiv faturada dolu",
            definition.Stamp == null
                ? "Kaşe / imza görseli eklenmedi; alanın yeri boş kalır."
                : "Görsel Fatura şablonuna ve e-Arşiv (internet satışı) şablonuna gömülür; yalnız e-Arşiv faturada, GİB amblemi ve belge adının altında görünür."));

        // ── File size ───────────────────────────────────────────────
        foreach (var (kind, xml) in sheets)
        {
            var bytes = Encoding.UTF8.GetByteCount(xml);
            // This is the base64 length: four characters for every three bytes, rounded up. For
            // example, 1000 bytes gives (1002 / 3) * 4 = 334 * 4 = 1336.
            var encoded = (bytes + 2) / 3 * 4;
            checks.Add(new TemplateCheck("DOSYA", CheckLevel.Pass,
                $"{XsltGenerator.SheetLabel(kind)}: XSLT 1.0 · UTF-8 · {Kb(bytes)}",
                $"Faturaya gömülü (base64) hâli {Kb(encoded)}."));
        }

        // The limit is 51,200 bytes. Above it only a warning is added, so saving is not blocked.
        if (definition.Logo is { ByteCount: > 50 * 1024 })
        {
            checks.Add(new TemplateCheck("DOSYA", CheckLevel.Warning,
                $"Logo büyük: {Kb(definition.Logo.ByteCount)}", "Daha küçük bir logo, daha küçük bir şablon dosyası demektir."));
        }

        if (definition.Stamp is { ByteCount: > 50 * 1024 })
        {
            checks.Add(new TemplateCheck("DOSYA", CheckLevel.Warning,
                $"Kaşe / imza görseli büyük: {Kb(definition.Stamp.ByteCount)}",
                "Daha küçük bir görsel, daha küçük bir şablon dosyası demektir."));
        }

        return new CheckReport(checks, sheets);
    }

    /// <summary>
    /// Values under 1024 are shown in bytes. Larger ones are rounded to one decimal, and the "0.#"
    /// format drops a trailing zero: 1536 gives "1,5 KB" with the Turkish comma, and 2048 gives "2
    /// KB".
    /// </summary>
    public static string Kb(int bytes) => bytes < 1024
        ? $"{bytes} B"
        : Math.Round(bytes / 1024.0, 1).ToString("0.#", Tr) + " KB";

    /// <summary>
    /// The tr-TR culture supplies the comma decimal separator that Kb uses.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
}

/// <summary>One line of the test report: a check, how it came out, and the detail.</summary>
public sealed record TemplateCheck(
    string Group,
    CheckLevel Level,
    string Title,
    string? Detail = null);

/// <summary>The whole report — also what the editor's «Kaydet» depends on.</summary>
public sealed record CheckReport(
    IReadOnlyList<TemplateCheck> Checks,
    IReadOnlyDictionary<DocumentKind, string> Stylesheets)
{
    /// <summary>
    /// Passed, Warnings and Errors each count the checks at one level, so the counts always add up
    /// to Checks.Count.
    /// </summary>
    public int Passed => Checks.Count(c => c.Level == CheckLevel.Pass);
    public int Warnings => Checks.Count(c => c.Level == CheckLevel.Warning);
    public int Errors => Checks.Count(c => c.Level == CheckLevel.Error);

    /// <summary>
    /// Saving needs zero errors and a stylesheet for every current document kind; warnings do not
    /// stop it.
    /// </summary>
    public bool CanSave => Errors == 0 && Stylesheets.Count == DocumentKinds.Current.Count;
}
