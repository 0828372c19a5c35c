/*
 * Checks settings, conversion history and localisation against real files. XDG_DATA_HOME points at
 * a per-test temp folder so that settings and history land there. The class shares the
 * LocalAppData collection, so no other test that changes the environment runs at the same time.
 * ConversionHistory loads its file only once, so a private static loader is invoked by reflection
 * to imitate a restart. Localisation reads .resx files under the output folder, and one test
 * writes a language file there and deletes it again.
 */
using System.Reflection;
using Selmelia.Utilities;
using Xunit;

namespace Selmelia.Tests;

// Settings (UserSettings) and the conversion history kept under %LocalAppData%, and the language files
// LocalizationManager reads beside the program.
[Collection("LocalAppData")]
public class SettingsTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("settings").FullName;

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_home, true);
    }

    [Fact]
    public void Settings_AreSavedLoadedAndResetToDefaults()
    {
        // With an empty folder there is no file to read, so the defaults are returned, such as the
        // Dark theme.
        var settings = UserSettings.LoadSettings();
        Assert.Equal("Dark", settings.Theme);

        settings.Theme = "Ocean";
        settings.AutoRemoveOnDrop = true;
        settings.OutputFilePattern = "{original}_cut";
        settings.PreferredLanguage = "de-DE";
        settings.RemBgModel = "Turbo";
        // The file is written to settings.json inside AppConstants.ProductFolder under the data
        // folder.
        UserSettings.SaveSettings(settings);

        string settingsPath = Path.Combine(_home, AppConstants.ProductFolder, "settings.json");
        Assert.True(File.Exists(settingsPath));
        var loaded = UserSettings.LoadSettings();
        Assert.Equal("Ocean", loaded.Theme);
        Assert.True(loaded.AutoRemoveOnDrop);
        Assert.Equal("{original}_cut", loaded.OutputFilePattern);
        Assert.Equal("de-DE", loaded.PreferredLanguage);
        // "Turbo" was saved, but loading replaces it with "Standard".
        Assert.Equal("Standard", loaded.RemBgModel); // a model that no longer exists falls back

        // An unreadable file gives the defaults
        File.WriteAllText(settingsPath, "{ not json");
        // Invalid JSON yields the defaults instead of throwing.
        var reset = UserSettings.LoadSettings();
        Assert.Equal("Dark", reset.Theme);
        Assert.False(reset.AutoRemoveOnDrop);
        Assert.Equal("{original}_nobg", reset.OutputFilePattern);
    }

    [Fact]
    public void ConversionHistory_IsSavedAndLoadedBack()
    {
        // ConversionHistory reads its file once (at first use); reading it again is what a restart does
        var reload = typeof(ConversionHistory).GetMethod("LoadHistoryFromFile", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Reading the private field gives the exact path the class uses, so the test does not
        // depend on how that path is built.
        string historyPath = (string)typeof(ConversionHistory).GetField("HistoryFilePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // The directory may not exist yet in a fresh temp folder.
        Directory.CreateDirectory(Path.GetDirectoryName(historyPath)!);
        File.WriteAllText(historyPath, "[{\"FileName\":\"cat.png\",\"OutputPath\":\"/out/cat_nobg.png\",\"ConversionType\":\"BackgroundRemoval\"}," +
                                       "{\"FileName\":\"dog.png\",\"OutputPath\":\"/out/dog_nobg.png\",\"ConversionType\":\"BackgroundRemoval\"}]");
        // Reloading replaces the in-memory list with the two entries in the file.
        reload.Invoke(null, null);

        // Filtering by ConversionType keeps the file's order: cat, then dog.
        var items = ConversionHistory.GetFilteredItems("BackgroundRemoval");
        Assert.Equal(new[] { "cat.png", "dog.png" }, items.Select(i => i.FileName));

        // The reload after removal shows that RemoveItem also writes the file, not just the
        // in-memory list.
        ConversionHistory.RemoveItem(ConversionHistory.GetAllItems().First(i => i.FileName == "cat.png"));
        reload.Invoke(null, null);
        Assert.Equal(new[] { "dog.png" }, ConversionHistory.GetAllItems().Select(i => i.FileName));

        // ClearHistory likewise writes the file, so a reload finds it empty.
        ConversionHistory.ClearHistory();
        reload.Invoke(null, null);
        Assert.Empty(ConversionHistory.GetAllItems());
    }

    [Fact]
    public void Localization_ReadsTheShippedEnglishFile_ALanguageFile_AndFallsBackToEnglish()
    {
        // The English file returns the format string with {0} left unfilled.
        Assert.Equal("Directory not found: {0}", LocalizationManager.Instance.Translate("DirectoryNotFound"));
        // For this key the returned text is the key itself.
        Assert.Equal("Remove Background", LocalizationManager.Instance.Translate("Remove Background"));

        // A minimal .resx containing just root, data and value elements is enough for the reader.
        string languageFile = Path.Combine(AppContext.BaseDirectory, "resources", "language", "strings.eo.resx");
        File.WriteAllText(languageFile, "<root><data name=\"Settings\" xml:space=\"preserve\"><value>Agordoj</value></data></root>");
        try
        {
            // The key present in the eo file comes from it.
            Assert.Equal("Agordoj", LocalizationManager.Instance.TranslateForLanguage("Settings", "eo"));
            // A key missing from the eo file falls back to the English text.
            Assert.Equal("Conversion history cleared", LocalizationManager.Instance.TranslateForLanguage("ConversionHistoryCleared", "eo"));
            // A language whose file is not there falls back to English
            Assert.Equal("Conversion history cleared", LocalizationManager.Instance.TranslateForLanguage("ConversionHistoryCleared", "de-DE"));
        }
        finally
        {
            // Deleting the file in finally keeps the eo language from appearing to other tests or
            // later runs.
            File.Delete(languageFile);
        }
    }
}
