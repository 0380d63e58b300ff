/*
 * Reads and writes two binary formats for the same set of entries. One is a full snapshot with a
 * generation number. The other is an append-only journal whose header carries a generation and
 * whose records either put or remove an entry. Every unit is protected by a CRC32 of its preceding
 * bytes. Readers treat bad signatures, CRC mismatches, out-of-range counts, truncation and
 * leftover bytes as unusable data rather than throwing. Journal replay applies records in order
 * into a dictionary and stops at the first damaged one, reporting the offset where the valid
 * prefix ends.
 */
using System.Text;

namespace BraviVo.Esitleme.Depo;

/// <summary>
/// Bundles a loaded base with its state, the number of journal records applied and whether a
/// damaged journal tail was cut.
/// </summary>
public sealed record TabanYuklemesi(Taban Taban, TabanDurumu Durum,
    int GunlukKaydi, bool GunlukKuyrukKesik);

internal static class TabanBicimi
{
    public const string SnapshotImzasi = "PUSTAB01";
    public const string GunlukImzasi = "PUSJRN01";
    public const int SnapshotSurumu = 1;
    public const int GunlukSurumu = 1;
    /// <summary>
    /// Caps the record count read from a snapshot so a bad count cannot request a huge list
    /// capacity.
    /// </summary>
    public const int EnCokKayit = 50_000_000;
    /// <summary>
    /// Tag bytes that start each journal record. Any other value ends replay.
    /// </summary>
    private const byte Koy = 1, Cikar = 2;

    public sealed record Snapshot(long Nesil, List<TabanKaydi> Kayitlar);

    /// <summary>
    /// The layout is signature, Int32 version, Int64 generation, Int32 count, then per entry a
    /// length-prefixed UTF-8 path, an Int64 size and Int64 UTC ticks. A 4-byte CRC of all of it
    /// follows.
    /// </summary>
    public static void SnapshotYaz(Stream hedef, long nesil, IReadOnlyCollection<TabanKaydi> kayitlar)
    {
        var crc = new CrcYazici(hedef);
        using (var yazici = new BinaryWriter(crc, Encoding.UTF8, leaveOpen: true))
        {
            yazici.Write(Encoding.ASCII.GetBytes(SnapshotImzasi));
            yazici.Write(SnapshotSurumu);
            yazici.Write(nesil);
            yazici.Write(kayitlar.Count);
            // Ordinal ordering by path makes the same set of entries always produce identical
            // bytes.
            foreach (TabanKaydi kayit in kayitlar.OrderBy(k => k.Yol, StringComparer.Ordinal))
            {
                yazici.Write(kayit.Yol);
                yazici.Write(kayit.Boyut);
                yazici.Write(kayit.SonYazma.UtcTicks);
            }
        }
        // The writer is disposed first, so every body byte has passed through the CRC wrapper
        // before the checksum is appended directly to the target.
        byte[] crcBayt = BitConverter.GetBytes(crc.Crc);
        hedef.Write(crcBayt);
    }

    public static (Snapshot? Tabanlama, bool YeniSurum) SnapshotOku(byte[] bayt)
    {
        try
        {
            // 8 + 4 + 8 + 4 + 4 = 28 bytes is the size of a snapshot with zero entries, so
            // anything shorter cannot be valid.
            if (bayt.Length < SnapshotImzasi.Length + 4 + 8 + 4 + 4)
            {
                return (null, false);
            }
            if (Encoding.ASCII.GetString(bayt, 0, SnapshotImzasi.Length) != SnapshotImzasi)
            {
                return (null, false);
            }
            // The whole body is checked against the trailing CRC before any field is parsed.
            uint beklenenCrc = BitConverter.ToUInt32(bayt, bayt.Length - 4);
            if (Crc32.Hesapla(bayt.AsSpan(0, bayt.Length - 4)) != beklenenCrc)
            {
                return (null, false);
            }
            using var okuyucu = new BinaryReader(new MemoryStream(bayt, 0, bayt.Length - 4), Encoding.UTF8);
            okuyucu.ReadBytes(SnapshotImzasi.Length);
            int surum = okuyucu.ReadInt32();
            // A newer version returns true in the second slot, so the caller can tell a snapshot
            // it cannot read apart from a damaged one.
            if (surum > SnapshotSurumu)
            {
                return (null, true);
            }
            if (surum < 1)
            {
                return (null, false);
            }
            long nesil = okuyucu.ReadInt64();
            int say = okuyucu.ReadInt32();
            if (say < 0 || say > EnCokKayit)
            {
                return (null, false);
            }
            var kayitlar = new List<TabanKaydi>(say);
            for (int i = 0; i < say; i++)
            {
                string yol = okuyucu.ReadString();
                long boyut = okuyucu.ReadInt64();
                long ticks = okuyucu.ReadInt64();
                kayitlar.Add(new TabanKaydi(yol, boyut, new DateTimeOffset(ticks, TimeSpan.Zero)));
            }
            // Leftover bytes after the counted entries mean the count and the content disagree, so
            // the snapshot is rejected.
            if (okuyucu.BaseStream.Position != okuyucu.BaseStream.Length)
            {
                return (null, false);
            }
            return (new Snapshot(nesil, kayitlar), false);
        }
        catch (Exception e) when (e is EndOfStreamException or IOException
            or ArgumentException or FormatException)
        {
            return (null, false);
        }
    }

    /// <summary>
    /// The header is the signature, the Int32 version and the Int64 generation, followed by the CRC
    /// of those 20 bytes.
    /// </summary>
    public static byte[] GunlukBasligi(long nesil)
    {
        byte[] govde;
        using (var bellek = new MemoryStream())
        {
            using (var yazici = new BinaryWriter(bellek, Encoding.UTF8, leaveOpen: true))
            {
                yazici.Write(Encoding.ASCII.GetBytes(GunlukImzasi));
                yazici.Write(GunlukSurumu);
                yazici.Write(nesil);
            }
            govde = bellek.ToArray();
        }
        byte[] crcBayt = BitConverter.GetBytes(Crc32.Hesapla(govde));
        return govde.Concat(crcBayt).ToArray();
    }

    /// <summary>
    /// 8 + 4 + 8 + 4 = 24 bytes, which is also where the first journal record begins.
    /// </summary>
    public static int GunlukBasligiUzunlugu => GunlukImzasi.Length + 4 + 8 + 4;

    /// <summary>
    /// Writes a put record when koy is set and a remove record otherwise. In the remove case
    /// cikarAnahtar is required. The CRC covers only this record's body.
    /// </summary>
    public static void KayitYaz(Stream hedef, TabanKaydi? koy, string? cikarAnahtar)
    {
        using var bellek = new MemoryStream();
        using (var yazici = new BinaryWriter(bellek, Encoding.UTF8, leaveOpen: true))
        {
            if (koy is not null)
            {
                yazici.Write(Koy);
                yazici.Write(koy.Yol);
                yazici.Write(koy.Boyut);
                yazici.Write(koy.SonYazma.UtcTicks);
            }
            else
            {
                yazici.Write(Cikar);
                yazici.Write(cikarAnahtar!);
            }
        }
        byte[] govde = bellek.ToArray();
        hedef.Write(govde);
        hedef.Write(BitConverter.GetBytes(Crc32.Hesapla(govde)));
    }

    /// <summary>
    /// Returns null for a short buffer, a wrong signature, a header CRC mismatch or any version
    /// other than exactly GunlukSurumu. Otherwise it returns the generation.
    /// </summary>
    public static long? GunlukNesli(byte[] bayt)
    {
        if (bayt.Length < GunlukBasligiUzunlugu)
        {
            return null;
        }
        if (Encoding.ASCII.GetString(bayt, 0, GunlukImzasi.Length) != GunlukImzasi)
        {
            return null;
        }
        int basligovde = GunlukBasligiUzunlugu - 4;
        if (Crc32.Hesapla(bayt.AsSpan(0, basligovde))
            != BitConverter.ToUInt32(bayt, basligovde))
        {
            return null;
        }
        if (BitConverter.ToInt32(bayt, GunlukImzasi.Length) != GunlukSurumu)
        {
            return null;
        }
        return BitConverter.ToInt64(bayt, GunlukImzasi.Length + 4);
    }

    public static (int Kabul, bool Kuyruk, int Konum) GunlukUygula(
        byte[] bayt, Dictionary<string, TabanKaydi> durum)
    {
        int kabul = 0, konum = GunlukBasligiUzunlugu;
        // Each record is parsed from a stream starting at its own offset. An unknown tag, a CRC
        // mismatch or a read past the end stops replay and returns the offset of that record with
        // the tail flag set, so only the valid prefix counts.
        while (konum < bayt.Length)
        {
            try
            {
                using var bellek = new MemoryStream(bayt, konum, bayt.Length - konum);
                using var okuyucu = new BinaryReader(bellek, Encoding.UTF8);
                byte t = okuyucu.ReadByte();
                TabanKaydi? koy = null;
                string? cikar = null;
                if (t == Koy)
                {
                    // C# evaluates arguments left to right, so path, size and ticks are read in
                    // the order KayitYaz wrote them.
                    koy = new TabanKaydi(okuyucu.ReadString(), okuyucu.ReadInt64(),
                        new DateTimeOffset(okuyucu.ReadInt64(), TimeSpan.Zero));
                }
                else if (t == Cikar)
                {
                    cikar = okuyucu.ReadString();
                }
                else
                {
                    return (kabul, true, konum);
                }
                // The stream starts at konum, so its position after the fields is exactly the body
                // length that the CRC covers.
                int govdeUzunluk = (int)bellek.Position;
                uint crc = okuyucu.ReadUInt32();
                if (Crc32.Hesapla(bayt.AsSpan(konum, govdeUzunluk)) != crc)
                {
                    return (kabul, true, konum);
                }
                if (koy is not null)
                {
                    durum[koy.Anahtar] = koy;
                }
                else
                {
                    durum.Remove(cikar!);
                }
                kabul++;
                // The offset moves past the body and its CRC. For example, removing key "a" takes
                // tag 1 + length prefix 1 + 1 byte = 3, plus 4, so 7 bytes.
                konum += govdeUzunluk + 4;
            }
            catch (Exception e) when (e is EndOfStreamException or IOException
                or ArgumentException or FormatException)
            {
                return (kabul, true, konum);
            }
        }
        return (kabul, false, konum);
    }
}
