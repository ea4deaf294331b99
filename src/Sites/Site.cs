using Elvavex.Helpers;
using Elvavex.Persistency;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Elvavex.Sites;

/// <summary>
/// Defines properties for a website in elvavex.
/// </summary>
public partial class Site : SitePersistableWithParent<Site>
{
    private string[] domains;
    string version = "1.0.0.0";
    bool? enableVersioning = false;
    private string _sitePath;
    private List<string> scripts = null;
    private Dictionary<string, string> customFields;

    [JsonIgnore]
    public override char PathDelimiter { get => '~'; }

    #region "Constructors"
    public Site() { }

    public Site(Site parent, string name) : base(null, name, parent)
    {
        // Without a parent full name, the full name is just the name.
        this.FullName = parent?.FullName ?? "";
        this.FullName = string.IsNullOrEmpty(this.FullName) ? name : $"{this.FullName}{this.PathDelimiter}{name}";
        
    }

    /// <summary>
    /// Takes a full name, whose last segment becomes the UUID.
    /// </summary>
    public Site(string fullName) : base(null, fullName)
    {
                        
    }

    #endregion
     
    /// <summary>
    /// Rebuilds a parent from path segments, so segments A and B give the site "A~B".
    /// </summary>
    protected override Site getParentFromPaths(IEnumerable<string> paths)
    {
        return new Site(string.Join(this.PathDelimiter, paths));
    }
    

    /// <summary>
    /// Vrací relativní cestu webů
    /// </summary>
    /// <returns></returns>
    public override string GetRelativePath()
    {
        var parent = this.Parent;
        // Child B of root A gives "Sites/A/Sites/B".
        return (parent != null) ? parent.GetRelativePath() + "/Sites/"+this.Name : "Sites/"+this.Name;
    }

    /// <summary>
    /// Returns the site id.
    /// </summary>
    [JsonIgnore]
    public string Name { get=>this.UUID; }

    /// <summary>
    /// Gets/Sets Display name.
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    /// Gets/Sets Culture.
    /// </summary>
    public string Culture { get; set; }


    /// <summary>
    /// Gets/Sets theme path.
    /// </summary>
    public string Theme { get; set; }

    /// <summary>
    /// List of network addresses.
    /// </summary>
    public string[] Domains { get
        {
            return domains;
        }
        set
        {
            if (value != null)
            {
                Regex rg = new Regex("http(s?)\\://", RegexOptions.IgnoreCase);
                domains = value.Select(it => rg.Replace(it, "")).ToArray();
            }
            else
            {
                domains = value;
            }
        } 
    }

    /// <summary>
    /// Directory name for his site
    /// </summary>
    /// <remarks>It is used for routing, for example, request http://www.example.com/foofoo/model/123, SitePath = foofoo </remarks>
    public string SitePath
    {
        get
        {
            return _sitePath;
        }
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Leading and trailing slashes are trimmed, so "/foo/" becomes "foo". Null and
                // empty are stored as given.
                _sitePath = value.Trim('/');
            }
            else
            {
                _sitePath = value;
            }
        }
    }

    /// <summary>
    /// Spuštění webu jako produkce.
    /// </summary>
    public ReleaseMode Mode { get; set; }
    
    /// <summary>
    /// Programátorské verzování webu. 
    /// </summary>
    /// <remarks>
    /// Značí se v mnoha formátech: Sériové číslo, Major.Minor Build, Major.Minor.Revision, Major.Minor.Build.Revision, atd.
    /// Typick0 - Major.Minor.Revision
    /// </remarks>
    public string Version
    {
        get { return version; }
        set { version = value; }
    }

    /// <summary>
    /// Url adresa k repozitáři kód
    /// </summary>
    public string Repository { get; set; }

    /// <summary>
    /// Kolekce poštovních serverů pro daný web.
    /// </summary>
    [Obsolete]
    public Smtp Smtp { get; set; }

    /// <summary>
    /// Hodnoty(klíč/hodnota), které se mají zaregistrovat do kolekce KeyValueStore 
    /// </summary>
    public Dictionary<string, string> CustomFields
    {
        get
        {
            if (customFields == null)
            {
                // The getter never returns null; a missing dictionary is created and kept. Keys
                // are case-insensitive because an assigned dictionary is copied.
                return customFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            return customFields;
        }
        set
        {
            if (value != null)
            {
                customFields = new Dictionary<string, string>(value, StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                customFields = value;
            }
        }
    }

    /// <summary>
    /// Defines if versioning of content cahnges is on or not.
    /// </summary>
    public bool? EnableVersioning
    {
        get
        {
            // Never returns null: a null value is replaced with false and stored.
            if (!this.enableVersioning.HasValue)
            {
                this.enableVersioning = false;
            }

            return this.enableVersioning;
        }

        set
        {
            this.enableVersioning = value;
        }
    }

    /// <summary>
    /// Id of time zone
    /// 
    /// Example: America/Noronha
    /// </summary>
    public string TimeZoneId { get; set; }

    /// <summary>
    /// Definování metadat v html HEAD
    /// </summary>
    public HtmlMeta HtmlMeta { get; set; }

    [DataMember]
    public string Membership { get; set; }

    [DataMember]
    public string Language { get; set; }
    #region "Methods"

    public Site GetRootSite()
    {
        // A root site returns null, not itself.
        if (string.IsNullOrEmpty(this.FullName) || this.Name == this.FullName)
        {
            return null;
        }

        // The root is built from the first segment of FullName.
        return new Site(this.SplitFullName(this.FullName).First()).AsActual();
    }


    private IEnumerable<string> getScripts(DirectoryInfo di)
    {
        if (di.Exists)
        {
            var files = di.GetFiles("*.js");
            foreach (var fi in files)
            {
                // The path starts one character before "Cms_Data", keeping its leading separator,
                // and backslashes become slashes. A path without "Cms_Data" makes Substring throw.
                yield return fi.FullName.Substring(fi.FullName.IndexOf("Cms_Data")-1).Replace('\\', '/');
            }

            // Subdirectories are walked recursively after the files of this directory.
            foreach (var fi in di.GetDirectories().SelectMany(it=> this.getScripts(it) ))
            {
                yield return fi;
            }
        }
    }

    /// <summary>
    /// Vrací všechny skripty pro web (se zahrnutím z rootu)
    /// </summary>
    /// <returns></returns>
    public IEnumerable<string> GetScripts()
    {
        // The list is filled on the first call and kept, so files added later are not seen by this
        // instance.
        if (scripts == null)
        {
            var thisFile = new FileInfo(PersistableHelper.GetFilePath(this));
            var diScripts = new DirectoryInfo(Path.Combine(thisFile.Directory.FullName, "Scripts"));
            scripts = this.getScripts(diScripts).ToList();

            if (this.Parent != null)
            {
                var parentScripts = this.Parent.GetScripts();

                foreach (var ps in parentScripts)
                {
                    // A parent script is added only when no own script has the same file name,
                    // ignoring case. Own scripts come first.
                    if (!scripts.Any(it => it.ToLower().EndsWith("/" + Path.GetFileName(ps).ToLower())))
                        scripts.Add(ps);
                }
            }
        }

        return scripts;
    }

    /// <summary>
    /// Falls back to the id when DisplayName is null or empty.
    /// </summary>
    public string GetTitle() => string.IsNullOrEmpty(this.DisplayName) ? this.Name : this.DisplayName;

    #endregion


}
