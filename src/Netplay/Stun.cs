using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;

namespace ASE.Netplay;

/// <summary>Just enough STUN to learn an external UDP mapping.</summary>
public static class Stun
{
	public const int DefaultPort = 3478;

	/// <summary>Public binding servers, tried in order.</summary>
	public static readonly (string host, int port)[] Servers =
	[
		("stun.cloudflare.com", DefaultPort),
		("stun.l.google.com", 19302),
	];

	/// <summary>32-bit magic cookie (RFC 5389).</summary>
	private const uint MagicCookie = 0x2112_A442;
	private static readonly byte[] CookieBytes = [0x21, 0x12, 0xA4, 0x42];
	private const ushort BindingRequestType = 0x0001;
	private const ushort BindingSuccessType = 0x0101;
	private const ushort AttrMappedAddress = 0x0001;
	private const ushort AttrXorMappedAddress = 0x0020;
	public const int TransactionIdSize = 12;

	public static byte[] BindingRequest(byte[] transactionId)
	{
		var p = new byte[20];
		p[0] = (byte)(BindingRequestType >> 8);
		p[1] = (byte)BindingRequestType;
		// length 0
		CookieBytes.CopyTo(p, 4);
		transactionId.CopyTo(p, 8);
		return p;
	}

	public static bool IsStun(ReadOnlySpan<byte> data)
		=> data.Length >= 20 && (data[0] & 0xC0) == 0 && data.Slice(4, 4).SequenceEqual(CookieBytes);

	/// <summary>Client side: the mapped address a binding success response reports.</summary>
	public static bool TryParseResponse(ReadOnlySpan<byte> data,
		out byte[]? transactionId, [NotNullWhen(true)] out IPEndPoint? mapped)
	{
		transactionId = null;
		mapped = null;
		if (!IsStun(data)) return false;
		var type = (data[0] << 8) | data[1];
		var length = (data[2] << 8) | data[3];
		// The declared body must fit in the datagram and be a multiple of 4, as STUN attributes
		// are padded to 4 bytes.
		if (type != BindingSuccessType || 20 + length > data.Length || (length & 3) != 0) return false;
		transactionId = data.Slice(8, TransactionIdSize).ToArray();

		IPEndPoint? fallback = null;
		for (var at = 20; at + 4 <= 20 + length;)
		{
			var attr = (data[at] << 8) | data[at + 1];
			var len = (data[at + 2] << 8) | data[at + 3];
			// An attribute running past the declared body rejects the whole response, not just
			// that attribute.
			if (at + 4 + len > 20 + length) return false;
			var value = data.Slice(at + 4, len);
			// XOR-MAPPED is what RFC 5389 servers send; plain MAPPED is
			// what the retired RFC 3489 ones send. Either is accepted -
			// preferring the XOR one when both are there.
			if (attr == AttrXorMappedAddress && TryReadAddress(value, xor: true, data.Slice(4, 16), out var xored))
			{
				mapped = xored;
				return true;
			}
			if (attr == AttrMappedAddress && TryReadAddress(value, xor: false, data.Slice(4, 16), out var plain))
				fallback = plain;
			// Values are padded to 4 bytes, so a 5-byte value advances by 4 + 8 = 12.
			at += 4 + ((len + 3) & ~3);
		}
		// An RFC 3489 server's plain MAPPED is the external address under
		// modern terms - same thing here, just not XOR-obfuscated.
		mapped = fallback;
		return mapped is not null;
	}

	private static bool TryReadAddress(ReadOnlySpan<byte> v, bool xor,
		ReadOnlySpan<byte> cookieAndId, out IPEndPoint? address)
	{
		address = null;
		if (v.Length < 8) return false;
		var family = v[1];
		var port = (v[2] << 8) | v[3];
		var size = family switch { 1 => 4, 2 => 16, _ => 0 };
		if (size == 0 || v.Length < 4 + size) return false;
		var raw = v.Slice(4, size).ToArray();
		if (xor)
		{
			// The port is XORed with the top 16 bits of the cookie. The address is XORed with the
			// cookie and then the transaction id: IPv4 uses only the cookie's 4 bytes, IPv6 uses
			// all 16.
			port ^= (int)(MagicCookie >> 16);
			for (var i = 0; i < size; i++) raw[i] ^= cookieAndId[i];
		}
		address = new IPEndPoint(new IPAddress(raw), port);
		// Port 0 is never a real NAT mapping.
		return port != 0;
	}

	/// <summary>A binding success response to serve.</summary>
	public static byte[] BindingResponse(byte[] transactionId, IPEndPoint mapped)
	{
		var v6 = mapped.AddressFamily == AddressFamily.InterNetworkV6;
		var size = v6 ? 16 : 4;
		var p = new byte[20 + 4 + 4 + size];
		p[0] = (byte)(BindingSuccessType >> 8);
		p[1] = (byte)(BindingSuccessType & 0xFF);
		p[2] = 0;
		// The body is 8 + 4 or 8 + 16 bytes, at most 24, so the high length byte stays 0.
		p[3] = (byte)(4 + 4 + size);
		// Bytes 4..20 of a request are the cookie and then the transaction id, which is the same
		// header the response must echo.
		BindingRequest(transactionId).AsSpan(4, 16).CopyTo(p.AsSpan(4));

		var at = 20;
		p[at] = (byte)(AttrXorMappedAddress >> 8);
		p[at + 1] = (byte)AttrXorMappedAddress;
		p[at + 2] = 0;
		p[at + 3] = (byte)(4 + size);
		// Byte at+4 is reserved and stays zero. Family 1 is IPv4 and 2 is IPv6, matching
		// TryReadAddress.
		p[at + 5] = v6 ? (byte)2 : (byte)1;
		var port = mapped.Port ^ (int)(MagicCookie >> 16);
		p[at + 6] = (byte)(port >> 8);
		p[at + 7] = (byte)port;
		var bytes = mapped.Address.GetAddressBytes();
		// p[4 + i] walks the cookie and then the transaction id, the same XOR key the parser
		// undoes.
		for (var i = 0; i < size; i++) p[at + 8 + i] = (byte)(bytes[i] ^ p[4 + i]);
		return p;
	}
}
