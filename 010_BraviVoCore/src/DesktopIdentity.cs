using System.Collections.Generic;

namespace BraviVo.Core;

/// <summary>
/// Bir uygulamanın masaüstüne alınmış biçimini anlatan ad kümeleri.
///
/// Tek yerde durur çünkü yükleyici doğru sürümün orada olup olmadığına,
/// başlatıcı çalışan sürümü bulup onu önüne getirmeye ve ötekiler o sürümü
/// aynı uygulamanın yinelenmiş kopyası sanıp kapatmamaya aynı şeylere bakar;
/// üçü ayrı listeler tutsaydı birbirinden sapardı.
/// </summary>
/// <param name="UninstallKey">Program Ekle/Kaldır’daki anahtar; sürüm bumpunda bile aynı kalmalı yoksa iki kurulu görünür.</param>
/// <param name="DisplayName">Program Ekle/Kaldır’daki ad.</param>
/// <param name="DisplayNameWithVersion">Ada sürüm eki de ekleniyor mu.</param>
/// <param name="Publisher">Yayıncı.</param>
/// <param name="Executable">Gerçekte çalışan ikili.</param>
/// <param name="ProductFileName">Ürünün dosya adı.</param>
/// <param name="ShortcutName">Kısayolun adı.</param>
/// <param name="ShortcutAppId">Kısayolun uygulama kimliği; aynı uygulamanın penceresini bulmak için.</param>
/// <param name="ProductName">Dosyanın özet bilgisindeki ürün adı.</param>
/// <param name="CompanyName">Dosyanın özet bilgisindeki şirket adı.</param>
/// <param name="FocusesRunningWindow">Yeni açılmasın, mevcut pencerenin önüne gelsin.</param>
public sealed record DesktopIdentity(
    string UninstallKey,
    string DisplayName,
    bool DisplayNameWithVersion,
    string Publisher,
    string Executable,
    string ProductFileName,
    string ShortcutName,
    string ShortcutAppId,
    string ProductName,
    string CompanyName,
    bool FocusesRunningWindow)
{
    /// <summary>
    /// Önceki ad kümesi; varsa <see cref="NameSets"/> onu da verir.
    /// </summary>
    public DesktopIdentityNames? Earlier { get; init; }

    /// <summary>
    /// Önce güncel ada, varsa önceki ada bakar.
    /// İkisi de geçerli; ikisiyle de açılmış süreçler aynı uygulama.
    /// </summary>
    public IEnumerable<DesktopIdentity> NameSets
    {
        // Current names come first, then the earlier set when one exists, so a caller stopping at
        // the first match prefers the current copy. Yields one set when Earlier is null, two
        // otherwise.
        get
        {
            // Earlier is cleared on the yielded copy so every set is flat and a consumer never
            // walks into nested names.
            yield return Earlier is null ? this : this with { Earlier = null };

            // Only the four renamed fields are swapped; UninstallKey, Executable, ShortcutAppId,
            // Publisher and the flags stay shared, so both sets point at the same installed app.
            if (Earlier is { } previous)
                yield return this with
                {
                    DisplayName = previous.DisplayName,
                    ProductFileName = previous.ProductFileName,
                    ProductName = previous.ProductName,
                    ShortcutName = previous.ShortcutName,
                    Earlier = null,
                };
        }
    }
}

/// <summary>Sürekliliğini bıraktığımız, bir zaman güncel olmuş ad kümesi.</summary>
public sealed record DesktopIdentityNames(
    string DisplayName,
    string ProductFileName,
    string ProductName,
    string ShortcutName);
