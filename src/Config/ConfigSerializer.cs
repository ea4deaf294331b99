/*
 * Serializes and deserializes JSON with one shared options set: indented output, with enums
 * written by name. Both readers, from a string or a stream, rethrow any failure as an Exception
 * whose message the caller builds and whose inner exception is the original.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvavex.Config;

/// <summary>
/// Reads and writes every persisted file as JSON.
/// </summary>
public class ConfigSerializer
{
    /// <summary>
    /// Static, so every instance and call shares these settings; DataType.String is written as
    /// "String".
    /// </summary>
    private static readonly JsonSerializerOptions options = new JsonSerializerOptions
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public T Deserialize<T>(string json, Func<Exception, string> errorMessage)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }
        catch (Exception ex)
        {
            throw new Exception(errorMessage(ex), ex);
        }
    }

    public T DeserializeStream<T>(Stream stream, Func<Exception, string> errorMessage)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(stream, options);
        }
        catch (Exception ex)
        {
            throw new Exception(errorMessage(ex), ex);
        }
    }

    public string Serialize<T>(T item) => JsonSerializer.Serialize(item, options);
}
