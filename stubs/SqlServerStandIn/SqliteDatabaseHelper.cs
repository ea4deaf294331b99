// Stand-in for SQL Server, which this machine lacks: runs the statements that the library writes
// for SQL Server on the repository's SQLite database, rewriting the T-SQL forms they use.
using System.Text.RegularExpressions;
using Elvavex.Contents;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class SqliteDatabaseHelper : SqlServerDatabaseHelper
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    static readonly Regex ifNoTable = new Regex(@"^\s*IF OBJECT_ID\(N?'(?:dbo\.)?\[?(.+?)\]?'(?:\s*,\s*N?'U')?\)\s+IS NULL\s+BEGIN(.*)END\s*;?\s*$", Options);
    /// <summary>
    /// Only the index name is checked against sqlite_master; the pattern skips anything else inside
    /// the SELECT.
    /// </summary>
    static readonly Regex ifNoIndex = new Regex(@"^\s*IF NOT EXISTS\s*\(\s*SELECT \* FROM sys\.indexes WHERE name = '(.+?)'.*?\)\s*\)\s*BEGIN(.*)END\s*;?\s*$", Options);
    static readonly Regex alterTable = new Regex(@"^\s*ALTER TABLE\s+(\[[^\]]+\])\s+(?:ADD(.*?)|DROP COLUMN(.*?))\s*;?\s*$", Options);
    // Splits on commas outside parentheses, so decimal(10, 4) stays whole.
    static readonly Regex topLevelComma = new Regex(@",(?![^(]*\))");

    /// <summary>
    /// Unlike SQL Server, which applies them, the rewrite drops [dbo]. prefixes, (max), CLUSTERED
    /// and NONCLUSTERED, WITH (...), ON [PRIMARY] and INCLUDE (...). For example, nvarchar(max)
    /// becomes nvarchar.
    /// </summary>
    static readonly (Regex, string)[] forms =
    {
        (new Regex(@"\[dbo\]\.", Options), ""),
        (new Regex(@"\(\s*max\s*\)", Options), ""),
        (new Regex(@"\b(NON)?CLUSTERED\b", Options), ""),
        (new Regex(@"\bWITH\s*\([^)]*\)", Options), ""),
        (new Regex(@"\bON\s+\[PRIMARY\]", Options), ""),
        (new Regex(@"\bINCLUDE\s*\([^)]*\)", Options), ""),
        (new Regex(@",\s*\)", Options), ")"),
    };

    public override void ExecSql(string repositoryName, string[] sqls, bool withTransaction, params object[] parameters)
    {
        using var connection = SqliteDatabase.Connect(repositoryName);
        connection.Open();
        using var transaction = withTransaction ? connection.BeginTransaction() : null;
        foreach (var statement in sqls.SelectMany(it => translate(it, connection)))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = statement;
            for (int i = 0; i < parameters.Length; i++)
                command.Parameters.AddWithValue("@p" + i, parameters[i] ?? DBNull.Value);
            command.ExecuteNonQuery();
        }
        transaction?.Commit();
    }

    static bool exists(SqliteConnection connection, string type, string name)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = @type AND name = @name";
        command.Parameters.AddWithValue("@type", type);
        command.Parameters.AddWithValue("@name", name);
        return (long)command.ExecuteScalar() > 0;
    }

    static IEnumerable<string> translate(string sql, SqliteConnection connection)
    {
        var match = ifNoTable.Match(sql);
        if (match.Success)
            return exists(connection, "table", match.Groups[1].Value) ? [] : translate(match.Groups[2].Value, connection);
        match = ifNoIndex.Match(sql);
        if (match.Success)
            return exists(connection, "index", match.Groups[1].Value) ? [] : translate(match.Groups[2].Value, connection);
        match = alterTable.Match(sql);
        if (match.Success)
        {
            // SQLite takes one column per ALTER TABLE.
            var table = match.Groups[1].Value;
            var added = topLevelComma.Split(match.Groups[2].Value).Where(it => it.Trim().Length > 0).Select(it => $"ALTER TABLE {table} ADD COLUMN {rewrite(it)}");
            var dropped = match.Groups[3].Value.Split(',').Where(it => it.Trim().Length > 0).Select(it => $"ALTER TABLE {table} DROP COLUMN {it.Trim()}");
            return added.Concat(dropped).ToList();
        }
        return [rewrite(sql)];
    }

    static string rewrite(string sql) => forms.Aggregate(sql, (s, form) => form.Item1.Replace(s, form.Item2));
}
