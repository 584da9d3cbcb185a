/*
 * Tests the one shared, static emulated machine. Each test cold-starts it from a 256-byte all-zero
 * ROM image written to a fresh temporary directory. Dispose ends any input session, clears the
 * image path and deletes the directory. Determinism is checked by restarting from one parsed
 * snapshot under a scripted replay session, running 20 frames and comparing MachineHash values.
 * Other tests save and restore a snapshot with its disk, refuse cut or altered snapshot bytes, and
 * map an SDL virtual game controller onto the joystick port.
 */
using System.Runtime.InteropServices;
using ASE.Netplay;
using SDL2;
using Xunit;

namespace ASE.Tests;

/// <summary>Tests that run the (one, static) machine: never in parallel with any other test.</summary>
[CollectionDefinition("Machine", DisableParallelization = true)]
public class MachineCollection;

/// <summary>The rules the shared machine, the recordings and the time warp rest on.</summary>
[Collection("Machine")]
public sealed class MachineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory; the
    /// constructor writes the ROM here and Dispose removes the whole tree.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ase-machine-").FullName;

    public MachineTests()
    {
        var rom = Path.Combine(_dir, "tos.img");
        File.WriteAllBytes(rom, new byte[256]);
        // The image path is set before ColdStart runs, so the cold start uses this zero-filled
        // file and not whatever the configuration held.
        Config.ConfigOptions.RunninConfig.TosImage = rom;
        ASEMain.ColdStart();
    }

    public void Dispose()
    {
        // Ends any input session a test left running, before the image path is cleared and the
        // files go away.
        MachineInput.End(null);
        Config.ConfigOptions.RunninConfig.TosImage = "";
        Directory.Delete(_dir, true);
    }

    /// <summary>A played-back session: the given events at the given frames.</summary>
    private sealed class Script(Dictionary<long, InputEvent[]> events) : MachineInput.IFrameSession
    {
        /// <summary>
        /// Ignores the logged and captured input. It applies only the events scripted for this
        /// frame number, or none, with no commands, and always returns true.
        /// </summary>
        public bool BeginFrame(long frame, IReadOnlyList<FrameCommand> logged, IReadOnlyList<InputEvent> captured,
            out IReadOnlyList<FrameCommand> run, out IReadOnlyList<InputEvent> apply)
        {
            run = [];
            apply = events.GetValueOrDefault(frame, []);
            return true;
        }

        /// <summary>
        /// Every frame end is accepted, and closing reports an empty string.
        /// </summary>
        public bool EndFrame(long completed) => true;
        public string Close(string reason) => "";
    }

    /// <summary>
    /// Restarts from the snapshot with the replay session begun through the callback, runs 20
    /// frames, ends the session and hashes the machine. The dictionary's keys are the frame numbers
    /// that BeginFrame receives.
    /// </summary>
    private static ulong Play(Snapshot.SnapshotFile start, Dictionary<long, InputEvent[]> events)
    {
        Assert.True(ASEMain.RestartFromSnapshot(start,
            () => MachineInput.Begin(MachineInput.Modes.Replay, new Script(events), 7, true), out var problem), problem);
        for (int i = 0; i < 20; i++) ASEMain.RunFrame();
        MachineInput.End(null);
        return MachineHash.Compute();
    }

    /// <summary>
    /// Two disks made with different fill bytes differ in content, so swapping them changes what
    /// the machine sees.
    /// </summary>
    private string Disk(string name, byte fill)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, Enumerable.Repeat(fill, 4096).ToArray());
        return path;
    }

    [Fact]
    public void TheSameEventsAtTheSameFramesGiveTheSameHashAndOneMoreAnother()
    {
        // The snapshot is taken after five frames, from a running machine rather than the
        // cold-start state.
        for (int i = 0; i < 5; i++) ASEMain.RunFrame();
        // The snapshot is saved and parsed once in memory, so every Play restarts from identical
        // bytes.
        var start = Snapshot.Parse(Snapshot.SaveToBytes(true, false));
        var events = new Dictionary<long, InputEvent[]>
        {
            [3] = [new(EventKind.Key, 0x1E), new(EventKind.MouseMotion, 5, -3)],
            [9] = [new(EventKind.Key, 0x9E), new(EventKind.Joysticks, 0, 0x81)],
        };
        ulong first = Play(start, events);
        // Two runs from the same start with the same events must hash alike.
        Assert.Equal(first, Play(start, events));

        // One more event, at frame 12, must change the hash. This shows the hash does see input,
        // so the equality above proves something.
        events[12] = [new(EventKind.Key, 0x39)];
        Assert.NotEqual(first, Play(start, events));
    }

    [Fact]
    public void ASavedSnapshotRestoresTheSameMachineAndDisk()
    {
        // InsertDisk returning null is treated as success here and below.
        Assert.Null(ASEMain.InsertDisk(0, Disk("game.st", 0xE5)));
        ACIA.PushIkbd(0x10);
        for (int i = 0; i < 3; i++) ASEMain.RunFrame();
        var path = Path.Combine(_dir, "saved.snap");
        // The save runs through RunWhilePaused, which reports a problem string when it fails.
        Assert.True(ASEMain.RunWhilePaused(() => Snapshot.Save(path), out var problem), problem);
        ulong saved = MachineHash.Compute();

        // Another disk, another IKBD byte and one more frame move the machine away from the saved
        // state, and the hash must show it.
        Assert.Null(ASEMain.InsertDisk(0, Disk("other.st", 0)));
        ACIA.PushIkbd(0x90);
        ASEMain.RunFrame();
        Assert.NotEqual(saved, MachineHash.Compute());

        // The empty callback begins no input session during the restart.
        Assert.True(ASEMain.RestartFromSnapshot(Snapshot.Parse(File.ReadAllBytes(path)), () => { }, out problem), problem);
        Assert.Equal(saved, MachineHash.Compute());
        // The drive's display name shows the saved disk came back too, not only the hashed state.
        Assert.Equal("game.st", ASEMain.Drive(0).DisplayName);
    }

    [Fact]
    public void ATruncatedOrForeignSnapshotIsRefused()
    {
        var bytes = Snapshot.SaveToBytes(true, false);
        // Each prefix, from empty through a few short header cuts to one byte short, must raise
        // InvalidDataException and no other exception.
        foreach (int cut in new[] { 0, 5, 9, 12, bytes.Length / 2, bytes.Length - 1 })
            Assert.Throws<InvalidDataException>(() => Snapshot.Parse(bytes[..cut]));

        var foreign = (byte[])bytes.Clone();
        // Changing the first byte makes the leading bytes foreign.
        foreign[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => Snapshot.Parse(foreign));
        var newer = (byte[])bytes.Clone();
        // Raising byte 9 by one, the test's "newer" case, must be refused as well.
        newer[9]++;
        Assert.Throws<InvalidDataException>(() => Snapshot.Parse(newer));
    }

    [Fact]
    public void AGameControllerDrivesTheJoystickPortAndLetsGoWhenUnplugged()
    {
        // SDL found as Program.Main finds it; a virtual controller stands where a real one would be plugged in
        NativeLibrary.SetDllImportResolver(typeof(SDL).Assembly, (name, _, _) =>
            name == "SDL2" && NativeLibrary.TryLoad("libSDL2-2.0.so.0", out var h) ? h : IntPtr.Zero);
        // Polled once before the virtual pad exists and again after it is attached, so the input
        // layer has seen the controller appear before any button is pressed.
        HostInput.PollControllers();
        // Attaches a virtual joystick of game-controller type with 6 axes, 15 buttons and no hats.
        int pad = SDL.SDL_JoystickAttachVirtual((int)SDL.SDL_JoystickType.SDL_JOYSTICK_TYPE_GAMECONTROLLER, 6, 15, 0);
        HostInput.PollControllers();
        var stick = SDL.SDL_JoystickOpen(pad);
        SDL.SDL_JoystickSetVirtualButton(stick, (int)SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_UP, 1);
        // SDL_JoystickUpdate brings SDL's state up to date, so the next poll sees the button held.
        SDL.SDL_JoystickUpdate();
        HostInput.PollControllers();
        Assert.Equal(1, ACIA.View().Joy1);   // up, on the port games read

        // unplugged while up is held
        SDL.SDL_JoystickClose(stick);
        SDL.SDL_JoystickDetachVirtual(pad);
        HostInput.PollControllers();
        // After the detach, Joy1 must fall back to 0 even though up was still held, so the
        // direction does not stay stuck.
        Assert.Equal(0, ACIA.View().Joy1);
    }
}
