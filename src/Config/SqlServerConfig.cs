namespace Elvavex.Config;

/// <summary>
/// Connection to the SQL Server database that holds the tables of every repository.
/// </summary>
public class SqlServerConfig : ConfigBase
{
    public SqlServerConfig()
    {
        singleUUID = nameof(SqlServerConfig);
    }

    public string ConnectionString { get; set; }

    /// <summary>
    /// Repositories share one database; their tables are told apart by the repository prefix.
    /// </summary>
    public string GetConnectionString(string repositoryName) => ConnectionString;
}
