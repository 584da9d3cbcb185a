/*
 * Tests that HardDiskGames.Start turns a library entry, either a folder or a ZIP of one, into a
 * hard-disk image, then reads that image back through ReadDisk, a small FAT reader of its own, to
 * check file names, contents, image size and the root sector. Each test first puts a made-up ROM
 * into the shared machine memory, since its version word decides whether Start accepts the
 * machine. It then builds entries under its own temporary folder. Build chains Start, PowerOn and
 * ReadDisk of ImagePath, and Dispose shuts the hard-disk game down before deleting the folder.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace ASE.Tests;

/// <summary>Hard-disk games: library entries built into bootable disk images through HardDiskGames.Start.</summary>
[Collection("Machine")]
public sealed class HardDiskTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ase-hdd-").FullName;

    public void Dispose()
    {
        HardDiskGames.Shutdown();
        Directory.Delete(_dir, true);
    }

    /// <summary>A TOS ROM: the version word at offset 2 and a default desktop.inf.</summary>
    private static byte[] Rom(int version)
    {
        // Apart from the version, written big-endian (0x0104 gives bytes 01 04), the 48 bytes stay
        // zero, and the desktop.inf text follows at once, ending in a NUL.
        var rom = new byte[48];
        BinaryPrimitives.WriteUInt16BigEndian(rom.AsSpan(2), (ushort)version);
        return [.. rom, .. Encoding.Latin1.GetBytes("#a000000\r\n#b000000\r\n#d\r\n#E 18 11\r\n#F FF 04   @ *.*@\r\n\0")];
    }

    private static void UseRom(byte[] rom) => ASEMain._mem.ROM = rom;

    /// <summary>A library entry folder named <paramref name="name"/> holding the given files.</summary>
    private string Entry(string name, params (string Path, byte[] Data)[] files)
    {
        // Nested paths such as "data/Level one.dat" get their folders created, and an empty array
        // still writes a zero-length file.
        var root = Path.Combine(_dir, name);
        foreach (var (path, data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllBytes(Path.Combine(root, path), data);
        }
        return root;
    }

    private static Dictionary<string, byte[]> Build(string source)
    {
        // Start's error becomes the assertion message, so a refusal shows its reason.
        Assert.True(HardDiskGames.Start(source, "Game", out var error, out _), error);
        HardDiskGames.PowerOn();
        return ReadDisk(File.ReadAllBytes(HardDiskGames.ImagePath));
    }

    [Fact]
    public void FolderAndZipBecomeABootableDiskTitledFromTheCatalogue()
    {
        UseRom(Rom(0x0104));
        var start = Encoding.ASCII.GetBytes("launcher");
        // 70000 bytes is more than 64 KB, so the file spans at least two clusters whatever the
        // cluster size, and ReadDisk has to follow a chain.
        var level = new byte[70000];
        new Random(1).NextBytes(level);
        var folder = Entry("Xenon2", ("START.TOS", start), ("data/Level one.dat", level), ("data/Empty", []));
        var zip = Path.Combine(_dir, "Xenon2.zip");
        // Zipping the same folder checks that both sources give the same disk.
        ZipFile.CreateFromDirectory(folder, zip);

        foreach (var source in new[] { folder, zip })
        {
            Assert.Equal("Xenon 2 Megablast", Assert.Single(HardDiskGames.Identify(source)).Name);
            Assert.True(HardDiskGames.Start(source, "Xenon 2 Megablast", out var error, out var warning), error);
            Assert.Null(warning);
            HardDiskGames.PowerOn();
            Assert.Equal("Xenon 2 Megablast", HardDiskGames.Title);

            var image = File.ReadAllBytes(HardDiskGames.ImagePath);
            // 4 MB is the smallest image; a larger game gets 8 MB in the test below.
            Assert.Equal(4 << 20, image.Length);
            var sum = 0;
            // The 256 big-endian words of the first 512-byte sector are summed, and only the low
            // 16 bits are compared.
            for (var i = 0; i < 512; i += 2) sum += image[i] << 8 | image[i + 1];
            Assert.Equal(0x1234, sum & 0xFFFF); // the root sector boots
            // This is the first partition entry's flag byte, four bytes before the start sector
            // that ReadDisk reads at 0x1CA.
            Assert.Equal(0x81, image[0x1C6]);

            var files = ReadDisk(image);
            // "Level one.dat" becomes LEVEL_ON.DAT: upper case, the space turned into an
            // underscore, the name cut to eight characters. DESKTOP.INF is added by Start.
            Assert.Equal(["DATA/EMPTY", "DATA/LEVEL_ON.DAT", "DESKTOP.INF", "START.TOS"], files.Keys.Order());
            Assert.Equal(start, files["START.TOS"]);
            Assert.Equal(level, files["DATA/LEVEL_ON.DAT"]);
            Assert.Empty(files["DATA/EMPTY"]);
            // The disk's DESKTOP.INF is the ROM's text with a #Z line naming C:\START.TOS put in
            // just before its #E line.
            Assert.Contains("\r\n#Z 00 C:\\START.TOS@ \r\n#E 18 11\r\n", Encoding.Latin1.GetString(files["DESKTOP.INF"]));
        }
    }

    [Fact]
    public void RefusesAnOldTosAnEntryWithNoLauncherAndAGameTooBig()
    {
        UseRom(Rom(0x0102));
        var game = Entry("Game", ("RUNME.TOS", [1]));
        Assert.False(HardDiskGames.Start(game, "Game", out var error, out _));
        Assert.Contains("TOS 1.04 or later, and TOS 1.02", error);

        UseRom(Rom(0x0104));
        // With the ROM now accepted, GAME.PRG alone is refused because neither launcher name is
        // there.
        Assert.False(HardDiskGames.Start(Entry("NoLauncher", ("GAME.PRG", [1])), "NoLauncher", out error, out _));
        Assert.Contains("holds neither START.TOS nor RUNME.TOS", error);

        // 65 MB of zeros, small as a ZIP.
        var zip = Path.Combine(_dir, "Huge.zip");
        // The using block closes the archive, writing it out, before Start opens it.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // A one-byte START.TOS passes the launcher check, so size is the only reason left to
            // refuse.
            using (var s = archive.CreateEntry("START.TOS").Open()) s.WriteByte(1);
            using var huge = archive.CreateEntry("HUGE.DAT").Open();
            // 65 MiB of zeros is more than the 64 MB disk, yet deflate keeps the ZIP small.
            huge.Write(new byte[65 << 20]);
        }
        Assert.False(HardDiskGames.Start(zip, "Huge", out error, out _));
        Assert.Equal("'Huge' does not fit a 64 MB hard disk.", error);
        // A refused Start leaves no hard-disk game active.
        Assert.False(HardDiskGames.Active);
    }

    [Fact]
    public void NamesThatCollideIn83FormGetTildeSuffixes()
    {
        UseRom(Rom(0x0104));
        var files = Build(Entry("Names", ("START.TOS", [1]), ("Longfilename1.prg", [2]), ("Longfilename2.prg", [3]),
                                ("longfilename3.PRG", [4]), ("desktop.inf", [5])));
        // The first long name gets a plain eight-character cut. The next two become LONGFI~1 and
        // LONGFI~2, in that order. The upper-case ".PRG" of the third collides just the same.
        Assert.Equal([2], files["LONGFILE.PRG"]);
        Assert.Equal([3], files["LONGFI~1.PRG"]);
        Assert.Equal([4], files["LONGFI~2.PRG"]);
        Assert.NotEqual([5], files["DESKTOP.INF"]); // the start file wins over the game's own
    }

    [Fact]
    public void AGameTooBigForTheSmallestDiskGetsALargerOne()
    {
        UseRom(Rom(0x0104));
        // 5 MiB does not fit the 4 MB image, so the next size up, 8 MB, is chosen.
        var big = new byte[5 << 20];
        new Random(2).NextBytes(big);
        var files = Build(Entry("Big", ("START.TOS", [1]), ("BIG.DAT", big)));
        Assert.Equal(8 << 20, new FileInfo(HardDiskGames.ImagePath).Length);
        Assert.Equal(big, files["BIG.DAT"]);
    }

    /// <summary>Every file on the first partition, by its path on the disk, read through the FAT.</summary>
    private static Dictionary<string, byte[]> ReadDisk(byte[] image)
    {
        // FAT fields are little-endian, while the partition table at 0x1CA is read big-endian.
        int U16(long at) => BinaryPrimitives.ReadUInt16LittleEndian(image.AsSpan((int)at));
        var part = BinaryPrimitives.ReadUInt32BigEndian(image.AsSpan(0x1CA)) * 512L;
        // Standard boot-sector offsets: 11 is bytes per sector, 13 sectors per cluster, 17 root
        // entries.
        int bps = U16(part + 11), clusterBytes = bps * image[part + 13], rootEntries = U16(part + 17);
        // Offset 14 is the number of reserved sectors before the first FAT.
        var fat = part + U16(part + 14) * bps;
        // The number of FATs (offset 16) times sectors per FAT (offset 22): with 2 FATs of 16
        // sectors of 512 bytes, the root starts 16384 bytes after the first FAT.
        var root = fat + image[part + 16] * U16(part + 22) * bps;
        // Each root entry is 32 bytes, and the data area follows them.
        var data = root + rootEntries * 32;

        byte[] Chain(int cluster)
        {
            var bytes = new List<byte>();
            // Cluster 2 is the first at the data start, and a value of 0xFFF8 or more ends the
            // chain. A start cluster of 0, as for an empty file, gives no bytes.
            for (; cluster is >= 2 and < 0xFFF8; cluster = U16(fat + cluster * 2))
                bytes.AddRange(image.AsSpan((int)(data + (cluster - 2L) * clusterBytes), clusterBytes).ToArray());
            return bytes.ToArray();
        }

        var files = new Dictionary<string, byte[]>();
        void Walk(byte[] dir, string prefix)
        {
            // A first byte of 0 ends the directory.
            for (var at = 0; at < dir.Length && dir[at] != 0; at += 32)
            {
                // The 8-character name and 3-character extension are padded with spaces, which
                // TrimEnd removes.
                var name = Encoding.Latin1.GetString(dir, at, 8).TrimEnd();
                var extension = Encoding.Latin1.GetString(dir, at + 8, 3).TrimEnd();
                // This skips the "." and ".." entries of subdirectories.
                if (name.StartsWith('.')) continue;
                var path = prefix + name + (extension.Length > 0 ? "." + extension : "");
                // Offset 26 holds the start cluster.
                var content = Chain(BinaryPrimitives.ReadUInt16LittleEndian(dir.AsSpan(at + 26)));
                // Attribute bit 0x10 marks a directory, whose chain is walked as entries. A file
                // is cut to its size at offset 28, since chains hold whole clusters.
                if ((dir[at + 11] & 0x10) != 0) Walk(content, path + "/");
                else files[path] = content[..BinaryPrimitives.ReadInt32LittleEndian(dir.AsSpan(at + 28))];
            }
        }

        // The root directory is the fixed region between root and data, not a cluster chain.
        Walk(image[(int)root..(int)data], "");
        return files;
    }
}
