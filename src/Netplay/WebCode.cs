using System.Security.Cryptography;
using System.Text;

namespace ASE.Netplay;

/// <summary>An invitation: a human-typeable id that names a signalling record, and a secret.</summary>
public sealed class WebCode
{
    public const int IdLength = 8;
    /// <summary>
    /// With 32 symbols each character carries 5 bits, so the secret holds 60 bits and the id 40.
    /// </summary>
    public const int SecretLength = 12;

    public string Id { get; }
    public string Secret { get; }
    public string Key { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private WebCode(string id, string secret)
    {
        Id = id;
        Secret = secret;
    }

    public static WebCode Create() => new(RandomText(IdLength), RandomText(SecretLength));

    private static string RandomText(int length)
    {
        /* RandomNumberGenerator, not Random: the secret is a password guessed over the
         * network, so it must be unguessable. */
        var s = new StringBuilder(length);
        for (int i = 0; i < length; i++)
            s.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return s.ToString();
    }

    /// <summary>The full code as read aloud: id then secret, 20 characters in four-char groups.</summary>
    public string ToText() =>
        string.Join('-', Enumerable.Range(0, 5).Select(i => (Id + Secret).Substring(i * 4, 4)));

    /// <summary>The invitation as a link; the secret follows the '#'.</summary>
    public string Link(Uri web) => $"{web.GetLeftPart(UriPartial.Authority)}/j/{Id}#{Secret}";

    public static bool TryParse(string text, out WebCode? code, out string? error)
    {
        code = null;
        error = null;
        // A null text counts as empty and fails the plain-code check.
        text = (text ?? "").Trim();

        var link = text.IndexOf("/j/", StringComparison.OrdinalIgnoreCase);
        if (link >= 0)
        {
            var rest = text[(link + 3)..];
            int hash = rest.IndexOf('#');
            // The trim comes after Normalise so that a trailing slash is dropped when the link has
            // no '#'.
            string id = Normalise(hash < 0 ? rest : rest[..hash]).TrimEnd('/');
            string secret = hash < 0 ? "" : Normalise(rest[(hash + 1)..]);
            if (id.Length != IdLength || !id.All(Alphabet.Contains))
            {
                error = "That link is not an ASE invitation: check that it was copied whole.";
                return false;
            }
            if (secret.Length != SecretLength || !secret.All(Alphabet.Contains))
            {
                error = "The link is incomplete: copy it whole, including the part after the #.";
                return false;
            }
            code = new WebCode(id, secret);
            return true;
        }

        var all = Normalise(text);
        if (all.Length != IdLength + SecretLength || !all.All(Alphabet.Contains))
            return false;
        code = new WebCode(all[..IdLength], all[IdLength..]);
        return true;
    }

    /* Separators and whitespace are dropped, and the characters a person misreads are
     * mapped back: I and L become 1, O becomes 0. Anything else that is not in the
     * alphabet passes through to fail the match rather than be guessed. */
    private static string Normalise(string s) =>
        new(s.Where(c => c != '-' && !char.IsWhiteSpace(c))
            .Select(c => char.ToUpperInvariant(c) switch { 'I' or 'L' => '1', 'O' => '0', var u => u })
            .ToArray());

    /* ---- the signalling record ---- */

    /* AES-GCM under a key from HKDF over the secret. The server holds the record and never
     * the secret, so the host writes and the guest reads with the same key. */
    private byte[] KeyFor(string purpose) => HKDF.DeriveKey(HashAlgorithmName.SHA256,
        Encoding.ASCII.GetBytes(Secret), 32,
        salt: Encoding.ASCII.GetBytes("ASE web invitation " + Id), info: Encoding.ASCII.GetBytes(purpose));

    private const int NonceSize = 12, TagSize = 16;

    public string Seal(string purpose, string text)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        // The layout is nonce (12), then ciphertext, then tag (16). "hello" seals to 33 bytes,
        // which is 44 Base64 characters.
        var blob = new byte[NonceSize + plain.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        // Every seal for a purpose uses the same key, so each one needs a fresh random nonce.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(KeyFor(purpose), TagSize);
        // The id and purpose are bound as associated data, so a blob sealed for one code or
        // purpose fails to open under another.
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length),
            Associated(purpose));
        return Convert.ToBase64String(blob);
    }

    /// <returns>The plaintext, or null when the blob does not open under this code.</returns>
    public string? Open(string purpose, string blob)
    {
        try
        {
            var all = Convert.FromBase64String(blob ?? "");
            // Even an empty plaintext seals to 28 bytes, so anything shorter cannot be a sealed
            // blob.
            if (all.Length < NonceSize + TagSize)
                return null;
            var plain = new byte[all.Length - NonceSize - TagSize];
            using var aes = new AesGcm(KeyFor(purpose), TagSize);
            aes.Decrypt(all.AsSpan(0, NonceSize), all.AsSpan(NonceSize, plain.Length),
                all.AsSpan(all.Length - TagSize), plain, Associated(purpose));
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // Bad Base64 and a failed tag check both give null. Other exceptions propagate.
            return null;
        }
    }

    private byte[] Associated(string purpose) =>
        Encoding.ASCII.GetBytes(Id + ":" + purpose);
}

/// <summary>How a request to the signalling store came back.</summary>
public sealed record WebReply(WebStatus Status, string? Text = null, string? Message = null,
    string? HostVersion = null, TimeSpan RetryAfter = default)
{
    public bool Ok => Status == WebStatus.Ok;
}
