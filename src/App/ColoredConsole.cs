using System.Text.RegularExpressions;

namespace ASE;

/// <summary>
/// Console output with [[colour]]...[[/colour]] markup: shown in colour on a terminal, dropped
/// otherwise. A line is printed when its level is at or below the configured debug mode.
/// </summary>
public static partial class ColoredConsole
{
    private static readonly object Gate = new();

    [GeneratedRegex(@"\[\[(/?)([a-z]+)\]\]")]
    private static partial Regex Markup();

    public static void WriteLine(string text, Config.ConfigOptions.DebugModes level = Config.ConfigOptions.DebugModes.None)
    {
        if (level != Config.ConfigOptions.DebugModes.None && level > Config.ConfigOptions.RunninConfig.DebugMode) return;
        bool colour = !Console.IsOutputRedirected;
        var line = Markup().Replace(text, m => !colour ? "" : m.Groups[1].Value == "/" ? "\u001b[0m" : m.Groups[2].Value switch
        {
            "red" => "\u001b[31m",
            "green" => "\u001b[32m",
            "yellow" => "\u001b[33m",
            "blue" => "\u001b[34m",
            "cyan" => "\u001b[36m",
            _ => "",
        });
        lock (Gate) Console.WriteLine(line);
    }
}
