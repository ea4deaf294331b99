// Stand-in for SQL Server, which this machine lacks: registered after AddElvavexCore, as a caller
// registers its database provider.
using Elvavex.Contents;
using Microsoft.Extensions.DependencyInjection;

namespace SqlServerStandIn;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSqlServerStandIn(this IServiceCollection services)
    {
        var databaseHelper = new SqliteDatabaseHelper();
        services.AddSingleton<IDatabaseHelper>(databaseHelper);
        services.AddSingleton<SqlServerDatabaseHelper>(databaseHelper);
        services.AddTransient<IRepositoryBuilder, SqliteRepositoryBuilder>();
        return services;
    }
}
