/*
 * Tests sites as a tree stored under Cms_Data/Sites, where a child's folder nests inside its
 * parent's Sites folder and a full name joins names with '~'. A child site falls back to its
 * parent for scripts, HTML blocks and labels, and saving an inherited item writes a local copy.
 * Labels are grouped per site into files per category; both label services are checked against
 * those files, along with the static ForceCreateLabels switch and reloading after an edit. Each
 * test builds main and its child cz through sites().
 */
using Elvavex.Config;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Elvavex.Sites;

namespace Elvavex.Core.Tests;

public class SiteTests
{
    class LabelPaths : ConfigPaths
    {
        /// <summary>
        /// Path pattern handed to the second label service below, which then reads the same files
        /// in the site's Labels folder as the registered service.
        /// </summary>
        public override string GetPath(object service) => "{0}/Labels/{1}.json";
    }

    static (Site main, Site cz) sites()
    {
        // A null parent makes main a root site.
        var main = new Site(null, "main") { DisplayName = "Main" };
        main.Save();
        var cz = new Site(main, "cz");
        cz.Save();
        return (main, cz);
    }

    [Fact]
    public void A_site_tree_is_saved_and_listed_depth_first()
    {
        using var host = new Host();
        var (main, cz) = sites();
        var x = new Site(cz, "x");
        x.Save();
        new Site(main, "en").Save();
        Host.ClearStaticCaches();

        var manager = Environment.GetService<ISiteManager>();
        // AllSites lists depth-first, with main first and each child right after its parent.
        // Sibling order is not fixed, hence the sort below.
        var all = manager.AllSites().Select(it => it.FullName).ToList();
        Assert.Equal("main", all[0]);
        Assert.Equal(new[] { "main", "main~cz", "main~cz~x", "main~en" }, all.OrderBy(it => it));
        Assert.Equal(all.IndexOf("main~cz") + 1, all.IndexOf("main~cz~x"));
        Assert.Equal(new[] { "main~cz", "main~en" }, manager.ChildSites(new Site("main")).Select(it => it.FullName).OrderBy(it => it));

        var actual = new Site("main~cz~x").AsActual();
        Assert.Equal("main~cz", actual.Parent.FullName);
        Assert.Equal("Sites/main/Sites/cz/Sites/x", actual.GetRelativePath());
        // Sites compare by full name ignoring case, so MAIN~cz equals the loaded parent.
        Assert.Contains(new Site("MAIN~cz"), new HashSet<Site> { actual.Parent });
        Assert.Equal("Main", actual.GetRootSite().DisplayName);
        // A root site has no root site of its own, so the call returns null.
        Assert.Null(new Site("main").AsActual().GetRootSite());
        // The full name is built from the parent chain, so clearing Parent leaves only x.
        var detached = new Site("main~cz~x") { Parent = null };
        Assert.Equal("x", detached.FullName);
    }

    [Fact]
    public void Scripts_come_from_the_site_and_its_parent()
    {
        using var host = new Host();
        var (main, cz) = sites();
        var mainScripts = Path.Combine(host.Root, "Cms_Data", "Sites", "main", "Scripts");
        var czScripts = Path.Combine(host.Root, "Cms_Data", "Sites", "main", "Sites", "cz", "Scripts");
        Directory.CreateDirectory(Path.Combine(czScripts, "lib"));
        Directory.CreateDirectory(mainScripts);
        foreach (var file in new[] { Path.Combine(mainScripts, "app.js"), Path.Combine(mainScripts, "common.js"), Path.Combine(mainScripts, "style.css"), Path.Combine(czScripts, "app.js"), Path.Combine(czScripts, "lib", "cz.js") })
            File.WriteAllText(file, "");

        // cz's app.js replaces main's and main's common.js is inherited. Subfolders are searched,
        // style.css is left out, and paths are rooted at /Cms_Data.
        Assert.Equal(new[] { "/Cms_Data/Sites/main/Scripts/common.js", "/Cms_Data/Sites/main/Sites/cz/Scripts/app.js", "/Cms_Data/Sites/main/Sites/cz/Scripts/lib/cz.js" },
            new Site("main~cz").AsActual().GetScripts().OrderBy(it => it));
    }

    [Fact]
    public void An_item_missing_in_a_child_site_is_read_from_the_parent_and_localized_on_save()
    {
        using var host = new Host();
        var (main, cz) = sites();
        new HtmlBlock(main, "footer") { Body = "main footer" }.Save();

        var inherited = new HtmlBlock(cz, "footer").AsActual();
        // The inherited copy reports the requesting site as SiteName and main as OriginalSite, and
        // it is not localized.
        Assert.Equal(("main footer", "main~cz", "main", false), (inherited.Body, inherited.SiteName, inherited.OriginalSite, inherited.IsLocalized));
        Assert.Null(new HtmlBlock(cz, "missing").AsActual());
        // With true, a missing item throws instead of returning null.
        Assert.Throws<Exception>(() => new HtmlBlock(cz, "missing").AsActual(true));

        inherited.Body = "cz footer";
        // Saving an inherited item writes it to cz's own folder and marks it localized, while
        // main's copy keeps its body.
        inherited.Save();
        Assert.True(inherited.IsLocalized);
        Assert.True(File.Exists(Path.Combine(host.Root, "Cms_Data", "Sites", "main", "Sites", "cz", "HtmlBlocks", "footer.json")));
        Assert.Equal("main footer", new HtmlBlock(new Site("main"), "footer").AsActual().Body);
        Assert.Equal("cz footer", new HtmlBlock(new Site("main~cz"), "footer").AsActual().Body);
    }

    [Fact]
    public void Labels_are_kept_per_site_and_category_with_parent_fallback()
    {
        using var host = new Host();
        var (main, cz) = sites();
        Assert.IsType<Elvavex.Persistency.LabelsPersistableService>(PersistableHelper.GetService<Label>());
        new Label(main, "Menu", "Home", "Home").Save();
        new Label(main, "Menu", "Contact", "Contact").Save();
        new Label(cz, "Menu", "Home", "Domů").Save();

        // Labels with a category are stored together in labels_<category>.json in the site's
        // Labels folder.
        var file = Path.Combine(host.Root, "Cms_Data", "Sites", "main", "Labels", "labels_Menu.json");
        var stored = new ConfigSerializer().Deserialize<Dictionary<string, Label>>(File.ReadAllText(file), ex => ex.Message);
        Assert.Equal(new[] { "Contact", "Home" }, stored.Keys.OrderBy(it => it));
        Assert.Equal("Domů", new Label(cz, "Home") { Category = "Menu" }.AsActual().Value);
        var own = new Label(main, "Contact") { Category = "Menu" }.AsActual();
        var inherited = new Label(cz, "Contact") { Category = "Menu" }.AsActual();
        Assert.Equal(("Contact", "main~cz", "main", false), (inherited.Value, inherited.SiteName, inherited.OriginalSite, inherited.IsLocalized));
        Assert.Equal(("main", null), (own.SiteName, own.OriginalSite));
        // The category is part of the lookup: without Menu, Home is not found.
        Assert.Null(new Label(cz, "Home").AsActual());
        Assert.Throws<Exception>(() => new Label(cz, "Missing").AsActual(true));
        // A name of * lists every label in that site and category.
        Assert.Equal(new[] { "Contact", "Home" }, PersistableHelper.GetService<Label>().All(new Label(main, "*") { Category = "Menu" }).Select(it => it.Name).OrderBy(it => it));

        // The service of the other version reads the same files.
        var labels = new Elvavex.Sites.LabelsPersistableService(new ConfigSerializer(), new LabelPaths());
        Assert.Equal("main~cz", labels.Get(new Label(cz, "Contact") { Category = "Menu" }).SiteName);
        // A label read from its own site has no OriginalSite.
        Assert.Null(labels.Get(new Label(main, "Contact") { Category = "Menu" }).OriginalSite);
        var created = new Label(main, "Menu", "Created", "Created");
        labels.Save(created);
        // Saving through this service also marks the label localized and writes it into the same
        // category file.
        Assert.True(created.IsLocalized && File.ReadAllText(file).Contains("Created"));
    }

    [Fact]
    public void Force_create_labels_stores_a_missing_label()
    {
        using var host = new Host();
        var (main, cz) = sites();
        // The switch is static, so it is reset in finally to keep it from reaching other tests.
        Elvavex.Persistency.LabelsPersistableService.ForceCreateLabels = true;
        try
        {
            // With the switch on, a missing label returns its given default value and is stored.
            var label = new Label(cz, "Title", "Default title").AsActual();
            Assert.Equal("Default title", label.Value);
        }
        finally
        {
            Elvavex.Persistency.LabelsPersistableService.ForceCreateLabels = false;
        }
        Assert.True(PersistableHelper.GetService<Label>().Exists(new Label(cz, "Title")));
        // The label is stored in cz only, not in its parent.
        Assert.False(PersistableHelper.GetService<Label>().Exists(new Label(main, "Title")));
    }

    [Fact]
    public void A_label_file_changed_on_disk_is_reloaded()
    {
        using var host = new Host();
        var (main, _) = sites();
        new Label(main, "Hello", "Hello").Save();
        Assert.Equal("Hello", new Label(main, "Hello").AsActual().Value);

        // A label saved without a category lives in labels.json.
        var file = Path.Combine(host.Root, "Cms_Data", "Sites", "main", "Labels", "labels.json");
        // The match relies on the indented output's space after the colon.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"Value\": \"Hello\"", "\"Value\": \"Hi\""));
        // Polls up to 50 times at 100 ms, about five seconds in all, for the edited file to be
        // picked up.
        for (var i = 0; i < 50 && new Label(main, "Hello").AsActual().Value != "Hi"; i++)
            Thread.Sleep(100);
        Assert.Equal("Hi", new Label(main, "Hello").AsActual().Value);
    }
}
