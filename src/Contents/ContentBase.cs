using System.ComponentModel.DataAnnotations.Schema;
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using Elvavex.Common;
using Elvavex.Persistency;
using Elvavex.Services;

namespace Elvavex.Contents;

/// <summary>
/// Base of every content entity: the system columns of Schema.SystemColumns. Its key is
/// "&lt;Repository&gt;.&lt;SchemaName&gt;"; a content class with no repository serves its schema in
/// every repository.
/// </summary>
public abstract class ContentBase : IPersistable, IKeyService<string>
{
    protected ContentBase(string schemaName)
    {
        SchemaName = schemaName;
    }

    public string UUID { get; set; }
    public string Repository { get; set; }
    public string SchemaName { get; set; }
    public string FolderName { get; set; }
    public string UserId { get; set; }
    public DateTime UtcCreationDate { get; set; }
    public DateTime UtcLastModificationDate { get; set; }
    public bool? Published { get; set; }
    public string UserKey { get; set; }
    public int? Sequence { get; set; }
    public string ParentFolder { get; set; }
    public string ParentUUID { get; set; }
    public string OriginalFolder { get; set; }
    public string OriginalRepository { get; set; }
    public bool? IsLocalized { get; set; }

    [NotMapped, JsonIgnore]
    public bool IsDummy { get; set; } = true;

    /// <summary>
    /// Files to store with the content on its next save.
    /// </summary>
    [NotMapped, JsonIgnore]
    public List<ContentFile> ContentFiles { get; } = new List<ContentFile>();

    public virtual int Priority => 1;

    public int CompareKey(string compareTo)
    {
        // Without a repository only the schema part of the key is compared.
        var key = string.IsNullOrEmpty(Repository) ? compareTo.Substring(compareTo.IndexOf('.') + 1) : compareTo;
        var own = string.IsNullOrEmpty(Repository) ? SchemaName : Repository + "." + SchemaName;
        return string.Compare(own, key, StringComparison.Ordinal);
    }

    public void Init(IPersistable dummy)
    {
        IsDummy = false;
    }

    /// <summary>
    /// The string properties that hold a file stored for this content (under its FileService url).
    /// </summary>
    public IEnumerable<Expression<Func<ContentBase, string>>> GetFileProperties()
    {
        var folder = Environment.GetService<FileService>().GetUrl("", this);
        var parameter = Expression.Parameter(typeof(ContentBase));
        return GetType().GetProperties()
            .Where(it => it.PropertyType == typeof(string) && it.CanRead && ((string)it.GetValue(this))?.StartsWith(folder) == true)
            .Select(it => Expression.Lambda<Func<ContentBase, string>>(Expression.Property(Expression.Convert(parameter, GetType()), it), parameter))
            .ToList();
    }
}
