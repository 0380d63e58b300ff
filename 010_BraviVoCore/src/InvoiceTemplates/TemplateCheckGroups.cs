/*
 * Six string constants name the groups that template checks are sorted under, each an uppercase
 * Turkish label.
 */
namespace BraviVo.Core.InvoiceTemplates;

/// <summary>Denetim grupları.</summary>
public static class TemplateCheckGroups
{
    public const string Definition = "BİLGİLER";
    public const string Security = "GÜVENLİK";
    public const string Integrity = "SYLENIA KARTI";
    public const string Visible = "BELGEDE GÖRÜNÜYOR";
    public const string Gib = "GİB KURALLARI";
    public const string File = "DOSYA";
}
