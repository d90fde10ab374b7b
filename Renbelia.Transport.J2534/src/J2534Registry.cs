using Microsoft.Win32;

namespace Renbelia.Transport.J2534;

/// <summary>
/// Discovery of installed J2534 PassThru devices.
///
/// Windows keeps the authoritative device list under
/// <c>HKLM\SOFTWARE\PassThruSupport.04.04</c> — one subkey per registered interface, each
/// naming the pass-through DLL to load and the protocols it claims to support. This is a
/// plain registry walk that sees devices installed under either view of a 64-bit hive.
/// </summary>
public static class J2534Registry
{
    /// <summary>
    /// Opened under both views below; in the 32-bit view Windows redirects it to WOW6432Node.
    /// </summary>
    private const string SubKey = @"SOFTWARE\PassThruSupport.04.04";

    /// <summary>
    /// Every registered device, deduplicated by function library path — a device that
    /// installed itself under both registry views would otherwise appear twice. 64-bit
    /// view wins on ties because the host process most likely runs 64-bit.
    /// </summary>
    public static IReadOnlyList<J2534Device> Enumerate()
    {
        var devices = new List<J2534Device>();
        var seenLibraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The 64-bit view is walked first, so HashSet.Add keeps its entry when both views list the
        // same library path.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            foreach (var device in EnumerateView(view))
            {
                // Paths are compared case-insensitively, as Windows file paths are.
                if (seenLibraries.Add(device.FunctionLibrary))
                {
                    devices.Add(device);
                }
            }
        }

        return devices;
    }

    private static IEnumerable<J2534Device> EnumerateView(RegistryView view)
    {
        RegistryKey? root;

        // Only opening the hive is guarded; an access failure there yields no devices for that
        // view instead of throwing.
        try
        {
            // The hive handle can be released at once; the opened subkey stays valid on its own
            // and is disposed later.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            root = hive.OpenSubKey(SubKey);
        }
        catch
        {
            yield break;
        }

        if (root is null)
        {
            yield break;
        }

        using (root)
        {
            // Keys that vanish or lack a library are skipped; the enumeration is lazy, so registry
            // reads happen while the caller iterates.
            foreach (var deviceKeyName in root.GetSubKeyNames())
            {
                var device = ReadDevice(root, deviceKeyName, view);
                if (device is not null)
                {
                    yield return device;
                }
            }
        }
    }

    private static J2534Device? ReadDevice(RegistryKey root, string deviceKeyName, RegistryView view)
    {
        using var key = root.OpenSubKey(deviceKeyName);
        if (key is null)
        {
            return null;
        }

        // FunctionLibrary is the only mandatory value; without it there is nothing to load.
        var library = key.GetValue("FunctionLibrary") as string;
        if (string.IsNullOrWhiteSpace(library))
        {
            return null;
        }

        // The subkey name stands in when the device has no Name value.
        var name = key.GetValue("Name") as string ?? deviceKeyName;
        var vendor = key.GetValue("Vendor") as string;

        var supported = new List<string>();
        foreach (var flag in ProtocolFlags)
        {
            // Only REG_DWORD values box to int; a flag stored as a string or absent counts as
            // unsupported.
            if (key.GetValue(flag) is int enabled && enabled != 0)
            {
                supported.Add(flag);
            }
        }

        // A missing file leaves DllMachine null, while an unreadable one reports Unknown.
        return new J2534Device
        {
            Name = name,
            Vendor = vendor,
            FunctionLibrary = library,
            SupportedProtocols = supported,
            RegistryView = view == RegistryView.Registry64 ? "64-bit" : "32-bit (WOW6432Node)",
            DllMachine = File.Exists(library) ? PeInspector.ReadMachine(library) : null,
        };
    }

    // Protocol support flags, as named by J2534-1 / common shims.
    private static readonly string[] ProtocolFlags =
    {
        "CAN", "ISO15765", "ISO14230", "ISO9141",
        "J1850PWM", "J1850VPW",
        "SCI_A_ENGINE", "SCI_A_TRANS", "SCI_B_ENGINE", "SCI_B_TRANS",
        "CAN_PS", "ISO15765_PS", "SW_CAN_PS", "SW_ISO15765_PS",
        "J1939", "J1939_PS", "J1708", "J1708_PS", "ANALOG_IN",
    };
}
