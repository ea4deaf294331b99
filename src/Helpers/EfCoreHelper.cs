/*
 * Extension methods for Entity Framework Core: storing a class-typed property as JSON text,
 * choosing ascending or descending sort from a ListSortDirection, building a LIKE predicate over
 * one property, and counting with null on failure. The methods are independent and keep no state
 * between calls.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text.Json;
using Elvavex.Serialization;
using Elvavex.Contents;

namespace Elvavex.Helpers;

public static class EfCoreHelper
{
    /// <summary>
    /// Maps the property to a jsonb column holding the System.Text.Json form of the object, with
    /// default serializer options in both directions.
    /// </summary>
    public static PropertyBuilder<T> HasJsonConversion<T>(this PropertyBuilder<T> propertyBuilder)
        where T : class, new()
    {
        var converter = new ValueConverter<T?, string?>(
                        v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                        v => string.IsNullOrEmpty(v) ? new T() : JsonSerializer.Deserialize<T>(v!, (JsonSerializerOptions?)null));

        // Compares, hashes and snapshots by serialized JSON, so change tracking sees edits made
        // inside the object; the snapshot is a deep copy made by serializing and deserializing.
        var comparer = new ValueComparer<T?>(
                        (l, r) => JsonSerializer.Serialize(l, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(r, (JsonSerializerOptions?)null),
                        v => v == null ? 0 : JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
                        v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, (JsonSerializerOptions?)null), (JsonSerializerOptions?)null)!);

        propertyBuilder.HasConversion(converter);
        propertyBuilder.Metadata.SetValueConverter(converter);
        propertyBuilder.Metadata.SetValueComparer(comparer);

        propertyBuilder.HasColumnType("jsonb");


        return propertyBuilder;
    }

    public static IOrderedQueryable<T> OrderBy<T, TKey>(this IQueryable<T> query, Expression<Func<T, TKey>> keySelector, ListSortDirection direction)
    {
        return direction == ListSortDirection.Ascending
            ? query.OrderBy(keySelector)
            : query.OrderByDescending(keySelector);
    }
    public static IOrderedQueryable<T> ThenBy<T, TKey>(this IOrderedQueryable<T> query, Expression<Func<T, TKey>> keySelector, ListSortDirection direction)
    {
        return direction == ListSortDirection.Ascending
            ? query.ThenBy(keySelector)
            : query.ThenByDescending(keySelector);
    }

    public static Expression<Func<T, bool>> EFLikeExpression<T>(this Expression<Func<T, object>> propertyExpression, string contains, StringComparison stringComparison)
    {
        var parameterExpression = propertyExpression.Parameters.First();
        var propertyInfo = ReflectionHelper.GetPropertyInfo(propertyExpression);
        var memberExpression = Expression.MakeMemberAccess(parameterExpression, propertyInfo);
        // Using this lambda's body puts the EF.Functions member access into the tree the same way
        // it appears in a written query, so the provider can translate the Like call.
        Expression<Func<DbFunctions>> efFunctions = () => EF.Functions;
        var likeMethod = typeof(DbFunctionsExtensions).GetMethod("Like", new Type[] { typeof(DbFunctions), typeof(string), typeof(string) })!;
        // The text is the LIKE pattern verbatim, so callers add wildcards themselves, for example
        // "%abc%" to match values containing abc; Like takes a string, so a property of another
        // type makes Expression.Call throw.
        var methodCallExpression = Expression.Call(null, likeMethod, efFunctions.Body, memberExpression, Expression.Constant(contains));
        var expr = Expression.Lambda<Func<T, bool>>(methodCallExpression, parameterExpression);
        return expr;
    }

    /// <summary>
    /// Returns the row count, or null when running the count throws.
    /// </summary>
    public static int? CountWithTry<T>(this IQueryable<T> query, RepositoryDbContext ctx)
        where T : ContentBase
    {
        try
        {
            return query.Count();
        }
        catch (Exception ex)
        {
            var sql = query.GetSql();
            var st = ex.ToString();
            return null;
        }
    }
}
