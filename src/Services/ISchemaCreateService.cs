using Elvavex.Contents;

namespace Elvavex.Services;

/// <summary>
/// Makes the definition of a schema that is not stored yet, or returns null.
/// </summary>
public interface ISchemaCreateService
{
    int Order { get; }
    Schema CreateSchema(Schema dummy);
}
