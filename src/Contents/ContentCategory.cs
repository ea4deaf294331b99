namespace Elvavex.Contents;

/// <summary>
/// A row of the repository's __ContentCategory table: the content UUID put in a category.
/// </summary>
public class ContentCategory : ContentBase
{
    public ContentCategory() : base(RepositoryDbContext.ContentCategorySchemaName)
    {
    }

    public string CategoryUUID { get; set; }
    public string CategoryKey { get; set; }
    public string CategoryFolder { get; set; }
}
