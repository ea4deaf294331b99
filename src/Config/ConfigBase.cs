/*
 * Base for persisted config objects. A new instance counts as a dummy until Init clears the flag.
 * UUID returns the fixed singleUUID when one is set, and the stored uuid otherwise.
 */
using System;
using System.Text.Json.Serialization;
using Elvavex.Persistency;

namespace Elvavex.Config
{
    public abstract class ConfigBase  : IPersistable, IConfig
    {
        protected ConfigBase()
        {
            IsDummy = true;
        }
        protected string uuid;
        [JsonIgnore]
        public virtual bool IsDummy { get; set; }

        protected string singleUUID = null;
        public virtual string UUID
        {
            get => string.IsNullOrEmpty(singleUUID) ? uuid : singleUUID;
            // Once singleUUID is set, assigning any other value throws, while assigning that same
            // value just stores it in uuid.
            set
            {
                if (!string.IsNullOrEmpty(singleUUID) && value != singleUUID)
                    throw new NotImplementedException();
                uuid = value;
            }
        }

        [JsonConverter(typeof(NullDateTime2Converter))]
        public DateTime UtcCreationDate { get; set; }
        [JsonConverter(typeof(NullDateTime2Converter))]
        public DateTime UtcLastModificationDate { get; set; }

        public string UserId { get; set; }

        public virtual void Init(IPersistable dummy)
        {
            IsDummy = false;
        }
    }
}
