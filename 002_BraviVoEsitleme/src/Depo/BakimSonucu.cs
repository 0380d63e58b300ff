/*
 * Carries the deletion count for each category from one maintenance pass.
 */
namespace BraviVo.Esitleme.Depo;

public sealed record BakimSonucu(int KarantinaSilinen, int GeciciSilinen, int YetimSilinen,
    int RaporSilinen, int GecmisSilinen);
