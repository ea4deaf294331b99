/*
 * Tests how the database helper keeps a content table in step with its schema version. A raised
 * minor version alters columns and runs registered script items around version-specific upgrades.
 * A change of the whole-number system version needs a registered system upgrade. Each call passes
 * the info returned by the previous one, so every step compares the new schema against the
 * recorded version.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Services;

namespace Elvavex.Core.Tests;

public class SchemaVersionTests
{
    static Schema ledger(decimal version, params string[] columns)
        => new Schema(new Repository("base"), "Ledger", columns.Select(it => new Column { Name = it, DataType = DataType.String, Length = 50 })) { Version = version };

    static List<string> columns(RepositoryDbContext ctx, string table)
        => ctx.GetQuery("SELECT name FROM pragma_table_info(@table)", r => r.GetString(0), new Microsoft.Data.Sqlite.SqliteParameter("@table", table)).ToList();

    [Fact]
    public void A_raised_minor_version_adds_and_drops_columns_and_runs_registered_scripts_in_order()
    {
        using var host = new Host();
        Host.Repository("base");
        var helper = (SqlServerDatabaseHelper)Environment.GetService<IDatabaseHelper>();
        using var ctx = RepositoryDbContext.Create("base");

        // With no previous info the table is created and recorded at version 1.1.
        var info = helper.CheckSchema(ctx, "base.Ledger", null, ledger(1.1m, "A", "B"));
        Assert.Equal(("base.Ledger", 1.1m), (info.Name, info.Version));
        Assert.Contains("B", columns(ctx, "base.Ledger"));

        // Moving from 1.1 to 1.2 with columns A, C and D adds C and D, drops B, and records the
        // new column list in info.Config.
        info = helper.CheckSchema(ctx, "base.Ledger", info, ledger(1.2m, "A", "C", "D"));
        var now = columns(ctx, "base.Ledger");
        Assert.Equal(1.2m, info.Version);
        Assert.Contains("C", now);
        Assert.Contains("D", now);
        Assert.DoesNotContain("B", now);
        Assert.Contains("\"D\"", info.Config);

        // {0} is replaced by the repository name, as the query below reads [base.Log]. Log and
        // before both have Order -1, and before's insert can only succeed once Log's table exists.
        helper.AddScriptItem("Ledger", new SqlScriptItem { Name = "Log", Order = -1, Sql = "CREATE TABLE [{0}.Log] ([Id] INTEGER PRIMARY KEY, [Step] nvarchar(20))" });
        helper.AddScriptItem("Ledger", new SqlScriptItem { Name = "before", Order = -1, CheckIfObjectExits = false, Sql = "INSERT INTO [{0}.Log] (Step) VALUES ('before')" });
        helper.AddScriptItem("Ledger", new SqlScriptItem { Name = "after", Order = 1, CheckIfObjectExits = false, Sql = "INSERT INTO [{0}.Log] (Step) VALUES ('after')" });
        // Registered for minor versions 2 to 3, so it applies to the step from 1.2 to 1.3 below.
        helper.AddSchemaUpgrade("Ledger", new ScriptVersionUpgrade(new SqlScriptItem { Name = "upgrade", CheckIfObjectExits = false, Sql = "INSERT INTO [{0}.Log] (Step) VALUES ('upgrade')" }, false, 2, 3));
        info = helper.CheckSchema(ctx, "base.Ledger", info, ledger(1.3m, "A", "C", "D"));
        Assert.Equal(1.3m, info.Version);
        // Items with Order -1 run before the version upgrade and items with Order 1 run after it.
        Assert.Equal(new[] { "before", "upgrade", "after" }, ctx.GetQuery("SELECT Step FROM [base.Log] ORDER BY Id", r => r.GetString(0)));
    }

    [Fact]
    public void Minor_versions_are_the_digits_after_the_point()
    {
        var helper = new SqlServerDatabaseHelper();
        // Trailing zeros are dropped: 2.05 gives 5, 2.50 gives 5, 2.00 gives 0 and 3.12 gives 12.
        Assert.Equal((5, 5, 0, 12), (helper.GetMinorVersion(2.05m), helper.GetMinorVersion(2.50m), helper.GetMinorVersion(2.00m), helper.GetMinorVersion(3.12m)));
        Assert.Equal((2.12m, 2.5m, 2m), (helper.SetMinorVersion(2.3m, 12), helper.SetMinorVersion(2m, 5), helper.SetMinorVersion(2.7m, 0)));
        // A minor version of 10 is refused; by the rule above, 2.10 would read back as 1.
        Assert.Throws<Exception>(() => helper.SetMinorVersion(2m, 10));
    }

    [Fact]
    public void A_system_upgrade_adds_the_resource_columns_and_other_system_versions_are_refused()
    {
        using var host = new Host(SchemaTests.RegisterSchemaResources);
        Host.Repository("base");
        var helper = (SqlServerDatabaseHelper)Environment.GetService<IDatabaseHelper>();
        using var ctx = RepositoryDbContext.Create("base");
        var schema = new Schema(new Repository("base"), "Product", new[] { new Column { Name = "Name", DataType = DataType.String, Length = 100 } }) { Version = 1.1m };
        schema.Save();
        var info = helper.CheckSchema(ctx, "base.Product", null, schema);

        // Info holds 1.1, so 3.1 changes the system version from 1 to 3. With no upgrade
        // registered for that step this throws NotImplementedException.
        var unknown = Assert.Throws<NotImplementedException>(() => helper.UpdateSchema(ctx, new Schema(new Repository("base"), "Product") { Version = 3.1m }, info));
        Assert.Contains("system version different", unknown.Message);

        // Upgrading system version 1 to 2 adds the columns of the embedded Product resource to the
        // table and to the saved schema, giving Name and Price.
        helper.AddSchemaUpgrade("Product", new SystemFieldsAddVersionUpgrade(1, 2));
        schema.Version = 2.1m;
        Assert.True(helper.UpdateSchema(ctx, schema, info));
        Assert.Equal(2.1m, info.Version);
        Assert.Contains("Price", columns(ctx, "base.Product"));
        Assert.Equal(new[] { "Name", "Price" }, new Schema(new Repository("base"), "Product").AsActual().Columns.Select(it => it.Name));
    }
}
