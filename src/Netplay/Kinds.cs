namespace ASE.Netplay;

// Small enums shared by the online-play code. Their byte values travel on the wire and in
// recordings and codes, so both ends of the same build agree on them.

public enum NatKind : byte { Unknown, Open, Easy, Symmetric, PortOpen }

public enum PeerStates { Joining, AwaitingDecision, Connected, Disconnected }

public enum EventKind : byte { Key, Joysticks, MouseMotion, MouseButton, ConnectMouse }

public enum CommandKind : byte { Media, FdcFlush, Snapshot, Nop }

/// <summary>The kinds of message inside a connection's packets (NetPeer's own constants agree).</summary>
public enum NetMessage : byte { Ping = 1, Pong = 2, Ack = 3, StreamData = 4, Datagram = 5, Close = 6 }

public enum WebStatus { Ok, Pending, Taken, Expired, Refused, Invalid, Unreachable }
