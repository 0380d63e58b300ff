/*
 * Vets a user-supplied XSLT stylesheet before it is used, and vets the HTML it renders afterwards.
 * Check streams the stylesheet through an XmlReader built from ReaderSettings. It keeps a little
 * state: an open script, an open style, and the mo-serit template with its one card link. It hands
 * each element to CheckElement and any style text to CheckCss, and collects findings through a
 * callback that drops repeated codes. CheckOutput works on the rendered HTML with regular
 * expressions: it strips inline scripts after checking their hash, neutralises at most one exact
 * card anchor, reduces the markup to tags plus style text, and pattern-checks that. An empty list
 * from either method means nothing was flagged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>Şablon dosyasında izin verilmediği bulunan şey.</summary>
public sealed record SafetyFinding(string Code, string Message);

/// <summary>
/// Özel XSLT şablonlarının güvenliği.
///
/// Kullanıcının kendi şablonu yüklenip çalıştırılabiliyor. XSLT'de, XML'i
/// işlerken dışarıya erişmeyi sağlayan şeyler var:
///   - document() / unparsed-text() / doc() — başka bir dosya okur
///   - xsl:import / xsl:include — başka bir şablon çağırır
///   - kaçışsız (disable-output-escaping="yes") yazı — çıktıya ham metin yazar
///
/// Bu şeyleri kullanan şablonlar reddedilir; üretilen görünüm de ayrıca sınanır.
/// </summary>
public static partial class XsltSafety
{
    /// <summary>
    /// Elements in this namespace get the XSLT instruction checks, and their attributes skip the
    /// HTML event, URL and style checks in CheckElement.
    /// </summary>
    public const string XslNamespace = "http://www.w3.org/1999/XSL/Transform";

    /// <summary>
    /// Namespace URIs allowed on elements, on prefixed attributes and in xmlns declarations; any
    /// other URI yields XSLT_EXTENSION. The comparison is ordinal, so a URI must match exactly,
    /// case included.
    /// </summary>
    private static readonly HashSet<string> AllowedNamespaces =
        new(StringComparer.Ordinal)
        {
            XslNamespace,
            "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2",
            "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2",
            "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
            "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
            "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2",
            "http://www.w3.org/XML/1998/namespace",
            "http://www.w3.org/2000/xmlns/"
        };

    /// <summary>
    /// Instruction names accepted in the XSLT namespace. import and include are caught before this
    /// lookup; any other name not listed here gives XSLT_UNKNOWN_INSTRUCTION.
    /// </summary>
    private static readonly HashSet<string> XslElements =
        new(StringComparer.Ordinal)
        {
            "stylesheet", "transform", "output", "decimal-format", "variable", "param",
            "with-param", "template", "apply-templates", "call-template", "value-of",
            "text", "if", "choose", "when", "otherwise", "for-each", "sort",
            "attribute", "element", "copy", "copy-of", "number", "key", "strip-space",
            "preserve-space", "attribute-set", "comment", "processing-instruction",
            "message", "fallback", "namespace-alias"
        };

    /// <summary>
    /// Element names rejected whether written literally without a namespace or produced through
    /// xsl:element or xsl:attribute. The comparison ignores case, so &lt;IFrame&gt; matches. script
    /// is handled separately.
    /// </summary>
    private static readonly HashSet<string> ForbiddenElements =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "iframe", "object", "embed", "link", "base", "form", "frame", "frameset",
            "applet", "svg", "math", "audio", "video", "source", "track", "portal"
        };

    /// <summary>
    /// Attributes whose values are treated as addresses. Only values starting with data:image/ or
    /// '#' pass, plus the one card-link href.
    /// </summary>
    private static readonly HashSet<string> UrlAttributes =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "src", "href", "action", "formaction", "background", "poster", "data",
            "codebase", "cite", "longdesc", "srcset", "xlink:href", "lowsrc",
            "dynsrc", "manifest", "ping"
        };

    /// <summary>
    /// Flags any attribute value that calls a resource-reading function, e.g.
    /// select="document('x.xml')". The leading \b keeps "mydoc(" from matching.
    /// </summary>
    [GeneratedRegex(@"\b(document|unparsed-text|unparsed-text-available|doc|doc-available|collection)\s*\(", RegexOptions.IgnoreCase)] private static partial Regex ExternalFunction();
    /// <summary>
    /// Whitespace between the scheme and the colon is tolerated, so "javascript :" is caught too.
    /// </summary>
    [GeneratedRegex(@"javascript\s*:|vbscript\s*:", RegexOptions.IgnoreCase)] private static partial Regex ScriptUrl();
    /// <summary>
    /// Matches url( unless its argument, after an optional quote and whitespace, starts with data:.
    /// So url(data:image/png;...) passes and url('x.png') is flagged.
    /// </summary>
    [GeneratedRegex(@"url\s*\(\s*(?!['""]?\s*data:)", RegexOptions.IgnoreCase)] private static partial Regex CssExternalUrl();
    [GeneratedRegex(@"@import|expression\s*\(|behavior\s*:|-moz-binding", RegexOptions.IgnoreCase)] private static partial Regex CssDangerous();

    /// <summary>
    /// Şablon okurken GÜVENLİ bir okuyucu — DTD kapalı, dış çözümleyici yok,
    /// varlıklardan gelen karakter sayısı sıfır.
    /// </summary>
    public static XmlReaderSettings ReaderSettings(long maxCharacters) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersInDocument = maxCharacters,
        MaxCharactersFromEntities = 0,
        IgnoreProcessingInstructions = false,
        CloseInput = true
    };

    /// <summary>
    /// Şablon dosyasını denetler. Boş bir liste: kabul edildi.
    /// </summary>
    public static IReadOnlyList<SafetyFinding> Check(string xslt)
    {
        var findings = new List<SafetyFinding>();
        // Every finding in Check goes through Add, which is also passed to CheckElement and
        // CheckCss. Only the first message for each code is kept, so five external addresses
        // produce one XSLT_EXTERNAL_URL finding.
        void Add(string code, string message)
        {
            if (findings.All(f => f.Code != code)) findings.Add(new SafetyFinding(code, message));
        }

        try
        {
            // A DTD, or text beyond XsltSandbox.MaxStylesheetChars, makes the reader throw
            // XmlException. That exception is caught below.
            using var reader = XmlReader.Create(new StringReader(xslt), ReaderSettings(XsltSandbox.MaxStylesheetChars));

            // insideStyle routes text nodes to CheckCss. sawRoot limits the stylesheet root test
            // to the first element that reaches it.
            bool insideStyle = false;
            bool sawRoot = false;
            // cardTemplateDepth is the depth of the open, non-empty xsl:template named mo-serit,
            // or -1. cardLinkCount lets only the first qualifying <a> receive the card-link
            // exemption.
            int cardTemplateDepth = -1;   // ana şeridin TEK BAĞLANTISI yazılıyor
            int cardLinkCount = 0;

            // Satır içi <script> olarak yalnız GİB'in karekod betiği kabul edilir.
            int scriptDepth = -1;
            System.Text.StringBuilder? scriptText = null;

            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                    {
                        // Şablonun betiğinin içinde öğe — asla
                        if (scriptText is not null)
                        {
                            // The break skips every other check for this element, and scriptText
                            // stays set, so collection goes on until the script closes.
                            Add("XSLT_SCRIPT_CONTENT", "Şablonun betiğinin içinde öğe var.");
                            break;
                        }

                        // Only a script with no namespace and exactly one attribute,
                        // type="text/javascript", avoids a finding here. An empty script is
                        // flagged because it has no body to hash. A non-empty one starts text
                        // collection even when its attribute test failed. The break means
                        // CheckElement never runs for a script.
                        if (reader.NamespaceURI.Length == 0 &&
                            reader.LocalName.Equals("script", StringComparison.OrdinalIgnoreCase))
                        {
                            if (reader.AttributeCount != 1 ||
                                reader.GetAttribute("type") != "text/javascript")
                                Add("XSLT_FORBIDDEN_ELEMENT", "Şablonda izin verilmeyen bir betik var.");
                            if (reader.IsEmptyElement)
                                Add("XSLT_FORBIDDEN_ELEMENT", "Şablonda izin verilmeyen bir betik var.");
                            else
                            {
                                scriptText = new System.Text.StringBuilder();
                                scriptDepth = reader.Depth;
                            }
                            break;
                        }

                        // && binds tighter than ||, so the test is: wrong namespace, or a name
                        // that is neither stylesheet nor transform. version must be exactly the
                        // string "1.0"; "1" or "2.0" is reported.
                        if (!sawRoot)
                        {
                            sawRoot = true;
                            if (reader.NamespaceURI != XslNamespace ||
                                reader.LocalName != "stylesheet" && reader.LocalName != "transform")
                                Add("XSLT_NOT_STYLESHEET", "Dosya bir XSLT stil sayfası değil.");
                            else if (reader.GetAttribute("version") != "1.0")
                                Add("XSLT_VERSION", "Şablon XSLT 1.0 olmalı.");
                        }

                        // An empty template has no end tag, so it is not recorded.
                        if (reader.NamespaceURI == XslNamespace && reader.LocalName == "template" &&
                            reader.GetAttribute("name") == "mo-serit" && !reader.IsEmptyElement)
                            cardTemplateDepth = reader.Depth;

                        // The card link must be a direct child of the template: with the template
                        // at depth 1, an <a> at depth 2 qualifies, but an <a> inside a <div> at
                        // depth 3 does not.
                        bool cardLink = cardTemplateDepth >= 0 &&
                                        reader.Depth == cardTemplateDepth + 1 &&
                                        cardLinkCount == 0 && IsCardLink(reader);
                        if (cardLink) cardLinkCount++;

                        // cardLink only exempts the fixed href; all other attribute checks still
                        // run. CheckElement leaves the reader back on the element, so the reads
                        // just below stay valid.
                        CheckElement(reader, Add, cardLink);

                        // This is set on a non-empty <style> start tag and kept through nested
                        // elements, so text after them is still passed to CheckCss.
                        if (reader.NamespaceURI.Length == 0 &&
                            reader.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase) &&
                            !reader.IsEmptyElement)
                            insideStyle = true;
                        break;
                    }

                    case XmlNodeType.EndElement:
                        // An end tag reports the same depth as its start tag, so this matches the
                        // script that started collection. The whole collected text is hashed with
                        // Karekod.Sha and looked up in Karekod.AllowedScripts.
                        if (scriptText is not null && reader.Depth == scriptDepth)
                        {
                            // <script> öğesi kapanıyor
                            if (!Karekod.AllowedScripts.Contains(Karekod.Sha(scriptText.ToString())))
                                Add("XSLT_FORBIDDEN_ELEMENT", "Şablonda izin verilmeyen bir betik var (yalnız GİB'in karekod betiği kabul edilir).");
                            scriptText = null;
                            break;
                        }
                        // Any end tag named style, in any namespace and any case, clears
                        // insideStyle.
                        if (reader.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase))
                            insideStyle = false;
                        // cardLinkCount is not reset, so a second mo-serit template gets no
                        // exemption.
                        if (reader.Depth == cardTemplateDepth)
                            cardTemplateDepth = -1;
                        break;

                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        // Şablonun betiğinin içindeki yazı kendisidir (karekod algoritması).
                        if (scriptText is not null) scriptText.Append(reader.Value);
                        else if (insideStyle) CheckCss(reader.Value, Add);
                        break;
                    // Whitespace is added to the script text so the hash covers indentation and
                    // line breaks exactly; outside a script it is ignored.
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        scriptText?.Append(reader.Value);
                        break;

                    // The XML declaration is reported as XmlDeclaration, not as a processing
                    // instruction, so it is not flagged here.
                    case XmlNodeType.ProcessingInstruction:
                        Add("XSLT_PROCESSING_INSTRUCTION", "Şablonda işleme talimatı var.");
                        break;

                    case XmlNodeType.DocumentType:
                        Add("XSLT_DTD", "Şablonda DTD var.");
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // Reading stops at the first parse error; findings gathered before it are kept and
            // this one is added.
            Add("XSLT_NOT_WELL_FORMED", "Şablon iyi biçimli bir XML değil.");
        }

        return findings;
    }

    /// <summary>
    /// Ordinal equality on all five values, and exactly five attributes. A namespace declaration or
    /// any extra attribute raises AttributeCount and disqualifies the link.
    /// </summary>
    private static bool IsCardLink(XmlReader reader) =>
        reader.NamespaceURI.Length == 0 && reader.LocalName == "a" &&
        reader.AttributeCount == 5 &&
        reader.GetAttribute("class") == "mo-bag" &&
        reader.GetAttribute("href") == "https://bravivo.example/" &&
        reader.GetAttribute("target") == "_blank" &&
        reader.GetAttribute("rel") == "noopener noreferrer" &&
        reader.GetAttribute("style") == "all:revert !important;text-decoration:none !important;color:inherit !important";

    /// <summary>
    /// Expects the reader on an element start. It walks the attributes and then moves back to the
    /// element, which Check relies on.
    /// </summary>
    private static void CheckElement(XmlReader reader, Action<string, string> add, bool cardLink = false)
    {
        string ns = reader.NamespaceURI;
        string name = reader.LocalName;

        if (ns == XslNamespace)
        {
            // import and include are not in XslElements, so the else-if keeps them from also being
            // reported as unknown.
            if (name is "import" or "include")
                add("XSLT_IMPORT", "Şablon başka bir dosyayı çağırıyor (xsl:import / xsl:include).");
            else if (!XslElements.Contains(name))
                add("XSLT_UNKNOWN_INSTRUCTION", "Şablonda XSLT 1.0'da olmayan bir öğe var: xsl:" + name + ".");

            // Üretilen sonuç öğesi/özniteliği — adı verili olsa bile denetlenir.
            if (name is "element" or "attribute")
            {
                // Only a literal name is checked, lowercased: name="IFrame" becomes "iframe" and
                // is forbidden, and name="onclick" starts with "on" and is flagged as dynamic. A
                // computed name such as "{$n}" contains '{' and is flagged.
                var produced = (reader.GetAttribute("name") ?? "").ToLowerInvariant();
                if (ForbiddenElements.Contains(produced))
                    add("XSLT_FORBIDDEN_ELEMENT", "Şablon izin verilmeyen bir öğe üretiyor: " + produced + ".");
                if (produced == "script") add("XSLT_FORBIDDEN_ELEMENT", "Şablon betik öğesini sonradan üretiyor.");
                if (produced.StartsWith("on", StringComparison.Ordinal) ||
                    UrlAttributes.Contains(produced) || produced == "style" || produced.Contains('{'))
                    add("XSLT_DYNAMIC_ATTRIBUTE", "Şablon bağlantı, stil ya da olay özniteliğini sonradan üretiyor (" + produced + ").");
            }
        }
        else if (ns.Length > 0 && !AllowedNamespaces.Contains(ns))
        {
            // An element in a namespace that is not allowed is reported, but its attributes are
            // still walked below.
            add("XSLT_EXTENSION", "Şablonda izin verilmeyen bir ad alanı ya da uzantı var (" + ns + ").");
        }
        else if (ns.Length == 0)
        {
            string lower = name.ToLowerInvariant();
            if (ForbiddenElements.Contains(lower))
                add("XSLT_FORBIDDEN_ELEMENT", "Şablonda izin verilmeyen bir öğe var: <" + lower + ">.");
            if (lower == "meta" && (reader.GetAttribute("http-equiv") ?? "")
                .Equals("refresh", StringComparison.OrdinalIgnoreCase))
                add("XSLT_META_REFRESH", "Şablon sayfayı başka bir adrese yönlendiriyor.");
        }

        // When there are no attributes the reader never moved, so returning here leaves it on the
        // element.
        if (!reader.MoveToFirstAttribute()) return;
        do
        {
            // Prefix "xmlns" catches xmlns:foo declarations; the name "xmlns" catches the default
            // declaration.
            string attrName = reader.Name;      // önekli ad (xmlns denetlenebilsin diye)
            string value = reader.Value;

            if (reader.Prefix == "xmlns" || attrName == "xmlns")
            {
                // A declared URI must be allowed. continue skips the remaining checks for
                // declarations.
                if (!AllowedNamespaces.Contains(value))
                    add("XSLT_EXTENSION", "Şablonda izin verilmeyen bir ad alanı ya da uzantı var (" + value + ").");
                continue;
            }
            if (reader.NamespaceURI.Length > 0 && !AllowedNamespaces.Contains(reader.NamespaceURI))
                add("XSLT_EXTENSION", "Şablonda izin verilmeyen bir ad alanı ya da uzantı var (" + reader.NamespaceURI + ").");

            string local = reader.LocalName.ToLowerInvariant();

            // These value checks run before the XSLT skip below, so they also cover select, test
            // and similar attributes on xsl:* elements.
            if (local == "extension-element-prefixes")
                add("XSLT_EXTENSION", "Şablon uzantı öğesi tanımlıyor (extension-element-prefixes).");
            if (local == "disable-output-escaping")
                add("XSLT_OUTPUT_ESCAPING", "Şablon metni kaçışlamadan yazıyor (disable-output-escaping).");
            if (ExternalFunction().IsMatch(value))
                add("XSLT_EXTERNAL_DOCUMENT", "Şablon dış belge okuyor (document() ya da benzeri).");
            if (ScriptUrl().IsMatch(value))
                add("XSLT_SCRIPT_URL", "Şablonda javascript: bağlantısı var.");

            if (ns.Length != 0 && ns == XslNamespace) continue;   // xsl:* öğelerinin özniteliklerine dokunma

            // Requiring more than two characters means "on" alone is not flagged, while "onload"
            // is.
            if (local.StartsWith("on", StringComparison.Ordinal) && local.Length > 2)
                add("XSLT_EVENT_ATTRIBUTE", "Şablonda olay özniteliği var (" + local + ").");
            if (UrlAttributes.Contains(local) || reader.Name.Equals("xlink:href", StringComparison.OrdinalIgnoreCase))
            {
                // Leading whitespace is trimmed before the scheme test, so " data:image/png..."
                // passes. The card-link comparison uses the untrimmed value.
                string v = value.TrimStart();
                if (!v.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && !v.StartsWith('#') &&
                    !(cardLink && local == "href" && value == "https://bravivo.example/"))
                    add("XSLT_EXTERNAL_URL", "Şablon dış bir adrese bağlanıyor (" + local + ").");
            }
            // A style attribute gets the same CSS checks as text inside a style element.
            if (local == "style")
                CheckCss(value, add);
        } while (reader.MoveToNextAttribute());
        reader.MoveToElement();
    }

    /// <summary>
    /// Reports through add, so repeated codes from style attributes and style blocks are merged in
    /// Check.
    /// </summary>
    private static void CheckCss(string css, Action<string, string> add)
    {
        if (CssExternalUrl().IsMatch(css))
            add("XSLT_EXTERNAL_URL", "Şablonun stilinde dış adres var (url()).");
        if (CssDangerous().IsMatch(css))
            add("XSLT_CSS_IMPORT", "Şablonun stilinde @import ya da betik ifadesi var.");
    }

    // ---- ÜRETİLEN ÇIKTI ----------------------------------------------------
    // Şablon denetlendikten sonra üretilen çıktı ayrıca sınanır:

    [GeneratedRegex(@"<\s*(script|iframe|object|embed|link|base|form|frame|frameset|applet|svg)\b", RegexOptions.IgnoreCase)] private static partial Regex OutputForbiddenTag();
    /// <summary>
    /// Catches an on* attribute after whitespace, a slash or a quote inside a tag, e.g.
    /// &lt;img/onerror=...&gt; or &lt;p class="x"onclick=...&gt;.
    /// </summary>
    [GeneratedRegex(@"<[^>]*[\s/""'](on[a-z]+)\s*=", RegexOptions.IgnoreCase)] private static partial Regex OutputEvent();
    /// <summary>
    /// The value, quoted or not, must start with a character that does not begin data:image/ or
    /// '#'. So href="#top" and src=data:image/png pass, href="x.html" is flagged, and an empty ""
    /// never matches.
    /// </summary>
    [GeneratedRegex(@"\s(src|href|action|background|poster|srcset)\s*=\s*(?![""']?\s*(?:data:image/|#))[""']?[^\s>""']", RegexOptions.IgnoreCase)] private static partial Regex OutputUrl();
    [GeneratedRegex(@"<\s*meta[^>]+http-equiv\s*=\s*[""']?refresh", RegexOptions.IgnoreCase)] private static partial Regex OutputRefresh();
    /// <summary>
    /// The body is matched lazily, up to the first &lt;/script&gt;.
    /// </summary>
    [GeneratedRegex(@"<script(?<attrs>[^>]*)>(?<body>[\s\S]*?)</script\s*>", RegexOptions.IgnoreCase)] private static partial Regex OutputScript();
    [GeneratedRegex(@"<style[^>]*>(?<body>[\s\S]*?)</style\s*>", RegexOptions.IgnoreCase)] private static partial Regex OutputStyle();
    /// <summary>
    /// Keeps tags (including &lt;!, &lt;/ and &lt;? forms) and comments. Text between tags is
    /// dropped when the HTML is reduced below.
    /// </summary>
    [GeneratedRegex(@"<[!/?]?[A-Za-z][^>]*>|<!--[\s\S]*?-->")] private static partial Regex OutputTag();

    /// <summary>
    /// Ana şeridin kart bağlantısı: ardından mo-kart bloğu gelen &lt;a&gt; etiketi.
    /// </summary>
    [GeneratedRegex(@"<a\s[^>]*>(?=<div class=""mo-kart""[\s>])")]
    private static partial Regex OutputCardAnchor();
    /// <summary>
    /// Reads only lowercase or hyphenated names with double-quoted values. It is used to read the
    /// card anchor's attributes.
    /// </summary>
    [GeneratedRegex(@"\s([a-z-]+)=""([^""]*)""")] private static partial Regex OutputAttribute();

    /// <summary>
    /// Üretilen görünümü sınar. Satır içi betik yalnız GİB'in karekod betiğiyle
    /// birebir aynıysa kabul edilir.
    /// </summary>
    public static IReadOnlyList<SafetyFinding> CheckOutput(string html)
    {
        var findings = new List<SafetyFinding>();

        // Satır içi betikler ayıklanır; yalnız GİB'in karekod betiği kabul edilir.
        bool badScript = false;
        // Every matched script is removed whether or not it passes. badScript is set when the
        // trimmed attributes are not exactly type="text/javascript" or the body's hash is not
        // allowed. A script that never closes is left in and is caught by the forbidden-tag check.
        html = OutputScript().Replace(html, match =>
        {
            if (match.Groups["attrs"].Value.Trim() != "type=\"text/javascript\"" ||
                !Karekod.AllowedScripts.Contains(Karekod.Sha(match.Groups["body"].Value)))
                badScript = true;
            return "";
        });
        if (badScript)
            findings.Add(new SafetyFinding("OUTPUT_FORBIDDEN_ELEMENT", "Görünüm izin verilmeyen bir betik içeriyor."));

        // Şablon yalnız ana şeride tek bir kart bağlantısı verebilir; geçerli ilk
        // bağlantı sade <a> olarak bırakılır, diğerleri denetime kalır.
        int cardLinks = 0;
        // Only an <a ...> followed directly by <div class="mo-kart" is considered. The second
        // attribute count also counts unquoted and single-quoted names, which the dictionary
        // misses. cardLinks++ comes last, so it advances only when everything else matched. The
        // first exact anchor becomes a bare "<a>"; later anchors stay, and their href then trips
        // OutputUrl.
        html = OutputCardAnchor().Replace(html, match =>
        {
            var attrs = OutputAttribute().Matches(match.Value)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            if (attrs.Count == 5 &&
                attrs.GetValueOrDefault("class") == "mo-bag" &&
                attrs.GetValueOrDefault("href") == "https://bravivo.example/" &&
                attrs.GetValueOrDefault("target") == "_blank" &&
                attrs.GetValueOrDefault("rel") == "noopener noreferrer" &&
                attrs.GetValueOrDefault("style") == "all:revert !important;text-decoration:none !important;color:inherit !important" &&
                Regex.Matches(match.Value, @"\s[a-zA-Z-]+=").Count == 5 &&
                cardLinks++ == 0)
                return "<a>";
            return match.Value;
        });

        // Stil metni ayrıca toplanır; görünümde yalnız etiketler ve stil metni denetlenir.
        var styleText = string.Concat(OutputStyle().Matches(html).Select(m => m.Groups["body"].Value));
        html = OutputStyle().Replace(html, "<style>");
        // Example: "<p>Total: 5</p><style>a{}</style>" reduces to "<p></p><style>a{}". Plain text
        // content is therefore not checked.
        html = string.Concat(OutputTag().Matches(html).Select(m => m.Value)) + styleText;

        if (OutputForbiddenTag().IsMatch(html))
            findings.Add(new SafetyFinding("OUTPUT_FORBIDDEN_ELEMENT", "Görünüm betik ya da gömülü sayfa içeriyor."));
        if (OutputEvent().IsMatch(html))
            findings.Add(new SafetyFinding("OUTPUT_EVENT_ATTRIBUTE", "Görünüm olay özniteliği içeriyor."));
        if (OutputUrl().IsMatch(html))
            findings.Add(new SafetyFinding("OUTPUT_EXTERNAL_URL", "Görünüm dış bir adrese bağlanıyor."));
        if (OutputRefresh().IsMatch(html))
            findings.Add(new SafetyFinding("OUTPUT_META_REFRESH", "Görünüm sayfayı yönlendiriyor."));
        if (ScriptUrl().IsMatch(html))
            findings.Add(new SafetyFinding("OUTPUT_SCRIPT_URL", "Görünümde javascript: bağlantısı var."));
        // Runs over the tags as well as the collected style text, so inline style attributes are
        // covered too.
        if (CssDangerous().IsMatch(html) || CssExternalUrl().IsMatch(html))
            findings.Add(new SafetyFinding("OUTPUT_CSS", "Görünümün stilinde dış adres ya da @import var."));

        return findings;
    }
}
