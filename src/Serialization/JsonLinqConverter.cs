/*
 * Converts LINQ expression trees to and from JSON as an object with one "Expression" property,
 * whose string value is the Serialize.Linq text of the tree. The factory returns this converter
 * for each type it is asked about.
 */
using Serialize.Linq.Serializers;
using System;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serialize.Linq.Factories;

namespace Elvavex.Serialization;

public class JsonLinqConverter : JsonConverter<Expression>
{
    public override Expression? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
       
        var serializer = new ExpressionSerializer(new Serialize.Linq.Serializers.JsonSerializer(), (FactorySettings) null);

        if (reader.TokenType == JsonTokenType.Null) return null;

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            throw new JsonException();
        }

        // Accepts exactly {"Expression": "<text>"}; a missing or differently named first property
        // throws JsonException.
        reader.Read();
        // Čtění JSON objektu: {"Expression": "..."}
        if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException();
        string propertyName = reader.GetString();
        if (propertyName != "Expression") throw new JsonException();

        reader.Read();
        // GetString throws if the property value is not a string or null.
        string json = reader.GetString();

        // Leaves the reader on EndObject, where the serializer expects a converter to stop.
        reader.Read(); // EndObject

        return serializer.DeserializeText(json);
    }

    public override void Write(Utf8JsonWriter writer, Expression? value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        if (value == null) writer.WriteNullValue();
        else
        {
            var serializer = new ExpressionSerializer(new Serialize.Linq.Serializers.JsonSerializer(), (FactorySettings) null);
            // The tree is serialized to text and written as a string value, not as nested JSON.
            var obj = serializer.SerializeText(value);
            writer.WriteString("Expression", obj);
        }

        writer.WriteEndObject();
    }
}

public class JsonLinqFactory : JsonConverterFactory
{
    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        return new JsonLinqConverter();
    }

    /// <summary>
    /// Accepts any type, so every type the serializer asks this factory about is handled by
    /// JsonLinqConverter.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
        return true;
    }
}
