using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Elvavex.Contents;
using Elvavex.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Serialization;

public static class SerializationHelper
{
    /// <summary>
    /// The content classes registered as ContentBase.
    /// </summary>
    public static List<Type> GetContentTypes(IServiceCollection services)
        => services.Where(it => it.ServiceType == typeof(ContentBase))
            .Select(it => it.ImplementationType ?? it.ImplementationInstance?.GetType())
            .Where(it => it != null).Distinct().ToList();

    /// <summary>
    /// ContentBase is written with a "$type" of the class name and read back as that class.
    /// </summary>
    public static Action<JsonTypeInfo> ConfigureContentPolymorphism(IServiceCollection services)
    {
        var contentTypes = GetContentTypes(services);
        return typeInfo =>
        {
            if (typeInfo.Type == typeof(ContentBase))
                setDerivedTypes(typeInfo, contentTypes);
        };
    }

    /// <summary>
    /// A class marked with TAttribute is written with a "$type" of the class name of its derived
    /// type and read back as that type.
    /// </summary>
    public static Action<JsonTypeInfo> ConfigureAttributePolymorphism<TAttribute>(IServiceCollection services) where TAttribute : Attribute
        => typeInfo =>
        {
            if (typeInfo.Type.IsDefined(typeof(TAttribute), false))
                setDerivedTypes(typeInfo, typeInfo.Type.GetDerivedTypes().Where(it => !it.IsAbstract && !it.IsInterface && !it.IsGenericTypeDefinition));
        };

    static void setDerivedTypes(JsonTypeInfo typeInfo, IEnumerable<Type> derivedTypes)
    {
        typeInfo.PolymorphismOptions = new JsonPolymorphismOptions { TypeDiscriminatorPropertyName = "$type" };
        foreach (var type in derivedTypes)
            typeInfo.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(type, type.Name));
    }
}
