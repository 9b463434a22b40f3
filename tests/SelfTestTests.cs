using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Xunit.Abstractions;

namespace StokDepo.Tests;

/// <summary>Runs the program's own database-only self-test groups (Verification) as --self-test does.
/// Checks that need Windows (WPF, DPAPI, registry) cannot pass here: they are listed in the output, every other check must pass.</summary>
public sealed class SelfTestTests(ITestOutputHelper output) : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-self-").FullName;
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(root, true); }

    /// <summary>
    /// A Windows-only failure shows either as the platform exception or as a failed load of a WPF
    /// assembly.
    /// </summary>
    static bool NeedsWindows(string error) => error.Contains("System.PlatformNotSupportedException")
        || Regex.IsMatch(error, "FileNotFoundException: Could not load file or assembly '(Presentation|WindowsBase|System.Windows)");
    // A check that reuses what a Windows-only check stores (the company logo) cannot pass without it.
    static readonly Dictionary<string, string> UsesWindowsState = new() { ["4.0.1 logolu uzun onay PDF'sinde sınırlar ve iç bilgi ayrımı"] = "4.0.1 logo değişimi" };

    // Not run here: SafetyChecks, whose fixture SafeSeed opens a non-testing database (DPAPI trial file) before any check.
    [Theory]
    [InlineData("RunAsync")]
    [InlineData("Run")]
    [InlineData("RecoveryChecks")]
    [InlineData("ReportingChecks")]
    [InlineData("PaginationChecks")]
    [InlineData("ProductStockChecks")]
    [InlineData("V3Checks")]
    [InlineData("PaymentChecks")]
    [InlineData("V4Checks")]
    [InlineData("V401Checks")]
    [InlineData("V403Checks")]
    [InlineData("V4Arithmetic")]
    [InlineData("V4EdgeChecks")]
    [InlineData("V4OperationChecks")]
    public async Task GroupPasses(string group)
    {
        // An empty error marks a passed check. This matches the callback shape the Verification
        // groups take.
        var results = new List<(string Name, string Error)>();
        void Test(string name, Action check) { try { check(); results.Add((name, "")); } catch (Exception e) { results.Add((name, e.ToString())); } }
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        if (group == "PaymentChecks")
        {
            var tests = new List<object>();
            // PaymentChecks takes (root, list, callback) and fills the list with its own result
            // objects. Their Name and Error are read back by reflection.
            await (Task)typeof(Verification).GetMethod(group, all)!.Invoke(null, [root, tests, (Action)(() => { })])!;
            string Read(object t, string name) => t.GetType().GetProperty(name)?.GetValue(t)?.ToString() ?? "";
            results.AddRange(tests.Select(t => (Read(t, "Name"), Read(t, "Error"))));
        }
        else if (typeof(Verification).GetMethod(group, all, [typeof(string), typeof(Action<string, Action>)])!.Invoke(null, [root, (Action<string, Action>)Test]) is Task task) await task;
        var windows = results.Where(r => NeedsWindows(r.Error)).Select(r => r.Name).ToList();
        // A failing check whose source check is among the Windows-only names is excused too.
        windows.AddRange(results.Where(r => r.Error.Length > 0 && UsesWindowsState.TryGetValue(r.Name, out var source) && windows.Any(w => w.StartsWith(source))).Select(r => r.Name));
        foreach (var name in windows) output.WriteLine("Windows gerekir: " + name);
        var failed = results.Where(r => r.Error.Length > 0 && !windows.Contains(r.Name)).Select(r => r.Name + ": " + r.Error).ToList();
        // If every check needed Windows, the group proved nothing here, so it fails.
        Assert.True(results.Count > windows.Count, group + ": no check ran here");
        Assert.True(failed.Count == 0, string.Join("\n\n", failed));
    }
}
