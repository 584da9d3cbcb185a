/*
 * Routes the host's keyboard, joystick and mouse input to the emulated ACIA, either at once in
 * Live mode or, in the other modes, through a frame session that decides what each frame runs.
 * Input callbacks append to per-frame lists under one lock. Each frame, BeginFrame hands those
 * lists to the session, executes the commands it returns and holds the returned events for one
 * scanline picked from the seed and the frame number, where AtScanline applies them. End can be
 * called directly, or on a false session result or a session exception: it returns to Live,
 * applies owed events and closes the session. MachineSettings reads, writes and reapplies the
 * configuration values that affect timing.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace ASE.Netplay;

public static class MachineInput
{
    public enum Modes
    {
        Live,
        Record,
        /// <summary>
        /// In Replay, input is tracked but never captured, so the host's live keys and mouse do not
        /// reach the machine; only what the session returns is applied.
        /// </summary>
        Replay,
        Lockstep,
    }
    /// <summary>
    /// Ready, Idle and Leaving have default bodies, so a session must implement only the frame pair
    /// and Close. A false from BeginFrame or EndFrame, or an exception from Ready, Idle, BeginFrame
    /// or EndFrame, ends the session through End.
    /// </summary>
    public interface IFrameSession
    {
        public bool Ready(long frame) => true;

        public void Idle() { }

        /// <summary>
        /// Receives everything logged and captured since the previous call; run is executed at
        /// once, before the frame, and apply is held for the frame's chosen scanline.
        /// </summary>
        bool BeginFrame(long frame, IReadOnlyList<FrameCommand> logged, IReadOnlyList<InputEvent> captured,
                        out IReadOnlyList<FrameCommand> run, out IReadOnlyList<InputEvent> apply);

        /// <summary>
        /// Called with the count of completed frames, which is one more than the frame number just
        /// passed to BeginFrame.
        /// </summary>
        bool EndFrame(long completed);

        /// <summary>
        /// Lockstep only: gets a copy of the tracked local state and may append to owed, which End
        /// applies after the events already scheduled; its exceptions are ignored.
        /// </summary>
        public void Leaving(InputState local, List<InputEvent> owed) { }

        string Close(string reason);
    }

    /// <summary>
    /// Input callbacks read this without the lock, so it is volatile; only Begin and End write it,
    /// inside the lock.
    /// </summary>
    private static volatile Modes _mode = Modes.Live;
    public static Modes Mode => _mode;
    public static bool Deterministic => _mode != Modes.Live;
    private static bool Capturing => _mode is Modes.Record or Modes.Lockstep;
    private static readonly object _lock = new();
    private static IFrameSession? _session;
    private static ulong _seed;
    private static long _frame;
    private static readonly List<InputEvent> _captured = new();
    private static readonly List<FrameCommand> _logged = new();
    private static IReadOnlyList<InputEvent> _scheduled = Array.Empty<InputEvent>();
    /// <summary>
    /// -1 means no events are pending: AtScanline compares the reported line against it, and no
    /// line matches.
    /// </summary>
    private static int _applyLine = -1;
    /// <summary>
    /// -1 never equals a byte value, so the first joystick pair after Begin is always captured.
    /// </summary>
    private static int _lastJoy0 = -1, _lastJoy1 = -1;
    /// <summary>
    /// Lockstep motion left over after scaling, smaller than one step, carried to the next call.
    /// </summary>
    private static double _motionX, _motionY;
    /// <summary>
    /// Held input, updated by every callback in every mode and copied for LocalState and for
    /// Leaving.
    /// </summary>
    private static readonly InputState _local = new();
    public static void Key(byte code)
    {
        Track(new InputEvent(EventKind.Key, code));
        if (_mode == Modes.Live)
        {
            ACIA.PushIkbd(code);
        }
        else
        {
            Capture(new InputEvent(EventKind.Key, code));
        }
    }
    public static void Joysticks(byte joy0, byte joy1)
    {
        Track(new InputEvent(EventKind.Joysticks, joy0, joy1));
        if (_mode == Modes.Live)
        {
            ACIA.SetJoysticks(joy0, joy1);
            return;
        }
        lock (_lock)
        {
            // An unchanged pair is dropped, so the captured list records only joystick changes.
            if (!Capturing || (joy0 == _lastJoy0 && joy1 == _lastJoy1))
            {
                return;
            }
            _lastJoy0 = joy0;
            _lastJoy1 = joy1;
            _captured.Add(new InputEvent(EventKind.Joysticks, joy0, joy1));
        }
    }
    public static void MouseMotion(int dx, int dy)
    {
        if (_mode == Modes.Live)
        {
            ACIA.MouseMotion(dx, dy);
            return;
        }
        lock (_lock)
        {
            if (!Capturing)
            {
                return;
            }
            if (_mode == Modes.Lockstep)
            {
                // Motion is dropped while the tracked state says no mouse is connected.
                if (!_local.Mouse)
                {
                    return;
                }
                // One frame event carries the whole frame's worth of motion, and
                // the IKBD does not know how big a mickey is: convert here,
                // keeping the remainder, so the emulated mouse moves the same on
                // every machine.
                double scale = Config.ConfigOptions.RunninConfig.MouseSensitivity;
                if (scale < 0.1)
                {
                    scale = 1;
                }
                _motionX += dx;
                _motionY += dy;
                // With scale 2.5, a first dx of 3 gives _motionX 3, dx 1 and a remainder of 0.5; a
                // second dx of 3 gives 3.5, dx 1 and a remainder of 1.0. The int cast truncates
                // toward zero, so negative motion keeps a negative remainder the same way.
                dx = (int)(_motionX / scale);
                dy = (int)(_motionY / scale);
                _motionX -= dx * scale;
                _motionY -= dy * scale;
                if (dx == 0 && dy == 0)
                {
                    return;
                }
            }
            // Consecutive motion merges into the last event, clamped to 16 bits; any other event
            // in between starts a new motion event, which keeps motion in order with keys and
            // buttons.
            int last = _captured.Count - 1;
            if (last >= 0 && _captured[last].Kind == EventKind.MouseMotion)
            {
                _captured[last] = new InputEvent(EventKind.MouseMotion, Clamp16(_captured[last].A + dx), Clamp16(_captured[last].B + dy));
                return;
            }
            _captured.Add(new InputEvent(EventKind.MouseMotion, Clamp16(dx), Clamp16(dy)));
        }
    }
    public static void MouseButton(bool left, bool pressed)
    {
        Track(new InputEvent(EventKind.MouseButton, left ? 1 : 0, pressed ? 1 : 0));
        if (_mode == Modes.Live)
        {
            ACIA.MouseButtonChanged(left, pressed);
        }
        else
        {
            Capture(new InputEvent(EventKind.MouseButton, left ? 1 : 0, pressed ? 1 : 0));
        }
    }
    public static void ConnectMouse(bool connected)
    {
        Track(new InputEvent(EventKind.ConnectMouse, connected ? 1 : 0));
        if (_mode == Modes.Live)
        {
            ACIA.ConnectMouse(connected);
        }
        else
        {
            Capture(new InputEvent(EventKind.ConnectMouse, connected ? 1 : 0));
        }
    }
    private static void Track(InputEvent e) { lock (_lock) _local.Track(e); }
    public static InputState LocalState
    {
        get { lock (_lock) return _local.Clone(); }
    }
    /// <summary>
    /// Outside Record and Lockstep the event is only tracked, not queued.
    /// </summary>
    private static void Capture(InputEvent e)
    {
        lock (_lock)
        {
            if (Capturing)
            {
                _captured.Add(e);
            }
        }
    }
    public static void ForgetHeld()
    {
        lock (_lock)
        {
            _local.ReleaseKeysAndPorts();
        }
    }
    private static int Clamp16(int v) => Math.Clamp(v, short.MinValue, short.MaxValue);
    private static void Apply(InputEvent e)
    {
        switch (e.Kind)
        {
            case EventKind.Key: ACIA.PushIkbd((byte)e.A); break;
            case EventKind.Joysticks: ACIA.SetJoysticks((byte)e.A, (byte)e.B); break;
            case EventKind.MouseMotion: ACIA.MouseMotion(e.A, e.B); break;
            case EventKind.MouseButton: ACIA.MouseButtonChanged(e.A != 0, e.B != 0); break;
            case EventKind.ConnectMouse: ACIA.ConnectMouse(e.A != 0); break;
        }
    }
    public static void NoteMediaChange(int drive)
    {
        if (_mode != Modes.Record)
        {
            return;
        }
        // Record only: the drive's media is packed whole into the command, so executing it later
        // restores that exact media.
        byte[] payload = Snapshot.Pack(w => ASEMain.Drive(drive).SaveMedia(w));
        lock (_lock)
        {
            _logged.Add(new FrameCommand(CommandKind.Media, drive, payload));
        }
    }
    public static void NoteFdcFlush()
    {
        if (_mode != Modes.Record)
        {
            return;
        }
        lock (_lock)
        {
            _logged.Add(new FrameCommand(CommandKind.FdcFlush, 0, null));
        }
    }
    /// <summary>
    /// Outside Lockstep this returns false and drops the command; in Lockstep the command reaches
    /// the session with the next BeginFrame.
    /// </summary>
    public static bool Schedule(FrameCommand command)
    {
        lock (_lock)
        {
            if (_mode != Modes.Lockstep)
            {
                return false;
            }
            _logged.Add(command);
            return true;
        }
    }
    private static void Execute(FrameCommand c)
    {
        switch (c.Kind)
        {
            case CommandKind.Media:
                ASEMain.Drive(c.Drive).RestoreMedia(Snapshot.Unpack(c.Payload), keepPendingOp: true);
                break;
            case CommandKind.FdcFlush:
                WD1772.FlushPendingOp();
                break;
            case CommandKind.Snapshot:
                // A Snapshot command's payload is the target path, in UTF-8.
                string path = Encoding.UTF8.GetString(c.Payload);
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                    Snapshot.Save(path);
                    ColoredConsole.WriteLine("Snapshot saved: [[green]]" + path + "[[/green]]", Config.ConfigOptions.DebugModes.Quiet);
                }
                catch (Exception e)
                {
                    // Snapshot.Save's own flush runs only after everything is
                    // written: if something threw early the pending operation would
                    // otherwise be lost.
                    WD1772.FlushPendingOp();
                    ColoredConsole.WriteLine("Could not save snapshot [[red]]" + path + "[[/red]]: " + e.Message);
                }
                break;
        }
    }
    private static int ApplyLine(ulong seed, long frame)
    {
        // Mixes the seed with the frame number, so every machine sharing the seed picks the same
        // scanline for a given frame while the line changes from frame to frame.
        long x = (long)seed + frame * unchecked((long)0x9E3779B97F4A7C15);
        x = (x ^ (x >>> 30)) * unchecked((long)0xBF58476D1CE4E5B9);
        x = (x ^ (x >>> 27)) * unchecked((long)0x94D049BB133111EB);
        x ^= x >>> 31;
        // The ulong cast keeps the remainder non-negative, in the range 0 to SCANLINES_PER_FRAME -
        // 1.
        return (int)((ulong)x % VideoTiming.SCANLINES_PER_FRAME);
    }
    public static void Begin(Modes mode, IFrameSession session, ulong seed, bool mouseConnected)
    {
        lock (_lock)
        {
            _session = session;
            _seed = seed;
            _frame = 0;
            _captured.Clear();
            _logged.Clear();
            _scheduled = Array.Empty<InputEvent>();
            _applyLine = -1;
            _lastJoy0 = _lastJoy1 = -1;
            _motionX = _motionY = 0;
            ACIA.RestoreMouseConnection(mouseConnected);
            // Lockstep sets the divisor to 1 because MouseMotion already scales the motion before
            // capture; End puts 0 back.
            ACIA.MouseDivisorOverride = mode == Modes.Lockstep ? 1f : 0f;
            // Set last, so an input thread that reads the new mode finds the lists already reset.
            _mode = mode;
        }
    }
    public static bool FrameReady()
    {
        if (_mode != Modes.Lockstep)
        {
            return true;
        }
        try
        {
            // A false holds emulation at this frame while the session idles. On failure the
            // session is ended, and true lets emulation continue in Live mode.
            if (_session!.Ready(_frame))
            {
                return true;
            }
            _session.Idle();
            return false;
        }
        catch (Exception e)
        {
            End("the session failed: " + e.Message);
            return true;
        }
    }
    public static void Idle()
    {
        if (_mode != Modes.Lockstep)
        {
            return;
        }
        try
        {
            _session!.Idle();
        }
        catch (Exception e)
        {
            End("the session failed: " + e.Message);
        }
    }

    public static void BeginFrame()
    {
        if (_mode == Modes.Live)
        {
            return;
        }
        IReadOnlyList<FrameCommand> logged;
        IReadOnlyList<InputEvent> captured;
        lock (_lock)
        {
            // The lists are swapped out under the lock and the session is called outside it, so
            // input callbacks never wait on the session.
            logged = _logged.Count == 0 ? Array.Empty<FrameCommand>() : _logged.ToArray();
            captured = _captured.Count == 0 ? Array.Empty<InputEvent>() : _captured.ToArray();
            _logged.Clear();
            _captured.Clear();
        }
        try
        {
            // Run commands execute right away, before any of this frame's emulation; apply waits
            // for the scanline picked below.
            if (!_session!.BeginFrame(_frame, logged, captured, out var run, out var apply))
            {
                End(null);
                return;
            }
            foreach (var c in run)
            {
                Execute(c);
            }
            _scheduled = apply;
            _applyLine = ApplyLine(_seed, _frame);
        }
        catch (Exception e)
        {
            // On failure, this frame's captured input becomes the scheduled list, so End applies
            // it locally in Record or Lockstep instead of dropping it.
            _scheduled = captured;
            End("the session failed: " + e.Message);
        }
    }
    public static void AtScanline(int line)
    {
        if (line != _applyLine)
        {
            return;
        }
        // Cleared before applying, so the events fire only once even if the same line is reported
        // again.
        _applyLine = -1;
        var events = _scheduled;
        _scheduled = Array.Empty<InputEvent>();
        foreach (var e in events)
        {
            Apply(e);
        }
    }
    public static void EndFrame()
    {
        if (_mode == Modes.Live)
        {
            return;
        }
        // Incremented first, so the session gets the number of completed frames and the next
        // BeginFrame uses the new frame number.
        _frame++;
        try
        {
            if (!_session!.EndFrame(_frame))
            {
                End(null);
            }
        }
        catch (Exception e)
        {
            End("the session failed: " + e.Message);
        }
    }
    public static void End(string? reason)
    {
        IFrameSession session;
        var owed = new List<InputEvent>();
        lock (_lock)
        {
            // Already Live means already ended, so a second call does nothing.
            if (_mode == Modes.Live)
            {
                return;
            }
            session = _session!;
            if (_mode == Modes.Record)
            {
                // Record owes the events scheduled but not yet reached plus the input captured
                // since the last BeginFrame; Lockstep owes the scheduled ones plus whatever
                // Leaving adds; Replay owes nothing.
                owed.AddRange(_scheduled);
                owed.AddRange(_captured);
            }
            else if (_mode == Modes.Lockstep)
            {
                owed.AddRange(_scheduled);
                // After the owed events: a departing player's own actions were
                // executed while he was here, and what he last did, pressed or
                // released, decides what everybody else sees. The timing belongs
                // to the next frame nobody advances, so only the state matters.
                try
                {
                    session.Leaving(_local.Clone(), owed);
                }
                catch (Exception) { }
            }
            _session = null;
            _scheduled = Array.Empty<InputEvent>();
            _applyLine = -1;
            _captured.Clear();
            _logged.Clear();
            ACIA.MouseDivisorOverride = 0;
            _mode = Modes.Live;
        }
        // Last, after the mode is gone: applying them before could capture them
        // again into a log nothing reads.
        foreach (var e in owed)
        {
            Apply(e);
        }
        HostInput.InvalidatePortConfiguration();
        string message;
        try
        {
            // Close runs outside the lock, after the state is reset, and its exception becomes the
            // printed message.
            message = session.Close(reason);
        }
        catch (Exception e)
        {
            message = "Session closed with an error: " + e.Message;
        }
        ColoredConsole.WriteLine(message, Config.ConfigOptions.DebugModes.Quiet);
    }
}

/// <summary>
/// The settings that decide the timing: two machines running a Replay or Lockstep
/// file with different ones drift apart at once. They travel in that file's
/// header, reapplied by whoever starts the session.
/// </summary>
internal sealed class MachineSettings
{
    public bool CycleExactBus;
    public int BusPhase;
    public int MfpWaitCycles;
    public int CpuSyncSliceCycles;
    public float MouseSensitivity;
    public bool MouseConnected;
    /// <summary>
    /// MouseConnected is read from the ACIA rather than the configuration, and Apply does not write
    /// it back.
    /// </summary>
    public static MachineSettings Capture()
    {
        var c = Config.ConfigOptions.RunninConfig;
        return new MachineSettings
        {
            CycleExactBus = c.CycleExactBus,
            BusPhase = c.BusPhase,
            MfpWaitCycles = c.MfpWaitCycles,
            CpuSyncSliceCycles = c.CpuSyncSliceCycles,
            MouseSensitivity = c.MouseSensitivity,
            MouseConnected = ACIA.MouseConnected,
        };
    }
    public void Apply()
    {
        var c = Config.ConfigOptions.RunninConfig;
        c.CycleExactBus = CycleExactBus;
        c.BusPhase = BusPhase;
        c.MfpWaitCycles = MfpWaitCycles;
        c.CpuSyncSliceCycles = CpuSyncSliceCycles;
        c.MouseSensitivity = MouseSensitivity;
    }
    /// <summary>
    /// The order must match Read exactly, because the stream carries only values, not names.
    /// </summary>
    public void Write(Snapshot.Writer w)
    {
        w.Bool(CycleExactBus);
        w.I32(BusPhase);
        w.I32(MfpWaitCycles);
        w.I32(CpuSyncSliceCycles);
        w.F32(MouseSensitivity);
        w.Bool(MouseConnected);
    }
    public static MachineSettings Read(Snapshot.Reader r) => new()
    {
        CycleExactBus = r.Bool(),
        BusPhase = r.I32(),
        MfpWaitCycles = r.I32(),
        CpuSyncSliceCycles = r.I32(),
        MouseSensitivity = r.F32(),
        MouseConnected = r.Bool(),
    };
}
