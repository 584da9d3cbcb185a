using System.Buffers.Binary;
using System.Security.Cryptography;

namespace ASE.Netplay;

/// <summary>
/// Hashing of the machine's state.
/// </summary>
internal static class MachineHash
{
    /// <summary>
    /// A 64-bit hash of the machine's state: the machine, MachineRandom, and the disks in the drives (not the
    /// files they came from). Equal on every computer that ran the same snapshot with the same input.
    /// </summary>
    public static ulong Compute()
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var w = new Snapshot.Writer(new HashSink(hash));
        // All four parts are written under one lock so the machine can't change between them.
        // Their order is part of the hash and must match on every computer.
        lock (ASEMain.MachineLock)
        {
            ASEMain.WriteState(w);
            MachineRandom.SaveState(w);
            ASEMain.Drive(0).WriteContents(w);
            ASEMain.Drive(1).WriteContents(w);
        }
        // Reads the first 8 of the 32 digest bytes as big-endian, so the number is the same on
        // little- and big-endian hosts.
        return BinaryPrimitives.ReadUInt64BigEndian(hash.GetHashAndReset());
    }

    /// <summary>A write-only stream that feeds everything written to it into a hash.</summary>
    private sealed class HashSink(IncrementalHash hash) : Stream
    {
        public override void Write(byte[] buffer, int offset, int count) => hash.AppendData(buffer, offset, count);
        public override void Write(ReadOnlySpan<byte> buffer) => hash.AppendData(buffer);
        public override void WriteByte(byte value) => hash.AppendData([value]);
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Nothing is held back, because every write goes straight into the hash.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
