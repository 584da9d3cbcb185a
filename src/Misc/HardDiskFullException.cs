namespace ASE;

/// <summary>The hard disk image has no cluster or directory entry left for what is being written.</summary>
public sealed class HardDiskFullException : Exception
{
    public HardDiskFullException(string message) : base(message) { }
}
