using System.Buffers.Binary;

namespace ASE;

/// <summary>
/// Formats a hard disk image the Atari way: an AHDI root sector whose partition table holds one partition over the
/// image, and a FAT16 file system on it.
/// </summary>
public static class AtariHdImage
{
    private const int PhysicalSector = 512;
    private const long PartitionStart = 1; // right after the root sector
    private const int MaxLogicalSectors = 32767; // TOS: larger partitions get larger logical sectors instead
    private const int RootEntries = 256;
    private const int MinFat16Clusters = 4086; // fewer and mtools and other PC tools read the FAT as 12-bit

    /// <summary>Where the file system lies in the image, for <see cref="FatImageWriter"/>; sector numbers are 512 bytes.</summary>
    public sealed record Layout(long RootSector, long PartitionStart, int BytesPerSector, int SectorsPerCluster,
                                int FatSectors, int RootEntries, int Clusters)
    {
        public long FatOffset => PartitionStart * PhysicalSector + BytesPerSector; // one reserved sector: the boot sector
        public long RootOffset => FatOffset + 2L * FatSectors * BytesPerSector;
        public long DataOffset => RootOffset + RootEntries * 32L;
        public int ClusterBytes => BytesPerSector * SectorsPerCluster;
    }

    /// <summary>
    /// Write the root sector, the partition's boot sector and its empty FATs into an image of <paramref name="sectors"/>
    /// zeroed 512-byte sectors.
    /// </summary>
    public static Layout Format(Stream stream, long sectors, bool bootable)
    {
        // Logical sectors double until the partition has at most 32767 of them (a "BGM" partition past 16 MB).
        var physical = sectors - PartitionStart;
        var bytesPerSector = PhysicalSector;
        while (physical * PhysicalSector / bytesPerSector > MaxLogicalSectors) bytesPerSector *= 2;
        var logical = (int)(physical * PhysicalSector / bytesPerSector);

        // Two sectors a cluster as TOS likes, one where two would leave too few clusters for a FAT16 (a 4 MB disk).
        var layout = Plan(logical, bytesPerSector, 2);
        if (layout.Clusters < MinFat16Clusters) layout = Plan(logical, bytesPerSector, 1);
        var partitionSize = (long)logical * bytesPerSector / PhysicalSector;

        // Root sector: disk size, then the partition entry (flags, id, start, size), big-endian.
        var root = new byte[PhysicalSector];
        BinaryPrimitives.WriteUInt32BigEndian(root.AsSpan(0x1C2), (uint)sectors);
        root[0x1C6] = (byte)(bootable ? 0x81 : 0x01);
        (bytesPerSector == PhysicalSector ? "GEM"u8 : "BGM"u8).CopyTo(root.AsSpan(0x1C7));
        BinaryPrimitives.WriteUInt32BigEndian(root.AsSpan(0x1CA), (uint)PartitionStart);
        BinaryPrimitives.WriteUInt32BigEndian(root.AsSpan(0x1CE), (uint)partitionSize);
        Write(stream, 0, root);

        // Boot sector: an Atari BPB (the MS-DOS fields, little-endian) with a BRA.S over it.
        var boot = new byte[bytesPerSector];
        boot[0] = 0x60; boot[1] = 0x38;
        "ASE   "u8.CopyTo(boot.AsSpan(2));
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(0x0B), (ushort)bytesPerSector);
        boot[0x0D] = (byte)layout.SectorsPerCluster;
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(0x0E), 1); // reserved sectors
        boot[0x10] = 2; // FATs
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(0x11), RootEntries);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(0x13), (ushort)logical);
        boot[0x15] = 0xF8; // fixed disk
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(0x16), (ushort)layout.FatSectors);
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(0x18), 1); // sectors a track and heads: one each,
        BinaryPrimitives.WriteUInt16LittleEndian(boot.AsSpan(0x1A), 1); // so any size is whole tracks
        Write(stream, PartitionStart * PhysicalSector, boot);

        // Both FATs begin with the media byte and an end-of-chain entry.
        for (var fat = 0; fat < 2; fat++)
            Write(stream, layout.FatOffset + (long)fat * layout.FatSectors * bytesPerSector, new byte[] { 0xF8, 0xFF, 0xFF, 0xFF });
        return layout;
    }

    /// <summary>The clusters and FAT size that fill <paramref name="logical"/> sectors after the boot sector and root directory.</summary>
    private static Layout Plan(int logical, int bytesPerSector, int sectorsPerCluster)
    {
        var rootSectors = RootEntries * 32 / bytesPerSector;
        int fatSectors = 1, clusters;
        while (true)
        {
            clusters = (logical - 1 - 2 * fatSectors - rootSectors) / sectorsPerCluster;
            var needed = ((clusters + 2) * 2 + bytesPerSector - 1) / bytesPerSector;
            if (needed <= fatSectors) break;
            fatSectors = needed;
        }

        return new Layout(0, PartitionStart, bytesPerSector, sectorsPerCluster, fatSectors, RootEntries, clusters);
    }

    private static void Write(Stream stream, long offset, byte[] data)
    {
        stream.Position = offset;
        stream.Write(data);
    }
}
