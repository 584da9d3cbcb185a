/*
 * Event records for netplay: an abstract base from which sealed records for found hosts, joins,
 * connected peers and received data derive, so one handler can switch on the type.
 */
using System.Net;

namespace ASE.Netplay;

public abstract record NetEvent;

public sealed record HostFound(IPEndPoint Address, string Name, string AseVersion, string Game, int Players, int MaxPlayers, bool Accepting, bool Compatible) : NetEvent;

public sealed record JoinPending(uint Peer, IPEndPoint Address) : NetEvent;

/// <summary>
/// WithCode defaults to false, so callers that don't pass it get false.
/// </summary>
public sealed record JoinRequest(uint Peer, string Name, string AseVersion, IPEndPoint Address, bool WithCode = false) : NetEvent;

public sealed record PeerConnected(uint Peer, string Name, string AseVersion, string Game, IPEndPoint Address) : NetEvent;

public sealed record MessageReceived(uint Peer, byte[] Data) : NetEvent;

public sealed record DatagramReceived(uint Peer, byte Channel, byte[] Data) : NetEvent;
