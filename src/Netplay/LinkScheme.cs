/*
 * Registers this program, for the current user, as the handler of "ase:" links, following the
 * freedesktop conventions. It writes a .desktop file whose Exec line is LauncherSignature. It also
 * edits mimeapps.list so that the link type's line in [Default Applications] names that file
 * first. DefaultLine and Handlers find and split that line for IsRegistered, Register and
 * Unregister alike. The two writers return IO and permission failures as error text instead of
 * throwing.
 */
using System.Reflection;

namespace ASE.Netplay;

/// <summary>
/// The "ase:" link type, registered the freedesktop way: a .desktop file that handles
/// x-scheme-handler/ase in the user's applications folder, named the default for it in the user's
/// mimeapps.list. Its Exec line runs this program with the link.
/// </summary>
public static class LinkScheme
{
    private const string MimeType = "x-scheme-handler/ase";
    private const string DesktopName = "ase-invitation-links.desktop";
    private const string DefaultsSection = "[Default Applications]";

    public static bool Supported => OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD();

    /// <summary>
    /// An unset or empty variable falls back to a folder under the user profile, so an unset
    /// XDG_DATA_HOME gives ~/.local/share.
    /// </summary>
    private static string Xdg(string variable, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        return !string.IsNullOrEmpty(value) ? value
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fallback);
    }

    private static string DesktopPath => Path.Combine(Xdg("XDG_DATA_HOME", ".local/share"), "applications", DesktopName);
    private static string MimeAppsPath => Path.Combine(Xdg("XDG_CONFIG_HOME", ".config"), "mimeapps.list");

    /// <summary>The command line a link starts: this program (through dotnet when run that way) and the link.</summary>
    public static string LauncherSignature
    {
        get
        {
            var program = Environment.ProcessPath ?? "ASE";
            var line = Quote(program);
            // Under the dotnet host the entry assembly has to follow, or the link would start
            // dotnet alone, as in "/usr/bin/dotnet" "/opt/ase/ASE.dll" %u; %u is where the
            // launcher puts the link.
            if (Path.GetFileNameWithoutExtension(program) == "dotnet" && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } dll)
                line += " " + Quote(dll);
            return line + " %u";
        }
    }

    // An Exec argument in double quotes, with the four characters the spec reserves escaped.
    private static string Quote(string s) =>
        "\"" + string.Concat(s.Select(c => c is '"' or '`' or '$' or '\\' ? "\\" + c : c.ToString())) + "\"";

    /// <summary>
    /// Being listed anywhere among the default handlers counts, even behind another handler.
    /// </summary>
    public static bool IsRegistered =>
        File.Exists(DesktopPath) && DefaultLine(ReadMimeApps(), out _) is { } line && Handlers(line).Contains(DesktopName);

    public static bool Register(out string error)
    {
        error = "";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopPath)!);
            // Backslashes are doubled again on top of Quote's escaping, because string values in a
            // .desktop file are unescaped once before the Exec quoting is read.
            File.WriteAllText(DesktopPath,
                "[Desktop Entry]\nType=Application\nName=ASE\nComment=Opens ASE invitation links\n" +
                $"Exec={LauncherSignature.Replace("\\", "\\\\")}\nMimeType={MimeType};\nNoDisplay=true\nTerminal=false\n");

            // This file first among the link type's defaults, the others left after it.
            var lines = ReadMimeApps();
            var handlers = DefaultLine(lines, out var at) is { } old ? Handlers(old) : [];
            // "x-scheme-handler/ase=other.desktop;" becomes
            // "x-scheme-handler/ase=ase-invitation-links.desktop;other.desktop;", and an older
            // copy of this file's name is dropped so it appears once.
            var line = $"{MimeType}={string.Join(";", handlers.Where(h => h != DesktopName).Prepend(DesktopName))};";
            if (at >= 0)
                lines[at] = line;
            else
            {
                // With no line yet, the new one goes right after an exact header line, and the
                // header is appended at the end when there is none.
                var section = lines.IndexOf(DefaultsSection);
                if (section < 0)
                {
                    lines.Add(DefaultsSection);
                    section = lines.Count - 1;
                }
                lines.Insert(section + 1, line);
            }
            WriteMimeApps(lines);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return false;
        }
    }

    public static bool Unregister(out string error)
    {
        error = "";
        try
        {
            // File.Delete does not throw when the file is already gone, so unregistering twice
            // succeeds.
            File.Delete(DesktopPath);
            var lines = ReadMimeApps();
            if (DefaultLine(lines, out var at) is { } old)
            {
                var others = Handlers(old).Where(h => h != DesktopName).ToList();
                // A line that would be left with no handler is removed instead of left empty.
                if (others.Count == 0)
                    lines.RemoveAt(at);
                else
                    lines[at] = $"{MimeType}={string.Join(";", others)};";
                WriteMimeApps(lines);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return false;
        }
    }

    private static List<string> ReadMimeApps() =>
        File.Exists(MimeAppsPath) ? File.ReadAllLines(MimeAppsPath).ToList() : [];

    private static void WriteMimeApps(List<string> lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MimeAppsPath)!);
        File.WriteAllLines(MimeAppsPath, lines);
    }

    /// <summary>The link type's line in [Default Applications], and its index (-1 when none).</summary>
    private static string? DefaultLine(List<string> lines, out int at)
    {
        at = -1;
        var inDefaults = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            // Every header switches the section, so a line for the type under another section,
            // such as [Added Associations], is not matched.
            if (line.StartsWith('['))
                inDefaults = line == DefaultsSection;
            else if (inDefaults && line.StartsWith(MimeType + "=", StringComparison.Ordinal))
            {
                at = i;
                return line;
            }
        }
        return null;
    }

    /// <summary>
    /// The text after "=" split on ';' with spaces and empty parts dropped, so
    /// "x-scheme-handler/ase=a.desktop; b.desktop;" gives a.desktop and b.desktop.
    /// </summary>
    private static string[] Handlers(string line) =>
        line[(MimeType.Length + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
