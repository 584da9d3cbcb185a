using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace ASE.Netplay;

/// <summary>
/// Record protection for datagrams: HKDF-SHA256 derives per-direction
/// keys and IVs from the ECDH result, both nonces and an optional code
/// secret; every datagram carries its packet number in the clear and is
/// sealed with AES-256-GCM under a nonce of iv XOR number, authenticating
/// the plaintext header as AAD. A replayed or too-old datagram is dropped
/// by number.
/// </summary>
internal sealed class PacketProtection : IDisposable
{
	private const int KeySize = 32;
	private const int IvSize = 12;
	private const int HeaderSize = NetWire.ProtectedHeader;
	private const int TagSize = NetWire.TagSize;
	private const int PacketNumberOffset = 5;

	private readonly AesGcm _sendAead;
	private readonly AesGcm _recvAead;
	private readonly byte[] _sendIv;
	private readonly byte[] _recvIv;

	public ulong NextPacketNumber => _nextPacket;
	private ulong _nextPacket = 1; // 0 is never sent

	private PacketProtection(byte[] sendKey, byte[] sendIv, byte[] recvKey, byte[] recvIv)
	{
		_sendAead = new(sendKey, TagSize);
		_recvAead = new(recvKey, TagSize);
		_sendIv = sendIv;
		_recvIv = recvIv;
	}

	/// <summary>Derives both directions' keys; each side sends with its own half.</summary>
	public static PacketProtection Create(byte[] secret,
		ReadOnlySpan<byte> guestNonce, ReadOnlySpan<byte> hostNonce,
		ReadOnlySpan<byte> guestPublic, ReadOnlySpan<byte> hostPublic,
		bool isHost, ReadOnlySpan<byte> codeSecret = default)
	{
		// The salt is guestNonce, then hostNonce, then codeSecret. A code secret changes every
		// derived key, so both ends must supply the same one or nothing will verify.
		var salt = new byte[guestNonce.Length + hostNonce.Length + codeSecret.Length];
		var at = 0;
		guestNonce.CopyTo(salt.AsSpan(at, guestNonce.Length)); at += guestNonce.Length;
		hostNonce.CopyTo(salt.AsSpan(at, hostNonce.Length)); at += hostNonce.Length;
		codeSecret.CopyTo(salt.AsSpan(at, codeSecret.Length));

		// Public keys in a fixed order, so both ends agree on the
		// bytes without negotiating which one is "first".
		var info = new byte[Label.Length + guestPublic.Length + hostPublic.Length];
		Label.CopyTo(info, 0);
		var p = Label.Length;
		guestPublic.CopyTo(info.AsSpan(p)); p += guestPublic.Length;
		hostPublic.CopyTo(info.AsSpan(p));

		// This gives 88 bytes: guest key 0..32, guest IV 32..44, host key 44..76, host IV 76..88.
		var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 2 * (KeySize + IvSize), salt, info);
		var guestKey = keys[..KeySize]; var guestIv = keys[KeySize..(KeySize + IvSize)];
		var hostKey = keys[(KeySize + IvSize)..(2 * KeySize + IvSize)]; var hostIv = keys[(2 * KeySize + IvSize)..];
		// Range slicing an array copies it, so wiping the combined buffer leaves the four slices
		// intact.
		CryptographicOperations.ZeroMemory(keys);

		// The host sends under the host key and opens with the guest key, and the guest does the
		// reverse, so each direction has its own key and IV.
		return isHost
			? new PacketProtection(hostKey, hostIv, guestKey, guestIv)
			: new PacketProtection(guestKey, guestIv, hostKey, hostIv);
	}

	/// <summary>Seals the plaintext for the receiver's connection under the next
	/// packet number; returns the datagram's length.</summary>
	public int Seal(uint connectionId, ReadOnlySpan<byte> plaintext, Span<byte> datagram)
	{
		// Numbering starts at 1 and is never reused under this key, which keeps the nonces unique.
		// TryOpen rejects 0.
		var number = _nextPacket++;
		datagram[0] = NetWire.Protected;
		BinaryPrimitives.WriteUInt32BigEndian(datagram[1..], connectionId);
		// The header is a type byte, then the connection id at 1..5, then the number at 5..13. The
		// whole header is AAD, so altering any of it fails the tag.
		BinaryPrimitives.WriteUInt64BigEndian(datagram[PacketNumberOffset..], number);

		Span<byte> nonce = stackalloc byte[IvSize];
		MakeNonce(_sendIv, number, nonce);
		_sendAead.Encrypt(nonce, plaintext, datagram.Slice(HeaderSize, plaintext.Length), datagram.Slice(HeaderSize + plaintext.Length, TagSize), datagram[..HeaderSize]);
		return HeaderSize + plaintext.Length + TagSize;
	}

	/// <summary>False if the datagram doesn't verify or is a replay of one
	/// already opened; otherwise the plaintext length is in length.</summary>
	public bool TryOpen(ReadOnlySpan<byte> datagram, Span<byte> plaintext, out int length, out ulong number)
	{
		length = 0;
		number = 0;
		var cipherLength = datagram.Length - HeaderSize - TagSize;
		if (cipherLength < 0 || cipherLength > plaintext.Length) return false;
		number = BinaryPrimitives.ReadUInt64BigEndian(datagram[PacketNumberOffset..]);
		// The replay check runs before decryption, but MarkSeen runs only after it. A forged
		// number therefore never advances the window.
		if (number == 0 || IsReplay(number)) return false;

		Span<byte> nonce = stackalloc byte[IvSize];
		MakeNonce(_recvIv, number, nonce);
		try
		{
			_recvAead.Decrypt(nonce, datagram.Slice(HeaderSize, cipherLength), datagram.Slice(HeaderSize + cipherLength, TagSize), plaintext[..cipherLength], datagram[..HeaderSize]);
		}
		catch (CryptographicException) { return false; }

		MarkSeen(number);
		length = cipherLength;
		return true;
	}

	// 64-packet sliding window.
	private ulong _highest, _seen;

	private bool IsReplay(ulong number)
	{
		if (number > _highest) return false;
		var behind = _highest - number;
		// With a highest of 100, a packet numbered 36 or lower is rejected outright, while 37 to
		// 100 are rejected only if their bit is already set.
		return behind >= 64 || (_seen & (1UL << (int)behind)) != 0;
	}

	private void MarkSeen(ulong number)
	{
		if (number > _highest)
		{
			var shift = number - _highest;
			// C# masks ulong shift counts to 6 bits, so shifting by 64 would leave the bits
			// unchanged; the explicit 0 is needed.
			_seen = shift >= 64 ? 0 : _seen << (int)shift;
			_highest = number;
			_seen |= 1;
		}
		else _seen |= 1UL << (int)(_highest - number);
	}

	private static void MakeNonce(byte[] iv, ulong number, Span<byte> nonce)
	{
		iv.CopyTo(nonce);
		// The number is XORed into the last 8 bytes of the 12-byte IV; the first 4 bytes stay as
		// derived.
		var tail = BinaryPrimitives.ReadUInt64BigEndian(nonce[4..]) ^ number;
		BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], tail);
	}

	public void Dispose()
	{
		_sendAead.Dispose();
		_recvAead.Dispose();
	}

	private static readonly byte[] Label = Encoding.ASCII.GetBytes("ASE netplay 1");
}
