using Elvavex.Helpers;
using Elvavex.Persistency;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Elvavex.Sites;

/// <summary>
/// Represents abstract wrapper for storing objects into file system with parents objects.
/// </summary>
public abstract class SitePersistableWithParent<T> : SitePersistableBase, ISitePersistableWithParent  where T : SitePersistableWithParent<T>, ISitePersistable, new()
{
    protected T _parent;

    /// <summary>
    /// Gets the physical path to an object.
    /// </summary>
    /// <returns>Physical path to an object.</returns>
    public abstract string GetRelativePath();

    protected abstract T getParentFromPaths(IEnumerable<string> paths);

    [JsonIgnore]
    public virtual char PathDelimiter { get => '/'; }

    protected SitePersistableWithParent(Site site, string name, T parent) : base(site, name)
    {
        this._parent = parent;
    }

    #region "Constructors"

    public SitePersistableWithParent() : base()
    {


    }

    /// <summary>
    /// Creates object with physical path.
    /// </summary>
    public SitePersistableWithParent(Site site, string fullName) : this()
    {
        if (site != null) SiteName = site.FullName;
        this.FullName = fullName;
        // The UUID is the last segment, so "A~B" gives B.
        this.UUID = this.SplitFullName(fullName).LastOrDefault();
    }

    #endregion

    public string FullName { get; set; }

    /// <summary>
    /// Parent object.
    /// </summary>
    /// <value>Parent object.</value>
    [JsonIgnore]
    public T Parent
    {
        get
        {

            // With no parent set, one is built from all segments but the last. For example,
            // "A~B~C" gives parent "A~B". A single segment gives null.
            if (!string.IsNullOrEmpty(this.FullName))
            {
                var paths = SplitFullName(this.FullName);
                if (this._parent == null && paths.Count() > 1)
                    this._parent = getParentFromPaths(paths.Take(paths.Count() - 1));
            }

            return this._parent;
        }
        set
        {
            this._parent = value;
            // The old full name would rebuild the old parent, so only the own id is kept first.
            this.FullName = this.UUID;
            // A parent "A~B" and UUID C give "A~B~C".
            this.FullName = this.CombineFullName(this.GetRelativePaths().ToArray());
        }
    }


    ISitePersistableWithParent ISitePersistableWithParent.Parent { get => (ISitePersistableWithParent)this.Parent; set => this.Parent = (T)value; }

    public static bool operator == (SitePersistableWithParent<T> obj1, SitePersistableWithParent<T> obj2)
    {
        if (object.Equals(obj1, obj2))
        {
            return true;
        }

        if (object.Equals(obj1, null) || object.Equals(obj2, null))
        {
            return false;
        }

        return obj1.Equals(obj2);

    }
    public static bool operator != (SitePersistableWithParent<T> obj1, SitePersistableWithParent<T> obj2)
    {
        return !(obj1 == obj2);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is SitePersistableWithParent<T>))
        {
            return false;
        }
        var objToComp = (SitePersistableWithParent<T>)obj;
        // Full names are compared ignoring case under the current culture. Any other instance
        // falls back to reference equality.
        if (StringHelper.EqualsOrNullEmpty(this.FullName, objToComp.FullName, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }

        return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        // Uses the same comparer as Equals, so equal full names give equal hashes.
        return StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.FullName ?? "");
    }

    public override string ToString()
    {
        return this.FullName;
    }

    /// <summary>
    /// obj must be a T. Ordering uses the culture-sensitive order of FullName.
    /// </summary>
    public int CompareTo(object obj)
    {
        if (obj == null)
        {

            return 1;
        }

        return this.FullName.CompareTo(((T)obj).FullName);
    }

    /// <summary>
    /// Returns complete chain of identifiers.
    /// </summary>
    /// <returns>Collection of identifiers.</returns>
    public virtual IEnumerable<string> GetRelativePaths()
    {
        var paths = new string[] { this.UUID };
         
        // Reading Parent first lets it build _parent from FullName, which the next step then uses
        // directly.
        if (this.Parent == null)
        {
            return paths;
        }

        return this._parent.GetRelativePaths().Concat(paths);
    }

    /// <summary>
    /// Complete mane from entered collection.
    /// </summary>
    /// <param name="pageNames">Entered names.</param>
    /// <returns>Complete name.</returns>
    public string CombineFullName(IEnumerable<string> pageNames)
    {
        return string.Join(this.PathDelimiter.ToString(), pageNames.ToArray());
    }

    /// <summary>
    /// Sets FullName.
    /// </summary>
    public void SetFullName()
    {
        // Only an empty FullName is filled; an existing one is kept.
        if (string.IsNullOrEmpty(FullName))
            FullName = this.Parent == null ? this.UUID : $"{this.Parent.FullName}{PathDelimiter}{this.UUID}";
    }

    public IEnumerable<string> SplitFullName(string fullName)
    {
        var p = this.PathDelimiter;
        // Splits on both the type's delimiter and '/', so "A~B" and "A/B" give the same segments.
        // Null input gives null.
        return fullName?.Split(p, '/');
    }

    /// <summary>
    /// Initiates an object based on a specified dummy.
    /// </summary>
    /// <param name="dummy">Uninitialized object.</param>
    public override void Init(IPersistable dummy)
    {
        base.Init(dummy);
        this.IsDummy = false;
        // dummy must be a T. Its parent is copied only when it is not null, and that also rebuilds
        // FullName.
        if (((T)dummy).Parent != null) this.Parent = ((T)dummy).Parent;
        if (string.IsNullOrEmpty(this.FullName))
            this.FullName = this.Parent == null ? this.UUID : this.Parent.FullName + PathDelimiter + this.UUID;
    }


}
