/*
 * Checks a JSON parameter object against a set of allowed property names and reads typed values
 * from it within limits. The constructor clears Ok if any property name is not allowed. Each
 * reader returns a value or null, and clears Ok when a required value is missing or a present
 * value has the wrong kind, length, count or range. Ok never returns to true, so callers can read
 * every value and then check Ok once.
 */
using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Validates the parameters of a private capability against the names it allows.
/// </summary>
public sealed class CapabilityParameters
{
    private readonly JsonElement _object;
    private readonly HashSet<string> _allowed;
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

    public bool Ok { get; private set; } = true;

    public CapabilityParameters(JsonElement parameters, params string[] allowed)
    {
        _allowed = new HashSet<string>(allowed, StringComparer.Ordinal);
        _object = parameters;
        // A non-object leaves Ok true here, but every later read then finds nothing, so only
        // required reads clear Ok.
        if (parameters.ValueKind == JsonValueKind.Object)
        {
            foreach (var member in parameters.EnumerateObject())
            {
                if (!_allowed.Contains(member.Name))
                    Ok = false;
            }
        }
    }

    private bool TryGet(string name, out JsonElement value)
    {
        value = default;
        // The kind check comes first because TryGetProperty throws on an element that is not an
        // object.
        return _object.ValueKind == JsonValueKind.Object && _object.TryGetProperty(name, out value);
    }

    public string? Str(string name, int maxLength, bool required = true,
        Func<string, bool>? valid = null)
    {
        if (!TryGet(name, out var v))
        {
            if (required) Ok = false;
            return null;
        }
        if (v.ValueKind != JsonValueKind.String)
        {
            Ok = false;
            return null;
        }
        var value = v.GetString()!;
        // With maxLength 3, "abcd" fails and clears Ok even when the name is optional.
        if (value.Length > maxLength || (valid is not null && !valid(value)))
        {
            Ok = false;
            return null;
        }
        return value;
    }

    public long? ReadLong(string name, long min, long max, bool required = true)
    {
        if (!TryGet(name, out var v))
        {
            if (required) Ok = false;
            return null;
        }
        // Bounds are inclusive; 2.5 or a number outside the Int64 range fails TryGetInt64.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out var n) || n < min || n > max)
        {
            Ok = false;
            return null;
        }
        return n;
    }

    public IReadOnlyList<string>? ReadStrings(string name, int maxItems, int maxLength, bool required = true)
    {
        if (!TryGet(name, out var v))
        {
            if (required) Ok = false;
            return null;
        }
        if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() > maxItems)
        {
            Ok = false;
            return null;
        }
        var list = new List<string>();
        foreach (var item in v.EnumerateArray())
        {
            // One bad item discards the whole list, not just that item.
            if (item.ValueKind != JsonValueKind.String) { Ok = false; return null; }
            var s = item.GetString()!;
            if (s.Length > maxLength) { Ok = false; return null; }
            list.Add(s);
        }
        return list;
    }

    public bool? Bool(string name, bool required = true)
    {
        if (!TryGet(name, out var v))
        {
            if (required) Ok = false;
            return null;
        }
        if (v.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            Ok = false;
            return null;
        }
        return v.GetBoolean();
    }
}
