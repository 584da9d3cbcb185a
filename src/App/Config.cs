using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ASE;

/// <summary>
/// ASE's settings: the options in force (<see cref="ConfigOptions.RunninConfig"/>, kept in the user's
/// config file) and what the command line asked for this run.
/// </summary>
public static partial class Config
{
    /// <summary>The build's version; both ends of a shared game compare it.</summary>
    public static readonly string Version =
        typeof(Config).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The folder of ASE's own files: its config file, snapshots and recordings.</summary>
    public static string ConfigDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ASE");

    public static string ConfigPath => Path.Combine(ConfigDir, "config.json");

    public static string SnapshotsDir => Path.Combine(ConfigDir, "Snapshots");

    // From the command line (Program.Main).
    public static string? StartupReplay;
    public static bool StartupRecord;
    public static long StartupRecordFrames;
    public static bool ExitWhenSessionEnds;

    /// <summary>Applied to what is written to the config file, not to the options in force.</summary>
    public static Action<ConfigOptions>? PersistOverlay;

    public static readonly bool HostIsRaspberryPi = ReadHostIsRaspberryPi();

    private static bool ReadHostIsRaspberryPi()
    {
        try
        {
            return File.Exists("/proc/device-tree/model")
                && File.ReadAllText("/proc/device-tree/model").Contains("Raspberry Pi", StringComparison.Ordinal);
        }
        catch { return false; }
    }

    public sealed partial class ConfigOptions
    {
        public enum DebugModes { None, Quiet, Normal, Information, Verbose }
        public enum LinkChoices { Ask, Yes, No }
        public enum STModels { ST, STE, MegaST, MegaSTE }
        public enum RAMConfigurations { KB512, MB1, MB2, MB4 }
        public enum GamepadButtonsMapping { None, Fire, OpenTimeWarp }

        private static readonly JsonSerializerOptions Json = new()
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>The options in force; Program.Config is the same object.</summary>
        public static ConfigOptions RunninConfig = new();

        /// <summary>The TOS ROM the machine loads; none means the machine does not run.</summary>
        public string TosImage = "";
        public DebugModes DebugMode = DebugModes.Normal;

        // The machine.
        public STModels STModel = STModels.ST;
        public RAMConfigurations RAMConfiguration = RAMConfigurations.MB1;
        public bool MonochromeMonitor;
        public bool DriveBEnabled = true;
        public bool RealTimeClock;
        public bool CycleExactBus = true;
        public int BusPhase;
        public int MfpWaitCycles = 4;
        public int CpuSyncSliceCycles = 64;
        public bool AcsiImageEnabled;
        public bool GemdosDriveEnabled;
        public float MouseSensitivity = 1f;
        public bool? TimeWarpEnabled;

        /// <summary>What each game controller button does, by SDL's name of the button.</summary>
        public Dictionary<string, GamepadButtonsMapping> GamepadButtons = new()
        {
            ["a"] = GamepadButtonsMapping.Fire,
            ["back"] = GamepadButtonsMapping.OpenTimeWarp,
        };

        // Online play.
        public string? NetplayPlayerName;
        public int NetplayPort = Netplay.NetTransport.DefaultPort;
        public string? NetplayLastAddress;
        public string? NetplayWebUrl;
        public LinkChoices NetplayOpenLinks = LinkChoices.Ask;
        public string? NetplayLinksLauncher;
        /// <summary>"host[:port], ..." of the STUN servers to ask; empty means Stun.Servers.</summary>
        public string NetplayStunServers = "";
        /// <summary>"address[:port]" of the router to ask for a port; empty means the system's gateways.</summary>
        public string NetplayRouter = "";

        /// <summary>Loads the config file, or the defaults when there is none.</summary>
        public static ConfigOptions Load(string path = "")
        {
            if (path == "") path = ConfigPath;
            try
            {
                if (File.Exists(path))
                    RunninConfig = JsonSerializer.Deserialize<ConfigOptions>(File.ReadAllText(path), Json) ?? new();
            }
            catch (Exception e)
            {
                ColoredConsole.WriteLine($"[[red]]The config file {path} could not be read: {e.Message}[[/red]]",
                    DebugModes.None);
            }
            return RunninConfig;
        }

        /// <summary>Writes these options, with <see cref="PersistOverlay"/> applied, to the config file
        /// ("" = the user's own).</summary>
        public void DumpJsonConfig(string path)
        {
            if (path == "") path = ConfigPath;
            var written = this;
            if (PersistOverlay != null)
            {
                written = JsonSerializer.Deserialize<ConfigOptions>(JsonSerializer.Serialize(this, Json), Json)!;
                PersistOverlay(written);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(written, Json));
        }
    }
}
