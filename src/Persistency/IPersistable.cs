/*
 * Contracts for stored items and the services around them: IPersistable gives identity, timestamps
 * and a dummy flag, and IPersistableService<T> takes a dummy item as the argument of Get and All.
 * Sub-interfaces add a repository or site placement; the rest cover parent-linked site items,
 * storing a ContentFile and listing sites.
 */
using Elvavex.Contents;
using Elvavex.Sites;

namespace Elvavex.Persistency;

/// <summary>
/// An item kept by an IPersistableService; a dummy is an item that is not stored yet.
/// </summary>
public interface IPersistable
{
    string UUID { get; set; }
    bool IsDummy { get; set; }
    DateTime UtcCreationDate { get; set; }
    DateTime UtcLastModificationDate { get; set; }
    /// <summary>
    /// ContentBase's Init ignores the argument and only sets IsDummy to false.
    /// </summary>
    void Init(IPersistable dummy);
}

public interface IPersistableService<T>
{
    T Get(T dummy, bool throwIfNotExist = false);
    void Add(T item);
    void Save(T item);
    void Remove(T item, bool removeFiles = true);
    bool Exists(T item);
    IEnumerable<T> All(T allDummyItem);
}

public interface IRepositoryPersistable : IPersistable
{
    string RepositoryName { get; }
}

public interface ISitePersistable : IPersistable
{
    string SiteName { get; set; }
    bool IsLocalized { get; set; }
    string OriginalSite { get; set; }
}

public interface ISitePersistableWithParent
{
    ISitePersistableWithParent Parent { get; set; }
    string FullName { get; set; }
    string GetRelativePath();
}

public interface IFileContentService
{
    Task SaveFileAsync<T>(T content, ContentFile file) where T : ContentBase;
}

public interface ISiteManager
{
    IEnumerable<Site> ChildSites(Site item);
    IEnumerable<Site> AllSites();
}
