/*
 * Bundles a read value with its BelgeDurumu, DosyaSurumu and GocYapildi flag.
 */
namespace BraviVo.Esitleme.Depo;

public sealed record BelgeOkuma<T>(T Deger, BelgeDurumu Durum, int DosyaSurumu, bool GocYapildi);
