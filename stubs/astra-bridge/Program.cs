// Stand-in for the Astra program: the separate product that shares its vehicle adapter with
// Renbelia through an Astra bridge on 127.0.0.1:47800. Here the "adapter" is the project's own
// ReplayLink over a SyntheticJ1939Bus trace, served by the project's own AstraHost, so the desktop's
// AstraDiscovery finds "Astra bridge — <this machine>" and can connect to it. Loopback only; Ctrl+C stops it.
using Renbelia.Astra;
using Renbelia.Recorder;
using Renbelia.Simulator;

var bus = new SyntheticJ1939Bus();
var trace = Path.Combine(Path.GetTempPath(), $"astra-bridge-{Environment.ProcessId}{BusTraceFormat.FileExtension}");
SyntheticTrace.Write(trace, bus, TimeSpan.FromMinutes(5));

using var host = new AstraHost(() => new ReplayLink(trace, realTime: true), AstraProtocol.DefaultPort,
    adapterSummary: bus.Description);
host.Log += Console.WriteLine;
host.Start();

Console.WriteLine($"Astra bridge stand-in: {bus.Description}. Ctrl+C stops it.");
var stop = new ManualResetEventSlim();
using var sigint = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();

host.Stop();
File.Delete(trace);
