namespace BraviVo.Presentation;

using BraviVo.Core;

/// <summary>Takili karttaki sertifikanin ekranda gosterilen bilgisi.</summary>
/// <param name="HolderName">Sertifika sahibi.</param>
/// <param name="Kind">Sertifikanin rolu.</param>
/// <param name="Issuer">Veren kurum.</param>
/// <param name="NotAfter">Gecerlilik bitisi.</param>
/// <param name="DaysLeft">Kac gun kaldigi.</param>
public sealed record InsertedCertificate(
    string HolderName,
    CertificateKind Kind,
    string Issuer,
    DateTimeOffset NotAfter,
    int DaysLeft)
{
    /// <summary>Sahip ve kurum bilgisini disarida birakan metin.</summary>
    public override string ToString() => $"InsertedCertificate {{ Kind = {Kind}, DaysLeft = {DaysLeft} }}";
}

/// <summary>Kart surucusu icin gosterilen teklif satiri.</summary>
/// <param name="Text">Gosterilen metin.</param>
/// <param name="Label">Butonun etiketi.</param>
public sealed record CardDriverOffer(
    string Text,
    string Label);

/// <summary>Is filtresi hakkinda gosterilen bilgi.</summary>
/// <param name="Title">Baslik.</param>
/// <param name="Text">Aciklama metni.</param>
/// <param name="ToggleLabel">Degistirme etiketi.</param>
/// <param name="OutsideCount">Filtre disinda kalan satir sayisi.</param>
public sealed record JobFilterInfo(
    string Title,
    string Text,
    string ToggleLabel,
    int OutsideCount);
