// Stand-in for the real emulator's snapshots: the stand-in machine (ASEMain) saved and restored whole.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace ASE;

/// <summary>
/// A machine saved to bytes and back. A file is the magic, the format version, then length-prefixed
/// sections: the machine, MachineRandom, then, with media, both drives and the hard-disk game.
/// </summary>
public static class Snapshot
{
    /// <summary>
    /// The 8-byte magic that Parse checks before anything else.
    /// </summary>
    private static readonly byte[] Magic = "ASESNAP\x1a"u8.ToArray();
    /// <summary>
    /// Parse rejects any other value. It must change whenever the layout changes.
    /// </summary>
    private const ushort Version = 1;

    /// <summary>Big-endian writer. <see cref="Bytes"/> writes raw bytes, with no length.</summary>
    public sealed class Writer(Stream stream)
    {
        /// <summary>
        /// A scratch buffer shared by all writes, so one Writer must not be used from two threads
        /// at once.
        /// </summary>
        private readonly byte[] _b = new byte[8];

        public void U8(byte v) => stream.WriteByte(v);
        public void U16(ushort v) { BinaryPrimitives.WriteUInt16BigEndian(_b, v); stream.Write(_b, 0, 2); }
        public void U32(uint v) { BinaryPrimitives.WriteUInt32BigEndian(_b, v); stream.Write(_b, 0, 4); }
        public void I16(short v) => U16((ushort)v);
        public void I32(int v) => U32((uint)v);
        public void I64(long v) { BinaryPrimitives.WriteInt64BigEndian(_b, v); stream.Write(_b, 0, 8); }
        public void F32(float v) => U32(BitConverter.SingleToUInt32Bits(v));
        public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
        public void Bytes(byte[] v) => stream.Write(v, 0, v.Length);

        /// <summary>UTF-8 with a 16-bit length; null is written as "".</summary>
        public void Str(string v)
        {
            var bytes = Encoding.UTF8.GetBytes(v ?? "");
            // checked makes a string over 65,535 UTF-8 bytes throw instead of writing a wrong
            // length.
            U16(checked((ushort)bytes.Length));
            Bytes(bytes);
        }

        /// <summary>A 32-bit length, then the bytes.</summary>
        internal void Section(byte[] v) { I32(v.Length); Bytes(v); }
    }

    /// <summary>Big-endian reader; reading past the end throws InvalidDataException.</summary>
    public sealed class Reader(byte[] data)
    {
        private int _at;

        public int Remaining => data.Length - _at;

        private ReadOnlySpan<byte> Take(int n)
        {
            // n < 0 catches a negative length read by I32 from corrupt data. Both cases throw
            // InvalidDataException, not a range error.
            if (n < 0 || n > Remaining) throw new InvalidDataException("the data ends too soon");
            _at += n;
            return data.AsSpan(_at - n, n);
        }

        public byte PeekU8() => Remaining > 0 ? data[_at] : throw new InvalidDataException("the data ends too soon");
        public byte U8() => Take(1)[0];
        public ushort U16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
        public uint U32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
        public short I16() => (short)U16();
        public int I32() => (int)U32();
        public long I64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));
        public float F32() => BitConverter.UInt32BitsToSingle(U32());
        public bool Bool() => U8() != 0;
        public string Str() => Encoding.UTF8.GetString(Take(U16()));
        public byte[] Bytes(int count) => Take(count).ToArray();

        internal byte[] Section() => Bytes(I32());
    }

    /// <summary>A parsed snapshot, ready for <see cref="ASEMain.RestartFromSnapshot"/>.</summary>
    public sealed class SnapshotFile
    {
        internal byte[] Machine;
        internal byte[] Random;
        /// <summary>Null when saved without media: the drives and hard disk stay as they are.</summary>
        internal byte[][] Drives;
        internal byte[] HardDisk;

        /// <summary>Puts the machine in this state; the caller holds the machine paused.</summary>
        internal void Restore()
        {
            // Each section gets its own reader, so a part reading too little or too much cannot
            // shift the next one.
            ASEMain.ReadState(new Reader(Machine));
            MachineRandom.LoadState(new Reader(Random));
            // A snapshot without media stops here and leaves the drives and hard disk as they are.
            if (Drives == null) return;
            for (int d = 0; d < 2; d++)
                ASEMain.Drive(d).RestoreMedia(new Reader(Drives[d]), keepPendingOp: false);
            // The hard-disk state is loaded before it is powered on. Retired images are deleted
            // only after that.
            HardDiskGames.LoadState(HardDisk);
            HardDiskGames.PowerOn();
            HardDiskGames.DeleteRetiredImages();
        }
    }

    /// <summary>What <paramref name="write"/> writes, compressed.</summary>
    public static byte[] Pack(Action<Writer> write)
    {
        using var memory = new MemoryStream();
        // The zlib stream is disposed before ToArray so its last block is flushed. leaveOpen keeps
        // the MemoryStream readable.
        using (var z = new ZLibStream(memory, CompressionLevel.Fastest, leaveOpen: true))
            write(new Writer(z));
        return memory.ToArray();
    }

    /// <summary>A reader over what <see cref="Pack"/> made.</summary>
    public static Reader Unpack(byte[] packed)
    {
        using var z = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        using var memory = new MemoryStream();
        z.CopyTo(memory);
        return new Reader(memory.ToArray());
    }

    /// <summary>
    /// The machine as a snapshot; the caller holds it paused. With media, both drives' disks and the
    /// hard-disk game go in; <paramref name="sourceNameOnly"/> leaves only file names of where they came from.
    /// </summary>
    public static byte[] SaveToBytes(bool withMedia, bool sourceNameOnly)
    {
        using var memory = new MemoryStream();
        var w = new Writer(memory);
        w.Bytes(Magic);
        w.U16(Version);
        // Each part is built in its own buffer first, so its 32-bit length is known before it is
        // written.
        w.Section(Section(ASEMain.WriteState));
        w.Section(Section(MachineRandom.SaveState));
        w.Bool(withMedia);
        if (withMedia)
        {
            for (int d = 0; d < 2; d++)
                w.Section(Section(s => ASEMain.Drive(d).SaveMedia(s, sourceNameOnly)));
            // The flag comes first and the section only when it is true, which is the order Parse
            // reads.
            w.Bool(HardDiskGames.Active);
            if (HardDiskGames.Active)
            {
                // The hard-disk image is read from its file at save time, so it goes in as the
                // file is now.
                var disk = File.ReadAllBytes(HardDiskGames.ImagePath);
                w.Section(Section(s => HardDiskGames.SaveState(s, disk, sourceNameOnly)));
            }
        }
        return memory.ToArray();
    }

    private static byte[] Section(Action<Writer> write)
    {
        using var memory = new MemoryStream();
        write(new Writer(memory));
        return memory.ToArray();
    }

    /// <summary>Reads a snapshot; throws on a file that is not one, or is cut short.</summary>
    public static SnapshotFile Parse(byte[] bytes)
    {
        var r = new Reader(bytes);
        // The length check gives "not an ASE snapshot" for a short file instead of the reader's
        // "ends too soon".
        if (r.Remaining < Magic.Length || !r.Bytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("not an ASE snapshot");
        ushort version = r.U16();
        if (version != Version)
            throw new InvalidDataException($"snapshot format {version} is not supported by this version of ASE");
        var file = new SnapshotFile { Machine = r.Section(), Random = r.Section() };
        if (r.Bool())
        {
            // Always both drives, in order 0 and 1, as SaveToBytes wrote them.
            file.Drives = [r.Section(), r.Section()];
            file.HardDisk = r.Bool() ? r.Section() : null;
        }
        // Trailing bytes reject the file, so a longer or joined file cannot pass as a snapshot.
        if (r.Remaining != 0) throw new InvalidDataException("the snapshot has data after its end");
        return file;
    }

    /// <summary>Writes the machine with its media to <paramref name="path"/>; the caller holds it paused.</summary>
    public static void Save(string path)
    {
        File.WriteAllBytes(path, SaveToBytes(true, false));
        // Called only after the file is written.
        WD1772.FlushPendingOp();
    }
}
