/*
 * Runs the built consent bridge as a child process from a temporary copy of its build output,
 * placed in a folder with a chosen name. It writes the given lines to standard input and checks
 * the exit code and the audit text on standard error. The output path comes from the
 * "BridgeOutput" assembly metadata.
 */
using System.Diagnostics;
using System.Reflection;

namespace QuariMex.Client.Tests;

/// <summary>The built consent bridge, run as a process from a copy of its output folder.</summary>
public class BridgeTests
{
    private static readonly string Output = typeof(BridgeTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "BridgeOutput").Value!;

    private static async Task<(int Code, string Audit)> RunAsync(string folder, string input)
    {
        var root = Directory.CreateTempSubdirectory("qm-bridge-");
        var installed = root.CreateSubdirectory(folder).FullName;
        foreach (var file in Directory.GetFiles(Output))
            File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
        var start = new ProcessStartInfo("dotnet", [Path.Combine(installed, "QuariMex.ConsentBridge.dll")])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var bridge = Process.Start(start)!;
        await bridge.StandardInput.WriteAsync(input);
        // Closing standard input gives the bridge end of input, so a missing line reads as null
        // rather than a wait.
        bridge.StandardInput.Close();
        // Standard error is read while standard output is drained, so neither redirected pipe
        // fills up and stalls the child.
        var audit = bridge.StandardError.ReadToEndAsync();
        await bridge.StandardOutput.ReadToEndAsync();
        // If the bridge hangs, this throws TimeoutException after 30 seconds instead of blocking
        // the test run.
        await bridge.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
        root.Delete(true);
        return (bridge.ExitCode, await audit);
    }

    [Fact]
    public async Task DeniedAuthorizationExits20WithAudit()
    {
        var (code, audit) = await RunAsync("service", "{\"revision\":\"2026-10-07\"}\n{\"authorized\":false}\n");
        Assert.Equal(20, code);
        Assert.Equal("consent_bridge.authorization: denied", audit.Trim());
    }

    [Fact]
    public async Task EndOfInputIsUndecided()
    {
        // "Service" in capitals passes the case-insensitive folder check. With only the revision
        // line, the authorization read meets end of input and stays undecided, so 126 is expected
        // with no audit line.
        var (code, audit) = await RunAsync("Service", "{\"revision\":\"2026-10-07\"}\n");
        Assert.Equal(126, code);
        Assert.Empty(audit);
    }

    [Fact]
    public async Task FolderNotNamedServiceExits23()
    {
        // The folder check fails before any input is read, so empty input is enough here.
        var (code, _) = await RunAsync("other", "");
        Assert.Equal(23, code);
    }
}
