using System;
using System.Linq;
using System.Text;

namespace Gardatra.Updater.Common;

public static class TextUtil
{
    /// <summary>
    /// "\r\n" is listed first so a CRLF pair splits once instead of leaving an empty line between
    /// "\r" and "\n".
    /// </summary>
    private static readonly string[] LineSeparators = ["\r\n", "\n", "\r"];

    /// <summary>
    /// Splits text content into lines. Newline separators (<c>\r\n</c>, <c>\n</c>,
    /// <c>\r</c>) are dropped. By default empty entries are removed too.
    /// </summary>
    public static string[] SplitLines(string? content, bool keepEmptyEntries = false)
    {
        if (string.IsNullOrEmpty(content))
            return Array.Empty<string>();

        // Example: "a\r\n\r\nb" gives ["a", "b"], or ["a", "", "b"] with keepEmptyEntries.
        return content!.Split(LineSeparators,
            keepEmptyEntries ? StringSplitOptions.None : StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Quotes a command line argument for <c>Process.Start</c> style argument lists.
    /// Arguments containing whitespace or quotes are enclosed in quotes; embedded
    /// quotes are escaped with <c>\</c> and the backslashes before a quote are doubled.
    /// </summary>
    public static string QuoteProcessArgument(string? argument)
    {
        // An empty argument becomes "" so it still counts as one argument instead of vanishing.
        if (string.IsNullOrEmpty(argument))
            return "\"\"";

        // Without whitespace or quotes the argument is passed as is, backslashes included, because
        // they only need escaping before a quote.
        if (!argument!.Any(c => char.IsWhiteSpace(c) || c == '"'))
            return argument;

        // Example: a"b becomes "a\"b", and C:\my dir\ becomes "C:\my dir\\".
        var result = new StringBuilder("\"");
        var backslashCount = 0;
        foreach (var c in argument!)
        {
            if (c == '\\')
            {
                backslashCount++;
            }
            else if (c == '"')
            {
                // backslashes before an embedded quote are doubled, the quote is literal
                result.Append('\\', backslashCount * 2 + 1);
                result.Append(c);
                backslashCount = 0;
            }
            else
            {
                // Backslashes not followed by a quote are emitted unchanged.
                result.Append('\\', backslashCount);
                result.Append(c);
                backslashCount = 0;
            }
        }

        // doubled backslashes before the closing quote keep the final whole argument
        result.Append('\\', backslashCount * 2);
        result.Append('"');

        return result.ToString();
    }

    /// <summary>
    /// Removes both <c>\r</c> and <c>\n</c> characters and trims the result, e.g.
    /// for single-line values read from files.
    /// </summary>
    public static string TrimNewLines(string? content)
    {
        if (string.IsNullOrEmpty(content))
            return string.Empty;

        // Line breaks inside the text are removed, not replaced, so "a\r\nb" becomes "ab".
        return content!.Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
    }
}
