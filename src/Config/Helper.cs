/*
 * Gives a base type polymorphic JSON by writing and reading a "$type" property that holds the
 * concrete class's short name. When System.Text.Json asks the attribute for a converter, it looks
 * up the concrete types derived from the target type, caches that list per type, and builds an
 * AutomaticPolymorphicConverter for the target type. The converter maps names to types in both
 * directions. Read peeks ahead for the discriminator and then deserializes that concrete type,
 * while Write serializes the concrete type and puts the discriminator in front.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvavex.Contents;
using Elvavex.Helpers;

namespace Elvavex.Config
{
    /// <summary>
    /// Atribut pro automatickou náhradu DerivedClassJsonConverter.
    /// Automaticky hledá všechny konkrétní implementace při serializaci i deserializaci.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Interface, AllowMultiple = false)]
    public class DerivedClassJsonConverterAttribute : JsonConverterAttribute
    {
        // Cache pro typy, abychom je nemuseli hledat při každém dotazu
        private static readonly ConcurrentDictionary<Type, List<Type>> _derivedTypesCache = new();

        /// <summary>
        /// The derived-type list for each type is kept in a static cache shared by every attribute
        /// instance, but a new converter is built on each call.
        /// </summary>
        public override JsonConverter? CreateConverter(Type typeToConvert)
        {
            // Získáme všechny nalezené potomky daného typu
            var derivedTypes = _derivedTypesCache.GetOrAdd(
                typeToConvert,
                ReflectionHelper.GetDerivedTypes(typeToConvert)
            );

            // Vytvoříme dynamický konvertor pro daný bázový typ a předáme mu seznam runtime typů
            var converterType = typeof(AutomaticPolymorphicConverter<>).MakeGenericType(typeToConvert);
            // The derived list is passed as the single constructor argument, matching the
            // converter's IEnumerable<Type> parameter.
            return (JsonConverter)Activator.CreateInstance(converterType, [derivedTypes])!;
        }
    }

    /// <summary>
    /// Univerzální konvertor, který automaticky přiřadí typy nalezené v aplikaci
    /// </summary>
    public class AutomaticPolymorphicConverter<TBase> : JsonConverter<TBase> where TBase : class
    {
        private readonly Dictionary<string, Type> _nameToType;
        private readonly Dictionary<Type, string> _typeToName;
        private const string DiscriminatorName = "$type";

        /// <summary>
        /// Type.Name is the key, so two derived types with the same short name in different
        /// namespaces make ToDictionary throw an ArgumentException.
        /// </summary>
        public AutomaticPolymorphicConverter(IEnumerable<Type> derivedTypes)
        {
            // Použijeme konkrétní jméno třídy (Type.Name) jako diskriminátor JSONu
            _nameToType = derivedTypes.ToDictionary(t => t.Name, t => t);
            _typeToName = _nameToType.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);
        }

        public override TBase? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;

            // Utf8JsonReader is a struct, so this copy scans ahead while the original reader stays
            // on the StartObject token and is later handed whole to Deserialize.
            var readerClone = reader;

            if (readerClone.TokenType != JsonTokenType.StartObject)
                throw new JsonException("Očekáván začátek JSON objektu.");

            string? typeName = null;
            // The scan ends at the first property named "$type" or at the first EndObject token it
            // meets, whichever comes first.
            while (readerClone.Read())
            {
                if (readerClone.TokenType == JsonTokenType.PropertyName)
                {
                    var propertyName = readerClone.GetString();
                    // Moves onto the property's value so that GetString reads the value rather
                    // than the name.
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

            // Rychlé vyhledání v automaticky vygenerovaném Dictionary
            if (string.IsNullOrEmpty(typeName) || !_nameToType.TryGetValue(typeName, out var type))
            {
                // A missing, empty or unlisted name fails here, e.g. {"$type":"Foo"} when no
                // derived type is named Foo.
                throw new JsonException($"Neznámý nebo chybějící typový diskriminátor '{typeName}'.");
            }

            var readOptions = GetOptionsWithoutCurrentConverter(options);

            // The original reader, not the clone, is passed, so the whole object is consumed and
            // the caller's reader ends after it.
            return (TBase?)JsonSerializer.Deserialize(ref reader, type, readOptions);
        }

        public override void Write(Utf8JsonWriter writer, TBase value, JsonSerializerOptions options)
        {
            var type = value.GetType();

            // Types missing from the map still get their short name, but Read will reject that
            // name.
            if (!_typeToName.TryGetValue(type, out var typeName))
            {
                // Fallback pro případ serializace objektu, který v aktuální verzi deserializeru ještě neexistuje
                typeName = type.Name;
            }

            var writeOptions = GetOptionsWithoutCurrentConverter(options);

            // Serializování do prostřední paměťové proměnné
            var jsonElement = JsonSerializer.SerializeToElement(value, type, writeOptions);

            writer.WriteStartObject();
            writer.WriteString(DiscriminatorName, typeName);

            // Přeneseme vlastnosti ze serializovaného prvku do aktuálního writeru
            foreach (var property in jsonElement.EnumerateObject())
            {
                property.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        private JsonSerializerOptions GetOptionsWithoutCurrentConverter(JsonSerializerOptions originalOptions)
        {
            // Each call gets a fresh copy, so the caller's options are left unchanged.
            var newOptions = new JsonSerializerOptions(originalOptions);

            // The loop runs backwards so that RemoveAt does not shift entries that have not been
            // checked yet.
            for (int i = newOptions.Converters.Count - 1; i >= 0; i--)
            {
                var converterType = newOptions.Converters[i].GetType();

                if (converterType == typeof(DerivedClassJsonConverterAttribute) ||
                    newOptions.Converters[i] is AutomaticPolymorphicConverter<TBase>)
                {
                    newOptions.Converters.RemoveAt(i);
                }
            }

            return newOptions;
        }
    }
}
