/*
 * Tests how RepositoryService builds content schemas. A missing schema is read from an embedded
 * JSON resource and saved under the repository. A descendant schema starts from its base's columns
 * and then runs the initialization class named in its Schema attribute. Each test starts a
 * disposable Host whose services register the content types and the resource location.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Core.Tests;

public class SchemaTests
{
    public class Product : ContentBase
    {
        public Product() : base(nameof(Product)) { }
        /// <summary>
        /// Lets a subclass pass its own schema name instead of Product, as DiscountedProduct does.
        /// </summary>
        protected Product(string schemaName) : base(schemaName) { }
        public string Name { get; set; }
        public decimal? Price { get; set; }
    }

    public class AddDiscount : ISchemaInitialization
    {
        public Schema Initialize(Schema schema)
        {
            schema.Columns.Add(new Column { Name = "Discount", DataType = DataType.Decimal, AllowNull = true });
            // The tests expect this to make Price non-nullable only in the descendant's schema,
            // while a separately saved base Product keeps Price nullable.
            schema["Price"].AllowNull = false;
            return schema;
        }
    }

    [Schema(nameof(DiscountedProduct), SchemaInitialization = typeof(AddDiscount))]
    public class DiscountedProduct : Product
    {
        public DiscountedProduct() : base(nameof(DiscountedProduct)) { }
    }

    public class Unknown : ContentBase
    {
        public Unknown() : base(nameof(Unknown)) { }
    }

    /// <summary>
    /// Internal so that SchemaVersionTests can reuse it. Resources in this assembly whose names
    /// start with the given prefix serve as the schema sources.
    /// </summary>
    internal static void RegisterSchemaResources(IServiceCollection services)
        => services.Configure<SchemaResourceOptions>(it => it.Add(typeof(SchemaTests).Assembly, "Elvavex.Core.Tests.Schemas."));

    static Host host() => new Host(s =>
    {
        RegisterSchemaResources(s);
        s.AddTransient<ContentBase, Product>();
        s.AddTransient<ContentBase, DiscountedProduct>();
        s.AddTransient<ContentBase, Unknown>();
    });

    [Fact]
    public void A_missing_schema_is_made_from_the_embedded_resource_and_saved()
    {
        using var h = host();
        var service = Environment.GetService<RepositoryService>();
        var schema = service.CheckSchema<Product>("base");
        Assert.Equal(("base", "Product", 1.1m), (schema.RepositoryName, schema.Name, schema.Version));
        Assert.Equal(new[] { "Name", "Price" }, schema.Columns.Select(it => it.Name));
        // Column lookup by name ignores case, so "price" finds the Price column.
        Assert.Equal(DataType.Decimal, schema["price"].DataType);
        Assert.True(File.Exists(Path.Combine(h.Root, "Cms_Data", "Contents", "base", "Schemas", "Product.json")));
        Assert.Equal(new[] { "Name", "Price" }, service.CheckSchema<Product>("base").Columns.Select(it => it.Name));

        Assert.Null(service.CheckSchema<Unknown>("base"));
        // With false as the second argument a schema object is still returned but is not saved, so
        // AsActual finds nothing in the other repository.
        Assert.Null(service.CheckSchema<Product>("other", false).AsActual());
    }

    [Fact]
    public void A_descendant_schema_copies_the_base_columns_and_runs_its_initialization()
    {
        using var h = host();
        var service = Environment.GetService<RepositoryService>();
        var schema = service.CheckDescendantSchema<Product, DiscountedProduct>("base");
        Assert.Equal(new[] { "Name", "Price", "Discount" }, schema.Columns.Select(it => it.Name));
        Assert.Equal(new[] { "Name", "Price", "Discount" }, new Schema(new Repository("base"), "DiscountedProduct").AsActual().Columns.Select(it => it.Name));
        Assert.False(schema["Price"].AllowNull);
        // Only the descendant is written, so checking it does not save the base Product schema
        // into base.
        Assert.Null(new Schema(new Repository("base"), "Product").AsActual());

        service.CheckSchema<Product>("shop");
        service.CheckDescendantSchema<Product, DiscountedProduct>("shop");
        // Product was checked first in shop and so saved there, and AddDiscount's change to Price
        // does not reach that saved base.
        Assert.True(new Schema(new Repository("shop"), "Product").AsActual()["Price"].AllowNull);
        // A type that does not derive from the base type is refused with an exception.
        Assert.Throws<Exception>(() => service.CheckDescendantSchema("base", typeof(Product), typeof(string)));
    }
}
