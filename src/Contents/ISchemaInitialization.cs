namespace Elvavex.Contents;

/// <summary>
/// Adjusts a schema before it is first saved (see SchemaAttribute.SchemaInitialization).
/// </summary>
public interface ISchemaInitialization
{
    Schema Initialize(Schema schema);
}
