namespace Elvavex.Environments;

public interface IEnvironment
{
    /// <summary>
    /// Resolves a service: environment, service type, key (or null) and whether to use a new scope.
    /// </summary>
    Func<IEnvironment, Type, object, bool, object> OnResolveService { get; }
    EnvironmentType EnvironmentType { get; }
    string CmsDataPhysicalPath { get; }
    string CmsDataVirtualPath { get; }
    string MapVirtualPath(string relativePath);
    string MapDataPath(string relativePath);
}

/// <summary>
/// Ranked in this order; Production is the highest.
/// </summary>
public enum EnvironmentType
{
    Development,
    Testing,
    Production
}
