/*
 * Marker attribute with no members, passed to ConfigureAttributePolymorphism by the resolver.
 */
using System;
using System.Text.Json.Serialization.Metadata;

namespace Elvavex.Serialization;

public class PolymorphicSerializationAttribute : Attribute
{
}
