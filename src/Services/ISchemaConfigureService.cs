namespace Elvavex.Services;

/// <summary>
/// Called with the repository name while a repository context builds its model.
/// </summary>
public interface ISchemaConfigureService
{
    Action<string> OnConfigure { get; }
}
