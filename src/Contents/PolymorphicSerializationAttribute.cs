using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvavex.Contents;
using Elvavex.Helpers;

namespace Elvavex.Contents
{
    /// <summary>
    /// Atribut pro označení tříd, které předka zatím neimplementují, ale mohou to udělat v budoucnu
    /// </summary>
    public class PolymorphicSerializationAttribute : Attribute
    {
    }
}
