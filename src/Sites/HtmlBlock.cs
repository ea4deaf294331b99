/*
 * Site-owned persistable block that holds an HTML body, plus a plain HtmlMeta class for head
 * metadata such as author, keywords, title, canonical link and custom entries.
 */
using Elvavex.Persistency;
using System.Collections.Generic;
namespace Elvavex.Sites;

public class HtmlBlock : SitePersistableBase
{
    public HtmlBlock() { }
    /// <summary>
    /// The base constructor stores the name as UUID and the site's FullName as SiteName.
    /// </summary>
    public HtmlBlock(Site site, string name) : base(site, name)
    {
           
    }
    public string Body { get; set; }
}

public class HtmlMeta
{
    public string Author { get; set; }
    public string Keywords { get; set; }
    public string Description { get; set; }

    public Dictionary<string, string> Customs { get; set; }

    /// <summary>
    /// Název aplikace v prohlížeči
    /// </summary>
    public string HtmlTitle { get; set; }

    public string Canonical { get; set; }
}
