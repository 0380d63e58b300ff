/*
 * Tests for invoice template design: a design becomes an XSLT stylesheet for each document kind,
 * which is run in the sandbox over built-in samples. The rendered HTML is then checked for the
 * required values, the program strip and the karekod JSON, which must match the one worked out
 * from the source XML. Other tests edit the generated stylesheet to show that a changed strip or a
 * foreign script element is caught, and that a design with errors yields no stylesheets. The last
 * tests cover sample lookup by root element and check digits for IBAN, TCKN and VKN.
 */
using BraviVo.Core;
using BraviVo.Core.InvoiceTemplates;
using Xunit;

namespace BraviVo.Tests.Core;

public class InvoiceTemplatesTests
{
    /// <summary>
    /// Shared design that every test either renders or edits; its IBAN passes the check digit,
    /// unlike the one used in the invalid case.
    /// </summary>
    private static readonly TemplateDefinition Design = new()
    {
        Name = "Ofis şablonu",
        AccentColor = "#0E7490",
        Banks = [new BankAccount("Örnek Bankası", "Merkez", "Örnek Yazılım A.Ş.", "TR33 0006 1005 1978 6457 8413 26", "TRY")],
        Note = "İade süresi 14 gündür.",
        Font = TemplateFont.Georgia,
    };

    [Fact]
    public void A_designed_template_renders_the_sample_invoice_and_may_be_saved()
    {
        var sheet = XsltGenerator.Generate(Design, DocumentKind.EFatura);
        var sample = SampleDocuments.For(DocumentKind.EFatura);
        var shown = XsltSandbox.Transform(sheet, sample.Xml);

        // The sandbox error message is passed as the failure text, so a broken render says why.
        Assert.True(shown.Ok, shown.ErrorMessage);
        Assert.DoesNotContain(BraviVoStrip.BrokenMarker, shown.Html);
        // Values are looked for in the visible text only, not in markup or attributes.
        var text = RequiredValues.VisibleText(shown.Html);
        Assert.Contains("ORN2025000000001", text);
        Assert.Contains("Yazılım danışmanlığı", text);
        Assert.Contains("TR33 0006 1005 1978 6457 8413 26", text);
        Assert.Contains(BraviVoStrip.Text, text);
        Assert.Empty(RequiredValues.Missing(sample.Xml, DocumentKind.EFatura, shown.Html));
        // The karekod JSON written into the page must equal the one built from the XML, field for
        // field.
        Assert.Equal(Karekod.ExpectedJson(sample.Xml, DocumentKind.EFatura), Karekod.WrittenJson(shown.Html));
        Assert.Empty(StripIntegrity.Verify(sheet, DocumentKind.EFatura));

        var report = TemplateChecker.Run(Design);
        Assert.True(report.CanSave, string.Join(" | ", report.Checks.Where(c => c.Level == CheckLevel.Error).Select(c => c.Title + ": " + c.Detail)));
        // Run makes one stylesheet for each current document kind.
        Assert.Equal(DocumentKinds.Current.Count, report.Stylesheets.Count);
        // One rendering line per preview sample, the e-Arşiv one included.
        Assert.Equal(SampleDocuments.Preview.Count, report.Checks.Count(c => c.Group == "BELGEDE GÖRÜNÜYOR" && c.Level == CheckLevel.Pass));
    }

    [Fact]
    public void Karekod_content_matches_the_despatch_advice()
    {
        var sample = SampleDocuments.For(DocumentKind.EIrsaliye);
        var shown = XsltSandbox.Transform(XsltGenerator.Generate(Design, DocumentKind.EIrsaliye), sample.Xml);
        Assert.True(shown.Ok, shown.ErrorMessage);
        Assert.Equal(
            "{\"vkntckn\":\"1234567890\",\"avkntckn\":\"9876543210\",\"senaryo\":\"TEMELIRSALIYE\",\"tip\":\"SEVK\"," +
            "\"tarih\":\"2025-03-14\",\"no\":\"IRS2025000000001\",\"ettn\":\"5b8e1f2a-6c7d-4e9f-b0a1-c2d3e4f5a644\"}",
            Karekod.WrittenJson(shown.Html));
        // A page with no karekod yields null, not an empty string.
        Assert.Null(Karekod.WrittenJson("<html><body>karekod yok</body></html>"));
        Assert.Contains(Karekod.Sha(Karekod.Library), Karekod.AllowedScripts);
    }

    [Fact]
    public void An_altered_card_shows_the_integrity_page_and_blocks_saving()
    {
        var sheet = XsltGenerator.Generate(Design, DocumentKind.EFatura);
        // Any change to the strip text is treated as tampering.
        var altered = sheet.Replace("Calvavia Pusula", "Başka Program", StringComparison.Ordinal);
        Assert.NotEqual(sheet, altered);

        var shown = XsltSandbox.Transform(altered, SampleDocuments.For(DocumentKind.EFatura).Xml);
        Assert.True(shown.Ok, shown.ErrorMessage);
        Assert.Contains(BraviVoStrip.BrokenMarker, shown.Html);
        // The integrity page replaces the document, so the invoice number is no longer shown.
        Assert.DoesNotContain("ORN2025000000001", RequiredValues.VisibleText(shown.Html));
        Assert.Contains(StripIntegrity.Verify(altered, DocumentKind.EFatura), f => f.Code == "STRIP_TEXT");
        // A style that ends inside an unfinished rule is still checked rather than thrown on.
        var unfinished = sheet.Replace("</style>", ".ek{</style>", StringComparison.Ordinal);
        // The strip check must still report findings on CSS that ends inside an unclosed rule.
        Assert.NotEmpty(StripIntegrity.Verify(unfinished, DocumentKind.EFatura));
    }

    [Fact]
    public void Foreign_scripts_and_design_errors_are_refused()
    {
        var sheet = XsltGenerator.Generate(Design, DocumentKind.EFatura);
        var withScript = sheet.Replace("</x:stylesheet>",
            "<x:template name=\"z\"><script type=\"text/javascript\">alert(1)</script></x:template></x:stylesheet>", StringComparison.Ordinal);
        // The check works on the stylesheet source itself, before anything is run.
        Assert.Contains(XsltSafety.Check(withScript), f => f.Code == "XSLT_FORBIDDEN_ELEMENT");
        Assert.Empty(XsltSafety.Check(sheet));
        // The rendered output is checked on its own as well, so a script in the HTML is caught
        // too.
        Assert.Contains(XsltSafety.CheckOutput("<script type=\"text/javascript\">alert(1)</script>"), f => f.Code == "OUTPUT_FORBIDDEN_ELEMENT");

        // Two faults: an empty name, and an IBAN whose last digit fails the check.
        var invalid = TemplateChecker.Run(Design with { Name = "", Banks = [new BankAccount("Banka", "", "", "TR33 0006 1005 1978 6457 8413 27", "TRY")] });
        Assert.False(invalid.CanSave);
        Assert.Equal(2, invalid.Errors);
        // With errors present no stylesheets are produced.
        Assert.Empty(invalid.Stylesheets);
    }

    [Fact]
    public void Samples_are_sorted_by_their_root_element()
    {
        Assert.Equal(DocumentKind.EIrsaliye, SampleDocuments.KindOf(SampleDocuments.For(DocumentKind.EIrsaliye).Xml));
        // The e-Arşiv sample has the same root as e-Fatura, so it is reported as e-Fatura.
        Assert.Equal(DocumentKind.EFatura, SampleDocuments.KindOf(SampleDocuments.For(DocumentKind.EArsiv).Xml));
        // A known root name in an unknown namespace is not recognised, and neither is a document
        // that does not parse.
        Assert.Null(SampleDocuments.KindOf("<Invoice xmlns=\"urn:example\"/>"));
        Assert.Null(SampleDocuments.KindOf("<Invoice"));
        Assert.Equal("earsiv", SampleDocuments.For(DocumentKind.EFatura, earsiv: true).Key);
        Assert.Equal(4, SampleDocuments.All.Count);
    }

    [Fact]
    public void Iban_tckn_and_vkn_check_digits()
    {
        // Validate trims, upper-cases and strips spaces for the compact form, and also returns the
        // grouped form.
        Assert.Equal((IbanState.Valid, "TR330006100519786457841326", "TR33 0006 1005 1978 6457 8413 26"),
            Iban.Validate(" tr33 0006 1005 1978 6457 8413 26 "));
        Assert.Equal(IbanState.Check, Iban.Validate("TR330006100519786457841327").State);
        Assert.Equal(IbanState.Format, Iban.Validate("TR3300061005").State);
        // A well-formed IBAN from another country is refused as a format error.
        Assert.Equal(IbanState.Format, Iban.Validate("DE89370400440532013000").State);
        Assert.Equal(IbanState.Empty, Iban.Validate("  ").State);

        // Spaces inside a TCKN are removed before checking.
        Assert.Equal((VknState.Valid, "10000000146"), Tckn.Validate("100 000 001 46"));
        Assert.Equal(VknState.Check, Tckn.Validate("10000000147").State);
        // A leading zero makes it a format error, not a check-digit error.
        Assert.Equal(VknState.Format, Tckn.Validate("01234567890").State);

        Assert.Equal((VknState.Valid, "1234567890"), Vkn.Validate(" 1234567890 "));
        Assert.Equal(VknState.Check, Vkn.Validate("1234567891").State);
        Assert.Equal(VknState.Format, Vkn.Validate("123456789").State);
        // Null counts as empty.
        Assert.Equal(VknState.Empty, Vkn.Validate(null).State);
    }
}
