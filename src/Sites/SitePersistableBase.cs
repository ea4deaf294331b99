using Elvavex.Persistency;
using System;
using System.Linq;

namespace Elvavex.Sites;
/// <summary>
/// Represents abstract wrapper for storing objects into file system.
/// </summary>
public abstract class SitePersistableBase : ISitePersistable
{
    /// <summary>
    /// New objects start as localized dummies; Init clears IsDummy.
    /// </summary>
    protected SitePersistableBase()
    {
        this.IsLocalized = true;
        this.IsDummy = true;
    }

    /// <summary>
    /// Creates object with dependancy to another objects with specified physical path.
    /// </summary>
    protected SitePersistableBase(Site site, string name) : this()
    {
        // SiteName keeps the site's full name. A null site leaves it null.
        if (site != null) this.SiteName = site.FullName;
        this.UUID = name;
    }


    /// <summary>
    /// Id, název
    /// </summary>
    public string UUID { get; set; }

    /// <summary>
    /// Název webu, kter emá obsah
    /// </summary>
    public string SiteName { get; set; }

    /// <summary>
    /// Flag if object is initilized.
    /// </summary>
    /// <value>True if object is uninitilized..</value>
    public bool IsDummy { get; set; }

    /// <summary>
    /// Flag if object is localized.
    /// </summary>
    /// <value>True if object is localized.</value>
    public bool IsLocalized { get; set; }

    
    /// <summary>
    /// Site from which the object is inherited.
    /// </summary>
    public string OriginalSite { get; set; }

    public DateTime UtcCreationDate { get; set; }

    public DateTime UtcLastModificationDate { get; set; }

    public string UserId { get; set; }

    /// <summary>
    /// Initiates an object based on a specified dummy.
    /// </summary>
    /// <param name="dummy">Uninitialized object.</param>
    public virtual void Init(IPersistable dummy)
    {
        this.IsDummy = false;
        // Only the site name is copied, and dummy must be an ISitePersistable or the cast throws.
        this.SiteName = ((ISitePersistable)dummy).SiteName;
    }
}
