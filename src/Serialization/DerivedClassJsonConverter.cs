/*
 * Supplies System.Text.Json converters that write a "$type" discriminator into each object and
 * read it back to choose the concrete type. The attribute builds an AutomaticPolymorphicConverter
 * from a per-type cached list of derived types. The DI variant takes its list from the runtime
 * types of services registered for TBase. Both map simple type names to types, and both read and
 * write by calling the serializer again with options that no longer hold this converter.
 */
using Elvavex.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Elvavex.Serialization;

/// <summary>
/// Attribut pro přemapování na správnou metodu pro derivovanou classu
/// </summary>
/// <remarks>
/// https://stackoverflow.com/questions/11069940/deserialize-child-classes-to-the-correct-child-type
/// </remarks>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Interface , AllowMultiple = false)]
public class DerivedClassJsonConverterAttribute : JsonConverterAttribute
{
    // Cache pro typy, aby se skenovalo assembly jen jednou
    private static readonly ConcurrentDictionary<Type, List<Type>> _derivedTypesCache = new ConcurrentDictionary<Type, List<Type>>();

    /// <summary>
    /// The first list stored for a type is the one reused by later calls for that type.
    /// </summary>
    public override System.Text.Json.Serialization.JsonConverter CreateConverter(Type typeToConvert)
    {
        
        // Automatické nalezení všech typů, které dědí z typeToConvert
        // Použijeme cache, aby se operace nevykonávala opakovaně

        List<Type> derivedTypes = _derivedTypesCache.GetOrAdd(typeToConvert, ReflectionHelper.GetDerivedTypes(typeToConvert));

        // Vytvoření instance obecného AutomaticPolymorphicConverter<TypeToConvert>
        // Používáme reflexi k vytvoření instance obecného typu (Open Generic Type)
        Type converterType = typeof(AutomaticPolymorphicConverter<>).MakeGenericType(typeToConvert);

        // Vytvoření instance konvertoru, předání seznamu nalezených typů
        return (JsonConverter)Activator.CreateInstance(converterType, derivedTypes);
    }

}


public class AutomaticPolymorphicDIConverter<TBase> : AutomaticPolymorphicConverter<TBase> where TBase : class
{
    private IServiceProvider provider;

    public AutomaticPolymorphicDIConverter(IServiceProvider provider): base(getTypes(provider))
    {
        this.provider = provider;
    }

    /// <summary>
    /// Static because it runs in the base constructor call, before provider is assigned; resolving
    /// the services creates their instances just to read their types.
    /// </summary>
    static IEnumerable<Type> getTypes(IServiceProvider provider)
    {
        return provider.GetServices<TBase>().Select(it => it.GetType()).ToList();
    }
}

/// <summary>
/// Univerzální JS konvertor, který automaticky zpracuje polymorfní třídu (TBase).
/// </summary>
/// <typeparam name="TBase">Abstraktní třída, na kterou je atribut aplikován.</typeparam>
public class AutomaticPolymorphicConverter<TBase> : JsonConverter<TBase> where TBase : class
{
    private readonly Dictionary<string, Type> _nameToType;
    private readonly Dictionary<Type, string> _typeToName;
    private const string DiscriminatorName = "$type";

    public AutomaticPolymorphicConverter(IEnumerable<Type> derivedTypes)
    {
        // Keys are simple names such as "Article", so two types sharing a name make ToDictionary
        // throw.
        _nameToType = derivedTypes.ToDictionary(t => t.Name, t => t);
        _typeToName = _nameToType.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
    }

    public override TBase Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;

        // Utf8JsonReader is a struct, so the copy looks ahead for "$type" while the real reader
        // stays at the object start for the full deserialization below.
        Utf8JsonReader readerClone = reader;

        if (readerClone.TokenType != JsonTokenType.StartObject)
            throw new JsonException("Očekáván začátek JSON objektu.");

        string typeName = null;
        // The scan ends at the first "$type" name or the first EndObject token, whichever comes
        // first.
        while (readerClone.Read())
        {
            if (readerClone.TokenType == JsonTokenType.PropertyName)
            {
                string propertyName = readerClone.GetString();
                // Moves onto the property's value; GetString throws if a "$type" value is not a
                // string.
                readerClone.Read();

                if (propertyName == DiscriminatorName)
                {
                    typeName = readerClone.GetString();
                    break;
                }
            }
            else if (readerClone.TokenType == JsonTokenType.EndObject)
            {
                break;
            }
        }

        Type targetType = null;
        if (string.IsNullOrEmpty(typeName))
        {
            if(typeof(TBase)== typeof(Elvavex.Contents.ContentBase)) throw new JsonException($"Chybějící typový diskriminátor při deserializaci {typeof(TBase).Name} -> {typeToConvert.Name}. Zkontrolovat [ContentConverterFactoryAttribute].");

            throw new JsonException($"Chybějící typový diskriminátor při deserializaci {typeof(TBase).Name} -> {typeToConvert.Name}.");
        }
        

        // Names outside the map, such as the full names Write emits for unmapped types, are looked
        // up by ReflectionHelper and must still be assignable to TBase.
        if (!_nameToType.TryGetValue(typeName, out targetType))
        {
            if (targetType == null) targetType = ReflectionHelper.FindType(typeName, true);

            if (targetType == null || !typeof(TBase).IsAssignableFrom(targetType))
                throw new JsonException($"Neznámý typový diskriminátor '{typeName}' při deserializaci {typeof(TBase).Name} -> {typeToConvert.Name}.");
        }

        // Without this, the inner call could come back into this converter instead of reading the
        // concrete type's members.
        JsonSerializerOptions cleanOptions = GetOptionsWithoutCurrentConverter(options);

        // Deserialize consumes the whole object from the original reader, leaving it on EndObject
        // as the converter contract requires.
        return (TBase)JsonSerializer.Deserialize(ref reader, targetType, cleanOptions);
    }

    public override void Write(Utf8JsonWriter writer, TBase value, JsonSerializerOptions options)
    {
        // The serializer handles null itself and does not pass it here unless HandleNull is
        // overridden, so value is non-null.
        Type runtimeType = value.GetType();
        
        if (!_typeToName.TryGetValue(runtimeType, out string typeName))
        {
            typeName = runtimeType.ToString();
        }

        JsonSerializerOptions cleanOptions = GetOptionsWithoutCurrentConverter(options);

        JsonElement element = JsonSerializer.SerializeToElement(value, runtimeType, cleanOptions);

        // "$type" is written before the concrete members, e.g. {"$type":"Article","Title":"x"}.
        writer.WriteStartObject();
        writer.WriteString(DiscriminatorName, typeName);

        foreach (var property in element.EnumerateObject())
        {
            property.WriteTo(writer);
        }

        writer.WriteEndObject();
    }

    private JsonSerializerOptions GetOptionsWithoutCurrentConverter(JsonSerializerOptions originalOptions)
    {
        // The options are copied, so the caller's options stay unchanged; the plain
        // DefaultJsonTypeInfoResolver also means modifiers on the original resolver do not apply
        // to the inner call.
        var newOptions = new JsonSerializerOptions(originalOptions);
        newOptions.TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver();

        // Iterates backwards so RemoveAt does not shift indices that are still to be visited.
        for (int i = newOptions.Converters.Count - 1; i >= 0; i--)
        {
            var converterType = newOptions.Converters[i].GetType();

            if (converterType == typeof(DerivedClassJsonConverterAttribute) || newOptions.Converters[i] is AutomaticPolymorphicConverter<TBase>)
            {
                newOptions.Converters.RemoveAt(i);
            }
        }

        return newOptions;
    }
}
