/*
 * Checks that LanguageService takes its culture from the saved settings file over the system
 * culture, and that saving a new culture rewrites the file without losing its other settings.
 */
using System.Globalization;
using ChipViewer.UI.Locale;

namespace ChipViewer.Tests;

[Collection("XDG_CONFIG_HOME")]
public class LanguageTests
{
    [Fact]
    public void Language_SavedChoiceWinsOverSystemLanguage_AndSavingKeepsTheTheme()
    {
        var dir = Directory.CreateTempSubdirectory("chipviewer-").FullName;
        var file = Path.Combine(dir, "ChipViewer", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{\"theme\":\"light\",\"language\":\"zh-CN\"}");
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            // With the system set to en-GB, zh-CN can only come from the file.
            CultureInfo.CurrentUICulture = new CultureInfo("en-GB");

            var language = new LanguageService();
            language.Initialize();
            Assert.Equal("zh-CN", language.CurrentCulture);

            language.CurrentCulture = "en-US";
            Assert.Contains("\"theme\":\"light\"", File.ReadAllText(file));

            // A new instance reads en-US from the file written above.
            var restarted = new LanguageService();
            restarted.Initialize();
            Assert.Equal("en-US", restarted.CurrentCulture);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(dir, true);
        }
    }
}
