/*
 * Site-owned label that carries a value and an optional category, and whose Name is the UUID
 * itself. Equality matches on UUID, or on name plus category, both ignoring case.
 */
using Elvavex.Helpers;
using Elvavex.Persistency;
using System;
using System.Text.Json.Serialization;

namespace Elvavex.Sites;

/// <summary>
/// Značka
/// </summary>
public class Label : SitePersistableBase
{
    public Label() { }
    public Label(Site site, string uuid) : base(site, uuid)
    {
    }

    /// <summary>
    /// Passes a null category.
    /// </summary>
    public Label(Site site, string name, string value) : this(site, null, name, value)
    { }

    public Label(Site site, string category, string name, string value) : base(site, name)
    {
        Category = category;
        Value = value;
    }


    public static bool operator == (Label obj1, Label obj2)
    {
        // object.Equals covers the same reference and the both-null case before the virtual Equals
        // runs.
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
    public static bool operator != (Label obj1, Label obj2)
    {
        return !(obj1 == obj2);
    }

    public override bool Equals(object obj)
    {
        if (!(obj is Label))
        {
            return false;
        }

        if (obj != null)
        {
            Label objToComp = (Label)obj;
            // A UUID match decides first, using current-culture ignore-case rules, so "Red" equals
            // "red".
            if (!string.IsNullOrEmpty(objToComp.UUID))
            {
                if (StringHelper.EqualsOrNullEmpty(this.UUID, objToComp.UUID, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }

            // Since Name mirrors UUID, this second test also requires equal categories.
            if (StringHelper.EqualsOrNullEmpty(this.Name, objToComp.Name, StringComparison.OrdinalIgnoreCase) &&
                StringHelper.EqualsOrNullEmpty(this.Category, objToComp.Category, StringComparison.OrdinalIgnoreCase)
                )
            {
                return true;
            }

        }

        return base.Equals(obj);
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }


    /// <summary>
    /// Ignored in JSON because it only mirrors UUID, which is serialized itself.
    /// </summary>
    [JsonIgnore]
    public string Name { get=> UUID; set=>UUID= value; }

    /// <summary>
    /// Hodnota
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Pro podřízení k jakému celku (PageView) patří
    /// </summary>
    public string Category { get; set; }
}
