namespace ASE;

/// <summary>
/// Per-machine random: SplitMix64, reseeded from the shared RNG. Its state is
/// saved and restored with snapshots.
/// </summary>
public static class MachineRandom
{
    private static ulong _state;

    public static void Reseed() => _state = (ulong)Random.Shared.NextInt64();

    public static ulong NextU64()
    {
        ulong z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// Each byte is the top eight bits of one full 64-bit output, so every byte costs a NextU64
    /// call.
    /// </summary>
    public static byte NextByte() => (byte)(NextU64() >> 56);

    public static void NextBytes(byte[] buffer)
    {
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = NextByte();
    }

    /// <summary>
    /// The cast through long keeps all 64 bits, so a restored snapshot resumes exactly the same
    /// sequence.
    /// </summary>
    public static void SaveState(Snapshot.Writer w) => w.I64((long)_state);
    public static void LoadState(Snapshot.Reader r) => _state = (ulong)r.I64();
}
