/*
 * Discovers RP1210 drivers by reading the API list from the master INI in the Windows directory,
 * then reading each API's vendor INI. Describe turns one vendor INI into an AdapterDescriptor
 * holding device and protocol lists, and locates the driver DLL in System32 or SysWOW64. Enumerate
 * calls Describe for each listed API. An API that throws or has no vendor INI becomes a text
 * warning and does not stop the rest. A missing master INI yields an empty list rather than an
 * error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renbelia.Core;

namespace Renbelia.Transport.Rp1210;

/// <summary>
/// Reads the RP1210 master INI (RP121032.INI, under the Windows directory) and
/// the vendor INI of each implementation it lists.
/// </summary>
public static class Rp1210Registry
{
    private const string MasterIniName = "RP121032.INI";
    private const string SupportSection = "RP1210Support";
    private const string ApiListKey = "APIImplementations";

    public static string WindowsDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    private static string MasterIniPath => Path.Combine(WindowsDirectory, MasterIniName);

    /// <summary>API names from APIImplementations - order is the master file's.</summary>
    public static IReadOnlyList<string> ListApiNames()
    {
        // No master INI means no implementations, returned as an empty array rather than an
        // exception.
        return File.Exists(MasterIniPath)
            ? IniFile.Load(MasterIniPath).GetList(SupportSection, ApiListKey)
            : Array.Empty<string>();
    }

    /// <summary>
    /// Every implementation whose vendor INI can be read, with human-readable
    /// reasons for the ones that could not.
    /// </summary>
    public static IReadOnlyList<AdapterDescriptor> Enumerate(out IReadOnlyList<string> warnings)
    {
        var adapters = new List<AdapterDescriptor>();
        var notes = new List<string>();

        // Each API is handled independently, so one bad vendor INI does not hide the others.
        foreach (var api in ListApiNames())
        {
            try
            {
                var descriptor = Describe(api);
                if (descriptor is not null) adapters.Add(descriptor);
                else notes.Add($"{api}: no vendor INI found next to {MasterIniName}");
            }
            catch (Exception ex)
            {
                // Produces warnings such as "NAME: FileNotFoundException - message".
                notes.Add($"{api}: {ex.GetType().Name} - {ex.Message}");
            }
        }

        // Warnings are always assigned, even when empty.
        warnings = notes;
        return adapters;
    }

    /// <summary>
    /// Convenience overload that discards the warnings.
    /// </summary>
    public static IReadOnlyList<AdapterDescriptor> Enumerate() => Enumerate(out _);

    /// <summary>
    /// One implementation's full picture; null when no vendor INI exists for it.
    /// The vendor INI is matched to the API name by file name, ignoring case.
    /// </summary>
    public static AdapterDescriptor? Describe(string apiName)
    {
        // Null, not an exception, when no vendor INI matches; Enumerate reports that case as a
        // warning.
        var vendorIni = FindVendorIni(apiName);
        if (vendorIni is null) return null;
        var ini = IniFile.Load(vendorIni);

        var devices = new List<DeviceDescriptor>();
        // Ids come from the Devices list. For example, "1,2" reads sections DeviceInformation1 and
        // DeviceInformation2, and ids without a section are skipped silently.
        foreach (var id in ini.GetIntList("VendorInformation", "Devices"))
        {
            var section = $"DeviceInformation{id}";
            if (!ini.HasSection(section)) continue;
            // The DeviceID key falls back to the list id, and both channel counts default to 1.
            devices.Add(new DeviceDescriptor
            {
                DeviceId = ini.GetInt(section, "DeviceID", id),
                Description = ini.Get(section, "DeviceDescription", $"Device {id}"),
                Name = ini.Get(section, "DeviceName"),
                CanChannels = ini.GetInt(section, "MultiCANChannels", 1),
                J1939Channels = ini.GetInt(section, "MultiJ1939Channels", 1),
                CanFdChannels = ini.GetIntList(section, "CANFDChannels"),
            });
        }

        var protocols = new List<ProtocolDescriptor>();
        // Shared across the loop; Known takes it only when parsing succeeds and is null otherwise.
        VehicleProtocol parsed = default;
        foreach (var id in ini.GetIntList("VendorInformation", "Protocols"))
        {
            var section = $"ProtocolInformation{id}";
            if (!ini.HasSection(section)) continue;
            var proto = ini.Get(section, "ProtocolString", "");
            // Protocols without a ProtocolString are dropped.
            if (proto.Length == 0) continue;
            protocols.Add(new ProtocolDescriptor
            {
                Rp1210String = proto,
                Description = ini.Get(section, "ProtocolDescription", proto),
                Known = VehicleProtocolExtensions.TryParseRp1210String(proto, out parsed) ? parsed : null,
                Speeds = ini.GetList(section, "ProtocolSpeed"),
                DataPhaseSpeeds = ini.GetList(section, "ProtocolDataSpeed"),
                DeviceIds = ini.GetIntList(section, "Devices"),
            });
        }

        // System32 is preferred over SysWOW64; DllPath is null when neither file exists.
        var sys32 = Path.Combine(WindowsDirectory, "System32", apiName + ".dll");
        var syswow = Path.Combine(WindowsDirectory, "SysWOW64", apiName + ".dll");

        // RpVersion defaults to "A" and TimeStampWeight to 1000. Has64BitDll is true only when the
        // System32 copy exists on a 64-bit OS.
        return new AdapterDescriptor
        {
            ApiName = apiName,
            VendorName = ini.Get("VendorInformation", "Name", apiName),
            VendorUrl = ini.Get("VendorInformation", "VendorURL"),
            RpVersion = ini.Get("VendorInformation", "RP1210", "A"),
            DriverVersion = ini.Get("VendorInformation", "Version"),
            TimeStampWeight = ini.GetInt("VendorInformation", "TimeStampWeight", 1000),
            AutoDetectCapable = ini.GetBool("VendorInformation", "AutoDetectCapable", false),
            DllPath = File.Exists(sys32) ? sys32 : File.Exists(syswow) ? syswow : null,
            Has64BitDll = File.Exists(sys32) && Environment.Is64BitOperatingSystem,
            Devices = devices,
            Protocols = protocols,
        };
    }

    private static string? FindVendorIni(string apiName)
    {
        // The exact file name is tried first so the directory scan is usually skipped.
        var exact = Path.Combine(WindowsDirectory, apiName + ".INI");
        if (File.Exists(exact)) return exact;
        try
        {
            // Scans only the top level of the Windows directory and takes the first
            // case-insensitive match; access denied yields null.
            return Directory.EnumerateFiles(WindowsDirectory, "*.ini", SearchOption.TopDirectoryOnly)
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), apiName, StringComparison.OrdinalIgnoreCase));
        }
        catch (UnauthorizedAccessException) { return null; }
    }
}
