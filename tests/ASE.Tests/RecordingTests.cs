/*
 * Records 200 frames of input through InputRecording and plays them back in the same process. What
 * playback prints is captured by redirecting Console.Out into a StringWriter. The constructor
 * points XDG_CONFIG_HOME at the temporary directory, and Dispose puts the console and that
 * variable back. One test expects a clean playback to report sync, then alters one byte of a key
 * event and expects a mismatch at frame 50. The other alters header fields and the first record
 * and checks each refusal message.
 */
using System.Buffers.Binary;
using System.Text;
using ASE.Netplay;
using Xunit;

namespace ASE.Tests;

/// <summary>Recording input and playing it back in one process, and the recordings a playback refuses.</summary>
[Collection("Machine")]
public sealed class RecordingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ase-recording-").FullName;
    /// <summary>
    /// The old value, possibly null, is kept so Dispose can restore it.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly TextWriter _out = Console.Out;
    private readonly StringWriter _console = new();

    public RecordingTests()
    {
        var rom = Path.Combine(_dir, "tos.img");
        File.WriteAllBytes(rom, new byte[256]);
        Config.ConfigOptions.RunninConfig.TosImage = rom;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        ASEMain.ColdStart();
        Console.SetOut(_console);
    }

    public void Dispose()
    {
        MachineInput.End(null);
        Console.SetOut(_out);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdg);
        Config.ConfigOptions.RunninConfig.TosImage = "";
        Directory.Delete(_dir, true);
    }

    /// <summary>Records 200 frames: a key pressed and released, and a disk inserted; returns the file's bytes.</summary>
    private byte[] Record()
    {
        var disk = Path.Combine(_dir, "game.st");
        File.WriteAllBytes(disk, Enumerable.Repeat((byte)0xE5, 4096).ToArray());
        // With stopAfterFrames set to 200, the recording must end on its own once the loop below
        // has run its 200 frames.
        Assert.True(InputRecording.StartRecording(out var path, out var error, stopAfterFrames: 200), error);
        for (int frame = 0; frame < 200; frame++)
        {
            // Input at known frames: 0x1E at frame 10, 0x9E (the same value with the top bit set)
            // at frame 30, and a disk at frame 60.
            if (frame == 10) MachineInput.Key(0x1E);
            if (frame == 30) MachineInput.Key(0x9E);
            if (frame == 60) Assert.Null(ASEMain.InsertDisk(0, disk));
            ASEMain.RunFrame();
        }
        // Input must be back in Live mode after frame 200, which shows the recording stopped
        // itself.
        Assert.Equal(MachineInput.Modes.Live, MachineInput.Mode);
        var bytes = File.ReadAllBytes(path!);
        File.Delete(path!);
        return bytes;
    }

    /// <summary>Plays the bytes back to their end; returns what the playback reported.</summary>
    private string Replay(byte[] recording, out string? error)
    {
        var path = Path.Combine(_dir, "replay.asrec");
        File.WriteAllBytes(path, recording);
        // The buffer is cleared so the report holds only this playback's output.
        _console.GetStringBuilder().Clear();
        // When playback cannot start, the report is empty and the reason is left in error.
        if (!InputRecording.StartReplay(path, out error)) return "";
        // The cap of 1000 frames makes a playback that never ends fail the assert below rather
        // than hang.
        for (int i = 0; i < 1000 && InputRecording.IsReplaying; i++) ASEMain.RunFrame();
        Assert.False(InputRecording.IsReplaying);
        return _console.ToString();
    }

    [Fact]
    public void ARecordingPlaysBackInSyncAndAChangedKeyIsCaughtAtTheNextCheckpoint()
    {
        var recording = Record();
        var report = Replay(recording, out var error);
        Assert.Null(error);
        Assert.Contains("Playback finished in sync: 200 frames", report);
        // Four checkpoints over 200 frames; the altered run below expects the key changed at frame
        // 10 to be caught at frame 50, the next checkpoint.
        Assert.Contains("4 checkpoints matched", report);

        // The frame record that presses the key: 'F', one event, Key, 0x1E.
        int at = recording.AsSpan().IndexOf(new byte[] { (byte)'F', 0, 1, (byte)EventKind.Key, 0x1E });
        // The header comes first, so a real match can never sit at offset 0.
        Assert.True(at > 0);
        // Offset 4 into the pattern is the key code, so only the key pressed changes while the
        // record stays well formed.
        recording[at + 4] = 0x30;
        Assert.Contains("Playback OUT OF SYNC at frame 50", Replay(recording, out _));
    }

    [Fact]
    public void AnotherFormatVersionACorruptHeaderOrAnUnknownRecordIsRefused()
    {
        var recording = Record();
        Replay(Encoding.ASCII.GetBytes("ASE? no"), out var error);
        Assert.Equal("not an ASE input recording", error);

        var other = (byte[])recording.Clone();
        // The 16-bit big-endian value after the 8 leading bytes is overwritten with 2, and the
        // message names format 2.
        BinaryPrimitives.WriteUInt16BigEndian(other.AsSpan(8), 2);
        Replay(other, out error);
        Assert.Equal("recording format 2 is not supported by this version of ASE", error);

        // The checkpoint interval, after the magic, the format, the program's version and the seed.
        var corrupt = (byte[])recording.Clone();
        // The offset adds up as 8 leading bytes, 2 for the format, 2 before the version's UTF-8
        // bytes, then 8 for the seed; if the version were 5 bytes long, that is 8+2+2+5+8 = 25.
        BinaryPrimitives.WriteUInt16BigEndian(corrupt.AsSpan(8 + 2 + 2 + Encoding.UTF8.GetByteCount(Config.Version) + 8), 0);
        Replay(corrupt, out error);
        Assert.Equal("corrupt recording header", error);

        // The first record after the header.
        var r = new Snapshot.Reader(recording);
        r.Bytes(8); r.U16(); r.Str(); r.I64(); r.U16();
        MachineSettings.Read(r);
        r.Bytes(r.I32());
        var unknown = (byte[])recording.Clone();
        // Length minus Remaining is the offset of that first record's type byte.
        unknown[recording.Length - r.Remaining] = (byte)'Z';
        var report = Replay(unknown, out error);
        // The header is still good, so playback starts without error; the unknown record is
        // reported on the console after 0 frames.
        Assert.Null(error);
        Assert.Contains("Playback stopped (the session failed: corrupt recording (unknown record 'Z')) after 0 frames", report);
    }
}
