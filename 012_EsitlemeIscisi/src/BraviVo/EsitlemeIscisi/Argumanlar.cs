/*
 * Parses command-line arguments into an immutable record and rejects the whole input on any
 * unknown, repeated or malformed flag. TryParse walks the list once and reads the value after
 * --gorev through GuidOku. It then requires a task id and refuses preview combined with either
 * validation flag. On failure the result is null and the code stays the generic invalid-argument
 * code; on success the code is empty.
 */
using System.Collections.Generic;
using System;

namespace BraviVo.EsitlemeIscisi;

/// <summary>Komut satırı argümanları — çerçeve bilmeden çözülür ve doğrulanır.</summary>
public sealed record Argumanlar(
    Guid GorevId,
    bool Zamanli,
    bool Onizle,
    bool Dogrula,
    bool YalnizDogrula)
{
    private static bool GuidOku(string metin, out Guid g)
    {
        g = Guid.Empty;
        // Varyantlar: 32 hane veya kısa çizgili (D).
        int uzunluk = metin.Length;
        // The length check admits only the N form (32 digits) or the D form (36 characters with
        // hyphens), so braced or parenthesized GUIDs are refused.
        return (uzunluk == 32 || uzunluk == 36)
            && (Guid.TryParseExact(metin, "N", out g) || Guid.TryParseExact(metin, "D", out g));
    }

    public static bool TryParse(IReadOnlyList<string> args, out Argumanlar? sonuc, out string kod)
    {
        sonuc = null; kod = "ESIT_ARGUMAN_GECERSIZ";
        Guid? gorev = null;
        bool zamanli = false, onizle = false, dogrula = false, yalnizDogrula = false;

        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--gorev":
                    if (gorev is not null || i + 1 >= args.Count || !GuidOku(args[i + 1], out var g) || g == Guid.Empty)
                        return false;
                    gorev = g; i++; break;
                case "--zamanli": if (zamanli) return false; zamanli = true; break;
                case "--onizle": if (onizle) return false; onizle = true; break;
                case "--dogrula": if (dogrula) return false; dogrula = true; break;
                case "--yalniz-dogrula": if (yalnizDogrula) return false; yalnizDogrula = true; break;
                default: return false;
            }
        }

        if (gorev is null) return false;
        if (onizle && (dogrula || yalnizDogrula)) return false;

        // --yalniz-dogrula implies Dogrula, so passing only that flag yields Dogrula true and
        // YalnizDogrula true.
        sonuc = new Argumanlar(gorev.Value, zamanli, onizle, dogrula || yalnizDogrula, yalnizDogrula);
        kod = "";
        return true;
    }
}
