/*
 * File-system helpers: a recursive directory copy that skips hidden entries, a file-existence
 * check that prefers the Windows Shlwapi call and falls back to File.Exists, stream-to-file
 * saving, a recursive file listing and a CRC-32 over a stream. The copy walks the tree with a
 * stack of Folders nodes, each pairing a source folder with its target and its listed subfolders.
 */
using System.IO.Hashing;
using System.Runtime.InteropServices;
using System.Text;

namespace Elvavex.Helpers;


public static class IOHelper
{
    public class Folders
    {
        public string Source { get; private set; }
        public string Target { get; private set; }
        public Folders(string source, string target)
        {
            Source = source;
            Target = target;
            // Subfolders are listed once, when the node is built, and held as an array.
            SourceSubFolders = EnumerateDirectoriesExludeHidden(source).ToArray();
        }
        public IEnumerable<DirectoryInfo> SourceSubFolders { get; set; }
    }

    [DllImport("Shlwapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool PathFileExists(StringBuilder path);
    /// <summary>
    /// Shared by all callers; once false, the process uses File.Exists for the rest of its life.
    /// </summary>
    private static bool useShlwapi = true;

    public static IEnumerable<DirectoryInfo> EnumerateDirectoriesExludeHidden(string path)
    {
        var directoryInfo = new DirectoryInfo(path);
        return directoryInfo.EnumerateDirectories().Where(it => !it.Attributes.HasFlag(FileAttributes.Hidden));
    }

    public static IEnumerable<FileInfo> EnumerateFilesExludeHidden(string path)
    {
        var directoryInfo = new DirectoryInfo(path);
        return directoryInfo.EnumerateFiles().Where(it => !it.Attributes.HasFlag(FileAttributes.Hidden));
    }

    /// <summary>
    /// Copies depth-first without recursion, skipping hidden files and folders at every level. With
    /// override false an existing target file is kept; otherwise it is deleted first because
    /// File.Copy is called without its overwrite flag.
    /// </summary>
    public static void CopyDirectory(string source, string dest, bool @override = true)
    {
        var dirs = new Stack<Folders>();
        dirs.Push(new Folders(source, dest));

        while (dirs.Count > 0)
        {
            var current = dirs.Pop();
            Directory.CreateDirectory(current.Target);
            foreach (var f in EnumerateFilesExludeHidden(current.Source).ToArray())
            {
                var targetPath = Path.Combine(current.Target, f.Name);
                if (File.Exists(targetPath))
                {
                    if (!@override)
                        continue;
                    File.Delete(targetPath);
                }
                File.Copy(f.FullName, targetPath);
            }
            foreach (var folder in current.SourceSubFolders)
            {
                dirs.Push(new Folders(folder.FullName, Path.Combine(current.Target, folder.Name)));
            }
        }
    }

    public static void CopyDirectory(this DirectoryInfo directoryInfo, string target, bool @override = true)
        => CopyDirectory(directoryInfo.FullName, target, @override);

    public static bool FileExists(string path)
    {
        if (useShlwapi)
        {
            var strPath = new StringBuilder();
            strPath.Append(path);
            try
            {
                return PathFileExists(strPath);
            }
            catch (DllNotFoundException)
            {
                // When Shlwapi.dll cannot be loaded, as off Windows, the flag turns off and this
                // and later calls use File.Exists.
                useShlwapi = false;
            }
        }
        return File.Exists(path);
    }

    public static void SaveToFile(this Stream stream, string filename, bool seekToBegin = false)
    {
        using (var fileStream = File.Create(filename))
        {
            // Without seekToBegin the copy starts at the stream's current position; File.Create
            // replaces any existing file.
            if (seekToBegin) stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(fileStream);
            fileStream.Close();
        }
    }

    [Obsolete("Use Directory. GetFiles with recursion options")]
    public static IEnumerable<string> GetAllFiles(string path, string searchPattern = "*.*", bool returnRelativePath = false)
    {
        var fullPath = Path.GetFullPath(path);
        // Enumerates lazily; relative results are relative to the full form of path.
        foreach (var file in Directory.EnumerateFiles(fullPath, searchPattern, SearchOption.AllDirectories))
            yield return returnRelativePath ? Path.GetRelativePath(fullPath, file) : file;
    }

    /// <summary>
    /// Calculates the CRC-32 hash of the stream, read from its beginning when the stream is seekable.
    /// </summary>
    public static uint GetCrc32(this System.IO.Stream stream)
    {
        var crc32 = new Crc32();
        if (stream.CanSeek)
            stream.Position = 0;
        // A non-seekable stream is hashed from its current position; the stream is read to its
        // end.
        crc32.Append(stream);
        return crc32.GetCurrentHashAsUInt32();
    }
}
