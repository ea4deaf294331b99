namespace Elvavex.Common;

public interface IPropertyAccessor<T>
{
}

/// <summary>
/// Accessor for TTarget that stands on the accessor of its base type TBase.
/// </summary>
public class DescendantPropertyAccessor<TBase, TTarget> : IPropertyAccessor<TTarget>
{
    public DescendantPropertyAccessor(IPropertyAccessor<TBase> baseAccessor)
    {
    }
}
