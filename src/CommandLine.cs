using System.IO;
using System.Text;
using IoPath = System.IO.Path;

namespace SpeakLord;

/// <summary>
/// The command line SpeakLord is started with. Kept apart from <see cref="App"/>, a WPF
/// application, so that it runs without WPF.
/// </summary>
internal static class CommandLine
{
    /// <summary>
    /// Recognizes a one-word command (`toggle`, `settings:7`, …) or `--import &lt;file&gt;` among the arguments.
    /// </summary>
    internal static string? ParseCommand(string[] args)
    {
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string lower = arg.TrimStart('-', '/').ToLowerInvariant();

            // Comparing with the raw argument means "import" only counts when it had a leading '-'
            // or '/' or uppercase letters. A bare lowercase "import" is not the switch.
            if (lower == "import" && lower != arg)
            {
                if (i + 1 >= args.Length)
                {
                    return null;
                }
                try
                {
                    // The path is made absolute against this process's working directory, because
                    // the instance that imports it may run in another one. A missing or malformed
                    // path yields no command at all.
                    return App.ImportCommandPrefix + IoPath.GetFullPath(args[i + 1]);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
                {
                    return null;
                }
            }

            if (lower is "toggle" or "meeting" or "cancel" or "exit" or "menu" or "micdrop"
                || lower == "settings" || lower.StartsWith("settings:"))
            {
                // Returned lowercased and without leading dashes or slashes, so "--Toggle" and
                // "/toggle" both give "toggle". The first recognized argument wins.
                return lower;
            }
        }
        return null;
    }

    /// <summary>
    /// Quotes one argument for inclusion in a command line that Process.Start runs through the
    /// Windows argument parser (backslash rules included).
    /// </summary>
    internal static string QuoteArgument(string argument)
    {
        // An empty argument falls through and becomes "", so it keeps its place in the joined
        // command line.
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0)
        {
            return argument;
        }

        var quoted = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in argument)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            // Backslashes before a quote (or before the closing quote) must be doubled.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            quoted.Append(c);
        }
        // Trailing backslashes come right before the closing quote, so all of them are doubled:
        // C:\my dir\ becomes "C:\my dir\\".
        quoted.Append('\\', backslashes * 2);
        return quoted.Append('"').ToString();
    }
}
