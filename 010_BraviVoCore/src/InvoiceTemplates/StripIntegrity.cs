using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// The tamper self-check for the footer strip. Its text, logo, style and
/// markup must survive every template unchanged.
/// </summary>
public static class StripIntegrity
{
    /// <summary>
    /// Serialises an element for comparison: attributes sorted ordinally with namespace
    /// declarations dropped, whitespace-only text dropped unless it holds a no-break space, and
    /// every close tag written as "&lt;/&gt;". With skipStyleText the text inside unnamespaced
    /// style elements is dropped, so the stylesheet is compared separately.
    /// </summary>
    private static string Canonical(XElement e, bool skipStyleText = false) =>
        "<" + e.Name + string.Concat(e.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString(), StringComparer.Ordinal)
            .Select(a => " " + a.Name + "=\"" + a.Value + "\"")) + ">"
        + string.Concat(e.Nodes().Select(n => n switch
        {
            XElement child => Canonical(child, skipStyleText),
            XText t when skipStyleText && e.Name.LocalName == "style" && e.Name.NamespaceName.Length == 0 => "",
            XText t when t.Value.Trim().Length > 0 || t.Value.Contains('\u00A0') => t.Value,
            _ => "",
        })) + "</>";

    // The reviewed vocabulary: every combination of font size, line spacing and
    // page fit is rendered once and its whole rule set kept, with only colours
    // and font names normalised.
    private static readonly Lazy<HashSet<string>> CssVariants = new(() =>
    {
        // One entry per font size, line spacing and page fit combination; each is the
        // newline-joined sorted rule list of the standard stylesheet for that choice.
        HashSet<string> set = new(StringComparer.Ordinal);
        foreach (TemplateFontSize size in Enum.GetValues<TemplateFontSize>())
            foreach (TemplateLineSpacing spacing in Enum.GetValues<TemplateLineSpacing>())
                foreach (TemplatePageFit fit in Enum.GetValues<TemplatePageFit>())
                    set.Add(string.Join("\n", CssRules(XsltGenerator.StandardCssFor(new TemplateDefinition
                    {
                        Name = "Kurgu", FontSize = size, LineSpacing = spacing, PageFit = fit,
                    }))));
        return set;
    });

    /// <summary>A CSS rule as a stable string: media/supports context, selectors,
    /// declarations, with whitespace and comments removed. Theming colours and the
    /// font name are normalised; widths, positions, sizes and rhythm are kept.</summary>
    private static IReadOnlyList<string> CssRules(string css)
    {
        // Comments are removed first so a brace or selector inside a comment cannot open or close
        // a rule.
        css = Regex.Replace(css, @"/\*.*?\*/", "", RegexOptions.Singleline);
        List<string> rules = [];
        Stack<string> context = [];
        StringBuilder prelude = new();
        for (int i = 0; i < css.Length; i++)
        {
            char c = css[i];
            // A '{' after an @media or @supports prelude opens a context; any other prelude starts
            // a rule whose body runs to the next '}', so nested blocks inside a rule are not
            // parsed.
            if (c == '{')
            {
                string p = prelude.ToString().Trim();
                prelude.Clear();
                if (p.StartsWith("@media", StringComparison.OrdinalIgnoreCase) || p.StartsWith("@supports", StringComparison.OrdinalIgnoreCase))
                    context.Push(p);
                else
                {
                    int close = css.IndexOf('}', i);
                    // An unclosed final rule takes the rest of the text as its body.
                    if (close < 0)
                        close = css.Length;
                    // The context stack is reversed so outer groups come first, giving "@media
                    // print|.x{...}".
                    rules.Add(string.Concat(context.Reverse()) + "|" + p + "{" + css[(i + 1)..close] + "}");
                    i = close;
                }
            }
            else if (c == '}')
            {
                // Leaving a media/supports group ends its context. A stray '}'
                // outside any group is ignored.
                if (context.Count > 0)
                    context.Pop();
                prelude.Clear();
            }
            else
                prelude.Append(c);
        }
        // Hex colours become "#", font-family values become "F", and all whitespace goes, so
        // "color: #0B1D3A" and "color:#fff" compare equal. Sorting makes rule order irrelevant.
        return rules.Select(r => Regex.Replace(Regex.Replace(Regex.Replace(r, @"#[0-9A-Fa-f]{3,8}\b", "#"), @"font-family:[^;}]*", "font-family:F"), @"\s+", ""))
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    // No stylesheet rule may select the card's classes or a class attribute
    // that contains them.
    private static readonly Regex CardClass = new(@"\.mo-(?:kart|bag|kt|l|m|bir|iki|d|dugme)(?![\w-])|\[class[^\]]*mo-", RegexOptions.Compiled);

    // The page shell each document kind should have: the root, frame and
    // warning templates of a freshly generated template, built once per kind.
    private static readonly ConcurrentDictionary<DocumentKind, Expectation> Expected = new();

    /// <summary>
    /// Canonical strings of the root, mo-cerceve and mo-bozuk templates.
    /// </summary>
    private sealed record Expectation(string Root, string Frame, string Warning);

    /// <summary>
    /// Built lazily and cached per kind; concurrent first calls may each generate, but only one
    /// result is kept.
    /// </summary>
    private static Expectation ExpectationFor(DocumentKind kind) =>
        Expected.GetOrAdd(kind, k =>
        {
            // Generated with the standard stylesheet embedded so the root template has the same
            // shape as a saved one.
            XDocument generated = XDocument.Parse(XsltGenerator.Generate(new TemplateDefinition { Name = "Kurgu" }, k));
            XNamespace xsl = "http://www.w3.org/1999/XSL/Transform";
            List<XElement> templates = generated.Root!.Elements(xsl + "template").ToList();
            return new Expectation(Canonical(templates.First(t => (string?)t.Attribute("match") == "/"), skipStyleText: true),
                Canonical(templates.First(t => (string?)t.Attribute("name") == "mo-cerceve")),
                Canonical(templates.First(t => (string?)t.Attribute("name") == "mo-bozuk")));
        });

    /// <summary>An empty result means the strip is intact.</summary>
    public static IReadOnlyList<SafetyFinding> Verify(string xslt, DocumentKind kind)
    {
        // All checks run and collect findings rather than stopping at the first.
        List<SafetyFinding> findings = [];
        try
        {
            using XmlReader reader = XmlReader.Create(new StringReader(xslt), XsltSafety.ReaderSettings(XsltSandbox.MaxStylesheetChars));
            // Reader settings come from XsltSafety with the MaxStylesheetChars limit; anything it rejects
            // surfaces as an XmlException below.
            XDocument document = XDocument.Load(reader);
            XNamespace xsl = "http://www.w3.org/1999/XSL/Transform";
            // Duplicate top-level variable names keep only the first; a nameless variable is filed
            // under the empty key.
            Dictionary<string, XElement> variables = document.Root!.Elements(xsl + "variable")
                .GroupBy(v => (string?)v.Attribute("name") ?? "").ToDictionary(g => g.Key, g => g.First());
            // A missing variable yields "\0", which no expected value equals, so absence is
            // reported as a change.
            string GetVariableValue(string name) => variables.TryGetValue(name, out XElement? e) ? e.Value : "\0";
            // The fourth text cell is wrapped in single spaces before the five cells are joined.
            string GetAuditCell(int n) => n == 4 ? " " + GetVariableValue("mo-a4") + " " : GetVariableValue("mo-a" + n);

            // 1, 2. The text and the logo survive byte-for-byte.
            if (string.Concat(Enumerable.Range(1, 5).Select(GetAuditCell)) != BraviVoStrip.TextFor(kind))
                findings.Add(new("STRIP_TEXT", "Kartın metni değişmiş."));
            if (GetVariableValue("mo-l") != BraviVoStrip.Logo || GetVariableValue("mo-lk") != BraviVoStrip.LogoSamples)
                findings.Add(new("STRIP_LOGO", "Kartın logosu değişmiş."));

            // 3. Its look survives byte-for-byte.
            if (GetVariableValue("mo-st") != "all:revert !important;display:block !important;visibility:visible !important;opacity:1 !important;position:absolute !important;left:34px !important;right:34px !important;bottom:22px !important;z-index:5 !important;background:#F5F7FA !important;border:1px solid #E2E8F0 !important;border-left:3px solid #0891B2 !important;border-radius:8px !important;padding:7px 11px !important;color:#0B1D3A !important;font-size:11.5px !important;line-height:1.3 !important;font-family:Segoe UI,Tahoma,Arial,sans-serif !important;break-inside:avoid !important;page-break-inside:avoid !important")
                findings.Add(new("STRIP_STYLE", "Kartın görünümü değişmiş."));

            // 4. The encoded copy matches the card's text.
            if (GetVariableValue("mo-x") != BraviVoStrip.Encode(BraviVoStrip.TextFor(kind), kind))
                findings.Add(new("STRIP_COPY", "Kartın denetim kopyası değişmiş."));

            // The gates: the card's own band, frame, warning and selection.
            HashSet<string?> names = document.Root!.Elements(xsl + "template").Select(t => (string?)t.Attribute("name")).ToHashSet();
            // The band, frame, warning templates and the mo-ok variable must all exist by name.
            if (!names.Contains("mo-serit") || !names.Contains("mo-cerceve") || !names.Contains("mo-bozuk") || !variables.ContainsKey("mo-ok"))
                findings.Add(new("STRIP_GATES", "Kartın denetimleri eksik."));

            // 5. The card's markup matches BraviVoStrip's.
            List<XElement> markup = document.Root.Elements(xsl + "template").Where(t => (string?)t.Attribute("name") == "mo-serit").ToList();
            // The reference markup is wrapped in a stylesheet element so its xsl prefix resolves,
            // then its first element is taken.
            XElement expectedMarkup = XElement.Parse(@"<xsl:stylesheet xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"">" + BraviVoStrip.Markup + "</xsl:stylesheet>")
                .Elements().First();
            // Exactly one mo-serit template is allowed; a second copy would count as a change.
            if (markup.Count != 1 || Canonical(markup[0]) != Canonical(expectedMarkup))
                findings.Add(new("STRIP_MARKUP", "Kartın işaretlemesi ya da satır içi stili değişmiş."));

            // 6. No rule restyles the classes the card uses.
            string stylesheets = string.Concat(document.Descendants().Where(e => e.Name.LocalName == "style" && e.Name.NamespaceName.Length == 0).Select(e => e.Value));
            // All unnamespaced style elements are concatenated and stripped of comments before the
            // class scan.
            if (CardClass.IsMatch(Regex.Replace(stylesheets, @"/\*.*?\*/", "", RegexOptions.Singleline)))
                findings.Add(new("STRIP_CSS", "Kartın sınıflarına stil kuralı yazılmış."));

            // 6b. The page shell matches a freshly generated template's.
            Expectation expected = ExpectationFor(kind);
            // Each shell template must occur exactly once and match the fresh one.
            List<XElement> rootTemplate = document.Root.Elements(xsl + "template").Where(t => (string?)t.Attribute("match") == "/").ToList();
            List<XElement> frameTemplate = document.Root.Elements(xsl + "template").Where(t => (string?)t.Attribute("name") == "mo-cerceve").ToList();
            List<XElement> warningTemplate = document.Root.Elements(xsl + "template").Where(t => (string?)t.Attribute("name") == "mo-bozuk").ToList();
            if (rootTemplate.Count != 1 || frameTemplate.Count != 1 || warningTemplate.Count != 1
                || Canonical(rootTemplate[0], skipStyleText: true) != expected.Root || Canonical(frameTemplate[0]) != expected.Frame
                || Canonical(warningTemplate[0]) != expected.Warning)
                findings.Add(new("STRIP_PAGE", "Sayfa şablonu ya da kartı çağıran yer değişmiş."));

            // The stylesheet's rules can only be the reviewed ones.
            if (!CssVariants.Value.Contains(string.Join("\n", CssRules(stylesheets))))
                findings.Add(new("STRIP_CSS", "Stil sayfasının kuralları değişmiş."));
        }
        catch (XmlException)
        {
            // Unparsable XML yields only this finding.
            findings.Add(new("STRIP_UNREADABLE", "Şablon okunamadı."));
            return findings;
        }
        // The sample render runs only once every static check has passed.
        if (findings.Count > 0)
            return findings;

        // Finally, the card must actually render inside a sample document.
        TransformResult screen = XsltSandbox.Transform(xslt, SampleDocuments.For(kind).Xml);
        // Checked in order: a failed transform, then the integrity warning class, then the card's
        // visible text and logo in the output.
        if (!screen.Ok)
            findings.Add(new("STRIP_TRANSFORM", "Şablon örnek belgeyle denenemedi."));
        else if (screen.Html.Contains("mo-butunluk-bozuk", StringComparison.Ordinal))
            findings.Add(new("STRIP_BROKEN", "Şablon bütünlük uyarısı gösteriyor."));
        else if (!RequiredValues.VisibleText(screen.Html).Contains(BraviVoStrip.TextFor(kind), StringComparison.Ordinal)
            || !screen.Html.Contains(BraviVoStrip.Logo, StringComparison.Ordinal))
            findings.Add(new("STRIP_MISSING", "Kart belgede görünmüyor."));
        // Empty here means every static check and the sample render passed.
        return findings;
    }
}
