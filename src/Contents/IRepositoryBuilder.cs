using Elvavex.Common;
using Elvavex.Config;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Contents;

/// <summary>
/// Configures the database of the repositories whose name matches its key. configureSqlServer
/// applies the library's own SQL Server setup.
/// </summary>
public interface IRepositoryBuilder : IKeyService<string>
{
    void OnConfiguring(RepositoryDbContext context, DbContextOptionsBuilder optionsBuilder, SqlServerConfig config, Action configureSqlServer);
}
