/*
 * Upgrade steps chained by UpdateSchema. Each step compares the schema in code with the copy
 * serialized in the SchemaDbInfo config, which still describes the table before the step, and
 * issues ALTER TABLE statements through the helper cast to SqlServerDatabaseHelper.
 * SystemFieldsAddVersionUpgrade is a major step that adds columns taken from a resource schema and
 * then saves the schema with its new major version.
 */
using Elvavex.Helpers;
using Elvavex.Services;
using System;
using System.Linq;
using System.Runtime;
using System.Text;

namespace Elvavex.Contents;

/// <summary>
/// From, To version upgrade as two numbers, where first is Major version.
/// </summary>
public interface IVersionUpgrade
{
    /// <summary>
    /// True means From and To are major version numbers; false means they are minor ones.
    /// </summary>
    bool SystemVersion { get; }
    int FromVersion { get; }
    int ToVersion { get; }
    void Upgrade(Schema schema, SchemaDbInfo dbInfo, IDatabaseHelper helper);
}

/// <summary>
/// Minor upgrade diffing the stored schema's columns against the current ones: new columns are
/// added in one ALTER TABLE and removed ones dropped in another. Changed columns are only logged.
/// </summary>
public class FieldsVersionUpgrade : IVersionUpgrade
{
    public bool SystemVersion { get; }

    public int FromVersion { get; }

    public int ToVersion { get;  }

    public FieldsVersionUpgrade(bool systemVersion, int fromVersion, int toVersion)
    {
        SystemVersion = systemVersion;
        FromVersion = fromVersion;
        ToVersion = toVersion;
    }
    public void Upgrade(Schema schema, SchemaDbInfo dbInfo, IDatabaseHelper helper)
    {
        // The cast makes any other IDatabaseHelper implementation fail with InvalidCastException.
        SqlServerDatabaseHelper h = (SqlServerDatabaseHelper)helper;
        var configSerializer = Environment.GetService<Config.ConfigSerializer>();
        Schema existingSchema = configSerializer.Deserialize<Schema>(dbInfo.Config, (ex) => $"Error deserialize schema '{schema?.Name}' from SchemaDbInfo: {ex.Message}");
        StringBuilder sb = new StringBuilder();
        sb.AppendLine($"ALTER TABLE [{schema.RepositoryName}.{schema.Name}]  ADD ");
        // Marks the end of the header, so a longer builder later means at least one column was
        // appended.
        int alterTablePos = sb.Length;
        bool first = true;
        foreach (var col in schema.Columns)
        {
            // Only user columns are compared, by exact case-sensitive name; system columns are not
            // part of Columns.
            var existingCol = existingSchema.Columns.FirstOrDefault(it => it.Name == col.Name);
            if (existingCol == null)
            {
                if (first) first = false; else sb.AppendLine(", ");
                string nullStr = col.AllowNull ? "" : "";
                sb.Append($" [{col.Name}] {h.GetSqlType(col)} {nullStr} ");
            }
            else
            {
                // Differences are detected by comparing JSON forms and are only logged, never
                // applied.
                if (col.ToJson() != existingCol.ToJson())
                    LogHelper.LogException<FieldsVersionUpgrade>(new NotImplementedException($"Cannot update changed field {col.Name} in schema {schema.Name} from version upgrade {dbInfo.Version} -> {schema.Version}"));
            }
        }
        first = true;
        // Columns are dropped by an ALTER TABLE statement of their own.
        var drop = new StringBuilder();
        foreach (Column col in existingSchema.Columns)
        {
            if (!schema.Columns.Any(it => it.Name == col.Name))
            {
                if (first)
                {
                    drop.Append($"ALTER TABLE [{schema.RepositoryName}.{schema.Name}] DROP COLUMN [{col.Name}] "); first = false;
                }
                else drop.Append($", [{col.Name}] ");
            }
        }
        // Additions run before drops, each in its own ExecSql call, and a statement with nothing
        // to do is skipped.
        if (sb.Length > alterTablePos)
        {
            sb.AppendLine(" ; ");
            h.ExecSql(schema.RepositoryName, new string[] { sb.ToString() }, true);
        }
        if (drop.Length > 0)
            h.ExecSql(schema.RepositoryName, new string[] { drop.Append(" ; ").ToString() }, true);
    }
}
public class SystemFieldsAddVersionUpgrade : IVersionUpgrade
{
	public bool SystemVersion { get; }

	public int FromVersion { get; }

	public int ToVersion { get; }
        
    public SystemFieldsAddVersionUpgrade(int fromVersion, int toVersion)
	{
		SystemVersion = true;
		FromVersion = fromVersion;
		ToVersion = toVersion;
	}
	public void Upgrade(Schema schema, SchemaDbInfo dbInfo, IDatabaseHelper helper)
	{
		SqlServerDatabaseHelper h = (SqlServerDatabaseHelper)helper;
        var configSerializer = Environment.GetService<Config.ConfigSerializer>();
        Schema existingSchema = configSerializer.Deserialize<Schema>(dbInfo.Config, (ex) => $"Error deserialize schema '{schema?.Name}' from SchemaDbInfo: {ex.Message}");
        StringBuilder sb = new StringBuilder();
		var repository = Environment.GetService<RepositoryService>();
        // The columns to add come from the resource schema that RepositoryService returns for this
        // schema.
        Schema systemSchema = repository.GetResourceSchema(schema);
		sb.AppendLine($"ALTER TABLE [{schema.RepositoryName}.{schema.Name}]  ADD ");
		int alterTablePos = sb.Length;
		bool first = true;
        foreach (var col in systemSchema.Columns)
        {
            var existingCol = existingSchema.Columns.FirstOrDefault(it => it.Name == col.Name);
            if (existingCol == null)
            {
				if (first) first = false; else sb.AppendLine(", ");
				string nullStr = col.AllowNull ? "" : "";
				sb.Append($" [{col.Name}] {h.GetSqlType(col)} {nullStr} ");
                // Added columns also go into the schema's own list unless already present, so the
                // saved schema and the config written afterwards include them.
                if (!schema.Columns.Any(it => it.Name == col.Name))
                    schema.Columns.Add(col);
			}
        }
        if (sb.Length > alterTablePos)
        {
            sb.AppendLine(" ; ");
            h.ExecSql(schema.RepositoryName, new string[] { sb.ToString() }, true);
        }
		// Keeps the minor fraction and replaces the major part, e.g. 1.3 with ToVersion 2 becomes
		// 2.3, matching what UpdateSchema sets on the info.
		schema.Version = ToVersion + (schema.Version - (int)schema.Version);
		schema.Save();
	}
}
