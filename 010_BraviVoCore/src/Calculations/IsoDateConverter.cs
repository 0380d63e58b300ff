/*
 * Reads and writes DateOnly as a JSON string in exactly the yyyy-MM-dd layout under the invariant
 * culture, so the result does not depend on the machine's locale.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Core.Calculations;

/// <summary>"yyyy-MM-dd" biçimindeki tarihleri okur ve yazar.</summary>
public sealed class IsoDateConverter : JsonConverter<DateOnly>
{
    private const string Format = "yyyy-MM-dd";

    /// <summary>
    /// A JSON null, or text that departs from this layout (such as a single-digit month), ends in a
    /// JsonException.
    /// </summary>
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateOnly.TryParseExact(reader.GetString(), Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : throw new JsonException("Tarih yyyy-MM-dd biçiminde olmalı.");

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
}
