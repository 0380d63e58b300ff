namespace BraviVo.Esitleme.Windows;

/// <summary>Bu bilgisayarda eşitleme çiftlerinin girmemesi gereken klasörler.</summary>
public static class WindowsKorunanKokler
{
    /// <summary>
    /// Windows, program ve ortak uygulama verisi klasörleri bütün ağaçlarıyla; kullanıcı profili yalnız
    /// kendisi (altındaki Belgeler gibi klasörler seçilebilir). Verilen veri kökü de ağacıyla korunur.
    /// </summary>
    public static KorunanKokler Olustur(string? veriKoku)
    {
        var yollar = new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
        }.Select(Environment.GetFolderPath).Append(veriKoku);
        var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new KorunanKokler(Dolu(yollar), Dolu([profil]));
    }

    /// <summary>Her korunan kökün bağları çözülmüş gerçek yolunu da ekler; bağ yoluyla seçilen klasör de korunur.</summary>
    public static KorunanKokler Gercekleriyle(KorunanKokler korunan) =>
        new(Ekle(korunan.Yollar), Ekle(korunan.YalnizKendisi));

    private static IEnumerable<string> Ekle(IReadOnlyList<string> yollar) =>
        yollar.Concat(yollar.Select(WindowsDosyaSistemi.GercekYolunuBul).Where(y => y is not null)
            .Select(y => KlasorZinciri.DuzYol(y!))).Distinct(StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> Dolu(IEnumerable<string?> yollar) =>
        yollar.Where(y => !string.IsNullOrEmpty(y)).Select(y => y!);
}
