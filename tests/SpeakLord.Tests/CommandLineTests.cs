/*
 * Pins down how CommandLine picks a command from the program arguments and how it quotes one
 * argument for a Windows command line.
 */
namespace SpeakLord.Tests;

public class CommandLineTests
{
    /// <summary>
    /// Dashes, a slash and case are ignored, and a suffix after a colon is kept. An unprefixed
    /// import, a --import with no file, and no words at all all give null.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--Toggle" }, "toggle")]
    [InlineData(new[] { "/settings:3", "meeting" }, "settings:3")]
    [InlineData(new[] { "unbekannt", "-micdrop" }, "micdrop")]
    [InlineData(new[] { "import", "x.wav" }, null)]
    [InlineData(new[] { "--import" }, null)]
    [InlineData(new string[0], null)]
    public void The_first_known_command_word_wins(string[] args, string? expected)
        => Assert.Equal(expected, CommandLine.ParseCommand(args));

    [Fact]
    public void An_import_names_its_file_with_the_full_path()
        => Assert.Equal("import|" + Path.GetFullPath("Meine Aufnahme.m4a"),
            CommandLine.ParseCommand(["--import", "Meine Aufnahme.m4a", "toggle"]));

    /// <summary>
    /// A trailing backslash is doubled so it cannot escape the closing quote, inner quotes get a
    /// backslash, and an empty argument becomes two quotes.
    /// </summary>
    [Theory]
    [InlineData("toggle", "toggle")]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\my dir\", @"""C:\my dir\\""")]
    [InlineData("sagt \"hallo\"", @"""sagt \""hallo\""""")]
    public void Arguments_are_quoted_for_the_windows_command_line(string argument, string expected)
        => Assert.Equal(expected, CommandLine.QuoteArgument(argument));
}
