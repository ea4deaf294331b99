/*
 * Stores uploaded streams as files and reports where they live. GetUrl picks a virtual URL from
 * the kind of target, and MapVirtualPath turns that URL into a physical path through the current
 * environment. SaveAsync combines both, writing the stream and returning the URL.
 */
using Elvavex.Contents;
using System;
using System.IO;
using System.Threading.Tasks;
using Elvavex.Config;
using Elvavex.Environments;
using Elvavex.Helpers;
using Environment = Elvavex.Environment;

namespace Elvavex.Services;

public class FileService
{
    /// <summary>
    /// Url to save file.
    /// </summary>
    /// <param name="fileName">File name.</param>
    /// <param name="target">Target which use file.</param>
    /// <returns>Url to reference file.</returns>
    public virtual string GetUrl(string fileName, object target)
    {
        // Without a target, the file goes to the shared /temp area.
        if (target == null)
            return "/temp/" + fileName;

        switch (target)
        {
            // A repository maps to its content folder, where the file is named.
            case Repository repo:
                return "/Cms_Data/Contents/" + repo.Name + "/" + fileName;
            case ContentBase content:
                // Example: repository "Main", folder "news", UUID "u1" and file "a.png" give
                // "/files/Contents/Main/Folders/news/~contents/u1/a.png". Without a folder, the
                // schema name takes the folder's place under "Schemas".
                var prefix = "/files/Contents/" + content.Repository; 
                if(!string.IsNullOrEmpty( content.FolderName))
                    return $"{prefix}/Folders/{content.FolderName}/~contents/{content.UUID}/{fileName}";
                return $"{prefix}/Schemas/{content.SchemaName}/~contents/{content.UUID}/{fileName}";
            case IModuleConfig:
                return "/files/Modules/" + fileName;
            default:
                throw new NotImplementedException("Cannot get path for object of type '" + target.GetType().Name + "'");
        }
    }

    public bool FileExist(string url)
    {
        var fullName = MapVirtualPath(url);
        return IOHelper.FileExists( fullName );
    }

    protected string MapVirtualPath(string url)
    {
        // Any URL containing the Cms_Data prefix, anywhere and in any case, goes to
        // MapCmsDataPath, which requires the current environment to derive from EnvironmentBase.
        // Other URLs go to the environment's own mapping.
        if(url.ToLower().Contains(Environment.Current.CmsDataVirtualPath.ToLower()))
            return ((EnvironmentBase)Environment.Current).MapCmsDataPath(url);
        return Environment.Current.MapVirtualPath( url );
    }

    public FileInfo GetInfo(string url)
    {
        return new FileInfo(MapVirtualPath( url ));
    }

    public virtual Task<string> SaveAsync(Stream stream, string fileName, object target)
    {
        var virtualName = GetUrl(fileName,target);
        var fullName = MapVirtualPath(virtualName);

        var fi = new FileInfo( fullName );
        // File.OpenWrite does not truncate, so the old file is deleted first to keep a shorter
        // upload from leaving old bytes at its end.
        if (fi.Exists)
            File.Delete( fullName );
        if (!fi.Directory.Exists)
            Directory.CreateDirectory( fi.Directory.FullName );
        // Rewinding a seekable stream copies all of it even if it was already read; a non-seekable
        // stream is copied from its current position.
        if(stream.CanSeek)
            stream.Seek(0, SeekOrigin.Begin);
        using (var fs = File.OpenWrite(fullName))
        {
            stream.CopyTo( fs );
            fs.Flush();
            fs.Close();
        }

        return Task.FromResult(virtualName);
    }
}
