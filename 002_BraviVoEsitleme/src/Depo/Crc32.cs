/*
 * Computes a table-driven CRC-32 checksum, either in one call or incrementally by feeding each
 * chunk's result back into Update.
 */
using System.Buffers.Binary;

namespace BraviVo.Esitleme.Depo;

/// <summary>IEEE CRC-32 (yansitilmis, 0xEDB88320) — sınama toplamı olarak, kriptografik işlev
/// olarak degil.</summary>
internal static class Crc32
{
    private static uint[] Build()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (var b = 0; b < 8; b++)
                crc = (crc & 1) != 0 ? 3988292384u ^ (crc >> 1) : crc >> 1;
            table[i] = crc;
        }
        return table;
    }

    private static readonly uint[] Table = Build();

    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        var cozulen = ~crc;
        foreach (var b in data)
            cozulen = Table[(int)((cozulen ^ b) & 0xFF)] ^ (cozulen >> 8);
        return ~cozulen;
    }

    public static uint Hesapla(ReadOnlySpan<byte> data) => Update(0, data);
}
