using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace TissueCultureProSetup.Tests;

/// <summary>
/// Every test here places or removes the payload zip beside the test assembly, so they share one
/// class and never run at once. powershell.exe must be on PATH (stubs/ in this repository).
/// </summary>
public sealed class SetupBackendTests : IDisposable
{
    private readonly string payloadPath = Path.Combine(AppContext.BaseDirectory, "tissueculturepro-windows.zip");
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temporary install and data
    /// directories; the install folder has spaces in its name and is not created here.
    /// </summary>
    private readonly SetupContext context = new(
        Path.Combine(Directory.CreateTempSubdirectory().FullName, "Tissue Culture Pro"),
        Directory.CreateTempSubdirectory().FullName,
        IsUpdate: false,
        HasPreservedData: false);

    /// <summary>
    /// Removes the zip after every test so the next one starts without a payload.
    /// </summary>
    public void Dispose() => File.Delete(payloadPath);

    [Fact]
    public async Task FreshInstallRunsThePackageScript()
    {
        ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "tissueculturepro-windows"), payloadPath);
        Assert.True(SetupBackend.HasBundledPayload());

        await new SetupBackend(context, true).RunInstallOrUpdateAsync();

        Assert.True(File.Exists(Path.Combine(context.InstallDir, "_internal", "install-tcp-windows.ps1")));
        Assert.Contains($"InstallDir={context.InstallDir}", File.ReadAllText(Path.Combine(context.DataDir, "config", "install-metadata.ini")));
        Assert.StartsWith("http://localhost:3000/", context.TryReadFirstTimeSetupLink());
        // The log directory is new for each test, so exactly one log file is expected.
        Assert.Contains("Private Network HTTPS requested: True", File.ReadAllText(Assert.Single(Directory.GetFiles(context.LogsDir))));
    }

    [Fact]
    public async Task MissingPayloadIsReported()
    {
        // Removes any zip left beside the assembly, so the payload check must fail.
        File.Delete(payloadPath);
        Assert.False(SetupBackend.HasBundledPayload());

        var error = await Assert.ThrowsAnyAsync<Exception>(() => new SetupBackend(context, true).RunInstallOrUpdateAsync());
        Assert.Contains("installer payload is missing", error.Message);
    }

    [Fact]
    public async Task FailingScriptReportsItsExitCode()
    {
        var package = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(package, "_internal"));
        // This script only exits with 1, so the error message has to carry the script's exit code.
        File.WriteAllText(Path.Combine(package, "_internal", "install-tcp-windows.ps1"), "exit 1");
        ZipFile.CreateFromDirectory(package, payloadPath);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => new SetupBackend(context, true).RunInstallOrUpdateAsync());
        Assert.Contains("exit code 1", error.Message);
    }
}
