using Microsoft.EntityFrameworkCore;

namespace Elvavex.Contents;

/// <summary>
/// Maps a content type of a schema in the repository context's model.
/// </summary>
public interface IContentBuilder
{
    /// <summary>
    /// When false, the builders registered for the base content types are not run before this one.
    /// </summary>
    bool RunBaseBuilders { get; }
    void OnModelCreating(RepositoryDbContext context, ModelBuilder modelBuilder, string repositoryName, Schema schema, string key);
}

public interface IContentBuilder<T> : IContentBuilder
{
}

/// <summary>
/// Maps T to the table that SqlServerDatabaseHelper.CreateSchema makes for the schema:
/// "&lt;repository&gt;.&lt;schema&gt;", keyed by UUID, with the schema's columns only.
/// </summary>
public class DefaultContentBuilder<T> : IContentBuilder<T> where T : ContentBase
{
    public bool RunBaseBuilders => true;

    public void OnModelCreating(RepositoryDbContext context, ModelBuilder modelBuilder, string repositoryName, Schema schema, string key)
    {
        var entity = modelBuilder.Entity<T>();
        entity.ToTable(repositoryName + "." + schema.Name).HasKey(it => it.UUID);
        foreach (var property in entity.Metadata.GetProperties().Where(it => schema[it.Name] == null).ToList())
            entity.Ignore(property.Name);
    }
}
