using System.ComponentModel;

namespace Elvavex.Common;

/// <summary>
/// A service found by a key: CompareKey returns 0 when the key is its own.
/// </summary>
public interface IKeyService<K>
{
    int Priority { get; }
    int CompareKey(K compareTo);
}

/// <summary>
/// Picks among the registered T services those whose key matches.
/// </summary>
public class KeyDependencyFactory<T, K> where T : IKeyService<K>
{
    private IEnumerable<T> services;

    public KeyDependencyFactory(IEnumerable<T> services)
    {
        this.services = services;
    }

    public IEnumerable<T> GetKeyServices(K key, ListSortDirection direction)
    {
        var found = services.Where(it => it.CompareKey(key) == 0);
        return direction == ListSortDirection.Ascending ? found.OrderBy(it => it.Priority) : found.OrderByDescending(it => it.Priority);
    }

    /// <summary>
    /// The matching service with the highest Priority, or default when none matches.
    /// </summary>
    public T GetKeyService(K key) => GetKeyServices(key, ListSortDirection.Descending).FirstOrDefault();
}
