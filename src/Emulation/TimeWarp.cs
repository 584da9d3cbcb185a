using ASE.Netplay;

namespace ASE;

/// <summary>
/// The time warp: while it is on, a moment of the game (a snapshot and a thumbnail of the screen) is
/// kept every second for the last minute, and the machine can restart from any of them
/// (<see cref="TimeWarpWindow"/>). The emulation thread keeps them (<see cref="AfterFrame"/>); the
/// window reads them on the UI thread, so they are handed out as a copy.
/// </summary>
public static class TimeWarp
{
    public const double FramesPerSecond = 50;

    /// <summary>How long moments are kept, in frames: a minute.</summary>
    private const long KeptFrames = 60 * (long)FramesPerSecond;

    /// <summary>The thumbnail is the screen shrunk by this much each way.</summary>
    private const int Shrink = 2;

    /// <summary>One kept moment: the frame it was kept at, its thumbnail and the machine's snapshot.</summary>
    public sealed record Moment(long Frame, uint[] Thumbnail, int ThumbWidth, int ThumbHeight, byte[] Snapshot);

    private static readonly object _lock = new();
    private static readonly List<Moment> _moments = new();
    private static long _frame;
    private static uint[]? _screen;

    /// <summary>The moments kept, oldest first.</summary>
    public static IReadOnlyList<Moment> Moments
    {
        get { lock (_lock) return _moments.ToArray(); }
    }

    /// <summary>The frame the machine is at now, on the moments' count.</summary>
    public static long Frame
    {
        get { lock (_lock) return _frame; }
    }

    /// <summary>On unless switched off; it starts off on a Raspberry Pi.</summary>
    public static bool Enabled => Config.ConfigOptions.RunninConfig.TimeWarpEnabled ?? !Config.HostIsRaspberryPi;

    /// <summary>Switches the time warp on or off (saved in the config file); off drops the moments.</summary>
    public static void SetEnabled(bool on)
    {
        Config.ConfigOptions.RunninConfig.TimeWarpEnabled = on;
        Program.Config.DumpJsonConfig("");
        if (!on) lock (_lock) _moments.Clear();
    }

    /// <summary>Null, or why the time warp cannot be used now.</summary>
    public static string? Unavailable =>
        ASEMain._mem?.ROM == null
            ? "The machine is not running, so there is nothing to go back to."
            : MachineInput.Mode == MachineInput.Modes.Lockstep || Lockstep.Active
                ? "Not while playing together online: every machine in the game has to stay at the same moment."
                : MachineInput.Mode == MachineInput.Modes.Record
                    ? "Not while input is being recorded: going back would break the recording. Stop it first."
                    : MachineInput.Mode == MachineInput.Modes.Replay
                        ? "Not while a recording is being played back. Stop the playback first."
                        : null;

    /// <summary>Drops every moment and starts counting again (a cold start).</summary>
    public static void Clear()
    {
        lock (_lock)
        {
            _moments.Clear();
            _frame = 0;
        }
    }

    /// <summary>
    /// Called by the emulation thread at the end of every frame: counts it, and once a second keeps a
    /// moment, dropping those older than a minute.
    /// </summary>
    public static void AfterFrame()
    {
        long frame;
        lock (_lock) frame = ++_frame;
        if (frame % (long)FramesPerSecond != 0 || !Enabled || Unavailable != null) return;

        var snapshot = Snapshot.SaveToBytes(true, false);

        // The thumbnail: each Shrink x Shrink block of the screen averaged into one pixel.
        _screen ??= new uint[ASEMain.ScreenWidth * ASEMain.ScreenHeight];
        ASEMain.CopyScreen(_screen);
        int width = ASEMain.ScreenWidth / Shrink, height = ASEMain.ScreenHeight / Shrink;
        var thumbnail = new uint[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                uint r = 0, g = 0, b = 0;
                for (int dy = 0; dy < Shrink; dy++)
                    for (int dx = 0; dx < Shrink; dx++)
                    {
                        uint p = _screen[(y * Shrink + dy) * ASEMain.ScreenWidth + x * Shrink + dx];
                        r += p & 0xFF;
                        g += p >> 8 & 0xFF;
                        b += p >> 16 & 0xFF;
                    }
                const int n = Shrink * Shrink;
                thumbnail[y * width + x] = 0xFF000000u | b / n << 16 | g / n << 8 | r / n;
            }

        lock (_lock)
        {
            _moments.Add(new Moment(frame, thumbnail, width, height, snapshot));
            _moments.RemoveAll(m => frame - m.Frame > KeptFrames);
        }
    }

    /// <summary>
    /// Restarts the machine from the moment; the moments after it are dropped. False, with the
    /// problem, when it cannot.
    /// </summary>
    public static bool GoTo(Moment moment, out string? problem)
    {
        problem = Unavailable;
        if (problem != null) return false;

        Snapshot.SnapshotFile file;
        try
        {
            file = Snapshot.Parse(moment.Snapshot);
        }
        catch (Exception e)
        {
            problem = e.Message;
            return false;
        }

        return ASEMain.RestartFromSnapshot(file, () =>
        {
            lock (_lock)
            {
                _frame = moment.Frame;
                _moments.RemoveAll(m => m.Frame > moment.Frame);
            }
        }, out problem);
    }
}
