/*
 * Tests how FileService builds URLs, saves streams and maps them to disk, and how content saving
 * stores attached files. Each test first creates a Host, which sets Environment.Current to a new
 * temporary root. FileService and PersistableFileDeleteService are then resolved through
 * Environment.GetService. The expected paths show two roots: URLs under /files resolve below
 * Host.BinDirectory, and URLs under /Cms_Data resolve below Host.Root.
 */
using System.Linq.Expressions;
using Elvavex.Config;
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Elvavex.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Elvavex.Core.Tests;

public class FileTests
{
    /// <summary>
    /// An empty config type that implements IModuleConfig, so GetUrl has a module-settings target
    /// to map.
    /// </summary>
    class ModuleSettings : ConfigBase, IModuleConfig
    {
    }

    /// <summary>
    /// Wraps the text as a UTF-8 memory stream for SaveAsync and for ContentFile.GetStream.
    /// </summary>
    static MemoryStream text(string value) => new MemoryStream(System.Text.Encoding.UTF8.GetBytes(value));

    [Fact]
    public void Urls_follow_the_target_of_the_file()
    {
        using var host = new Host();
        var files = Environment.GetService<FileService>();
        // The type of the target picks the base path. A repository maps under /Cms_Data. Content
        // maps under /files, in Schemas, or in Folders once FolderName is set. Module config maps
        // to /files/Modules, a null target maps to /temp, and a target of any other type (here a
        // string) throws NotImplementedException.
        Assert.Equal("/Cms_Data/Contents/base/a.txt", files.GetUrl("a.txt", new Repository("base")));
        Assert.Equal("/files/Contents/base/Schemas/Article/~contents/U1/a.txt", files.GetUrl("a.txt", new Article { Repository = "base", UUID = "U1" }));
        Assert.Equal("/files/Contents/base/Folders/news/~contents/U1/a.txt", files.GetUrl("a.txt", new Article { Repository = "base", UUID = "U1", FolderName = "news" }));
        Assert.Equal("/files/Modules/a.txt", files.GetUrl("a.txt", new ModuleSettings()));
        Assert.Equal("/temp/a.txt", files.GetUrl("a.txt", null));
        Assert.Throws<NotImplementedException>(() => files.GetUrl("a.txt", "target"));
    }

    [Fact]
    public async Task A_saved_stream_is_found_under_the_bin_directory()
    {
        using var host = new Host();
        var files = Environment.GetService<FileService>();
        var target = new Article { Repository = "base", UUID = "U1" };
        var url = await files.SaveAsync(text("a longer text"), "a.txt", target);
        // The shorter text is saved over the longer one, and the file must then hold exactly
        // "short". So an existing file is replaced whole, with no tail of the old text left
        // behind.
        url = await files.SaveAsync(text("short"), "a.txt", target);
        Assert.True(files.FileExist(url));
        Assert.Equal(Path.Combine(host.BinDirectory, "files", "Contents", "base", "Schemas", "Article", "~contents", "U1", "a.txt"), files.GetInfo(url).FullName);
        Assert.Equal("short", File.ReadAllText(files.GetInfo(url).FullName));
        Assert.False(files.FileExist("/files/none.txt"));
        var ledger = files.GetInfo(await files.SaveAsync(text("1;2"), "ledger.csv", new Repository("base").AsActualOrCreate()));
        Assert.Equal((Path.Combine(host.Root, "Cms_Data", "Contents", "base", "ledger.csv"), "1;2"), (ledger.FullName, File.ReadAllText(ledger.FullName)));
        Assert.True(files.FileExist(await files.SaveAsync(text("t"), "t.txt", null)));
    }

    [Fact]
    public void A_file_attached_to_content_is_stored_on_save()
    {
        using var host = new Host(s => s.AddTransient<ContentBase, Article>());
        Host.Repository("base");
        var article = new Article { Title = "With files" };
        // Property names the member that receives the URL of the stored file.
        article.ContentFiles.Add(new ContentFile { FileName = "doc.txt", GetStream = () => Task.FromResult<Stream>(text("document")), Property = (Expression<Func<Article, string>>)(it => it.Attachment) });
        using (var ctx = RepositoryDbContext.Create("base"))
            ctx.Save(article);

        // Saving the content writes each attached file under the article's UUID, puts the file's
        // URL into the named property and then empties ContentFiles.
        Assert.Equal($"/files/Contents/base/Schemas/Article/~contents/{article.UUID}/doc.txt", article.Attachment);
        Assert.Empty(article.ContentFiles);
        var path = Environment.Current.MapVirtualPath(article.Attachment);
        Assert.Equal("document", File.ReadAllText(path));

        Assert.Throws<NotImplementedException>(() => Environment.GetService<PersistableFileDeleteService>().RemoveFiles<Repository>(null, new Repository("base")));
    }
}
