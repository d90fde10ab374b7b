using System.Runtime.CompilerServices;

namespace Renbelia.Tests.Desktop;

/// <summary>
/// Every MainViewModel writes under the home folder: agent.json and the job and report queues under
/// LocalApplicationData (~/.local/share here), logs, reports and traces under ~/Renbelia. The test run
/// points HOME at a temp folder of its own, deleted when the run ends, so no test leaves files in the real one.
/// </summary>
internal static class TestHome
{
    [ModuleInitializer]
    internal static void UseTempHome()
    {
        var home = Directory.CreateTempSubdirectory("renbelia-home-").FullName;
        // GetFolderPath gives "" for a folder that does not exist, so LocalApplicationData is made first.
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(home, recursive: true); }
            catch (IOException) { }
        };
    }
}
