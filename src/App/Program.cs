using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;

namespace ASE;

/// <summary>
/// The start: loads the config file, reads the command line, and runs the Avalonia app.
/// <c>ASE [--record [frames]] [--replay FILE] [--exit] [ase:link]</c>
/// </summary>
public static class Program
{
    /// <summary>The options in force (the loaded config file); the same object as RunninConfig.</summary>
    public static Config.ConfigOptions Config => ASE.Config.ConfigOptions.RunninConfig;

    /// <summary>An invitation link from the command line, opened in the join step once the main window is up.</summary>
    public static string? StartLink { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        ASE.Config.ConfigOptions.Load();

        // The SDL binding asks for "SDL2"; Debian's runtime package only ships libSDL2-2.0.so.0.
        NativeLibrary.SetDllImportResolver(typeof(SDL2.SDL).Assembly, (name, _, _) =>
            name == "SDL2" && OperatingSystem.IsLinux() && NativeLibrary.TryLoad("libSDL2-2.0.so.0", out var h) ? h : IntPtr.Zero);

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--record":
                    ASE.Config.StartupRecord = true;
                    if (i + 1 < args.Length && long.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var frames))
                    {
                        ASE.Config.StartupRecordFrames = frames;
                        i++;
                    }
                    break;
                case "--replay" when i + 1 < args.Length:
                    ASE.Config.StartupReplay = Path.GetFullPath(args[++i]);
                    break;
                case "--exit":
                    ASE.Config.ExitWhenSessionEnds = true;
                    break;
                default:
                    if (args[i].StartsWith("ase:", StringComparison.OrdinalIgnoreCase))
                    {
                        StartLink = args[i];
                        break;
                    }
                    Console.Error.WriteLine($"ASE: unknown argument '{args[i]}'");
                    Console.Error.WriteLine("usage: ASE [--record [frames]] [--replay FILE] [--exit] [ase:link]");
                    return 2;
            }
        }

        // An ASE already running takes the link; this one has nothing more to do.
        if (StartLink != null && MainWindow.HandOffInvitationLink(StartLink))
            return 0;

        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }
}
