/*
 * Base for objects stored in a repository: it keeps the repository name out of JSON and carries
 * the UUID, the user id and the UTC creation and modification times. An instance counts as a dummy
 * until Init copies the repository name from another one.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Elvavex.Helpers;
using Elvavex.Persistency;

namespace Elvavex.Contents;

public abstract class RepositoryPersistableBase : IRepositoryPersistable
{
	[JsonIgnore]
    public virtual string RepositoryName { get; set; }

    
    public virtual string UUID {
        get; set;
    }


    [JsonConverter(typeof(Config.NullDateTime2Converter))]
    public DateTime UtcCreationDate { get; set; }
    [JsonConverter(typeof(Config.NullDateTime2Converter))]
    public DateTime UtcLastModificationDate { get; set; }
    public string UserId { get; set; }

    public void Init(IPersistable dummy)
    {
        IsDummy = false;
        RepositoryName = ((IRepositoryPersistable)dummy).RepositoryName;
    }

	[JsonIgnore]
	public virtual bool IsDummy { get; set; } = true;
}
