using System.Text.RegularExpressions;

namespace Elvavex.Helpers;

public static class StringHelper
{
    /// <summary>
    /// Null and empty strings count as equal.
    /// </summary>
    public static bool EqualsOrNullEmpty(string str1, string str2, StringComparison comparisonType)
        => string.IsNullOrEmpty(str1) ? string.IsNullOrEmpty(str2) : string.Equals(str1, str2, comparisonType);

    /// <summary>
    /// Keeps the letters, digits and underscores, joining each run of them with the separator, so
    /// "my repo!" gives "myrepo", or "my-repo" with "-".
    /// </summary>
    public static string FormatAsClassname(this string src, string separator = "")
        => string.Join(separator, Regex.Split(src, @"[^\p{L}\p{Nd}_]+").Where(it => it.Length > 0));

    public static string RemoveHtml(this string src) => src == null ? null : Regex.Replace(src, "<[^>]*>", "");

    public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

    public static bool IsNullOrEmpty(this string src, bool trim) => trim ? string.IsNullOrWhiteSpace(src) : string.IsNullOrEmpty(src);
}
