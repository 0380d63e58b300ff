/*
 * Immutable value record holding a path, size, last-write time and SaatFarki flag.
 */
namespace BraviVo.Esitleme;

public sealed record AyniOge(string Yol, long Boyut, DateTimeOffset SonYazma, bool SaatFarki);
