using System.Security.Cryptography;

namespace ASE.Netplay;

/// <summary>
/// Ephemeral Diffie-Hellman over P-256. The shared secret itself is only
/// ever fed into the key schedule.
/// </summary>
internal sealed class KeyExchange : IDisposable
{
	private readonly ECDiffieHellman _ecdh;

	public byte[] PublicKey { get; }

	public KeyExchange()
	{
		_ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
		var q = _ecdh.ExportParameters(false).Q;
		// Uncompressed point: 0x04, then 32-byte X, then 32-byte Y, so PublicKeySize has to be at
		// least 65.
		PublicKey = new byte[NetWire.PublicKeySize];
		PublicKey[0] = 0x04;
		q.X!.CopyTo(PublicKey, 1);
		q.Y!.CopyTo(PublicKey, 33);
	}

	/// <summary>The peer's public key and our private one meet here.
	/// Returns the raw ECDH result, or null on a bad point.</summary>
	public byte[]? Agree(ReadOnlySpan<byte> theirs)
	{
		if (theirs.Length != NetWire.PublicKeySize || theirs[0] != 0x04) return null;
		try
		{
			// A point the platform refuses to import throws here, and the catch turns that into
			// null rather than an exception for the caller.
			using var peer = ECDiffieHellman.Create(new ECParameters
			{
				Curve = ECCurve.NamedCurves.nistP256,
				Q = new() { X = theirs.Slice(1, 32).ToArray(), Y = theirs.Slice(33, 32).ToArray() },
			});
			return _ecdh.DeriveRawSecretAgreement(peer.PublicKey);
		}
		catch (Exception e) when (e is CryptographicException or PlatformNotSupportedException or ArgumentException)
		{
			return null;
		}
	}

	public void Dispose() => _ecdh.Dispose();
}
