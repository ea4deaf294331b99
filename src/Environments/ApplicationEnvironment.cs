/*
 * Production environment that maps the /files and /temp virtual areas into the bin directory and
 * resolves services through an IServiceProvider obtained lazily. Either constructor first fixes
 * the bin directory, from which the base class derives the data paths, then installs the resolve
 * hook. The hook builds the provider on first use and hands the lookup, keyed or not, to the base
 * GetService.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Environments;

public class ApplicationEnvironment : EnvironmentBase
{
    public IServiceProvider ServiceProvider { get; internal set; }

    /// <summary>
    /// The pattern is matched against the lower-cased path, so "/Files/a" qualifies, while the
    /// ($|/.*) tail rejects lookalikes such as "/tempo".
    /// </summary>
    private Regex virtualPathsRegex=new Regex( "^(/files|/temp)($|/.*)" );

    public ApplicationEnvironment( Func<IServiceProvider> getServiceProvider )
    {            
        var thisAssembly = this.GetType().Assembly;
        var directory = new FileInfo(thisAssembly.Location).Directory.FullName;
        SetBinDirectory(directory);
        setProvider(getServiceProvider);
    }

    public ApplicationEnvironment(string binDir, Func<IServiceProvider> getServiceProvider)
    {
        SetBinDirectory(binDir);
        setProvider(getServiceProvider);
    }

    protected virtual void setProvider(Func<IServiceProvider> getServiceProvider)
    {
        OnResolveService = ( e, t, o, s ) =>
        {
            if (ServiceProvider == null)
                ServiceProvider = getServiceProvider();
            // When the flag is set, each call resolves from a fresh scope rather than from the
            // root provider.
            return ((ApplicationEnvironment) e).GetService( s ? ServiceProvider.CreateScope().ServiceProvider : ServiceProvider, t, o );
        };
    }
    
    public override string MapVirtualPath(string relativePath)
    {
        // A path like "/temp/../../x" still matches here, but ensureWithin throws once it resolves
        // above BinDirectory.
        if (virtualPathsRegex.IsMatch( (relativePath??"").ToLower()))
            return ensureWithin(BinDirectory, Path.Combine(BinDirectory, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));

        return base.MapVirtualPath(relativePath);
    }

    private static string ensureWithin(string basePath, string path)
    {
        var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
        var full = Path.GetFullPath(path);
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (full != root && !full.StartsWith(prefix, StringComparison.Ordinal))
            throw new Exception($"Path '{path}' is outside of '{root}'");
        return path;
    }

    public override EnvironmentType EnvironmentType => EnvironmentType.Production;
}
