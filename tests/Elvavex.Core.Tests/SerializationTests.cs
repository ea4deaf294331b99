/*
 * Tests the JSON layer. It covers ConfigSerializer's handling of unset dates and unreadable input,
 * and JsonHelper's derived-type and plain-value helpers. It also covers the type info resolver
 * that makes registered content types and marked classes polymorphic, and a LINQ expression tree
 * round-tripped through JSON. Polymorphic output carries a "$type" property holding the class
 * name, which is read back to pick the concrete type.
 */
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvavex.Config;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Serialization;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Core.Tests;

/// <summary>
/// Not marked for polymorphism, so its $type is written and read here only through JsonHelper's
/// derived helpers.
/// </summary>
public abstract class Shape
{
    public string Color { get; set; }
}

public class Circle : Shape
{
    public double Radius { get; set; }
}

/// <summary>
/// The marker lets ElvavexJsonTypeInfoResolver treat Animal polymorphically even though it is not
/// registered as a content type.
/// </summary>
[Elvavex.Serialization.PolymorphicSerialization]
public abstract class Animal
{
    public string Name { get; set; }
}

public class Dog : Animal
{
    public bool Barks { get; set; }
}

public class SerializationTests
{
    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public decimal Total { get; set; }
    }

    public class Filter
    {
        /// <summary>
        /// The converter writes the expression tree as JSON and rebuilds a lambda from it on read,
        /// as the last test checks.
        /// </summary>
        [JsonConverter(typeof(JsonLinqFactory))]
        public Expression<Func<Person, bool>> Where { get; set; }
    }

    [Fact]
    public void Config_serializer_keeps_unset_dates_and_reports_broken_files()
    {
        var serializer = new ConfigSerializer();
        var json = serializer.Serialize(new SqlServerConfig { ConnectionString = "Server=db", UtcCreationDate = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) });
        // An unset DateTime is written as null rather than as its default value; the space after
        // the colon shows the output is indented.
        Assert.Contains("\"UtcLastModificationDate\": null", json);
        var read = serializer.Deserialize<SqlServerConfig>(json, ex => ex.Message);
        // Null dates read back as default(DateTime). DateTime equality ignores Kind, so the Utc
        // value equals the unspecified one.
        Assert.Equal((new DateTime(2026, 1, 2, 3, 4, 5), default(DateTime), "Server=db"), (read.UtcCreationDate, read.UtcLastModificationDate, read.ConnectionString));
        var schema = serializer.Deserialize<Schema>("{\"UtcCreationDate\":null,\"Columns\":[{\"Name\":\"A\",\"DataType\":\"Bool\"}]}", ex => ex.Message);
        Assert.Equal((default(DateTime), DataType.Bool), (schema.UtcCreationDate, schema.Columns[0].DataType));

        // On a parse failure the callback's string becomes the message of a plain Exception, here
        // built from the inner JsonException's type name.
        var error = Assert.Throws<Exception>(() => serializer.Deserialize<Schema>("{ broken", ex => "cannot read schema: " + ex.GetType().Name));
        Assert.Equal("cannot read schema: JsonException", error.Message);
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("[1,"));
        Assert.StartsWith("labels:", Assert.Throws<Exception>(() => serializer.DeserializeStream<int[]>(stream, ex => "labels:" + ex.Message)).Message);
    }

    [Fact]
    public void Derived_classes_round_trip_with_their_type()
    {
        var json = JsonHelper.SerializeDerived<Shape>(new Circle { Color = "red", Radius = 2 });
        Assert.Contains("\"$type\":\"Circle\"", json);
        var circle = Assert.IsType<Circle>(JsonHelper.DeserializeDerived<Shape>(json));
        Assert.Equal(("red", 2d), (circle.Color, circle.Radius));
        // Both an unknown $type name and a missing $type throw JsonException.
        Assert.Throws<JsonException>(() => JsonHelper.DeserializeDerived<Shape>("{\"$type\":\"Hexagon\",\"Color\":\"red\"}"));
        Assert.Throws<JsonException>(() => JsonHelper.DeserializeDerived<Shape>("{\"Color\":\"red\"}"));
    }

    [Fact]
    public void Json_helpers_read_and_write_plain_values()
    {
        // Output is compact and in declaration order, and it keeps Total at its default 0.
        Assert.Equal("{\"Name\":\"Ann\",\"Age\":3,\"Total\":0}", new Person { Name = "Ann", Age = 3 }.ToJson());
        Assert.Equal(3, "{\"Name\":\"Ann\",\"Age\":3}".FromJson<Person>().Age);

        // GetValue maps JSON kinds to CLR values: integers to long, fractions to decimal, booleans
        // to bool, ISO date strings to DateTime, other strings to string and null to null. An
        // object throws.
        var values = JsonDocument.Parse("[1, 1.5, true, false, \"text\", \"2026-12-14T10:00:00\", null, {}]").RootElement.EnumerateArray().ToArray();
        Assert.Equal(1L, values[0].GetValue());
        Assert.Equal(1.5m, values[1].GetValue());
        Assert.Equal(true, values[2].GetValue());
        Assert.Equal(false, values[3].GetValue());
        Assert.Equal("text", values[4].GetValue());
        Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), values[5].GetValue());
        Assert.Null(values[6].GetValue());
        Assert.Throws<JsonException>(() => values[7].GetValue());
    }

    [Fact]
    public void Registered_content_and_marked_classes_serialize_polymorphically()
    {
        var services = new ServiceCollection();
        services.AddTransient<ContentBase, Article>();
        var resolver = new ElvavexJsonTypeInfoResolver(services);
        var options = new JsonSerializerOptions { TypeInfoResolver = resolver };
        // Only types registered as ContentBase in the service collection are reported as content
        // types.
        Assert.Equal(new[] { typeof(Article) }, resolver.GetContentTypes());

        var json = JsonSerializer.Serialize<ContentBase>(new Article { Title = "Polymorphic", UUID = "U1" }, options);
        Assert.Contains("\"$type\":\"Article\"", json);
        var article = Assert.IsType<Article>(JsonSerializer.Deserialize<ContentBase>(json, options));
        Assert.Equal(("Polymorphic", "U1"), (article.Title, article.UUID));

        var dog = Assert.IsType<Dog>(JsonSerializer.Deserialize<Animal>(JsonSerializer.Serialize<Animal>(new Dog { Name = "Rex", Barks = true }, options), options));
        Assert.Equal(("Rex", true), (dog.Name, dog.Barks));
        // GetOrCreate returns the same resolver even for a new, empty collection, so the first
        // resolver built is the one reused.
        Assert.Same(ElvavexJsonTypeInfoResolver.GetOrCreate(services), ElvavexJsonTypeInfoResolver.GetOrCreate(new ServiceCollection()));
    }

    [Fact]
    public void An_expression_round_trips_through_json_and_evaluates_the_same()
    {
        var minimum = 30;
        // && binds tighter than ||, and the captured minimum must survive the JSON round trip as
        // the value 30. Traced: Anna has 31>30, starts with A and is not Alan, so true. Alan fails
        // the name test, 40/2=20 and 0%7=0, so false. Zed has 11/2=5.5, so true. Tia has
        // (int)10.5=10 and 10%7=3, so true.
        var filter = new Filter { Where = p => p.Age > minimum && p.Name.StartsWith("A") && !(p.Name == "Alan") || (double)p.Age / 2 == 5.5 || (int)p.Total % 7 == 3 };
        var json = JsonSerializer.Serialize(filter);
        Assert.Contains("\"Expression\"", json);
        var read = JsonSerializer.Deserialize<Filter>(json).Where.Compile();

        var people = new[] { new Person { Name = "Anna", Age = 31 }, new Person { Name = "Alan", Age = 40 }, new Person { Name = "Bob", Age = 50 }, new Person { Name = "Ada", Age = 20 }, new Person { Name = "Zed", Age = 11 }, new Person { Name = "Tia", Age = 1, Total = 10.5m } };
        var expected = filter.Where.Compile();
        // Comparing every result, not just the matches, checks that the false cases agree too.
        Assert.Equal(people.Select(expected), people.Select(read));
        Assert.Equal(new[] { "Anna", "Zed", "Tia" }, people.Where(read).Select(it => it.Name));
    }
}
