/*
 * Turns an exception and its chain of inner exceptions into a readable report, either plain text
 * or HTML wrapped in error-detail divs; exceptions implementing IDetailedInfoException supply
 * their own report instead.
 */
using System.Text;

namespace Elvavex.Helpers;

public static class ExceptionHelpers
{
    public static string GetDetailedInfo(this Exception exception, bool html = false)
    {
        if (exception is IDetailedInfoException detail)
            return detail.GetDetail(html);

        var builder = new StringBuilder();
        builder.Append(html ? "<div class=\"error-detail\">\n" : "");
        builder.AppendLine(html ? "<div class=\"error-message\">" + System.Net.WebUtility.HtmlEncode(exception.Message) + "</div>" : exception.Message);
        builder.AppendLine(html ? "<hr />" : "--------------------------------------------------------");
        builder.Append(html ? "<div class=\"error-stack\">\n" : "");

        // The first message is already written above, so only inner exceptions get a separator and
        // their message before their stack trace.
        for (var ex = exception; ex != null; ex = ex.InnerException)
        {
            // RemoveHtml is applied only in plain-text mode.
            var stackTrace = html ? ex.StackTrace : ex.StackTrace.RemoveHtml();
            if (ex != exception)
            {
                builder.AppendLine(html ? "<hr />" : "========================================================");
                builder.AppendLine(html ? "<div class=\"error-message\">" + System.Net.WebUtility.HtmlEncode(ex.Message) + "</div>" : ex.Message);
                builder.AppendLine(html ? "<hr />" : "--------------------------------------------------------");
            }
            builder.AppendLine(stackTrace);
        }
        builder.Append(html ? "</div></div>\n" : "");

        return builder.ToString();
    }
}
