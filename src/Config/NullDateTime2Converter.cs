using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvavex.Config;

/// <summary>
/// An unset date is written as null, and a null reads back as an unset date.
/// </summary>
public class NullDateTime2Converter : JsonConverter<DateTime>
{
    public override bool HandleNull => true;

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType == JsonTokenType.Null ? default : reader.GetDateTime();

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        if (value == default)
            writer.WriteNullValue();
        else
            writer.WriteStringValue(value);
    }
}
