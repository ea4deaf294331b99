/*
 * Extension methods that route each persistence operation for an IPersistable to the
 * IPersistableService<T> registered for its type, looked up through Environment.GetService on
 * every call. The path methods also require that service to be a FilePersistableServiceBase<T>.
 * When the static type is only IPersistable or ContentBase, Save and DeleteDescendant re-invoke
 * the generic method with the object's runtime type so the concrete service is found.
 */
using Elvavex.Contents;
using Elvavex.Persistency;

namespace Elvavex.Helpers;
public static class PersistableHelper
{
    /// <summary>
    /// Returns what the service's Get yields for the given instance, passing throwIfNotExist
    /// through.
    /// </summary>
    public static T? AsActual<T>(this T dummy, bool throwIfNotExist = false)
        where T : class, IPersistable
    {
        var service = GetService<T>();
        return service.Get(dummy, throwIfNotExist);
    }

    /// <summary>
    /// Falls back to the passed instance when Get returns null.
    /// </summary>
    public static T AsActualOrDummy<T>(this T dummy)
        where T : class, IPersistable
    {
        var actual = dummy.AsActual();
        if (actual == null)
        {
            actual = dummy;
        }
        return actual;
    }

    /// <summary>
    /// When Get finds nothing, runs initDummy on the instance, saves it and reads it back, so the
    /// result is whatever Get returns after the save and can still be null.
    /// </summary>
    public static T? AsActualOrCreate<T>(this T dummy, Action<T>? initDummy = null)
        where T : class, IPersistable
    {
        var service = GetService<T>();
        var actual = service.Get(dummy, false);
        if (actual == null)
        {
            initDummy?.Invoke(dummy);
            service.Save(dummy);
            actual = service.Get(dummy, false);
        }
        return actual;
    }

    public static IPersistableService<T> GetService<T>()
        where T : class, IPersistable
    {
        var service = Environment.GetService<IPersistableService<T>>(null, false);
        // A missing registration throws instead of returning null, so callers need not check the
        // result.
        if (service == null)
            throw new Exception($"Cannot find registered IPersistable<{typeof(T).Name}> service.");
        return service;
    }

    public static void Save<T>(this T persistable)
        where T : class, IPersistable
    {
        // With a static type of IPersistable or ContentBase the lookup would target that base
        // type, so the call is repeated through InvokeGeneric with the runtime type.
        if (typeof(T) == typeof(IPersistable) || typeof(T) == typeof(ContentBase))
        {
            object[] args = new object[] { persistable };
            typeof(PersistableHelper).InvokeGeneric(null, new Type[] { persistable.GetType() }, nameof(Save), ref args);
            return;
        }
        var service = GetService<T>();
        // Dummy instances go to Add, others to Save.
        if (persistable.IsDummy)
            service.Add(persistable);
        else
            service.Save(persistable);
    }

    public static void SaveToFile<T>(this T persistable, string path)
        where T : class, IPersistable
    {
        var service = GetService<T>() as FilePersistableServiceBase<T>;
        if (service == null)
            throw new Exception("Type '" + typeof(T).Name + "' persistable service is not FilePersistableServiceBase.");
        service.SaveToFile(persistable, path);
    }

    public static void Delete<T>(this T persistable)
        where T : class, IPersistable
        => persistable.Delete(true);
    public static void Delete<T>(this T persistable, bool deleteFiles)
        where T : class, IPersistable
    {
        var service = GetService<T>();
        service.Remove(persistable, deleteFiles);
    }

    public static void DeleteDescendant(this IPersistable content)
    {
        if (content == null)
            throw new Exception("Content cannot be null for delete.");
        object[] args = new object[] { content, true };
        // Passes content and true through InvokeGeneric with the runtime type so the concrete
        // service receives the removal.
        typeof(PersistableHelper).InvokeGeneric(null, new Type[] { content.GetType() }, nameof(PersistableHelper.Delete), ref args);
    }

    // FILE PERSISTABLE
    public static string GetFilePath<T>(this T persistable)
        where T : class, IPersistable
    {
        // These path methods work only with file-based services; any other service type throws
        // NotImplementedException.
        var service = GetService<T>() as FilePersistableServiceBase<T>;
        if (service == null)
            throw new NotImplementedException("Persistable '" + typeof(T).FullName + "' dont have implemented FilePath.");
        return service.GetFilePath(persistable);
    }

    public static string GetRelativePath<T>(this T persistable)
        where T : class, IPersistable
    {
        var service = GetService<T>() as FilePersistableServiceBase<T>;
        if (service == null)
            throw new NotImplementedException("Persistable '" + typeof(T).FullName + "' dont have implemented RelativeFilePath.");
        return service.GetRelativePath(persistable);
    }

    public static string GetDataFilePath<T>(this T persistable)
    where T : class, IPersistable
    {
        var service = GetService<T>() as FilePersistableServiceBase<T>;
        if (service == null)
            throw new NotImplementedException("Persistable '" + typeof(T).FullName + "' dont have implemented RelativeFilePath.");
        return service.GetDataFilePath(persistable);
    }

    public static string GetRelativeDataPath<T>(this T persistable)
        where T : class, IPersistable
    {
        var service = GetService<T>() as FilePersistableServiceBase<T>;
        if (service == null)
            throw new NotImplementedException("Persistable '" + typeof(T).FullName + "' dont have implemented RelativeFilePath.");
        return service.GetRelativeDataFilePath(persistable);
    }

    /// <summary>
    /// Returns the relative path up to its last '/', e.g. a/b/c.json gives a/b; a path without '/'
    /// makes the slice throw ArgumentOutOfRangeException.
    /// </summary>
    public static string GetRelativeDirectory<T>(this T persistable)
        where T : class, IPersistable
    {
        var path = persistable.GetRelativePath();
        var index = path.LastIndexOf('/');
        return path[..index];
    }
}
