/*
 * JSON helpers around System.Text.Json: ToJson and FromJson build fresh options per call and let a
 * callback adjust them, the Derived variants also add a converter made by
 * DerivedClassJsonConverterAttribute for T, and GetValue maps a scalar JsonElement to a CLR value.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvavex.Serialization;

namespace Elvavex.Helpers;
public static class JsonHelper
{
    // DERIVED CLASS JSON CONVERTER ATTRIBUTE
    public static string SerializeDerived<T>(T target, Action<JsonSerializerOptions>? options = null)
    {
        return target.ToJson(opts =>
        {
            options?.Invoke(opts);
            // Added after the caller's callback, so it sits later in the converter list than any
            // the callback adds.
            opts.Converters.Add(new DerivedClassJsonConverterAttribute().CreateConverter(typeof(T)));
        });
    }
    public static T DeserializeDerived<T>(string json, Action<JsonSerializerOptions>? options = null)
    {
        return json.FromJson<T>(opts =>
        {
            options?.Invoke(opts);
            opts.Converters.Add(new DerivedClassJsonConverterAttribute().CreateConverter(typeof(T)));
        });
    }

    public static string ToJson<T>(this T target, Action<JsonSerializerOptions>? options = null)
    {
        var jsonOptions = new JsonSerializerOptions();
        if (options != null) options(jsonOptions);
        return JsonSerializer.Serialize(target, jsonOptions);
    }
    public static T? FromJson<T>(this string json, Action<JsonSerializerOptions>? options = null)
    {
        // Null or empty input returns default without calling the deserializer: null for reference
        // types, 0 for int.
        if (string.IsNullOrEmpty(json))
            return default;
        var jsonOptions = new JsonSerializerOptions();
        if (options != null) options(jsonOptions);
        return JsonSerializer.Deserialize<T>(json, jsonOptions);
    }

    public static object? GetValue(this JsonElement element)
    {
        // Integers that fit a long come back as long, other numbers as decimal, e.g. 42 gives 42L
        // and 1.5 gives 1.5m; date-like strings come back as DateTime; objects and arrays throw
        // JsonException.
        return element.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.Undefined => null,

            JsonValueKind.Number => element.TryGetInt64(out var number) ? number : (object)element.GetDecimal(),
            JsonValueKind.False => false,
            JsonValueKind.True => true,
            JsonValueKind.String => element.TryGetDateTime(out var date) ? date : element.GetString(),
            _ => throw new JsonException($"'{element.ValueKind}' is not supported"),
        };

    }
}
