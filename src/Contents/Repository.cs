using System.Text.Json.Serialization;
using Elvavex.Config;

namespace Elvavex.Contents;

/// <summary>
/// A content repository; its name is its UUID.
/// </summary>
public class Repository : ConfigBase
{
    public Repository() { }

    public Repository(string name)
    {
        Name = name;
    }

    [JsonIgnore]
    public string Name { get => UUID; set => UUID = value; }
}
