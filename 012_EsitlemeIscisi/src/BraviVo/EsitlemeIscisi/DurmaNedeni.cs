namespace BraviVo.EsitlemeIscisi;

/// <summary>İlk gelen durma isteğinin kaynağı; Yok (0) henüz istek olmadığını gösterir.</summary>
public enum DurmaNedeni { Yok, Oturum, Kullanici, Guncelleme }
