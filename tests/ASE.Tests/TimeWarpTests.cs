/*
 * Tests TimeWarp's kept moments on the shared machine with time warp switched on. The earlier
 * setting is saved so Dispose can restore it and clear the moments. The assertions pin down the
 * rules: a moment every 50 frames, the first at frame 50, at most 61 kept, oldest first, each with
 * a thumbnail of width times height entries. Going to a moment restores its machine hash and frame
 * and drops later moments. While a recording runs, no moments are added and GoTo fails with the
 * Unavailable text.
 */
using ASE.Netplay;
using Xunit;

namespace ASE.Tests;

/// <summary>The time warp: moments kept over the frames, going back to one, and refused while recording.</summary>
[Collection("Machine")]
public sealed class TimeWarpTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ase-timewarp-").FullName;
    /// <summary>
    /// The value is nullable, so an unset setting is restored as unset.
    /// </summary>
    private readonly bool? _enabled = Config.ConfigOptions.RunninConfig.TimeWarpEnabled;

    public TimeWarpTests()
    {
        var rom = Path.Combine(_dir, "tos.img");
        File.WriteAllBytes(rom, new byte[256]);
        Config.ConfigOptions.RunninConfig.TosImage = rom;
        Config.ConfigOptions.RunninConfig.TimeWarpEnabled = true;
        ASEMain.ColdStart();
    }

    public void Dispose()
    {
        MachineInput.End(null);
        Config.ConfigOptions.RunninConfig.TosImage = "";
        Config.ConfigOptions.RunninConfig.TimeWarpEnabled = _enabled;
        TimeWarp.Clear();
        Directory.Delete(_dir, true);
    }

    private static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) ASEMain.RunFrame();
    }

    [Fact]
    public void AMomentIsKeptEverySecondOldestFirstForNoMoreThanAMinute()
    {
        // After 49 frames nothing is kept yet; the 50th frame makes the first moment, at frame 50.
        Run(49);
        Assert.Empty(TimeWarp.Moments);
        Run(1);
        var first = Assert.Single(TimeWarp.Moments);
        Assert.Equal(50, first.Frame);

        // With 3170 frames in all, the newest moment is at 3150 and the oldest at 3150 − 3000 =
        // 150, which makes 61 moments 50 frames apart.
        Run(62 * 50 + 20);
        var moments = TimeWarp.Moments;
        Assert.Equal(TimeWarp.Frame - 20, moments[^1].Frame);
        Assert.Equal(moments[^1].Frame - 60 * 50, moments[0].Frame);
        Assert.Equal(Enumerable.Range(0, 61).Select(i => moments[0].Frame + i * 50L), moments.Select(m => m.Frame));
        Assert.Equal(moments[0].ThumbWidth * moments[0].ThumbHeight, moments[0].Thumbnail.Length);
        // The thumbnails must differ, so each moment holds its own picture of the screen.
        Assert.NotEqual(first.Thumbnail, moments[^1].Thumbnail);
    }

    [Fact]
    public void GoingToAMomentRestoresTheMachineKeptThenAndDropsTheLaterOnes()
    {
        Run(100);
        ulong kept = MachineHash.Compute();
        // The key is pressed after the hash is taken, so the later state must differ from the kept
        // one.
        MachineInput.Key(0x1E);
        Run(150);
        Assert.NotEqual(kept, MachineHash.Compute());

        // After 250 frames the moments are 50, 100, …, 250, so index 1 is the moment at frame 100,
        // whose hash was kept.
        Assert.True(TimeWarp.GoTo(TimeWarp.Moments[1], out var problem), problem);
        Assert.Equal(kept, MachineHash.Compute());
        Assert.Equal(100, TimeWarp.Frame);
        // Going back drops the moments at 150 to 250, leaving only those up to the restored frame.
        Assert.Equal([50L, 100L], TimeWarp.Moments.Select(m => m.Frame));
    }

    [Fact]
    public void NothingIsKeptAndGoToIsRefusedWhileARecordingRuns()
    {
        Run(50);
        var moment = Assert.Single(TimeWarp.Moments);
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Recording is started with XDG_CONFIG_HOME pointed at the test directory, and it is
        // restored in the finally block.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
        Assert.True(InputRecording.StartRecording(out var path, out var error), error);
        try
        {
            Run(100);
            // A hundred frames of recording add no moment to the one kept before.
            Assert.Single(TimeWarp.Moments);
            Assert.Contains("recorded", TimeWarp.Unavailable);
            Assert.False(TimeWarp.GoTo(moment, out var problem));
            Assert.Equal(TimeWarp.Unavailable, problem);
        }
        finally
        {
            // Stops the recording and deletes its file even when an assert above fails.
            InputRecording.Stop();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            File.Delete(path!);
        }
    }
}
