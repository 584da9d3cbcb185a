using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;

namespace ASE.Netplay;

/// <summary>
/// How the coordinator proves a hello's source address is real before it
/// spends a key-share on it - the SYN-cookie idea. A hello from an
/// address that answers with the right cookie has, in effect, proven it
/// can receive datagrams there.
///
/// The server keeps no per-peer state for this - the cookie is an HMAC
/// over (address, port, current window), recomputed on the way back in.
/// The current and previous window are both accepted, so a datagram
/// sent 29s ago still verifies after the window has rolled.
/// </summary>
internal sealed class CookieJar
{
	private const long WindowMs = 30_000;
	private const int CookieSize = NetWire.CookieSize;
	private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

	public byte[] Make(IPEndPoint from, long nowMs) => Compute(from, nowMs / WindowMs);

	public bool Check(IPEndPoint from, ReadOnlySpan<byte> cookie, long nowMs)
	{
		if (cookie.Length != CookieSize) return false;
		var window = nowMs / WindowMs;
		// A cookie made at 59s (window 1) still checks at 89.9s (window 2) but not at 90s, so a
		// cookie lives between 30 and 60 seconds.
		return CryptographicOperations.FixedTimeEquals(cookie, Compute(from, window))
			|| CryptographicOperations.FixedTimeEquals(cookie, Compute(from, window - 1));
	}

	private byte[] Compute(IPEndPoint from, long window)
	{
		// Layout is address bytes, then the port as 2 big-endian bytes, then the window as 8
		// big-endian bytes: 14 bytes for IPv4, 26 for IPv6.
		var origin = new byte[from.Address.GetAddressBytes().Length + 2 + 8];
		var bytes = from.Address.GetAddressBytes();
		bytes.CopyTo(origin, 0);
		BinaryPrimitives.WriteUInt16BigEndian(origin.AsSpan(bytes.Length), (ushort)from.Port);
		BinaryPrimitives.WriteInt64BigEndian(origin.AsSpan(bytes.Length + 2), window);
		// Truncated to CookieSize, so only that prefix of the HMAC is ever compared.
		return HMACSHA256.HashData(_secret, origin)[..CookieSize];
	}
}
