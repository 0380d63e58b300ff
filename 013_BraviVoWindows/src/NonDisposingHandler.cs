namespace BraviVo.Windows;

/// <summary>Verilen işleyiciyi HttpClient kapanınca kapatmadan sarar; işleyici çağıranındır.</summary>
internal sealed class NonDisposingHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    protected override void Dispose(bool disposing)
    {
    }
}
