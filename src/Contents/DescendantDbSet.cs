using System.Collections;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Elvavex.Contents;

/// <summary>
/// The set of the mapped entity type T seen as its base type B: queries run on T's table and
/// added, updated or removed items must be T.
/// </summary>
public class DescendantDbSet<B, T> : DbSet<B>, IQueryable<B>, IAsyncEnumerable<B> where B : class where T : class, B
{
    private readonly DbSet<T> set;
    private readonly IQueryable<B> query;

    public DescendantDbSet(DbSet<T> set)
    {
        this.set = set;
        this.query = set.Cast<B>();
    }

    public override IEntityType EntityType => set.EntityType;

    public override EntityEntry<B> Add(B entity) => set.Add((T)entity).Context.Entry(entity);

    public override EntityEntry<B> Update(B entity) => set.Update((T)entity).Context.Entry(entity);

    public override EntityEntry<B> Remove(B entity) => set.Remove((T)entity).Context.Entry(entity);

    Type IQueryable.ElementType => query.ElementType;

    Expression IQueryable.Expression => query.Expression;

    IQueryProvider IQueryable.Provider => query.Provider;

    IEnumerator<B> IEnumerable<B>.GetEnumerator() => query.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => query.GetEnumerator();

    IAsyncEnumerator<B> IAsyncEnumerable<B>.GetAsyncEnumerator(CancellationToken cancellationToken)
        => ((IAsyncEnumerable<B>)query).GetAsyncEnumerator(cancellationToken);
}
