/*
 * Hands the raw arguments and an environment from IsciOrtami.Ortamdan to IsciGirisi.Calistir and
 * returns its result.
 */
using BraviVo.EsitlemeIscisi;

return IsciGirisi.Calistir(args, IsciOrtami.Ortamdan());

internal partial class Program
{
}
