// Stand-in for Serialize.Linq, which the package registry does not serve: only the members that
// Elvavex.Serialization.JsonLinqConverter calls.
using System.Text.Json.Nodes;

namespace Serialize.Linq.Serializers
{
    /// <summary>
    /// Writes the node tree of an expression as JSON text and reads it back.
    /// </summary>
    public class JsonSerializer
    {
        public virtual string Serialize(JsonNode node) => node?.ToJsonString();

        public virtual JsonNode Deserialize(string text) => JsonNode.Parse(text);
    }
}
