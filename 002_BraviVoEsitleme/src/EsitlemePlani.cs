namespace BraviVo.Esitleme;

/// <summary>Planlayıcının seçenekleri; görevden ve çiftin kipinden kurulur.</summary>
public sealed record PlanSecenekleri
{
    public EsitlemeKipi Kip { get; init; }
    /// <summary>FAT ve ağ sürücülerinin 2 sn'lik zaman çözünürlüğü.</summary>
    public TimeSpan ZamanToleransi { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>Tam bir saatlik fark (yaz saati) aynı sayılır.</summary>
    public bool SaatFarkiniKabulEt { get; init; } = true;
    public int SurumSaklamaGun { get; init; } = 30;
    public BulutDosyaKarari Bulut { get; init; }
    public CakismaKurali Cakisma { get; init; }
    /// <summary>Açık dosyaların anahtarları.</summary>
    public IReadOnlySet<string> AcikSol { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public IReadOnlySet<string> AcikSag { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    public bool KapaninceEsitle { get; init; }
    /// <summary>Bu süreden yeni yazılmış dosya sonraki çalışmaya kalır.</summary>
    public TimeSpan YeniDegisenBekleme { get; init; } = TimeSpan.FromMinutes(1);

    public static PlanSecenekleri Gorevden(EsitlemeGorevi gorev, EsitlemeKipi kip) => new()
    {
        Kip = kip,
        SurumSaklamaGun = gorev.SurumSaklamaGun,
        Bulut = gorev.Bulut,
        Cakisma = gorev.Cakisma,
        KapaninceEsitle = gorev.AcikDosya.KapaninceEsitle,
    };

    /// <summary>Açık bulunan yolları planlayıcının karşılaştırdığı anahtarlara çevirir.</summary>
    public static IReadOnlySet<string> Acik(IReadOnlyList<string> yollar)
        => yollar.Select(AdAnahtari.Siki).ToHashSet(StringComparer.Ordinal);
}

/// <summary>Bir çiftin eşitleme planı; önizleme dosyasında JSON olarak da durur.</summary>
public sealed record EsitlemePlani
{
    public EsitlemeKipi Kip { get; init; }
    public IReadOnlyList<EsitlemeEylemi> Eylemler { get; init; } = [];
    public IReadOnlyList<AtlananOge> Atlananlar { get; init; } = [];
    public IReadOnlyList<AyniOge> Ayniler { get; init; } = [];
    /// <summary>İki yandan da kalktığı için tabandan düşecek anahtarlar.</summary>
    public IReadOnlyList<string> TabanSilinecek { get; init; } = [];
    public IReadOnlyList<string> Uyarilar { get; init; } = [];
    public IReadOnlyList<string> KapaninceEsitlenecek { get; init; } = [];
    public PlanOzeti Ozet { get; init; } = new();
    public bool IlkCalisma { get; init; }

    public bool BosMu => Eylemler.Count == 0;
}

public sealed record PlanOzeti
{
    public int Kopyalanan { get; init; }
    public int Guncellenen { get; init; }
    public int Silinen { get; init; }
    public int AdDegisen { get; init; }
    public int Cakisma { get; init; }
    public int Ayni { get; init; }
    public int Atlanan { get; init; }
    public int Ertelenen { get; init; }
    public int KlasorOlusturulan { get; init; }
    public int KlasorSilinen { get; init; }
    public int IkiTarafta { get; init; }
    public int HedefteFazlalik { get; init; }
    public int BulutSorusuBekleyen { get; init; }
    public int Suzgeclenen { get; init; }
    public int OkunamayanKlasor { get; init; }
    public long KopyalanacakBayt { get; init; }
}
