/*
 * Pins down how the installer's localization picks its language, from a language argument first
 * and otherwise from the UI culture, falling back to English, and how it looks up and formats
 * texts. It also covers how English progress messages are translated again into the current
 * language. Each test sets the language itself before asserting, since the shared static state
 * could be left over from any earlier test.
 */
using System.Globalization;
using Xunit;

namespace pl.elmetix.MyDeskViewerOffline.Tests;

// The current language is static, so every test that changes it stays in this one class, which
// xunit runs one test at a time.
public class InstallerLocalizationTests
{
    [Fact]
    public void LangArgumentSwitchesToPolish()
    {
        // The flag and its value come as two separate arguments here, and the translated text
        // confirms the switch took effect.
        InstallerLocalization.InitializeFromArgs(["/install", "--lang", "pl"]);

        Assert.Equal("pl", InstallerLocalization.CurrentCode);
        Assert.Equal("Zainstaluj", InstallerLocalization.T("Install"));
    }

    /// <summary>
    /// The cases show that a slash prefix, upper case and a region suffix all reduce to "pl", while
    /// an unoffered code or an empty value falls back to "en".
    /// </summary>
    [Theory]
    [InlineData("/lang=PL_pl", "pl")]
    [InlineData("--lang=de", "en")]
    [InlineData("--lang=", "en")]
    public void LangArgumentIsNormalized(string argument, string expected)
    {
        InstallerLocalization.InitializeFromArgs([argument]);

        Assert.Equal(expected, InstallerLocalization.CurrentCode);
    }

    [Fact]
    public void WithoutLangArgumentTheUiCultureChooses()
    {
        // CurrentUICulture is restored in finally so that later tests on this thread do not
        // inherit pl-PL.
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("pl-PL");
            // "/repair" names no language, so the pl-PL culture has to decide.
            InstallerLocalization.InitializeFromArgs(["/repair"]);

            Assert.Equal("pl", InstallerLocalization.CurrentCode);
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void TextsAreFormattedAndUnknownKeysShownAsThemselves()
    {
        InstallerLocalization.SetLanguage("pl");

        // The extra argument is substituted into the Polish template.
        Assert.Equal(@"Folder instalacji: C:\eView", InstallerLocalization.T("InstallLocation", @"C:\eView"));
        // A missing key comes back as the key text instead of failing.
        Assert.Equal("NoSuchKey", InstallerLocalization.T("NoSuchKey"));
    }

    [Fact]
    public void EngineProgressIsTranslated()
    {
        // The message is built in English, as the engine produces it, and the language is switched
        // only afterwards.
        InstallerLocalization.SetLanguage("en");
        var message = InstallerLocalization.T("InstallingFile", @"bin\app.dll");

        InstallerLocalization.SetLanguage("pl");

        Assert.Equal(@"Instalowanie: bin\app.dll", InstallerLocalization.TranslateProgress(message));
        // A text that matches no English template passes through unchanged.
        Assert.Equal("Checking runtime...", InstallerLocalization.TranslateProgress("Checking runtime..."));
    }

    [Fact]
    public void EveryEnglishProgressTextMapsBackToItsKey()
    {
        // The engine reports texts already passed through T; the window translates them again, so
        // an English text must find its own key.
        string[] keys = ["PreparingRepair", "PreparingInstallation", "Extracting", "InstallingService",
            "CreatingShortcuts", "Registering", "RepairComplete", "InstallationComplete", "Stopping",
            "RemovingShortcuts", "SchedulingRemoval", "Uninstalled"];
        InstallerLocalization.SetLanguage("en");
        var english = keys.Select(key => InstallerLocalization.T(key)).ToArray();

        InstallerLocalization.SetLanguage("pl");

        Assert.Equal(keys.Select(key => InstallerLocalization.T(key)), english.Select(InstallerLocalization.TranslateProgress));
    }

    [Fact]
    public void EnglishIsListedFirst()
    {
        // Order matters here, not only membership.
        Assert.Equal(["en", "pl"], InstallerLocalization.Languages.Select(language => language.Code));
    }
}
