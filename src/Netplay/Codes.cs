using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace ASE.Netplay;

/// <summary>
/// What a peer's address looks like from outside its own NAT.
/// </summary>
public static class Nat
{
    /// <summary>
    /// Whether this machine could take an incoming connection once the game's port is
    /// opened: certain when its own address is the one the Internet sees, a guess - and
    /// one the user may still confirm in his router's own page - when the router shows a
    /// private one.
    /// </summary>
    public static NatKind Classify(IReadOnlyList<IPAddress> ownAddresses,
                                   IReadOnlyList<IPEndPoint> mapped)
    {
        var v4 = mapped.Where(m => m.AddressFamily == AddressFamily.InterNetwork).ToList();
        if (v4.Count == 0)
        {
            return NatKind.Unknown;
        }
        // Only the first IPv4 mapping is compared with this machine's own addresses.
        if (ownAddresses.Any(a => a.Equals(v4[0].Address)))
        {
            return NatKind.Open;
        }
        // Two servers see the box: only a reply and the second address can tell the
        // two apart - the same address with ANOTHER port is what a symmetric NAT does
        // even without the game running.
        if (v4.Count < 2)
        {
            return NatKind.Unknown;
        }
        // Easy needs every mapping to have the same address and port. A difference in either
        // counts as Symmetric.
        return v4.All(m => m.Port == v4[0].Port && m.Address.Equals(v4[0].Address))
            ? NatKind.Easy : NatKind.Symmetric;
    }
    /// <summary>
    /// Classify never yields PortOpen. The default text covers Unknown and any undefined value.
    /// </summary>
    public static string Describe(NatKind kind) => kind switch
    {
        NatKind.Open => "no NAT: this computer is on the Internet directly",
        NatKind.Easy => "a NAT that keeps one public port for everybody, the easy kind",
        NatKind.Symmetric => "a symmetric NAT, the hard kind: a direct connection may not be possible",
        NatKind.PortOpen => "a router that opened the game's port",
        _ => "unknown (the STUN servers did not answer)",
    };
}

/// <summary>
/// A connection meeting: the invitation code the host sends, with his secret and
/// every address he has; the one the guest answers with, carrying the reflexive one.
/// Text only, since people pass letters by mail or chat.
/// </summary>
public sealed class InviteCode
{
    public const int SecretSize = 16;
    internal const byte Kind = 0x11;
    public byte[] Secret { get; }
    public NatKind Nat { get; }
    public IReadOnlyList<IPEndPoint> Candidates { get; }
    public InviteCode(byte[] secret, NatKind nat, IReadOnlyList<IPEndPoint> candidates)
    {
        if (secret == null || secret.Length != SecretSize)
        {
            throw new ArgumentException("A code's secret is 16 bytes.");
        }
        Secret = secret;
        Nat = nat;
        Candidates = candidates;
    }
    public static InviteCode Create(NatKind nat, IReadOnlyList<IPEndPoint> candidates)
        => new(RandomNumberGenerator.GetBytes(SecretSize), nat, candidates);
    public byte[] Tag => TagOf(Secret);
    public static byte[] TagOf(byte[] secret)
        => SHA256.HashData("ASE code tag"u8.ToArray().Concat(secret).ToArray())[..CodeText.TagSize];
    public string ToText()
    {
        var bytes = new List<byte> { Kind, (byte)Nat };
        bytes.AddRange(Secret);
        CodeText.WriteCandidates(bytes, Candidates);
        return CodeText.Encode(bytes);
    }
    public static InviteCode? Parse(string text, out string? error)
    {
        var bytes = CodeText.Decode(text, out error);
        if (bytes == null)
        {
            return null;
        }
        // Invitation and answer codes differ in their first byte, so a code pasted into the wrong
        // window gets its own message.
        if (bytes[0] == AnswerCode.KindByte)
        {
            error = "That is an answer code: it goes in the host's window, not here.";
            return null;
        }
        // The shortest invitation is 19 bytes: kind, NAT byte, the 16-byte secret and the
        // candidate count. A count of zero is then refused below.
        if (bytes[0] != Kind || bytes.Length < 1 + 1 + SecretSize + 1)
        {
            error = "That is not an ASE invitation code (or it comes from a newer version of ASE).";
            return null;
        }
        NatKind nat = (NatKind)bytes[1];
        byte[] secret = bytes[2..(2 + SecretSize)];
        var candidates = CodeText.ReadCandidates(bytes, 1 + 1 + SecretSize, out bool ok);
        if (!ok || candidates.Count == 0)
        {
            error = "The code is damaged: check that it was copied whole.";
            return null;
        }
        // An unrecognised NAT byte becomes Unknown rather than making the code fail.
        return new InviteCode(secret, Enum.IsDefined(nat) ? nat : NatKind.Unknown, candidates);
    }
}

/// <summary>
/// The guest's reply: the tag of the host's secret and the guest's own candidates.
/// </summary>
public sealed class AnswerCode
{
    internal const byte KindByte = 0x21;
    public byte[] Tag { get; }
    public IReadOnlyList<IPEndPoint> Candidates { get; }
    public AnswerCode(byte[] tag, IReadOnlyList<IPEndPoint> candidates)
    {
        Tag = tag;
        Candidates = candidates;
    }
    public string ToText()
    {
        var bytes = new List<byte> { KindByte };
        bytes.AddRange(Tag);
        CodeText.WriteCandidates(bytes, Candidates);
        return CodeText.Encode(bytes);
    }
    public static AnswerCode? Parse(string text, out string? error)
    {
        var bytes = CodeText.Decode(text, out error);
        if (bytes == null)
        {
            return null;
        }
        if (bytes[0] != KindByte || bytes.Length < 1 + CodeText.TagSize + 1)
        {
            error = bytes[0] == InviteCode.Kind ? "That is your own invitation code: paste here the answer code the other player sends back." : "That is not an ASE answer code.";
            return null;
        }
        byte[] tag = bytes[1..(1 + CodeText.TagSize)];
        var candidates = CodeText.ReadCandidates(bytes, 1 + CodeText.TagSize, out bool ok);
        if (!ok || candidates.Count == 0)
        {
            error = "The code is damaged: check that it was copied whole.";
            return null;
        }
        return new AnswerCode(tag, candidates);
    }
}

public static class CodeText
{
    public const int TagSize = 4;
    /// <summary>2 bytes of SHA-256 check the code; it is written in Crockford base32, grouped in 4: the
    /// part of a code typed by hand is easier to copy when the eye rests every 4.</summary>
    private const int CheckSize = 2;
    private const int MaxCandidates = 8;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    internal static void WriteCandidates(List<byte> bytes, IReadOnlyList<IPEndPoint> candidates)
    {
        var list = candidates.Take(MaxCandidates).ToList();
        bytes.Add((byte)list.Count);
        foreach (var c in list)
        {
            bool v6 = c.AddressFamily == AddressFamily.InterNetworkV6;
            // Any address that is not IPv6 is marked 4. Its GetAddressBytes length is what gets
            // written.
            bytes.Add(v6 ? (byte)6 : (byte)4);
            bytes.AddRange(c.Address.GetAddressBytes());
            // The port is written big-endian, high byte first, as ReadCandidates reads it.
            bytes.Add((byte)(c.Port >> 8));
            bytes.Add((byte)c.Port);
        }
    }
    internal static List<IPEndPoint> ReadCandidates(byte[] b, int at, out bool ok)
    {
        var list = new List<IPEndPoint>();
        ok = false;
        if (at >= b.Length)
        {
            return list;
        }
        int n = b[at++];
        // More than 8 candidates is refused, the same limit WriteCandidates keeps with Take.
        if (n > MaxCandidates)
        {
            return list;
        }
        for (int i = 0; i < n; i++)
        {
            if (at >= b.Length)
            {
                return list;
            }
            int len = b[at++] switch { 4 => 4, 6 => 16, _ => -1 };
            if (len < 0 || at + len + 2 > b.Length)
            {
                return list;
            }
            var address = new IPAddress(b.AsSpan(at, len));
            int port = (b[at + len] << 8) | b[at + len + 1];
            at += len + 2;
            if (port == 0)
            {
                return list;
            }
            list.Add(new IPEndPoint(address, port));
        }
        // The candidates must use up the payload exactly. Any trailing byte makes the code count
        // as damaged.
        ok = at == b.Length;
        return list;
    }
    internal static string Encode(List<byte> payload)
    {
        var body = payload.Concat(SHA256.HashData(payload.ToArray())[..CheckSize]).ToArray();
        var sb = new StringBuilder();
        int acc = 0, bits = 0, written = 0;
        void Put(int value)
        {
            // A dash goes before every fourth symbol after the first, never at either end.
            if (written > 0 && written % 4 == 0)
            {
                sb.Append('-');
            }
            sb.Append(Alphabet[value]);
            written++;
        }
        foreach (byte b in body)
        {
            // At most 4 bits stay unread before a byte adds 8, so 16 bits hold everything. For
            // example, an invitation with one IPv4 candidate is 26 bytes, plus 2 check bytes,
            // which makes 224 bits. That is written as 45 symbols, the last padded with one zero
            // bit.
            acc = ((acc << 8) | b) & 0xFFFF;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                Put((acc >> bits) & 31);
            }
        }
        if (bits > 0)
        {
            Put((acc << (5 - bits)) & 31);
        }
        return sb.ToString();
    }
    internal static byte[]? Decode(string text, out string? error)
    {
        error = null;
        var body = new List<byte>();
        int acc = 0, bits = 0, symbols = 0;
        // A null text reads as empty and gets "Paste the code first."
        foreach (char c in text ?? "")
        {
            // Dashes and whitespace are skipped, so a code broken across lines in a mail still
            // reads.
            if (c == '-' || char.IsWhiteSpace(c))
            {
                continue;
            }
            char u = char.ToUpperInvariant(c) switch { 'I' or 'L' => '1', 'O' => '0', var x => x };
            int v = Alphabet.IndexOf(u);
            if (v < 0)
            {
                error = $"'{c}' cannot be part of a code: check that it was copied whole, and only it.";
                return null;
            }
            // Twelve bits are enough: at most 7 bits stay unread before a symbol adds 5.
            acc = ((acc << 5) | v) & 0xFFF;
            bits += 5;
            symbols++;
            if (bits >= 8)
            {
                bits -= 8;
                body.Add((byte)(acc >> bits));
            }
        }
        if (symbols == 0)
        {
            error = "Paste the code first.";
            return null;
        }
        // What is left over must be the characters' own zero padding, or a byte of
        // the code is missing at the very end.
        if (body.Count < 3 || bits >= 5 || (acc & ((1 << bits) - 1)) != 0)
        {
            error = "The code is incomplete: check that it was copied whole.";
            return null;
        }
        var payload = body.Take(body.Count - CheckSize).ToArray();
        var hash = SHA256.HashData(payload);
        if (hash[0] != body[^2] || hash[1] != body[^1])
        {
            error = "The code has a mistake in it: copy and paste it rather than typing it, if you can.";
            return null;
        }
        return payload;
    }
}
