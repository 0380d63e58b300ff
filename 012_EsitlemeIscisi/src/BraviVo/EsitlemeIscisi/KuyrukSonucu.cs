namespace BraviVo.EsitlemeIscisi;

/// <summary>Kuyruk.Al sonucu.</summary>
public enum KuyrukSonucu { Alindi, GorevCalisiyor, ZamanAsimi, Durduruldu }
