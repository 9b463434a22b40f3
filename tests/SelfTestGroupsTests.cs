using System.Reflection;
using Microsoft.Data.Sqlite;
using Xunit.Abstractions;

namespace StokDepo.Tests;

/// <summary>Runs the program's own database-only self-test groups; checks that need WPF/Windows are listed, never hidden.</summary>
public sealed class SelfTestGroupsTests(ITestOutputHelper output) : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-self-").FullName;
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(root, true); }

    static bool NeedsWindows(Exception? e) => e switch
    {
        null => false,
        PlatformNotSupportedException => true,
        FileNotFoundException f when f.FileName is { } n && (n.StartsWith("Presentation") || n.StartsWith("WindowsBase") || n.StartsWith("System.Windows")) => true,
        _ => NeedsWindows(e.InnerException)
    };
    // A check that reuses what a Windows-only check stores (the company logo) cannot pass without it.
    static readonly Dictionary<string, string> UsesWindowsState = new() { ["4.0.1 logolu uzun onay PDF'sinde sınırlar ve iç bilgi ayrımı"] = "4.0.1 logo değişimi" };

    [Theory]
    [InlineData("V4Checks")]
    [InlineData("V401Checks")]
    [InlineData("V403Checks")]
    [InlineData("V4Arithmetic")]
    [InlineData("V4EdgeChecks")]
    [InlineData("V4OperationChecks")]
    public void GroupPasses(string group)
    {
        List<string> passed = [], windows = [], failed = [];
        Action<string, Action> test = (title, check) =>
        {
            try { check(); passed.Add(title); }
            catch (Exception e) when (NeedsWindows(e)) { windows.Add(title + " (" + e.GetType().Name + ")"); }
            catch (Exception e) when (UsesWindowsState.TryGetValue(title, out var source) && windows.Any(w => w.StartsWith(source))) { windows.Add(title + " (needs the logo of: " + source + "; " + e.Message + ")"); }
            catch (Exception e) { failed.Add(title + ": " + e); }
        };
        typeof(Verification).GetMethod(group, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [root, test]);
        output.WriteLine($"{group}: {passed.Count} passed, {windows.Count} need Windows, {failed.Count} failed");
        foreach (var t in windows) output.WriteLine("needs Windows: " + t);
        foreach (var t in failed) output.WriteLine("FAILED: " + t);
        Assert.True(passed.Count > 0);
        Assert.Empty(failed);
    }
}
