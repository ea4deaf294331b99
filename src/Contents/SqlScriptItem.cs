/*
 * Declares the database helper contract and the per-schema SQL script items it runs around table
 * creation and checks. ScriptVersionUpgrade lets a single script item act as a step in the version
 * chain that UpdateSchema walks.
 */
using System;

namespace Elvavex.Contents
{
    public interface IDatabaseHelper
    {
        void CreateInternalSchema(string repositoryName);
        void ExecSql(string repositoryName, string[] sqls, bool withTransaction, params object[] parameters);
        void CreateSchema(Schema schema);
        void RunItem(Schema schema, SqlScriptItem item);
        bool UpdateSchema(RepositoryDbContext ctx, Schema schema, SchemaDbInfo info);
        SchemaDbInfo CheckSchema(RepositoryDbContext ctx, string key, SchemaDbInfo info, Schema schema);
        void AddScriptItem(Schema schema, SqlScriptItem item);
        void AddScriptItem(string schemaName, SqlScriptItem item);
        /// <summary>
        /// Add new version upgrade command.
        /// </summary>
        /// <param name="schemaName">Target schema name</param>
        /// <param name="version">Version upgrade command for FromVersion - ToVersion </param>
        void AddSchemaUpgrade(string schemaName, IVersionUpgrade version);
    }

    public class SqlScriptItem
    {
        public string Name { get; set; }
        public string Sql { get; set; }
        /// <summary>
        /// Items with ForCreate run from CreateSchema when the table is made; the rest run from
        /// CheckSchema on every check.
        /// </summary>
        public bool ForCreate { get; set; }
        public bool ForUpdate { get; set; }
        /// <summary>
        /// A negative Order runs before the table is created or checked, and zero or more runs
        /// after it, in ascending order within each group.
        /// </summary>
        public int Order { get; set; } = 0;
        /// <summary>
        /// When true, RunItem runs Sql only if no user table named from Name exists yet.
        /// </summary>
        public bool CheckIfObjectExits { get; set; } = true;
    }

    public class ScriptVersionUpgrade : IVersionUpgrade
    {
        SqlScriptItem scriptItem;

        public bool SystemVersion { get;  }
        public int FromVersion { get;  }
        public int ToVersion { get;  }

        public ScriptVersionUpgrade(SqlScriptItem scriptItem, bool systemVersion, int fromVersion, int toVersion)
        {
            this.scriptItem = scriptItem;
            this.SystemVersion = systemVersion;
            this.FromVersion = fromVersion;
            this.ToVersion = toVersion;
        }

        public void Upgrade(Schema schema, SchemaDbInfo dbInfo, IDatabaseHelper helper)
        {
            // dbInfo is not touched here; the caller sets the new version after the step.
            helper.RunItem(schema, scriptItem);
        }
    }
}
