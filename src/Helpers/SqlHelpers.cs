using Elvavex.Config;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Helpers;

public static class SqlHelpers
{
    /// <summary>
    /// Runs the statements on the repository's SQL Server connection, in one transaction when
    /// asked. The values are passed as the parameters @p0, @p1, ...
    /// </summary>
    public static void ExecRepositorySql(string repositoryName, string[] sqls, bool withTransaction, params object[] parameters)
    {
        var config = new SqlServerConfig().AsActual(true);
        using var connection = new SqlConnection(config.GetConnectionString(repositoryName));
        connection.Open();
        using var transaction = withTransaction ? connection.BeginTransaction() : null;
        foreach (var sql in sqls)
        {
            using var command = new SqlCommand(sql, connection, transaction);
            for (int i = 0; i < parameters.Length; i++)
                command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
        transaction?.Commit();
    }

    /// <summary>
    /// The SQL text that the query runs, or null for a query that cannot be translated.
    /// </summary>
    public static string GetSql<T>(this IQueryable<T> query)
    {
        try
        {
            return query.ToQueryString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
