// Stand-in for SQL Server, which this machine lacks: points every repository context at the
// repository's SQLite database instead of applying the SQL Server setup.
using Elvavex.Config;
using Elvavex.Contents;
using Elvavex.Helpers;
using Microsoft.EntityFrameworkCore;

namespace SqlServerStandIn;

public class SqliteRepositoryBuilder : IRepositoryBuilder
{
    public int Priority => 0;

    /// <summary>
    /// Serves every repository.
    /// </summary>
    public int CompareKey(string compareTo) => 0;

    public void OnConfiguring(RepositoryDbContext context, DbContextOptionsBuilder optionsBuilder, SqlServerConfig config, Action configureSqlServer)
    {
        var repositoryName = context.GetPropertyValue<string>("repositoryName");
        optionsBuilder.UseSqlite(SqliteDatabase.Connect(repositoryName), true);
    }
}
