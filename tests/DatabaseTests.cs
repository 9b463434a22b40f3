namespace StokDepo.Tests;

public sealed class DatabaseTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    Database Admin()
    {
        var db = new Database(root, testing: true);
        db.Setup("Test Ltd", "admin", "Test406406!");
        return db;
    }

    [Fact]
    public void FirstSetupLogsInAsAdministrator()
    {
        var db = new Database(root, testing: true);
        Assert.True(db.NeedsSetup);
        db.Setup("Test Ltd", "admin", "Test406406!");
        Assert.False(db.NeedsSetup);
        Assert.True(db.Session!.Admin);
        Assert.Equal("Test Ltd", db.ReadSettings().Company);
    }
}
