namespace ASE;

/// <summary>
/// STAND-IN for an Atari hard disk driver (AHDI, HDDRIVER and the like), which cannot be shipped. Installing it only
/// writes a boot stub (a bare RTS) into the root sector and makes that sector bootable (its big-endian words sum to
/// 0x1234); nothing here executes it, so a real TOS booting the image would load no driver.
/// </summary>
public static class AtariHdDriver
{
    /// <summary>True: the stand-in can always be installed.</summary>
    public static bool Available => true;

    /// <summary>Why the driver cannot be installed; null, as the stand-in always can.</summary>
    public static string Unavailable => null;

    /// <summary>Write the boot stub into the root sector at <paramref name="rootSector"/> and make it bootable.</summary>
    public static bool Install(Stream stream, long rootSector)
    {
        var sector = new byte[512];
        stream.Position = rootSector * 512;
        stream.ReadExactly(sector);
        sector[0] = 0x4E; sector[1] = 0x75; // RTS
        var sum = 0;
        for (var i = 0; i < 510; i += 2) sum += sector[i] << 8 | sector[i + 1];
        var check = (0x1234 - sum) & 0xFFFF;
        sector[510] = (byte)(check >> 8);
        sector[511] = (byte)check;
        stream.Position = rootSector * 512;
        stream.Write(sector);
        return true;
    }
}
