/*
 * Creates and migrates SQL Server tables for repository schemas, each named [repository.schema].
 * Script items and version upgrades are registered in static dictionaries keyed by schema name and
 * shared by every instance. CheckSchema is the entry point: it runs the early script items, then
 * either creates the table and a new SchemaDbInfo or reconciles the stored one and calls
 * UpdateSchema, then runs the late items. UpdateSchema applies major steps before minor ones and
 * calls ctx.Update on the info after each step.
 */
using Elvavex.Config;
using Elvavex.Helpers;
using Elvavex.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Elvavex.Contents;

public class SqlServerDatabaseHelper : IDatabaseHelper
{
    protected static Dictionary<string, List<IVersionUpgrade>> versionUpgrades 
        = new Dictionary<string, List<IVersionUpgrade>>();
    /// <summary>
    /// The inner dictionary is keyed by item name, so registering a second item with the same name
    /// replaces the first.
    /// </summary>
    protected static Dictionary<string, Dictionary<string, SqlScriptItem>> scriptItems
        = new Dictionary<string, Dictionary<string, SqlScriptItem>>();

    public virtual void CreateInternalSchema(string repositoryName)
    {
        // The __schema table stores one row per schema name with its version and serialized
        // config.
        this.ExecSql(
            repositoryName, [
                $@"CREATE TABLE [{repositoryName}.__schema] (
        [Name] nvarchar(250) NOT NULL,
        [Version] decimal(18,2) NOT NULL,
        [Config] nvarchar(max) NULL,
        CONSTRAINT [PK_{repositoryName}__schema] PRIMARY KEY ([Name])
    );"], true);
    }

    public virtual void ExecSql(string repositoryName, string[] sqls, bool withTransaction, params object[] parameters)
        => SqlHelpers.ExecRepositorySql(repositoryName, sqls, withTransaction, parameters);

    public virtual string GetSqlType(Column col)
    {
        switch (col.DataType)
        {
            case DataType.String:
                // A Length of zero or less gives nvarchar(MAX). Any type without its own case uses
                // its enum name in lower case.
                return col.Length > 0 ? $"nvarchar({col.Length})" : "nvarchar(MAX)";
            case DataType.Bool:
                return "bit";
            case DataType.Decimal:
                return "decimal(10, 4)";
            case DataType.DateTime:
                return "datetime2";
            default:
                return $"{col.DataType}".ToLower();
        }
    }

    public virtual void CreateSchema(Schema schema)
    {
        var items = (scriptItems.GetValue<Dictionary<string, SqlScriptItem>>(schema.Name) ?? new Dictionary<string, SqlScriptItem>()).Select(it => it.Value);
        foreach (var item in items.Where(it => it.Order < 0 && it.ForCreate).OrderBy(it => it.Order))
            this.RunItem(schema, item);

        StringBuilder sb = new StringBuilder();
        // The OBJECT_ID guard turns the statement into a no-op when the table already exists.
        sb.AppendLine($"IF OBJECT_ID(N'dbo.[{schema.RepositoryName}.{schema.Name}]', N'U') IS NULL BEGIN CREATE TABLE [{schema.RepositoryName}.{schema.Name}] (");
        foreach (Column col in schema.AllColumns)
        {
			string nullStr = col.AllowNull ? "" : "";
			// UUID is made a 36-character clustered primary key whatever its column definition
			// says.
			if (col.Name == "UUID")
                sb.AppendLine(" [UUID] nvarchar(36) NOT NULL primary key clustered, ");
            else
                sb.AppendLine($" [{col.Name}] {this.GetSqlType(col)} {nullStr}, ");
        }
        sb.Append(" ); END;");
        this.ExecSql(schema.RepositoryName, new string[] { sb.ToString() }, true);

        foreach (var item in items.Where(it => it.Order >= 0 && it.ForCreate).OrderBy(it => it.Order))
            this.RunItem(schema, item);
    }

    public virtual void RunItem(Schema schema, SqlScriptItem item)
    {
        StringBuilder sb = new StringBuilder();
        // Name and Sql are format strings whose {0} becomes the repository name, so literal braces
        // in Sql must be doubled.
        string itemName = string.Format(item.Name, schema.RepositoryName);
		if (item.CheckIfObjectExits) sb.AppendLine($"IF OBJECT_ID(N'dbo.[{schema.RepositoryName}.{itemName}]', N'U') IS NULL BEGIN ");
        sb.AppendFormat(item.Sql, schema.RepositoryName);
        if (item.CheckIfObjectExits) sb.Append("  END;");
        this.ExecSql(schema.RepositoryName, [sb.ToString()], true);
    }

    public virtual int GetMinorVersion(decimal version)
    {
        // The minor part is the fractional digits with zeros trimmed from both ends: 2.30 gives 3,
        // and 2.05 gives 5, the same as 2.5.
        string[] versions = version.ToString(System.Globalization.CultureInfo.InvariantCulture).Split('.');
        if (versions.Length >= 2 && versions[1].Trim('0').Length != 0)
            return Convert.ToInt32(versions[1].Trim('0'));
        return 0;
    }

    public virtual decimal SetMinorVersion(decimal version, int minor)
    {
        if (minor == 0)
            return Math.Truncate(version);
        else
        {
            // A minor ending in zero would not round-trip: 10 gives 0.10, which GetMinorVersion
            // reads back as 1.
            if (minor % 10 == 0)
                throw new Exception("Do not use versions divided by 10.");
            // m is the next power of ten above minor, so 3 gives 0.3 and 12 gives 0.12.
            var m = (decimal)Math.Pow(10, (1 + Math.Truncate(Math.Log10(minor))));
            return Math.Truncate(version) + (minor / m);
        }
    }

	public virtual bool UpdateSchema(RepositoryDbContext ctx, Schema schema, SchemaDbInfo info)
    {
		bool hasChanges = false;
		List<IVersionUpgrade> versionUpgrades = SqlServerDatabaseHelper.versionUpgrades.GetValue<List<IVersionUpgrade>>(schema.Name);
		if (versionUpgrades != null)
        {
            // Major steps are taken in registration order, and each must start at the current
            // major version or an exception is thrown. They must therefore be registered as an
            // ascending chain: with the info at 1.3, steps 1→2 and then 2→3 both apply.
            List<IVersionUpgrade> systemVersionUpgrades = versionUpgrades.Where(it => it.SystemVersion && it.FromVersion >= (int)Math.Truncate(info.Version)).ToList();
            foreach (IVersionUpgrade version in systemVersionUpgrades)
            {
				if (version.FromVersion != (int)Math.Truncate(info.Version))
                    throw new NotImplementedException($"Update schema '{schema.Name}' db version: {info.Version:N2} schemaversion: {schema.Version:N2} upgradeversion: {version.FromVersion} not implemented.");
                version.Upgrade(schema, info, this);
                // Only the major part is replaced and the minor is kept, e.g. 1.3 with ToVersion 2
                // becomes 2.3.
                info.Version = version.ToVersion + (info.Version - Math.Truncate(info.Version));
				ctx.Update(info);
				hasChanges = true;
			}
		}

        // After the major steps, the stored and code major versions must match; otherwise,
        // including when the database is ahead, the method throws.
        if (Math.Truncate(schema.Version) != Math.Truncate(info.Version))
			throw new NotImplementedException($"Update schema '{schema.Name}' db version: {info.Version:N2} schemaversion: {schema.Version:N2} - system version different.");

		while (GetMinorVersion(schema.Version) > GetMinorVersion(info.Version))
		{
			int upgradeFromVersion = GetMinorVersion(info.Version);
			// A registered minor step starting at the current minor wins. Otherwise a single
			// FieldsVersionUpgrade jumps straight to the schema's minor by diffing columns.
			IVersionUpgrade upgrade = versionUpgrades?.FirstOrDefault(it => !it.SystemVersion && it.FromVersion == upgradeFromVersion);
            if (upgrade == null)
                upgrade = new FieldsVersionUpgrade(false, upgradeFromVersion, GetMinorVersion(schema.Version));

            upgrade.Upgrade(schema, info, this);
            // Each step's ToVersion becomes the next starting minor, and the loop ends once the
            // stored minor reaches the schema's.
            info.Version = SetMinorVersion(info.Version, upgrade.ToVersion);
			ctx.Update(info);
			hasChanges = true;
		}

		// CheckSchema reserializes the config only when this is true.
		return hasChanges;
    }

    public virtual void AddScriptItem(Schema schema, SqlScriptItem item) => this.AddScriptItem(schema.Name, item);
    public virtual void AddScriptItem(string schemaName, SqlScriptItem item)
    {
        if (string.IsNullOrEmpty(item.Name)) throw new Exception("Script item name must be defined");
		Dictionary<string, SqlScriptItem> schemaItems = scriptItems.GetValue<Dictionary<string, SqlScriptItem>>(schemaName) ?? new Dictionary<string, SqlScriptItem>();
        scriptItems.SetValue(schemaName, schemaItems);
        schemaItems.SetValue(item.Name, item);
    }
    public virtual void AddSchemaUpgrade(string schemaName, IVersionUpgrade version)
    {
        lock (versionUpgrades)
        {
            List<IVersionUpgrade> verList = versionUpgrades.GetValue<List<IVersionUpgrade>>(schemaName);
            if (verList == null)
            {
                verList = [];
                versionUpgrades.SetValue(schemaName, verList);
            }
            verList.Add(version);
        }
    }

    public virtual SchemaDbInfo CheckSchema(RepositoryDbContext ctx, string key, SchemaDbInfo info, Schema schema)
    {
        var items = (scriptItems.GetValue<Dictionary<string, SqlScriptItem>>(schema.Name) ?? new Dictionary<string, SqlScriptItem>()).Select(it => it.Value);
        // Early check items run on every check, before the table is created or upgraded.
        foreach (var item in items.Where(it => it.Order < 0 && !it.ForCreate).OrderBy(it => it.Order))
            this.RunItem(schema, item);

        var configSerializer = Environment.GetService<ConfigSerializer>();
        // No info row means the table is new: it is created and the info starts at the schema's
        // current version, so no upgrade step runs.
        if (info == null)
        {
            this.CreateSchema(schema);
            info = new SchemaDbInfo()
            {
                Name = key,
                Version = schema.Version,
                Config = configSerializer.Serialize(schema)
            };
        }
        else
        {
            Schema existingSchema = configSerializer.Deserialize<Schema>(info.Config, 
                (ex) => $"Error deserialize schema '{schema?.Name}' from SchemaDbInfo: {ex.Message}");
            // When the serialized config and the row disagree on version, the mismatch is logged
            // and the config's version becomes the starting point.
            if (existingSchema.Version != info.Version)
            {
                LogHelper.LogException<SqlServerDatabaseHelper>(new Exception($"Db version of schema '{schema.Name}' is inconsistent db:{existingSchema.Version} <> db config:{info.Version}."));
                info.Version = existingSchema.Version;
			}

            // The config is rewritten only when some upgrade step ran.
            if (this.UpdateSchema(ctx, schema, info))
                info.Config = configSerializer.Serialize(schema);
        }

        // Late check items also run after creation, so a new table gets both its create items and
        // these.
        foreach (var item in items.Where(it => it.Order >= 0 && !it.ForCreate).OrderBy(it => it.Order))
            this.RunItem(schema, item);

        return info;
    }
}
