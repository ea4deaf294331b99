/*
 * Content helpers: schema naming from attributes, clearing IsDummy on content and its related
 * items, and a type conversion that falls back to loading the content by UUID from its repository
 * database.
 */
using System.Collections;
using System.Reflection;
using Elvavex.Contents;
namespace Elvavex.Helpers;

public static class ContentHelper
{
    public static string GetSchemaName(this Type type)
    {
        if (type == null)
            return null;

        // Inherited attributes count. The one with the highest Order wins, and with none the type
        // name is used.
        var initial = type.GetCustomAttributes<SchemaAttribute>(true)
            .OrderByDescending(it => it.Order).FirstOrDefault();
        return initial != null ? initial.SchemaName : type.Name;
    }

    public static T NotDummy<T>(this T content, params System.Linq.Expressions.Expression<Func<T, IEnumerable>>[] includes)
        where T : ContentBase
    {
        if (content == null)
            return content;

        content.IsDummy = false;
        if (includes != null)
        {
            foreach (var rc in includes.SelectMany(it => it.Compile().Invoke(content).Cast<ContentBase>()))
                rc.IsDummy = false;
        }

        return content;
    }

    public static T CastTo<T>(this ContentBase content)
        where T : ContentBase
    {
        if (content == null)
            return (T)content;

        if (content.GetType().IsAssignableTo(typeof(T)))
            return (T)(object)content;

        // Content without a repository uses the configured base repository. The result is null
        // when no row of type T has the same UUID.
        using (var cx = RepositoryDbContext.Create(content.Repository ?? Config.Settings.Repository.BaseRepository))
        {
            var dst = cx.Set<T>().FirstOrDefault(it => it.UUID == content.UUID);
            return dst;
        }
    }
}
