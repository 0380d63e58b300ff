namespace BraviVo.Core.InvoiceTemplates;

/// <summary>The style choice is retired; any style other than Standart is
/// legacy and is upgraded to Standart with the notice below.</summary>
public static class TemplateStyles
{
    /// <summary>
    /// Shown when a legacy style is upgraded to Standart.
    /// </summary>
    public const string UpgradedMessage =
        "Görünüm yeni Standart tasarıma güncellendi. Kaydedip yeni dosyaları entegratörünüze yükleyin; eski dosyalarınız değişmedi.";

    /// <summary>
    /// Every value except Standart counts as legacy.
    /// </summary>
    public static bool IsLegacy(TemplateStyle style) => style != TemplateStyle.Standart;
}
