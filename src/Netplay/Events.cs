using System.Collections.Generic;
using System.Net;

namespace ASE.Netplay;

/// <summary>A peer dropped off the session, with the reason.</summary>
public sealed record PeerLeft(uint Peer, string Name, string Reason, bool WasConnected) : NetEvent;

/// <summary>The connect attempt could not establish a session.</summary>
public sealed record ConnectFailed(string Reason, bool NoAnswer = false) : NetEvent;

/// <summary>STUN binding answers.</summary>
public sealed record StunResult(IReadOnlyList<(IPEndPoint Server, IPEndPoint Mapped)> Answers) : NetEvent;

/// <summary>One line of the session log.</summary>
public sealed record NetLog(string Text, bool Error = false, bool Notable = false) : NetEvent;

/// <summary>One remote peer: its transport state, its round-trip time,
/// how much was resent and how much crossed the wire.</summary>
public sealed record PeerInfo(uint Id, string Name, string AseVersion, IPEndPoint Address,
    PeerStates State, double RttMs, long Retransmissions, long BytesIn, long BytesOut,
    bool WithCode = false);
