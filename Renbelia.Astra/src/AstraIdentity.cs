using System.Security.Cryptography;
using System.Text.Json;

namespace Renbelia.Astra;

/// <summary>
/// The thing that makes an Astra host safe to find automatically.
///
/// AstraHost can listen on all interfaces, so something else on that network
/// could open the adapter. The token is presented by the client and checked
/// by the host; the host prints it alongside the port, so connecting still takes one
/// line of configuration, but pointing at a host you do not own no longer works.
///
/// It is persisted so a host reboot does not orphan every client that remembered it.
/// Treat it as a shared secret rather than a password: it authorises access to an
/// adapter and nothing else.
/// </summary>
public sealed class AstraIdentity
{
    /// <summary>
    /// Deserialisation can leave this empty; LoadOrCreate replaces an empty or whitespace token
    /// with a fresh one.
    /// </summary>
    public string Token { get; init; } = "";

    private static string Path =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Astra", "host-identity.json");

    /// <summary>
    /// A missing, unreadable or empty file produces a new token. If saving fails, the token is
    /// still used but lasts only for this process, so the next run issues another one.
    /// </summary>
    public static AstraIdentity LoadOrCreate()
    {
        try
        {
            if (File.Exists(Path) &&
                JsonSerializer.Deserialize<AstraIdentity>(File.ReadAllText(Path)) is { } id &&
                !string.IsNullOrWhiteSpace(id.Token))
                return id;
        }
        catch { /* regenerate below */ }

        var fresh = new AstraIdentity { Token = NewToken() };
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(fresh, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
        return fresh;
    }

    /// <summary>Issue a new token. Existing clients stop being able to connect, by design.</summary>
    public static AstraIdentity Rotate()
    {
        try { if (File.Exists(Path)) File.Delete(Path); } catch { }
        return LoadOrCreate();
    }

    private static string NewToken()
    {
        // 20 random bytes encode to 28 Base64 characters; trimming the single '=' pad leaves 27.
        Span<byte> b = stackalloc byte[20];
        RandomNumberGenerator.Fill(b);
        // Base64 would include '+' and '/', which read badly when the user retypes it.
        return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>What the host shows the user; they paste the whole line on the client machine.</summary>
    public string PairingString(int port) => $"{Environment.MachineName}:{port}#{Token}";

    /// <summary>
    /// Accepts "host", "host:port", "host#token" and "host:port#token". Paste the
    /// whole line the host printed and it splits cleanly, which is the point of
    /// printing it that way. A missing port falls back to the default port and a
    /// missing token to an empty string.
    /// </summary>
    public static bool TryParsePairing(string pairing, out string host, out int port, out string token)
    {
        host = "";
        port = AstraProtocol.DefaultPort;
        token = "";
        if (string.IsNullOrWhiteSpace(pairing)) return false;

        // Split on the first '#' only, so a '#' inside the token stays part of it.
        string[] secret = pairing.Trim().Split('#', 2);
        token = secret.Length > 1 ? secret[1].Trim() : "";

        string[] loc = secret[0].Split(':', 2);
        host = loc[0].Trim();
        // A port that does not parse silently keeps the default port instead of failing the whole
        // pairing.
        if (loc.Length > 1 && int.TryParse(loc[1], out int p)) port = p;

        return host.Length > 0;
    }

    /// <summary>Constant-time comparison; the token is a shared secret.</summary>
    public bool Matches(string? presented)
    {
        // Empty input is refused before comparing. FixedTimeEquals returns false at once for
        // different lengths, so only the token's length can show through timing.
        if (string.IsNullOrEmpty(presented) || string.IsNullOrEmpty(Token)) return false;
        return CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(presented),
            System.Text.Encoding.UTF8.GetBytes(Token));
    }
}
