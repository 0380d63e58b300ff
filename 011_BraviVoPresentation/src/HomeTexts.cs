namespace BraviVo.Presentation;

/// <summary>
/// The fixed words on the start page ("Ana Sayfa") — headings and section labels.
/// </summary>
public static class HomeTexts
{
    public const string HomeSubtitle = "Aradığınızı yazın ya da yıldızladıklarınızdan birini seçin.";

    // The e-İmza page.
    public const string JobsTitle = "e-İmza ve mühür";
    public const string JobsSubtitle = "İşlemi seçin, gerekli ortamı birlikte hazırlayalım.";

    // The single search box.
    public const string SearchPlaceholder = "İşlem, hesap, uygulama veya sayfa ara…";
    /// <summary>
    /// Accessible name of the search box, apart from its visible placeholder text.
    /// </summary>
    public const string SearchName = "Bütün sayfalarda ara";
    public const string NoResults = "Bu aramayla sonuç bulunamadı.";

    // Sections of the catalogue.
    public const string GroupJobs = "İşlemler";
    public const string GroupCalculators = "Hesaplamalar";
    public const string GroupApps = "Uygulamalar";
    public const string GroupComponents = "Bileşenler";
    public const string GroupPages = "Sayfalar";

    // Favourites.
    public const string FavoritesTitle = "Yıldızlılar";
    /// <summary>
    /// Shown in place of the favourites list when nothing is starred yet, so it tells how to add
    /// the first item.
    /// </summary>
    public const string FavoritesEmpty =
        "Sık kullandığınız işlemleri, hesapları ve uygulamaları köşelerindeki yıldızla işaretleyin; burada görünürler.";

    public const string GoToJobs = "e-İmza ve mühür işlemlerine git";

    // Catalogue entries show what kind of item they are.
    public const string CalculatorNote = " · tıklayınca hesap açılır";
    /// <summary>
    /// Starts with a separator because it is appended after another label; CalculatorNote is built
    /// the same way, while ComponentNote and PageNote stand alone.
    /// </summary>
    public const string DesktopAppNote = " · tıklayınca Uygulamalar'daki kartı açılır";
    public const string ComponentNote = "Güncellemeler sayfasında";
    public const string PageNote = "Sayfa";

    /// <summary>
    /// The parenthesis explains the effect, since starred items are what the start page lists under
    /// FavoritesTitle.
    /// </summary>
    public const string AddFavorite = "Yıldızlılara ekle (Ana sayfada görünür)";
    public const string RemoveFavorite = "Yıldızlılardan çıkar";

    /// <summary>Accessible name of a star button: the item's name and what pressing it does.</summary>
    public static string FavoriteAutomation(string name, bool starred) =>
        name + ": " + (starred ? "yıldızlılardan çıkar" : "yıldızlılara ekle");
}
