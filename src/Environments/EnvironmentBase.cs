/*
 * Shared base for environments. It locates the data root by walking up from the bin directory and
 * turns percent-encoded virtual paths into physical ones confined to that root or to Cms_Data. It
 * also resolves plain or keyed services and caches the detected OS. SetBinDirectory must run
 * before any mapping call, since it sets the fields those calls combine with.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web;
using Elvavex.Common;

namespace Elvavex.Environments;

public abstract class EnvironmentBase : IEnvironment
{
    public virtual EnvironmentType EnvironmentType => EnvironmentType.Development;

    private bool? allowDebug = null;
    public virtual bool AllowDebug
    {
        // Unless set explicitly, debugging is allowed when the environment type's numeric value is
        // below Production's, so the Production override yields false.
        get => allowDebug ?? ( (int)EnvironmentType < (int)EnvironmentType.Production );
        set => allowDebug = value;
    }

    /// <summary>
    /// Resolve hook; ApplicationEnvironment reads its arguments as the environment, the requested
    /// type, an optional key and a flag that selects a new scope.
    /// </summary>
    public virtual Func<IEnvironment, Type, object, bool, object> OnResolveService { get; set; }

    public virtual string CmsDataPhysicalPath { get; protected set; }
    
    public virtual string CmsDataVirtualPath => "/Cms_Data";

    public string BinDirectory { get; private set; }

    protected string dataRootPath;

    public void SetBinDirectory(string binDir)
    {
        BinDirectory = binDir;
        var di = new DirectoryInfo(binDir);
        // Example: with bin /app/bin/Debug and a Cms_Data folder in /app, the walk stops at /app.
        // If no ancestor has one, binDir itself becomes the data root.
        while (di != null && !Directory.Exists(Path.Combine(di.FullName,"Cms_Data")))
            di = di.Parent;
        dataRootPath = di == null ? binDir : di.FullName;
        CmsDataPhysicalPath = Path.Combine(dataRootPath, "Cms_Data");
    }

    public virtual string MapVirtualPath(string relativePath)
    {
        throw new NotImplementedException();
    }

    public virtual string MapDataPath(string relativePath)
    {
        relativePath = decodeUrlPercent( relativePath );
        // Trimming the leading slashes matters, because Path.Combine would discard dataRootPath if
        // the second part were rooted.
        var absolutePath = Path.Combine(dataRootPath, relativePath.Trim('/', '\\'));
        return ensureWithin(dataRootPath, absolutePath);
    }

    private static string ensureWithin(string basePath, string path)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
        var full = Path.GetFullPath(path);
        // The separator is appended so that a sibling such as /app/Cms_Data2 is not accepted as
        // inside /app/Cms_Data, while the root itself is allowed. The caller gets back the path as
        // given, not the normalized one.
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (full != root && !full.StartsWith(prefix, StringComparison.Ordinal))
            throw new Exception($"Path '{path}' is outside of '{root}'");
        return path;
    }

    protected virtual string decodeUrlPercent( string relativePath )
    {
        // Decoding repeats until nothing changes, so "%252e" becomes "%2e" and then "." before the
        // containment check sees it. HttpUtility.UrlDecode also turns '+' into a space.
        while (relativePath.Contains("%"))
        {
            var path = HttpUtility.UrlDecode(relativePath);
            if (path == relativePath)
                break;
            relativePath = path;
        }
        return relativePath;
    }

    public string MapCmsDataPath(string relativePath)
    {
        relativePath = decodeUrlPercent( relativePath );
        relativePath = relativePath.TrimStart('~');
        // The prefix test is case-insensitive, so "~/cms_data/Contents/a.png" passes and becomes
        // "Contents/a.png" under CmsDataPhysicalPath.
        if ( !relativePath.ToLower().StartsWith(this.CmsDataVirtualPath.ToLower()))
            throw new Exception($"Relative path '{relativePath}' not start with cms data prefix '{this.CmsDataVirtualPath}'");
        relativePath = relativePath.Substring(CmsDataVirtualPath.Length);
        var absolutePath = Path.Combine(CmsDataPhysicalPath, relativePath.Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\',Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        return ensureWithin(CmsDataPhysicalPath, absolutePath);
    }

    public object GetService(IServiceProvider provider, Type t, object key)
    {
        if (key == null)
            return provider.GetService(t);

        // A key selects a KeyDependencyFactory closed over the service type and the key's runtime
        // type, for example (IFoo, string). Its GetKeyService method is then invoked by reflection
        // with the key.
        var factoryType = typeof(KeyDependencyFactory<,>).MakeGenericType(t, key.GetType());
        var factory = provider.GetService(factoryType);
        if (factory == null)
            throw new Exception("Cannot find reistered factory '" + factoryType.FullName +"'");
        var met = factoryType.GetMethods().First(it => it.Name == "GetKeyService");
        return met.Invoke(factory, new []{ key });
    }

    protected OSPlatform? osPlatform = null;

    public virtual OSPlatform OSPlatform
    {
        get
        {
            if (osPlatform != null)
                return osPlatform.Value;
            // Only Windows and Linux are probed. On any other OS the property throws, and since
            // nothing is cached it probes again on the next read.
            foreach (var pl in new[] {OSPlatform.Windows, OSPlatform.Linux})
            {
                if (RuntimeInformation.IsOSPlatform(pl))
                    osPlatform = pl;
            }
            if (osPlatform == null)
                throw new NotImplementedException("OSPlatform is not implemented.");
            return osPlatform.Value;
        }
    }
}
