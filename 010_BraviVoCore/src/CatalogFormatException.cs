namespace BraviVo.Core;

/// <summary>Bir katalog okunamadığında, nedenini kodla taşır.</summary>
public sealed class CatalogFormatException(string code) : FormatException(code)
{
    public string Code { get; } = code;
}
