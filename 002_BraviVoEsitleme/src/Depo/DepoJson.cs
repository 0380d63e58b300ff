/*
 * Holds the store's shared JSON serializer settings: an indented form, and a single-line copy
 * built from it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Esitleme.Depo;

public static class DepoJson
{
    public static readonly JsonSerializerOptions Secenekler = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        MaxDepth = 32,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The copy constructor keeps every setting, including the enum converter, and only turns
    /// indentation off.
    /// </summary>
    public static readonly JsonSerializerOptions Satir = new(Secenekler)
    {
        WriteIndented = false
    };
}
