/*
 * Each test writes a version file, and sometimes an installer, into a temporary folder served by
 * UpdateServer. It points UPDATE_SERVER_URL at that server, then calls UpdateChecker and checks
 * what it reports and downloads.
 */
using Selmelia.Stubs.Servers;
using Selmelia.Utilities.AppUpdater;
using Xunit;

namespace Selmelia.Tests;

// The update client as App calls it (check at start-up, download on banner click), against the stand-in server.
public class UpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder and
    /// server.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("updates").FullName;
    private readonly UpdateServer _server;

    public UpdateTests()
    {
        _server = new UpdateServer(_folder);
        // Set before any check runs; the variable applies to the whole process.
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", _server.Url);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", null);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task NewerVersion_IsOffered_AndItsInstallerIsDownloaded()
    {
        File.WriteAllText(Path.Combine(_folder, "version.txt"), "99.0.0");
        File.WriteAllBytes(Path.Combine(_folder, "QuickRemoveSetup.exe"), new byte[] { 1, 2, 3 });

        var updateInfo = await UpdateChecker.CheckForUpdatesAsync();
        Assert.True(updateInfo.UpdateAvailable);
        Assert.Equal("99.0.0", updateInfo.NewVersion);

        string installerPath = await UpdateChecker.DownloadInstallerAsync(updateInfo);
        // The downloaded file must match the served bytes exactly.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(installerPath));
        File.Delete(installerPath);
    }

    [Fact]
    public async Task TheVersionTheProgramShows_GivesNoUpdate()
    {
        File.WriteAllText(Path.Combine(_folder, "version.txt"), "1.2.2");

        Assert.False((await UpdateChecker.CheckForUpdatesAsync()).UpdateAvailable);
    }

    [Fact]
    public async Task UnreachableServer_GivesNoUpdate()
    {
        // Stopping the server first means the check cannot connect; it must report no update
        // rather than throw.
        _server.Dispose();

        Assert.False((await UpdateChecker.CheckForUpdatesAsync()).UpdateAvailable);
    }
}
