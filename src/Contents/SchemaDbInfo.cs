/*
 * One row of a repository's __schema table: the schema name, the applied version and the schema
 * serialized as config.
 */
namespace Elvavex.Contents
{
    public class SchemaDbInfo
    {
        public string Name { get; set; }
        public decimal Version { get; set; }
        public string Config { get; set; }
    }
}
