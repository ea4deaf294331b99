/*
 * Generic cloning contract whose Clone returns a T rather than object.
 */
namespace Elvavex.Common;

public interface ICloneable<T>
{
    T Clone();
}
