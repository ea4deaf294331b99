/*
 * Marks a persistence data property by name.
 */
using System;

namespace Elvavex.Persistency
{
    public class PersistencyDataPropertyAttribute : Attribute
    {
        /// <summary>
        /// Defaults to ".dat" unless the attribute usage sets it.
        /// </summary>
        public string DataFileExtension { get; set; } = ".dat";

        public string Property { get; set; }
        public PersistencyDataPropertyAttribute(string property) { Property = property; }
    }
}
