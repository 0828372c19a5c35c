/*
 * Runs the licence manager against a local LicenseServer whose refusal message the tests expect.
 * The constructor points XDG_DATA_HOME at a per-test temp folder and LICENSE_SERVER_URL at that
 * server, and Dispose clears both. xUnit creates a new instance for each test, so every test gets
 * its own folder and server. Environment variables are shared across the whole process, so the
 * LocalAppData collection stops these tests from running alongside each other. The last case
 * checks the tier suffixes and the tutorial's temporary Pro access without any server.
 */
using Selmelia.Stubs.Servers;
using Selmelia.Utilities;
using Xunit;

namespace Selmelia.Tests;

// Tests that point %LocalAppData% (XDG_DATA_HOME on Linux) at a temp folder run alone, one at a time.
[CollectionDefinition("LocalAppData", DisableParallelization = true)]
public class LocalAppDataCollection { }

// The licence as App (start-up validation), LicensePopup and LicenseActivationPage use it, against the stand-in
// licence server that always refuses; then the tier rules that run without WPF.
[Collection("LocalAppData")]
public class LicenceTests : IDisposable
{
    /// <summary>
    /// The licence files are expected under this folder, in a QuickRemove subfolder.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("licence").FullName;
    private readonly LicenseServer _server = new LicenseServer();

    public LicenceTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", _server.Url);
    }

    public void Dispose()
    {
        // Disposing the server first means nothing is listening before the variables are cleared.
        _server.Dispose();
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // The recursive delete also removes anything the licence code wrote under the temp folder.
        Directory.Delete(_home, true);
    }

    [Fact]
    public async Task Activation_IsRefusedByTheServer_AndTheTierStaysFree()
    {
        var licenseManager = new LicenseManager();

        // The key and the machine id must reach the server in the request body, as the asserts
        // below check.
        var license = await licenseManager.ActivateLicense("QR-PRO-1234-5678");

        Assert.False(license.IsValid);
        Assert.Equal("Free", license.LicenseType);
        Assert.Equal(LicenseServer.RefusalMessage, license.ErrorMessage);
        Assert.Contains("QR-PRO-1234-5678", _server.LastRequestBody);
        Assert.Contains(MachineIdentifier.GetMachineId(), _server.LastRequestBody);
        // NotEqual(true, …) passes both when CurrentLicense is null and when it holds an invalid
        // licence.
        Assert.NotEqual(true, licenseManager.CurrentLicense?.IsValid);
        // A refused activation leaves no key file behind.
        Assert.False(File.Exists(Path.Combine(_home, "QuickRemove", "license.key")));
    }

    [Fact]
    public async Task NoStoredFileOrSetting_UnlocksATier()
    {
        string productFolder = Directory.CreateDirectory(Path.Combine(_home, "QuickRemove")).FullName;
        File.WriteAllText(Path.Combine(productFolder, "license.key"), "QR-PRO-1234-5678");
        // A settings file that claims a valid Pro licence does not, by itself, decide the tier.
        File.WriteAllText(Path.Combine(productFolder, "settings.json"), "{\"LicenseType\":\"Pro\",\"IsValid\":true}");

        var licenseManager = new LicenseManager();
        // Validation sends the stored key to the server, and the refusal drops the tier back to
        // Free.
        var license = await licenseManager.ValidateCurrentLicense();

        Assert.False(license.IsValid);
        Assert.Equal("Free", licenseManager.CurrentLicense!.LicenseType);
        Assert.Equal(LicenseServer.RefusalMessage, license.ErrorMessage);

        // Without a server to ask, the stored key unlocks nothing either
        Environment.SetEnvironmentVariable("LICENSE_SERVER_URL", null);
        // A new manager is used so that no state from the first validation carries over.
        Assert.False((await new LicenseManager().ValidateCurrentLicense()).IsValid);
    }

    [Fact]
    public void TierRules_BasicBelowPro_AndTheTourLendsProOnlyWhileItRuns()
    {
        // Both suffixes begin with a space, and RemoveRequirementSuffix strips the suffix together
        // with that space.
        Assert.Equal(" [Basic]", LicenseTierLocalization.GetRequirementSuffix(LicenseType.Basic));
        Assert.Equal(" [Pro]", LicenseTierLocalization.GetRequirementSuffix(LicenseType.Pro));
        Assert.Equal("Portrait", LicenseTierLocalization.RemoveRequirementSuffix("Portrait [Pro]"));

        Assert.False(TutorialSessionManager.HasEffectiveProAccess("Basic"));
        Assert.True(TutorialSessionManager.HasEffectiveProAccess("Pro"));
        // StartTutorial sets static state that lends Pro access to any tier until EndTutorial is
        // called, so each start must be paired with an end.
        TutorialSessionManager.StartTutorial();
        Assert.True(TutorialSessionManager.HasEffectiveProAccess("Free"));
        TutorialSessionManager.EndTutorial();
        Assert.False(TutorialSessionManager.HasEffectiveProAccess("Free"));
    }
}
