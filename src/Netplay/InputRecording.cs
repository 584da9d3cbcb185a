using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Avalonia;
using Avalonia.Threading;

namespace ASE.Netplay;

// Recording the user's input over a local session, and playing it back later.
//
// One recording is one session. Its header holds the format version, the
// program version, the random seed, the checkpoint interval, the machine
// settings and a snapshot of the machine the session started from. Then, for
// each frame, come the commands queued for it and the input events applied
// in it, a machine hash every HashInterval frames, and finally an end record.
//
// A playback restarts from the snapshot saved at the beginning, under the
// recorded settings. When it ends, the machine is put back to the settings
// the user had.
public static class InputRecording
{
    // The extension every file this session produces carries.
    public const string Extension = "asrec";

    private const string Magic = "ASEREC01";
    private const ushort FormatVersion = 1;

    // A checkpoint every this many frames.
    private const ushort HashInterval = 50;

    private const byte TagCommand = (byte)'C';
    private const byte TagFrame = (byte)'F';
    private const byte TagHash = (byte)'H';
    private const byte TagEnd = (byte)'X';

    private static bool _exitWhenDone;

    public static bool IsRecording => MachineInput.Mode == MachineInput.Modes.Record;
    public static bool IsReplaying => MachineInput.Mode == MachineInput.Modes.Replay;

    // ----- starting -----------------------------------------------------------

    // Starts recording. A line saying why it could not follows when it returns
    // false. The file and its header are written before the machine restarts;
    // if the restart fails, the file is removed again. When stopAfterFrames is
    // above 0, the recording ends on its own after that many frames; 0 means a
    // recording that goes on until it is stopped.
    public static bool StartRecording(out string? path, out string? error, long stopAfterFrames = 0)
    {
        path = null;
        if (MachineInput.Deterministic)
        {
            error = Busy;
            return false;
        }
        if (ASEMain._mem?.ROM == null)
        {
            error = "the machine is not running";
            return false;
        }

        // The hard disks are written to as the program runs, so they cannot
        // be part of a recording unless a hard-disk game is active.
        var config = Config.ConfigOptions.RunninConfig;
        if (!HardDiskGames.Active && (config.GemdosDriveEnabled || config.AcsiImageEnabled))
        {
            error = "the hard disks cannot be recorded: the program writes to " +
                    "the GEMDOS folder and the ACSI image as it runs, so a " +
                    "playback would start from different disks. Switch them off " +
                    "in the Hard disk tab to record.";
            return false;
        }

        // The snapshot is taken while the machine is paused.
        byte[]? snapshot = null;
        if (!ASEMain.RunWhilePaused(() => snapshot = Snapshot.SaveToBytes(true, false), out error)) return false;
        var settings = MachineSettings.Capture();

        // A fresh seed for the session: the machine runs under it after the
        // restart, and the recording keeps it for the playback.
        ulong seed = (ulong)Random.Shared.NextInt64();

        Snapshot.SnapshotFile file;
        Recorder recorder;
        try
        {
            file = Snapshot.Parse(snapshot!);
            var folder = Config.SnapshotsDir;
            Directory.CreateDirectory(folder);
            path = ASEMain.NewTimestampedPath(folder, "ase_recording", Extension);
            recorder = Recorder.Create(path, seed, settings, snapshot!, stopAfterFrames);
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }

        // The session begins inside the restart, so its first frame is the first one run from the
        // snapshot.
        if (!ASEMain.RestartFromSnapshot(file,
                () => MachineInput.Begin(MachineInput.Modes.Record, recorder, seed, settings.MouseConnected),
                out error))
        {
            // The machine did not restart, so the file holds no session.
            recorder.Discard();
            return false;
        }

        return true;
    }

    // Starts a playback of the named file. A line saying why it could not
    // follows when it returns false.
    public static bool StartReplay(string path, out string? error)
    {
        if (MachineInput.Deterministic)
        {
            error = Busy;
            return false;
        }

        Snapshot.Reader reader;
        Snapshot.SnapshotFile file;
        ushort interval;
        ulong seed;
        MachineSettings recorded;
        try
        {
            var bytes = File.ReadAllBytes(path);
            // The magic is checked before any field is read, so a file of another kind gets this
            // message instead of a read error.
            if (bytes.Length < Magic.Length ||
                Encoding.ASCII.GetString(bytes, 0, Magic.Length) != Magic)
                throw new InvalidDataException("not an ASE input recording");
            reader = new Snapshot.Reader(bytes);
            reader.Bytes(Magic.Length);
            ushort version = reader.U16();
            if (version != FormatVersion)
                throw new InvalidDataException(
                    $"recording format {version} is not supported by this version of ASE");
            string madeWith = reader.Str();
            seed = (ulong)reader.I64();
            interval = reader.U16();
            recorded = MachineSettings.Read(reader);
            file = Snapshot.Parse(reader.Bytes(reader.I32()));
            // The interval is the divisor in EndFrame's modulo, so a zero would throw there on
            // every frame. It is rejected here, with the rest of the header.
            if (interval == 0)
                throw new InvalidDataException("corrupt recording header");

            // A different program version only warns, because the format version already matched.
            if (madeWith != Config.Version)
                ColoredConsole.WriteLine(
                    $"[[yellow]]This recording was made with ASE {madeWith}[[/yellow]]: any change to the emulation " +
                    "since then can make the playback drift away from it.",
                    Config.ConfigOptions.DebugModes.Quiet);
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }

        // The settings the machine is put back to when the playback ends; the
        // recorded ones are applied for the session.
        var user = MachineSettings.Capture();
        recorded.Apply();

        var player = new Player(path, reader, interval, user);
        if (!ASEMain.RestartFromSnapshot(file,
                () => MachineInput.Begin(MachineInput.Modes.Replay, player, seed, recorded.MouseConnected),
                out error))
        {
            // The machine was not built, so the settings the user had are put
            // back now.
            user.Apply();
            return false;
        }
        return true;
    }

    private static string Busy =>
        MachineInput.Mode == MachineInput.Modes.Lockstep
            ? "a shared online game is running (Online play)"
            : "a recording or a playback is already running";

    // ----- stopping -----------------------------------------------------------

    // Stops whatever is running, while the machine is paused. A recording is
    // ended without a reason; a playback is ended as stopped by the user.
    public static void Stop()
    {
        if (!IsRecording && !IsReplaying) return;
        // A stopped recording gets no reason, so its report reads "Recording saved" with no
        // parenthesis.
        string? reason = IsRecording ? null : "stopped by the user";
        ASEMain.RunWhilePaused(() => MachineInput.End(reason), out _);
    }

    // Ends the session with the given reason.
    public static void EndSession(string reason) => MachineInput.End(reason);

    // ----- the command line ---------------------------------------------------

    // Starts a recording or a playback the command line named, and reports
    // on the console when it cannot be started. A failing start also stops the
    // program, when it was asked to exit once the session ends.
    public static void StartFromCommandLine()
    {
        bool playing = !string.IsNullOrEmpty(Config.StartupReplay);
        if (!playing && !Config.StartupRecord) return;

        bool started;
        string? error;
        if (playing)
        {
            started = StartReplay(Config.StartupReplay!, out error);
            if (started)
                ColoredConsole.WriteLine($"Playing back [[green]]{Config.StartupReplay}[[/green]]",
                    Config.ConfigOptions.DebugModes.Quiet);
        }
        else
        {
            started = StartRecording(out var recordingPath, out error, Config.StartupRecordFrames);
            if (started)
                ColoredConsole.WriteLine($"Recording input into [[green]]{recordingPath}[[/green]]",
                    Config.ConfigOptions.DebugModes.Quiet);
        }
        // The exit flag is set only after a successful start. A failed start exits on its own
        // below, with code 1.
        if (started) { _exitWhenDone = Config.ExitWhenSessionEnds; return; }

        ColoredConsole.WriteLine(
            $"Could not start the {(playing ? "playback" : "recording")}: " +
            $"[[red]]{error}[[/red]]",
            Config.ConfigOptions.DebugModes.None);
        if (Config.ExitWhenSessionEnds)
            Dispatcher.UIThread.Post(() => ExitAse(1));
    }

    private static void ExitAse(int code)
    {
        // A desktop application is shut down with the exit code; otherwise
        // the main window, if any, is closed.
        if (Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime classic) classic.Shutdown(code);
        else ASEMain.MainWindow?.Close();
    }

    // Called by both session kinds, at the point where the session has ended.
    // Reports the end on the UI thread when the main window is visible, then
    // asks the program to exit when asked to.
    private static void Notify(string text, bool success)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var window = ASEMain.MainWindow;
            if (window is { IsVisible: true }) window.OnSessionEnded(text);
            if (_exitWhenDone)
            {
                // The flag is cleared before exiting, so a later Notify cannot start a second
                // exit.
                _exitWhenDone = false;
                ExitAse(success ? 0 : 1);
            }
        });
    }

    private static string Duration(long frames)
    {
        var span = TimeSpan.FromSeconds(frames * VideoTiming.FRAME_SECONDS);
        // For example, 3725 seconds shows as 1:02:05 and 125 seconds as 2:05.
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    private static void WriteEvents(Snapshot.Writer w, IReadOnlyList<InputEvent> events)
    {
        // The count goes first, then for each event its kind and the fields for that kind.
        // ReadEvents reads them in this same order.
        w.U16((ushort)events.Count);
        foreach (var ev in events)
        {
            w.U8((byte)ev.Kind);
            switch (ev.Kind)
            {
                case EventKind.Key:
                case EventKind.ConnectMouse:
                    w.U8((byte)ev.A); break;
                case EventKind.Joysticks:
                    w.U8((byte)ev.A); w.U8((byte)ev.B); break;
                case EventKind.MouseMotion:
                    w.I16((short)ev.A); w.I16((short)ev.B); break;
                case EventKind.MouseButton:
                    // Two button states are packed into one byte: A in bit 0, B in bit 1. With
                    // both pressed this is 3. ReadEvents unpacks them in the same order.
                    w.U8((byte)(ev.A | (ev.B << 1))); break;
            }
        }
    }

    private static InputEvent[] ReadEvents(Snapshot.Reader r)
    {
        var events = new InputEvent[r.U16()];
        for (int i = 0; i < events.Length; i++)
        {
            var kind = (EventKind)r.U8();
            switch (kind)
            {
                case EventKind.Key:
                case EventKind.ConnectMouse:
                    events[i] = new InputEvent(kind, r.U8(), 0); break;
                case EventKind.Joysticks:
                    events[i] = new InputEvent(kind, r.U8(), r.U8()); break;
                case EventKind.MouseMotion:
                    events[i] = new InputEvent(kind, r.I16(), r.I16()); break;
                case EventKind.MouseButton:
                    byte buttons = r.U8();
                    // Each bit is masked, so A and B only ever come back as 0 or 1.
                    events[i] = new InputEvent(kind, buttons & 1, (buttons >> 1) & 1); break;
                default:
                    throw new InvalidDataException($"corrupt recording (unknown input event {(byte)kind})");
            }
        }
        return events;
    }

    // ----- the recorder -------------------------------------------------------

    private sealed class Recorder : MachineInput.IFrameSession
    {
        private readonly string _path;
        private readonly BufferedStream _file;
        private readonly Snapshot.Writer _w;
        private readonly long _stopAfter;   // frames, 0 = until stopped
        private long _frames;

        private Recorder(string path, BufferedStream file, long stopAfter)
        {
            _path = path;
            _file = file;
            _w = new Snapshot.Writer(file);
            _stopAfter = stopAfter;
        }

        // Creates the file and writes its header; when writing fails, the
        // file is removed again.
        public static Recorder Create(string path, ulong seed, MachineSettings settings, byte[] snapshot, long stopAfter)
        {
            // The header is flushed before Create returns, so it is on disk before the machine
            // restarts under the recording.
            var stream = new BufferedStream(File.Create(path), 64 * 1024);
            try
            {
                var w = new Snapshot.Writer(stream);
                w.Bytes(Encoding.ASCII.GetBytes(Magic));
                w.U16(FormatVersion);
                w.Str(Config.Version);
                w.I64((long)seed);
                w.U16(HashInterval);
                settings.Write(w);
                w.I32(snapshot.Length);
                w.Bytes(snapshot);
                stream.Flush();
            }
            catch
            {
                stream.Dispose();
                // A partial file is removed and the exception passed on, so StartRecording reports
                // its message.
                File.Delete(path);
                throw;
            }
            return new Recorder(path, stream, stopAfter);
        }

        // Removes the session's file when nothing ran in it.
        public void Discard()
        {
            _file.Dispose();
            // A failure to delete is ignored. The session did not start either way.
            try { File.Delete(_path); }
            catch { }
        }

        public bool BeginFrame(long frame, IReadOnlyList<FrameCommand> logged,
                               IReadOnlyList<InputEvent> captured,
                               out IReadOnlyList<FrameCommand> run, out IReadOnlyList<InputEvent> apply)
        {
            foreach (var cmd in logged)
            {
                _w.U8(TagCommand);
                _w.U8((byte)cmd.Kind);
                _w.U8((byte)cmd.Drive);
                // A length of -1 marks a missing payload, kept apart from an empty one of length
                // 0. The player reads it back the same way.
                _w.I32(cmd.Payload?.Length ?? -1);
                if (cmd.Payload != null) _w.Bytes(cmd.Payload);
            }
            _w.U8(TagFrame);
            // The input events captured for this frame, in the order they are applied.
            WriteEvents(_w, captured);

            run = Array.Empty<FrameCommand>();
            // The events written are exactly the ones applied, so a playback applies the same list
            // in the same order.
            apply = captured;
            return true;
        }

        public bool EndFrame(long completed)
        {
            _frames = completed;
            if (completed % HashInterval == 0)
            {
                _w.U8(TagHash);
                _w.I64((long)MachineHash.Compute());
                // Flushing at each checkpoint puts every record up to that hash on disk. A file
                // cut off after that still plays back to it.
                _file.Flush();
            }
            // Returning false ends the recording once the frame count reaches the limit. With a
            // limit of 500, frame 500 completes, and since 500 is a multiple of 50 its hash is
            // written first.
            return _stopAfter <= 0 || completed < _stopAfter;
        }

        // Writes the end record with the frame count, closes the file and
        // returns the line to report.
        public string Close(string? reason)
        {
            _w.U8(TagEnd);
            _w.I64(_frames);
            // Disposing writes out the buffered records, the end record among them.
            _file.Dispose();
            string why = reason == null ? "" : $" ({reason})";
            string text =
                $"Recording saved{why}: {_frames} frames " +
                $"({Duration(_frames)}) in {Path.GetFileName(_path)}";
            Notify(text, success: true);
            // The caller gets the full path; the window is shown only the file name.
            return text + " — " + _path;
        }
    }

    // ----- the player ---------------------------------------------------------

    private sealed class Player : MachineInput.IFrameSession
    {
        private readonly string _path;
        private readonly Snapshot.Reader _r;
        private readonly ushort _interval;
        private readonly MachineSettings _user;
        private long _frames;
        private long _checkpoints;
        private bool _complete;          // saw the end record
        private long _desyncAt = -1;

        public Player(string path, Snapshot.Reader r, ushort interval, MachineSettings user)
        {
            _path = path;
            _r = r;
            _interval = interval;
            _user = user;
        }

        public bool BeginFrame(long frame, IReadOnlyList<FrameCommand> logged,
                               IReadOnlyList<InputEvent> captured,
                               out IReadOnlyList<FrameCommand> run, out IReadOnlyList<InputEvent> apply)
        {
            var commands = new List<FrameCommand>();
            run = commands;
            // During playback the live captured input is ignored. Only the events from the file
            // are applied.
            apply = Array.Empty<InputEvent>();

            while (true)
            {
                // Data that runs out without an end record ends the playback with _complete still
                // false. Close then reports the recording as cut short.
                if (_r.Remaining == 0) return false;
                byte tag = _r.U8();
                // The frame count in the end record is read past; the player keeps its own count.
                if (tag == TagEnd) { _r.I64(); _complete = true; return false; }
                // Hash records are normally consumed by EndFrame. One still waiting here is
                // skipped unchecked.
                if (tag == TagHash) { _r.I64(); continue; }   // checkpoints come after their frame

                if (tag == TagCommand)
                {
                    var kind = (CommandKind)_r.U8();
                    int drive = _r.U8();
                    int length = _r.I32();
                    var payload = length < 0 ? null : _r.Bytes(length);
                    // Only Media and FdcFlush commands on drive 0 or 1 are accepted. Anything else
                    // ends the playback as corrupt.
                    if (kind is not CommandKind.Media and not CommandKind.FdcFlush || drive > 1)
                        throw new InvalidDataException("corrupt recording (unknown command)");
                    commands.Add(new FrameCommand(kind, drive, payload));
                    continue;
                }
                if (tag == TagFrame)
                {
                    apply = InputRecording.ReadEvents(_r);
                    return true;
                }
                throw new InvalidDataException($"corrupt recording (unknown record '{(char)tag}')");
            }
        }

        public bool EndFrame(long completed)
        {
            _frames = completed;
            // A checkpoint is checked only at a multiple of the interval, and only when a whole
            // hash record is next: 9 bytes, one tag byte and an eight-byte hash. A file cut short
            // before its hash is let through unchecked.
            if (completed % _interval != 0 || _r.Remaining < 9 || _r.PeekU8() != TagHash) return true;

            _r.U8();
            ulong expected = (ulong)_r.I64();
            _checkpoints++;
            if (MachineHash.Compute() == expected) return true;

            _desyncAt = completed;
            return false;
        }

        public string Close(string? reason)
        {
            // Whatever ended the playback, the machine goes back to the way
            // the user had it.
            _user.Apply();

            string text;
            bool clean = false;
            // A desync is reported ahead of any reason, because returning false from EndFrame is
            // what ended the session.
            if (_desyncAt >= 0)
            {
                text = $"Playback OUT OF SYNC at frame {_desyncAt} " +
                       $"({Duration(_desyncAt)}): the machine no longer matches the recording " +
                       $"({_checkpoints - 1} checkpoints matched before it)";
            }
            else if (reason != null)
            {
                text = $"Playback stopped ({reason}) after {_frames} frames, " +
                       $"{_checkpoints} checkpoints in sync";
            }
            else
            {
                // Only a playback with no desync and no stop reason counts as a success, which
                // gives exit code 0 in Notify.
                clean = true;
                text = $"Playback finished in sync: {_frames} frames " +
                       $"({Duration(_frames)}), {_checkpoints} checkpoints matched" +
                       (_complete ? "" : " (the recording was cut short)");
            }
            Notify(text, clean);
            return text + " — " + Path.GetFileName(_path);
        }
    }
}
