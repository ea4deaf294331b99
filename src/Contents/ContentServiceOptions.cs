namespace Elvavex.Contents;

public class ContentServiceOptions
{
    /// <summary>
    /// When set, each new repository context creates or upgrades the tables of its schemas.
    /// </summary>
    public bool InitializeSchemas { get; set; } = true;
}
