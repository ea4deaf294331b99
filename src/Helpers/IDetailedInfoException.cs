namespace Elvavex.Helpers;

/// <summary>
/// An exception that formats its own detail for ExceptionHelpers.GetDetailedInfo.
/// </summary>
public interface IDetailedInfoException
{
    string GetDetail(bool html);
}
