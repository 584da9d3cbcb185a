// Stand-in for the real ST emulator's core: no 68000, no TOS. A small deterministic machine whose program,
// each frame, sends the keyboard's bytes out of its MIDI and serial ports, keeps what arrives on them in
// RAM, and draws its state to the screen (ASEMain.Screen.cs).
using System.Diagnostics;
using ASE.MIDIIO;
using ASE.Netplay;
using Avalonia.Threading;
using SDL2;
using static ASE.Config.ConfigOptions;

namespace ASE;

public static partial class ASEMain
{
    public static MainWindow? MainWindow { get; set; }

    // Until a cold start loads a ROM there is no running machine (ROM null).
    public static Memory _mem = new();
    public static Mfp _mfp = new();
    public static Ym _ym = new();

    private static readonly FloppyDrive[] _drives = [new(), new()];
    public static FloppyDrive Drive(int n) => _drives[n];

    /// <summary>Held by whoever runs a frame or touches the machine between frames.</summary>
    internal static readonly object MachineLock = new();

    private static long _frameCount;
    /// <summary>Frames run since power-on (restored with a snapshot).</summary>
    public static long FrameCount => Interlocked.Read(ref _frameCount);

    private static Thread _thread;
    private static volatile bool _stopping;
    private static int _uiPauses;

    public static bool IsMouseCaptured { get; private set; }
    public static void CaptureMouse(bool captured) => IsMouseCaptured = captured;

    // ---- Power ----------------------------------------------------------------------------------------------

    /// <summary>Cold start; the 50 Hz emulation thread starts the first time.</summary>
    public static void PowerOn()
    {
        ColdStart();
        if (_thread != null) return;
        _thread = new Thread(Loop) { IsBackground = true, Name = "ASE machine" };
        _thread.Start();
    }

    /// <summary>Cold start without the thread (tests run frames with <see cref="RunFrame"/>).</summary>
    internal static void ColdStart()
    {
        string problem = null;
        lock (MachineLock)
        {
            Lockstep.BeforePowerOn();
            MachineRandom.Reseed();
            TimeWarp.Clear();
            byte[] rom = null;
            string tos = RunninConfig.TosImage;
            if (string.IsNullOrWhiteSpace(tos)) problem = "no TOS image is set";
            else
            {
                try { rom = File.ReadAllBytes(tos); }
                catch (Exception e) { problem = e.Message; }
            }
            var mem = new Memory { ROM = rom };
            MachineRandom.NextBytes(mem.RAM);
            // The stand-in's boot clears its variables and receive rings.
            Array.Clear(mem.RAM, 0, 0x400);
            _mem = mem;
            _mfp = new Mfp();
            _ym = new Ym();
            ACIA.Reset();
            Interlocked.Exchange(ref _frameCount, 0);
            HardDiskGames.PowerOn();
            HardDiskGames.DeleteRetiredImages();
            Lockstep.ForgetUserMachine();
            Draw();
        }
        if (problem == null) return;
        string text = $"The machine is not running ({problem}): set \"TosImage\" in {Config.ConfigPath} to a TOS image with ASE closed, then start ASE again.";
        ColoredConsole.WriteLine("[[yellow]]" + text + "[[/yellow]]", DebugModes.Quiet);
        Dispatcher.UIThread.Post(() => MainWindow?.SetStatusBarText(text));
    }

    /// <summary>Stops the emulation thread.</summary>
    public static void Shutdown()
    {
        _stopping = true;
        _thread?.Join(1000);
    }

    // ---- Frames ---------------------------------------------------------------------------------------------

    private static void Loop()
    {
        var clock = Stopwatch.StartNew();
        double due = 0;
        while (!_stopping)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (_mem?.ROM == null || Volatile.Read(ref _uiPauses) > 0)
            {
                Thread.Sleep(10);
                due = now;
                continue;
            }
            if (now < due)
            {
                Thread.Sleep(TimeSpan.FromSeconds(due - now));
                continue;
            }
            if (!MachineInput.FrameReady())
            {
                Thread.Sleep(1);
                MachineInput.Idle();
                continue;
            }
            try { RunFrame(); }
            catch (Exception e) { ColoredConsole.WriteLine("[[red]]Machine: " + e.Message + "[[/red]]", DebugModes.None); }
            // Late frames catch up, but never more than a few at once.
            due = Math.Max(due + VideoTiming.FRAME_SECONDS, now - 5 * VideoTiming.FRAME_SECONDS);
        }
    }

    /// <summary>One frame of the machine, start to end.</summary>
    internal static void RunFrame()
    {
        lock (MachineLock)
        {
            MachineInput.BeginFrame();
            for (int line = 0; line < VideoTiming.SCANLINES_PER_FRAME; line++)
                MachineInput.AtScanline(line);
            Step();
            Draw();
            MachineInput.EndFrame();
            MidiCable.EndFrame();
            SerialCable.EndFrame();
            TimeWarp.AfterFrame();
        }
    }

    /// <summary>The stand-in's program for one frame.</summary>
    private static void Step()
    {
        var ram = _mem.RAM;
        foreach (var b in ACIA.TakeDelivered())
        {
            ram[0x300 + ram[2]++] = b; // the keyboard's ring, as TOS keeps one
            MidiCable.Transmit(b);
            SerialCable.Transmit(b);
        }
        MidiAcia.Port.Step(ram);
        MfpUsart.Port.Step(ram);
        Interlocked.Increment(ref _frameCount);
    }

    // ---- Pausing --------------------------------------------------------------------------------------------

    public static void EnterUiPause() => Interlocked.Increment(ref _uiPauses);

    public static void ExitUiPause()
    {
        if (Interlocked.Decrement(ref _uiPauses) < 0) Interlocked.Exchange(ref _uiPauses, 0);
    }

    /// <summary>Runs <paramref name="action"/> between two frames; false with the reason when no machine runs
    /// or the action failed.</summary>
    public static bool RunWhilePaused(Action action, out string problem)
    {
        problem = null;
        if (_mem?.ROM == null)
        {
            problem = "the machine is not running";
            return false;
        }
        lock (MachineLock)
        {
            try { action(); }
            catch (Exception e) { problem = e.Message; }
        }
        return problem == null;
    }

    /// <summary>The machine restarts from <paramref name="file"/>; <paramref name="beforeRun"/> runs before its next frame.</summary>
    public static bool RestartFromSnapshot(Snapshot.SnapshotFile file, Action beforeRun, out string problem)
    {
        problem = null;
        if (_mem?.ROM == null)
        {
            problem = "the machine is not running";
            return false;
        }
        lock (MachineLock)
        {
            try { file.Restore(); }
            catch (Exception e)
            {
                problem = "the snapshot could not be restored: " + e.Message;
                return false;
            }
            Draw();
            beforeRun?.Invoke();
        }
        return true;
    }

    // ---- The machine's state --------------------------------------------------------------------------------

    /// <summary>The machine's own state (not the drives, not MachineRandom); the machine is paused.</summary>
    internal static void WriteState(Snapshot.Writer w)
    {
        w.I64(_frameCount);
        w.Bytes(_mem.RAM);
        ACIA.Save(w);
        w.U8(_mfp.GPIP);
        w.Bytes(_ym.Registers);
    }

    internal static void ReadState(Snapshot.Reader r)
    {
        long frames = r.I64();
        var ram = r.Bytes(Memory.RamSize);
        ACIA.Load(r);
        _mfp.GPIP = r.U8();
        r.Bytes(_ym.Registers.Length).CopyTo(_ym.Registers, 0);
        ram.CopyTo(_mem.RAM, 0);
        Interlocked.Exchange(ref _frameCount, frames);
        if (r.Remaining != 0) throw new InvalidDataException("the machine's state is damaged");
    }

    // ---- Menu actions ---------------------------------------------------------------------------------------

    /// <summary>Inserts a disk image file into drive 0 or 1; null, or the problem.</summary>
    public static string? InsertDisk(int drive, string path)
    {
        byte[] image;
        try { image = File.ReadAllBytes(path); }
        catch (Exception e) { return "Could not read the disk: " + e.Message; }

        // Playing together, every machine inserts it at the same frame.
        if (MachineInput.Mode == MachineInput.Modes.Lockstep &&
            MachineInput.Schedule(new FrameCommand(CommandKind.Media, drive,
                Snapshot.Pack(w => FloppyDrive.WriteMedia(w, Path.GetFileName(path), image)))))
            return null;

        return RunWhilePaused(() =>
        {
            Drive(drive).Insert(path, image);
            MachineInput.NoteMediaChange(drive);
        }, out var problem) ? null : "Could not insert the disk: " + problem;
    }

    /// <summary>The menu's Save snapshot; returns a line for the status bar.</summary>
    public static string? SaveSnapshot()
    {
        if (MachineInput.Mode == MachineInput.Modes.Lockstep)
            return Lockstep.ScheduleSnapshot(out var scheduled)
                ? "Snapshot: " + scheduled
                : "The snapshot could not be scheduled.";

        string path = NewTimestampedPath(Config.SnapshotsDir, "ase_snapshot", "snap");
        try { Directory.CreateDirectory(Config.SnapshotsDir); }
        catch (Exception e) { return "Could not save the snapshot: " + e.Message; }
        return RunWhilePaused(() => Snapshot.Save(path), out var problem)
            ? "Snapshot saved: " + path
            : "Could not save the snapshot: " + problem;
    }

    /// <summary>A file in <paramref name="dir"/> named by the time now that does not exist yet.</summary>
    public static string NewTimestampedPath(string dir, string prefix, string ext)
    {
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        string path = Path.Combine(dir, $"{prefix}_{stamp}.{ext}");
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{prefix}_{stamp}_{n}.{ext}");
        return path;
    }

    /// <summary>What a game controller button does, by SDL's name of it.</summary>
    public static GamepadButtonsMapping GamepadMapping(SDL.SDL_GameControllerButton button) =>
        RunninConfig.GamepadButtons.TryGetValue(SDL.SDL_GameControllerGetStringForButton(button) ?? "", out var mapping)
            ? mapping
            : GamepadButtonsMapping.None;
}
