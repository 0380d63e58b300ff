/*
 * Decides whether a sync plan changes a large enough share of the files to raise a red warning,
 * working from raw counts or from a PlanOzeti.
 */
namespace BraviVo.Esitleme;

public sealed record DegisimUyarisi(bool Kirmizi, double Oran, int Degisen, int Payda)
{
    /// <summary>
    /// An empty code means no warning.
    /// </summary>
    public string Kod => Kirmizi ? "ESIT_DEGISIM_YUKSEK" : "";
}

public static class DegisimHesabi
{
    public const double VarsayilanOran = 0.30;
    public const int VarsayilanEnAz = 10;

    /// <summary>
    /// Oran: (guncellenen + silinen + cakisma) / (iki tarafta olan + silinen).
    /// Uyari icin en az enAz degisim ve esik oranina ulasilmasi gerekir.
    /// </summary>
    public static DegisimUyarisi Hesapla(int guncellenen, int silinen, int cakisma, int ikiTarafta,
        double esikOran = VarsayilanOran, int enAz = VarsayilanEnAz)
    {
        // Negative counts are treated as zero.
        var degisen = Math.Max(0, guncellenen) + Math.Max(0, silinen) + Math.Max(0, cakisma);
        var payda = Math.Max(0, ikiTarafta) + Math.Max(0, silinen);
        // Example: 4 updated, 2 deleted, 6 conflicts and 20 on both sides give 12 / 22 ≈ 0.545,
        // which is at least 0.30 with 12 ≥ 10, so red; a zero denominator gives 0.
        var oran = payda == 0 ? 0.0 : Math.Min(1.0, (double)degisen / payda);
        // The degisen > 0 test keeps a zero change count from being red when enAz is zero or
        // negative.
        return new DegisimUyarisi(Kirmizi: degisen >= enAz && degisen > 0 && oran >= esikOran,
            Oran: oran, Degisen: degisen, Payda: payda);
    }

    public static DegisimUyarisi Hesapla(PlanOzeti ozet, double esikOran = VarsayilanOran, int enAz = VarsayilanEnAz)
        => Hesapla(ozet.Guncellenen, ozet.Silinen, ozet.Cakisma, ozet.IkiTarafta, esikOran, enAz);
}
