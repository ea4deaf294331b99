// Stand-in for SQL Server, which this machine lacks: each repository's database is a SQLite file
// under the environment's data root, with SQL Server's LIKE (character classes such as [0-9]).
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public static class SqliteDatabase
{
    public static string GetFilePath(string repositoryName) => Elvavex.Environment.Current.MapDataPath(repositoryName + ".sqlite");

    /// <summary>
    /// A new connection, not opened yet, to the repository's database file.
    /// </summary>
    public static SqliteConnection Connect(string repositoryName)
    {
        var connection = new SqliteConnection("Data Source=" + GetFilePath(repositoryName));
        // "x LIKE p" calls like(p, x).
        connection.CreateFunction<string, string, bool?>("like", (pattern, value) => pattern == null || value == null ? null : Like(value, pattern));
        return connection;
    }

    /// <summary>
    /// SQL Server's LIKE with its default case-insensitive collation: % any text, _ one character,
    /// [abc], [a-z] and [^a-z] one character of (or not of) the class.
    /// </summary>
    public static bool Like(string value, string pattern)
    {
        var regex = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            var end = c == '[' ? pattern.IndexOf(']', i + 1) : -1;
            if (c == '%')
                regex.Append(".*");
            else if (c == '_')
                regex.Append('.');
            else if (end > i)
            {
                var set = pattern.Substring(i + 1, end - i - 1);
                var negate = set.StartsWith('^');
                regex.Append(negate ? "[^" : "[").Append(Regex.Escape(negate ? set[1..] : set).Replace("\\-", "-")).Append(']');
                i = end;
            }
            else
                regex.Append(Regex.Escape(c.ToString()));
        }
        return Regex.IsMatch(value, regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }
}
