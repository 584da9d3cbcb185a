namespace ASE.Netplay;

/// <summary>
/// A UI command on the emulated machine, carried at one position of a
/// player's stream in the lockstep exchange.
/// </summary>
public sealed record FrameCommand(CommandKind Kind, int Drive, byte[] Payload);
