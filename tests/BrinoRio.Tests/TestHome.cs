using System.Runtime.CompilerServices;

namespace BrinoRio.Tests;

/// <summary>
/// Points the per-user folders (LocalApplicationData and the rest) at a fresh temporary folder
/// before any test runs, so the program's files written by tests never touch the real profile.
/// </summary>
internal static class TestHome
{
    [ModuleInitializer]
    internal static void Init()
    {
        string home = Path.Combine(Path.GetTempPath(), "BrinoRio.Tests." + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        // LocalApplicationData reads as empty, and the program's files land beside the tests,
        // until this folder exists.
        string dataHome = Path.Combine(home, ".local", "share");
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }
}
