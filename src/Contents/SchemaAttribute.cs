using System;

namespace Elvavex.Contents
{
    /// <summary>
    /// Atribut pro ohlášení že třída (Entita) reprezentuje údaje v tabulce Schéma v daném repositáři.
    /// </summary>
    public class SchemaAttribute : System.Attribute
    {
        /// <summary>
        /// Jméno tabulky se schématem
        /// </summary>
        public string SchemaName { get; set; }

        /// <summary>
        /// SchemaInitialization is the type named to initialize the schema; Order defaults to 1.
        /// </summary>
        public Type SchemaInitialization { get; set; }

        public int Order { get; set; } = 1;

        public SchemaAttribute() { }

        public SchemaAttribute(string schemaName, int order = 1)
        {
            this.SchemaName = schemaName;
            this.Order = order;
        }
    }
}
