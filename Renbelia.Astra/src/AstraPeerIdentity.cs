using System.Security.Cryptography;
using System.Text;

namespace Renbelia.Astra;

/// <summary>
/// The two addresses a peer shows: a stable machine identity and an expiring session code.
/// The machine identity is derived from the unit identity token, so it survives restart and needs no
/// second secret to store.
///
/// The machine identity is stable and never rotates. The session code is random and expires: a leaked
/// one must not be a permanent credential.
/// </summary>
public sealed class AstraPeerIdentity
{
    // 32 symbols, read aloud on a phone call: ambiguous glyphs (0/O, 1/I/L) omitted.
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    const int CodeChars = 8;

    private readonly AstraIdentity _identity;

    /// <summary>Create.</summary>
    public AstraPeerIdentity(AstraIdentity identity) => _identity = identity;

    /// <summary>Stable machine identity, e.g. HD-8F3K-2Y7C - 40 bits derived from the unit identity token.</summary>
    public string MachineId => FormatId(Derive(_identity.Token, "machine-id", 5));

    /// <summary>The current session code, or null when none is issued.</summary>
    public string? SessionCode { get; private set; }

    /// <summary>When the session code was last issued.</summary>
    public DateTimeOffset? SessionCodeIssuedAt { get; private set; }

    /// <summary>Issue a fresh session code, replacing any unused one. Always 8 symbols - never short-changed to save typing.</summary>
    public string IssueSessionCode()
    {
        SessionCode = RandomCode();
        // Issuing a new code replaces the previous one, so an older code stops matching at once.
        SessionCodeIssuedAt = DateTimeOffset.UtcNow;
        return SessionCode;
    }

    /// <summary>Invalidate the session code after a successful login - one login per code.</summary>
    public void ClearSessionCode()
    {
        SessionCode = null;
        SessionCodeIssuedAt = null;
    }

    /// <summary>Check a presented session code, case- and confusable-insensitively. Constant-time over the decoded symbols.</summary>
    public bool MatchesSessionCode(string presented)
    {
        if (SessionCode is null || string.IsNullOrWhiteSpace(presented))
            return false;
        var decoded = Normalise(presented);
        // Only the length check returns early. The byte compare that follows does not stop at the
        // first mismatch.
        if (decoded.Length != SessionCode.Length)
            return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(decoded), Encoding.ASCII.GetBytes(SessionCode));
    }

    /// <summary>
    /// Normalise a typed code: uppercase, confusable glyphs folded (I/L to 1, O to 0), anything outside the
    /// alphabet stripped. Lets someone read a code aloud and type it without case or font pedantry.
    /// </summary>
    public static string Normalise(string input)
    {
        var sb = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            var c = char.ToUpperInvariant(ch);
            // Folding happens before the alphabet check, so "o" and "l" survive as 0 and 1 instead
            // of being stripped.
            var folded = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            if (Alphabet.Contains(folded))
                sb.Append(folded);
        }
        return sb.ToString();
    }

    // The grouped display forms ("HD-8F3K-2Y7C") split at group boundaries, never mid-group.
    static string FormatId(string raw) => $"HD-{raw[..4]}-{raw[4..]}";

    /// <summary>Strip the "HD-" prefix and group dash so a read-out id can be used as a join address again.</summary>
    public static string ParseId(string displayed)
    {
        var id = Normalise(displayed);
        // This runs after Normalise, so "hd-8f3k-2y7c" and "HD 8F3K 2Y7C" both lose the prefix. A
        // raw id whose own first symbols are "HD" would lose them too.
        if (id.StartsWith("HD", StringComparison.Ordinal))
            id = id[2..];
        return id;
    }

    static string RandomCode()
    {
        var sb = new StringBuilder(CodeChars);
        for (var i = 0; i < CodeChars; i++)
            sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return sb.ToString();
    }

    // Encode the first bytes of a token-derived hash in the alphabet (5 bits per symbol).
    static string Derive(string token, string label, int bytes)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{label}:{token}"));
        var sb = new StringBuilder();
        ulong buffer = 0;
        for (var i = 0; i < bytes; i++)
            buffer = (buffer << 8) | hash[i];
        // 5 bytes give 40 bits, so 40 / 5 = 8 symbols. Symbols are taken from the low end and
        // inserted at the front, so the first byte's top bits lead. Any bytes value above 8 would
        // overflow the 64-bit buffer.
        for (var i = bytes * 8 / 5 - 1; i >= 0; i--)
        {
            sb.Insert(0, Alphabet[(int)(buffer & 31)]);
            buffer >>= 5;
        }
        return sb.ToString();
    }
}
