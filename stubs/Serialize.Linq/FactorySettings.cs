// Stand-in for Serialize.Linq, which the package registry does not serve: only the members that
// Elvavex.Serialization.JsonLinqConverter calls.
namespace Serialize.Linq.Factories
{
    /// <summary>
    /// Settings of the node factories; the stand-in has none.
    /// </summary>
    public class FactorySettings
    {
    }
}
