/*
 * Attribute holding a path pattern string, stored exactly as passed in.
 */
using System;

namespace Elvavex.Persistency;

public class ConfigPathAttribute:Attribute
{
    public string PathPattern { get; set; }

    public ConfigPathAttribute(string pathPattern)
    {
        this.PathPattern = pathPattern;
    }
}
