using System.Runtime.CompilerServices;
using JALVOTRO.AstroPM.Data;
using Microsoft.EntityFrameworkCore;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace JALVOTRO.AstroPM.Tests;

/// <summary>
/// Points %LocalAppData% (on Linux, XDG_DATA_HOME) at a new temporary folder before any test
/// touches the database or the log, so every run starts from an empty database. HTTP goes to a
/// closed port on this machine, so no test reaches the network.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var dir = Path.Combine(Path.GetTempPath(), "astropm-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
    }

    /// <summary>Points the program at a new, empty data folder until the result is disposed.</summary>
    internal static IDisposable UseFreshDatabase()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var fresh = Path.Combine(Path.GetTempPath(), "astropm-fresh-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fresh);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", fresh);
        using (OpenDb()) { }
        return new Restore(() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    /// <summary>Opens the test database, migrated to the current schema.</summary>
    internal static LogbookDbContext OpenDb()
    {
        var db = new LogbookDbContext();
        db.Database.Migrate();
        return db;
    }
}
