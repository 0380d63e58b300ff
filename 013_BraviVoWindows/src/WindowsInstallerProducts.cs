using System.Runtime.InteropServices;
using System.Text;

namespace BraviVo.Windows;

/// <summary>Windows Installer'a kayıtlı bir ürün: ürün kodu, yayıncısı ve sürümü.</summary>
public sealed record InstalledProduct(string ProductCode, string? Publisher, string? Version);

/// <summary>Bir yükseltme koduna bağlı kurulu MSI ürünleri (msi.dll).</summary>
internal static class WindowsInstallerProducts
{
    private const int Success = 0, NoMoreItems = 259, MoreData = 234;

    [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", CharSet = CharSet.Unicode)]
    private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder productCode);
    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfoW", CharSet = CharSet.Unicode)]
    private static extern int MsiGetProductInfo(string product, string property, StringBuilder? value, ref int size);

    /// <summary>Sorgu başarısızsa null; ilgili ürün yoksa boş liste.</summary>
    public static IReadOnlyList<InstalledProduct>? Related(string upgradeCode)
    {
        var products = new List<InstalledProduct>();
        try
        {
            for (var index = 0; ; index++)
            {
                var code = new StringBuilder(39);
                var status = MsiEnumRelatedProducts(upgradeCode, 0, index, code);
                if (status == NoMoreItems) return products;
                if (status != Success) return null;
                var product = code.ToString();
                products.Add(new(product, Info(product, "Publisher"), Info(product, "VersionString")));
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static string? Info(string product, string property)
    {
        var size = 0;
        var status = MsiGetProductInfo(product, property, null, ref size);
        if (status != Success && status != MoreData) return null;
        var value = new StringBuilder(++size);
        return MsiGetProductInfo(product, property, value, ref size) == Success ? value.ToString() : null;
    }
}
