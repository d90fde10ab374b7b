/*
 * Builds the list of vehicle connections a user can pick, in a fixed order. RP1210 adapters come
 * first, then J2534 devices that support CAN, then a local bridge if one answers, then the demo
 * entry, and last up to 20 saved J1939 traces. Each `VehicleSource` carries its `Kind` together
 * with the object needed to open it (adapter and device, J2534 device, bridge info or trace path).
 * Every call probes the hardware and the disk again; nothing is cached.
 */
using Renbelia.Astra;
using Renbelia.Core;
using Renbelia.Transport.J2534;
using Renbelia.Transport.Rp1210;

namespace Renbelia.Desktop.Services;

/// <summary>
/// Enumerates the ways a vehicle link can be opened: every RP1210 adapter, every J2534 pass-thru device, a local
/// Astra bridge, the in-process demo, or a saved trace.
/// </summary>
public static class VehicleSourceCatalog
{
    public static IReadOnlyList<VehicleSource> Discover()
    {
        var sources = new List<VehicleSource>();

        foreach (var adapter in Rp1210Registry.Enumerate())
        {
            // Only an adapter's first device is used. With no device the detail falls back to the
            // RP1210 version alone.
            var device = adapter.Devices.FirstOrDefault();
            // A 64-bit process cannot load a 32-bit DLL, so an adapter without a 64-bit DLL is
            // marked `Broker` and named "(32-bit via broker)". In a 32-bit process it stays a
            // plain `Adapter`.
            var broker32 = !adapter.Has64BitDll && Environment.Is64BitProcess;
            // The protocol is J1939 when the adapter supports it, otherwise OBD-II.
            sources.Add(new VehicleSource
            {
                Name = broker32 ? $"{adapter.VendorName} (32-bit via broker)" : adapter.VendorName,
                Detail = device is null ? $"RP1210{adapter.RpVersion}" : $"{device.Description} - RP1210{adapter.RpVersion}, {adapter.TimeStampWeight} us/tick",
                Kind = broker32 ? VehicleSourceKind.Broker : VehicleSourceKind.Adapter,
                Adapter = adapter,
                Device = device,
                Protocol = adapter.Supports(VehicleProtocol.J1939) ? VehicleProtocol.J1939 : VehicleProtocol.Obd2,
            });
        }

        foreach (var device in J2534Registry.Enumerate())
        {
            // Devices without CAN support are not listed at all.
            if (!device.SupportsCan) continue;
            // Devices that cannot load in this process are still listed; their detail names the
            // DLL architecture the host would need.
            var inProcess = device.IsLoadableInProcess;
            sources.Add(new VehicleSource
            {
                Name = $"{device.Name} (J2534)",
                Detail = inProcess ? $"J2534 pass-thru - {string.Join('/', device.SupportedProtocols)}" : $"J2534 - {device.DllMachine} DLL, needs a {device.DllMachine} host",
                Kind = VehicleSourceKind.J2534,
                J2534 = device,
                Protocol = VehicleProtocol.J1939,
            });
        }

        // Looks only on the default port and gives null when no bridge answers, so at most one
        // bridge entry is added.
        var astra = AstraDiscovery.FindLocal(AstraProtocol.DefaultPort);
        if (astra is not null)
            sources.Add(new VehicleSource
            {
                Name = $"Astra bridge — {astra.HostName}",
                Detail = string.IsNullOrWhiteSpace(astra.AdapterSummary) ? $"Adapter shared by Astra on this machine (v{astra.Version})" : $"{astra.AdapterSummary} — shared by Astra on this machine",
                Kind = VehicleSourceKind.Astra,
                Astra = astra,
                Protocol = VehicleProtocol.J1939,
            });

        // The demo entry is always added, so the returned list is never empty.
        sources.Add(new VehicleSource
        {
            Name = "Demo vehicle (simulated)",
            Detail = "Synthetic J1939 truck with known faults - no adapter required",
            Kind = VehicleSourceKind.Demo,
            Protocol = VehicleProtocol.J1939,
        });

        foreach (var trace in DiscoverTraces()) sources.Add(trace);
        return sources;
    }

    /// <summary>Recorded sessions under <c>~\Renbelia\traces</c>, newest first. Reading only the header keeps this cheap.</summary>
    private static IEnumerable<VehicleSource> DiscoverTraces()
    {
        // Traces are looked for in a fixed folder under the user profile.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Renbelia", "traces");
        // A missing folder yields no traces instead of an error.
        if (!Directory.Exists(dir)) yield break;

        IEnumerable<string> files;
        try { files = Directory.EnumerateFiles(dir, "*.abt").OrderByDescending(File.GetLastWriteTimeUtc); }
        catch (IOException) { yield break; }

        // Only the 20 most recently written files are examined, which bounds the cost of opening
        // headers.
        foreach (var file in files.Take(20))
        {
            VehicleProtocol protocol;
            try
            {
                // `using` closes each file right after its header is read.
                using var reader = new Renbelia.Recorder.BusTraceReader(file);
                protocol = reader.Header.Protocol;
            }
            catch (Exception)
            {
                continue; // not a trace, or truncated mid-header — ignore rather than list a broken entry
            }
            // Traces recorded with any protocol other than J1939 are skipped.
            if (protocol != VehicleProtocol.J1939) continue;

            yield return new VehicleSource
            {
                Name = $"Trace: {Path.GetFileNameWithoutExtension(file)}",
                Detail = $"Saved {protocol} capture - {File.GetLastWriteTime(file):g}",
                Kind = VehicleSourceKind.Trace,
                TracePath = file,
                Protocol = protocol,
            };
        }
    }
}
