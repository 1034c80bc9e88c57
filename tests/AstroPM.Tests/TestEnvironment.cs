using System.Runtime.CompilerServices;

namespace JALVOTRO.AstroPM.Tests;

/// <summary>
/// Points %LocalAppData% (on Linux, XDG_DATA_HOME) at a new temporary folder before any test
/// touches the database or the log, so every run starts from an empty database.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var dir = Path.Combine(Path.GetTempPath(), "astropm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
