namespace BraviVo.Core;

/// <summary>
/// Kutular seçeneklerinin geçerli kombinasyonları.
/// UI ve yükleyici aynı çizgide birleşsin diye tek yerde durur.
/// </summary>
public static class AppOpenings
{
    /// <summary>Metin değerini seçeneğe çevirir; bilinmiyorsa boş döner.</summary>
    public static AppOpening? Parse(string? value)
        => value switch
        {
            "kutu-yerel" => AppOpening.BoxLocal,
            "kutu-agrus" => AppOpening.BoxAgrus,
            "ayri-pencere" => AppOpening.SeparateWindow,
            _ => null,
        };

    /// <summary>Metin değerini çalışma biçimine çevirir.</summary>
    public static AppRuntimeKind? Runtime(string? value)
        => value switch
        {
            "node" => AppRuntimeKind.Node,
            "python" => AppRuntimeKind.Python,
            _ => null,
        };

    /// <summary>Metin değerini veri motoruna çevirir.</summary>
    public static AppDataEngine? Engine(string? value)
        => value switch
        {
            "sqlite" => AppDataEngine.Sqlite,
            "postgresql" => AppDataEngine.Postgresql,
            _ => null,
        };

    /// <summary>Kutu seçeneğinde çalışma biçimi neyse odur.</summary>
    public static AppRuntimeKind? RuntimeFor(AppOpening opening) => opening switch
    {
        AppOpening.BoxLocal => AppRuntimeKind.Node,
        AppOpening.BoxAgrus => AppRuntimeKind.Python,
        _ => null,
    };

    /// <summary>Kutu seçeneğinde veri motoru neyse odur.</summary>
    public static AppDataEngine? EngineFor(AppOpening opening) => opening switch
    {
        AppOpening.BoxLocal => AppDataEngine.Sqlite,
        AppOpening.BoxAgrus => AppDataEngine.Postgresql,
        _ => null,
    };

    /// <summary>Çalışma biçimi ve veri motoru seçeneğin çizgisine uyuyorsa geçerlidir.</summary>
    public static bool IsValid(AppOpening opening, AppRuntimeKind? runtime, AppDataEngine? engine)
        => RuntimeFor(opening) == runtime && EngineFor(opening) == engine;

    /// <summary>Ayrı pencere dışındaki her seçenek kutudur.</summary>
    public static bool IsBox(AppOpening opening) => opening != AppOpening.SeparateWindow;
}
