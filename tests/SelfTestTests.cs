using System.Reflection;
using Microsoft.Data.Sqlite;
using Xunit.Abstractions;

namespace StokDepo.Tests;

/// <summary>Runs the program's own database-only self-test groups (Verification) as --self-test does.
/// Checks that need Windows (WPF, DPAPI, registry) cannot pass here: they are listed in the output, every other check must pass.</summary>
public sealed class SelfTestTests(ITestOutputHelper output) : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("stokdepo-self-").FullName;
    public void Dispose() { SqliteConnection.ClearAllPools(); Directory.Delete(root, true); }

    static bool NeedsWindows(string error) => error.StartsWith("System.PlatformNotSupportedException:")
        || error.Contains("System.IO.FileNotFoundException: Could not load file or assembly 'Presentation")
        || error.Contains("System.IO.FileNotFoundException: Could not load file or assembly 'WindowsBase");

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
    public async Task GroupPasses(string group)
    {
        var results = new List<(string Name, string Error)>();
        void Test(string name, Action check) { try { check(); results.Add((name, "")); } catch (Exception e) { results.Add((name, e.ToString())); } }
        const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        if (group == "PaymentChecks")
        {
            var tests = new List<object>();
            await (Task)typeof(Verification).GetMethod(group, all)!.Invoke(null, [root, tests, (Action)(() => { })])!;
            string Read(object t, string name) => t.GetType().GetProperty(name)?.GetValue(t)?.ToString() ?? "";
            results.AddRange(tests.Select(t => (Read(t, "Name"), Read(t, "Error"))));
        }
        else if (typeof(Verification).GetMethod(group, all, [typeof(string), typeof(Action<string, Action>)])!.Invoke(null, [root, (Action<string, Action>)Test]) is Task task) await task;
        Assert.NotEmpty(results);
        foreach (var (name, error) in results.Where(r => NeedsWindows(r.Error))) output.WriteLine("Windows gerekir: " + name);
        var failed = results.Where(r => r.Error.Length > 0 && !NeedsWindows(r.Error)).Select(r => r.Name + ": " + r.Error).ToList();
        Assert.True(failed.Count == 0, string.Join("\n\n", failed));
    }
}
