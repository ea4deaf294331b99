/*
 * Testing environment whose virtual path mapping accepts more top-level folders than the
 * production one (/tmp, /cache and /logs as well), all placed under the bin directory. It also
 * routes Cms_Data paths to the base class's Cms_Data mapping.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Elvavex.Environments;

public class TestingEnvironment : EnvironmentBase
{
    private Regex virtualPathsRegex=new Regex( "^(/files|/temp|/tmp|/cache|/logs)($|/.*)" );

    public TestingEnvironment()
    {            
        var thisAssembly = this.GetType().Assembly;
        var directory = new FileInfo(thisAssembly.Location).Directory.FullName;
        SetBinDirectory(directory);
    }

    public TestingEnvironment(string binDir)
    {
        SetBinDirectory(binDir);
    }

    public override string MapVirtualPath(string relativePath)
    {
        if (virtualPathsRegex.IsMatch( (relativePath??"").ToLower()))
            return ensureWithin(BinDirectory, Path.Combine(BinDirectory, relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        // This check runs after the folder regex and compares case-insensitively. Anything else
        // falls to the base, which throws NotImplementedException.
        if (relativePath.ToLower().StartsWith(CmsDataVirtualPath.ToLower()))
            return MapCmsDataPath(relativePath);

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

    public override EnvironmentType EnvironmentType => EnvironmentType.Testing;
}
