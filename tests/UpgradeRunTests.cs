/*
 * Runs the program's upgrade verification in a fresh temporary directory, then checks its exit
 * code and the JSON report it writes there.
 */
using Microsoft.Data.Sqlite;

namespace StokDepo.Tests;

/// <summary>--upgrade-test through the program's own Verification.UpgradeRun (its DPAPI check runs only on Windows).</summary>
public sealed class UpgradeRunTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-upgrade-").FullName;
    /// <summary>
    /// Pooled SQLite connections can keep database files open, so the pools are cleared before the
    /// directory is deleted.
    /// </summary>
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(root, true); }

    [Fact]
    public async Task UpgradeRunUpgradesPreviousSchemaKeepingRecordsAndBackup()
    {
        int code = await Verification.UpgradeRun(["--upgrade-test", root]);
        string report = File.ReadAllText(Path.Combine(root, "upgrade-tests.json"));
        // The report is the failure message, so a failing run shows its contents.
        Assert.True(code == 0, report);
        // A zero exit code alone is not trusted; every reported check must also pass.
        Assert.DoesNotContain("\"Passed\": false", report);
    }
}
