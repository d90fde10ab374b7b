using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace Renbelia.Tests.Rp1210;

/// <summary>
/// The RP1210 registry reads the Windows folder, which is "" on Linux: the process's working
/// directory. Every test that changes it is in this collection, which runs alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class WorkingDirectoryCollection : ICollectionFixture<StandInFolder>
{
    public const string Name = "RP1210 working directory";
}

/// <summary>
/// A temporary Windows folder holding stubs/rp1210's two INI files and the stand-in driver, built
/// there by the stub's Makefile (gcc).
/// </summary>
public sealed class StandInFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("rp1210-").FullName;

    public StandInFolder()
    {
        var stub = StubDirectory();
        foreach (var ini in new[] { "RP121032.INI", "RENSTUB.INI" })
            File.Copy(System.IO.Path.Combine(stub, ini), System.IO.Path.Combine(Path, ini));
        var make = Process.Start(new ProcessStartInfo("make", ["-s", "-C", stub, "OUT=" + System.IO.Path.Combine(Path, "System32")])
        {
            RedirectStandardError = true,
        })!;
        var errors = make.StandardError.ReadToEnd();
        make.WaitForExit();
        if (make.ExitCode != 0) throw new InvalidOperationException("building the stand-in driver failed: " + errors);
    }

    private static string StubDirectory([CallerFilePath] string source = "")
        => System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(source)!, "..", "..", "..", "stubs", "rp1210"));

    /// <summary>Runs <paramref name="body"/> with <paramref name="folder"/> as the working directory.</summary>
    public static void In(string folder, Action body)
    {
        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(folder);
        try { body(); }
        finally { Directory.SetCurrentDirectory(previous); }
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
