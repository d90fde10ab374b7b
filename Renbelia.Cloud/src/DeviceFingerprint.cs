using System.Security.Cryptography;
using System.Text;

namespace Renbelia.Cloud;

/// <summary>
/// A stable identifier of this machine, sent on activation and shown on the Account page: the
/// SHA-256 (hex) of the operating system's machine id and the machine name, so it survives a
/// restart and differs between machines.
/// </summary>
public static class DeviceFingerprint
{
    public static string Current { get; } = Compute();

    private static string Compute()
    {
        string machineId;
        try { machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : ""; }
        catch { machineId = ""; }
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(machineId + "|" + Environment.MachineName));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
