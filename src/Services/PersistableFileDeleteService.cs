/*
 * Deletes the files a persisted item refers to and supports only content items; any other item
 * type throws. Each file path comes from the item's file properties, and a directory left empty by
 * a deletion is removed as well.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Persistency;

namespace Elvavex.Services;

public class PersistableFileDeleteService
{
    public virtual void RemoveFiles<T>(IPersistableService<T> persistableService, T item) where T : IPersistable
    {
        IEnumerable<FileInfo> deleter = new FileInfo[0];
        switch (item)
        {
            case ContentBase content:
                deleter = getContentFiles(content);
                break;
            default:
                throw new System.NotImplementedException();
        }

        foreach (var fi in deleter)
        {
            if (!fi.Exists) continue;
            fi.Delete();
            // Only the file's own directory is removed when empty; its parent directories stay,
            // even if they become empty too.
            if (!fi.Directory.GetFiles().Any() && !fi.Directory.GetDirectories().Any())
                fi.Directory.Delete();
        }
    }

    protected virtual IEnumerable<FileInfo> getContentFiles(ContentBase item)
    {
        foreach (var expr in item.GetFileProperties())
        {
            var path = expr.Compile().Invoke(item);
            if(string.IsNullOrEmpty(path))
                continue;
            var fi = new FileInfo(path);
            // A path that isn't an existing file as written is taken as a virtual URL and mapped
            // through the current environment.
            if(!fi.Exists)
                fi = new FileInfo(Elvavex.Environment.Current.MapVirtualPath( path ));
            yield return fi;
        }
    }
}
