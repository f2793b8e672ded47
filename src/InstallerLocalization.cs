/*
 * Picks the installer's display language and returns translated UI text from JSON translation
 * tables embedded in the assembly. At type initialization the manifest resource names are scanned
 * once to build the set of bundled language codes and a sorted list of language options. A
 * requested code from the command line, the OS UI culture or SetLanguage is resolved against that
 * set, falling back to "en", and stored in the shared CurrentCode. T looks up a key in the current
 * table, then the English table, then returns the key itself, loading each table on first use into
 * a cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace pl.elmetix.MyDeskViewerOffline;

internal sealed record InstallerLanguageOption(string Code, string DisplayName)
{
    /// <summary>
    /// Returning the native name means a list control that renders items through ToString shows,
    /// for example, "polski" rather than the record's default text.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }
}

internal static class InstallerLocalization
{
    private const string ResourcePrefix = "InstallerLanguage.";
    private const string ResourceSuffix = ".json";

    private static readonly Assembly ResourceAssembly = typeof(InstallerLocalization).Assembly;
    /// <summary>
    /// Static initializers run in textual order: AvailableCodes must be filled before
    /// AvailableLanguages reads it, so keep this field above that one.
    /// </summary>
    private static readonly HashSet<string> AvailableCodes = DiscoverLanguageCodes();
    /// <summary>
    /// Keys ignore case, so "PL" and "pl" share an entry. Empty tables stored for missing or
    /// unreadable resources stay cached, so a failed load is not repeated.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> TranslationCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly IReadOnlyList<InstallerLanguageOption> AvailableLanguages = BuildLanguageOptions();

    /// <summary>
    /// Stays "en" until a language is set, and afterwards holds the bundled resource spelling that
    /// NormalizeCode returns.
    /// </summary>
    public static string CurrentCode { get; private set; } = "en";
    public static IReadOnlyList<InstallerLanguageOption> Languages => AvailableLanguages;
    /// <summary>
    /// With CurrentCode "pl" this yields "--lang=pl", which GetLanguageFromArgs parses back to
    /// "pl".
    /// </summary>
    public static string CommandLineArgument => $"--lang={CurrentCode}";

    public static void InitializeFromArgs(IEnumerable<string> args)
    {
        // An explicit argument wins. Otherwise a culture name such as "pl-PL" is used, which
        // NormalizeCode reduces to "pl" if only "pl" is bundled.
        var preferred = GetLanguageFromArgs(args) ?? CultureInfo.CurrentUICulture.Name;
        CurrentCode = NormalizeCode(preferred);
    }

    public static void SetLanguage(string code)
    {
        CurrentCode = NormalizeCode(code);
    }

    public static string T(string key, params object[] args)
    {
        var translations = GetTranslations(CurrentCode);
        // A whitespace-only translation counts as missing and falls through to English. If neither
        // table has the key, the key itself is returned, so an untranslated string stays visible
        // instead of blank.
        var text = translations.TryGetValue(key, out var localized) && !string.IsNullOrWhiteSpace(localized)
            ? localized
            : GetTranslations("en").TryGetValue(key, out var fallback)
                ? fallback
                : key;

        // Text is passed to string.Format only when arguments are given, so braces in
        // argument-free texts are never parsed as placeholders.
        return args.Length == 0
            ? text
            : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    private static HashSet<string> DiscoverLanguageCodes()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resourceName in ResourceAssembly.GetManifestResourceNames())
        {
            if (!resourceName.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                !resourceName.EndsWith(ResourceSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // For example, "InstallerLanguage.pl.json" yields "pl". A name such as
            // "InstallerLanguage.pl.old.json" yields "pl.old", which the dot check below skips.
            var culture = resourceName[ResourcePrefix.Length..^ResourceSuffix.Length];
            if (!string.IsNullOrWhiteSpace(culture) && !culture.Contains('.'))
            {
                result.Add(culture);
            }
        }

        return result;
    }

    private static IReadOnlyList<InstallerLanguageOption> BuildLanguageOptions()
    {
        // English is always listed first, and the rest are sorted by native name using the current
        // culture's ignore-case ordering.
        return AvailableCodes
            .Select(code => new InstallerLanguageOption(code, GetNativeLanguageName(code)))
            .OrderBy(option => string.Equals(option.Code, "en", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(option => option.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static string GetNativeLanguageName(string code)
    {
        try
        {
            // A code the runtime cannot resolve throws CultureNotFoundException, and the raw code
            // is then shown as the name.
            var culture = CultureInfo.GetCultureInfo(code);
            return string.IsNullOrWhiteSpace(culture.NativeName) ? code : culture.NativeName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    private static IReadOnlyDictionary<string, string> GetTranslations(string code)
    {
        return TranslationCache.GetOrAdd(code, LoadTranslations);
    }

    private static IReadOnlyDictionary<string, string> LoadTranslations(string code)
    {
        try
        {
            // The resource lookup is case-sensitive, so the code must have the bundled spelling
            // that NormalizeCode returns.
            using var stream = ResourceAssembly.GetManifestResourceStream($"{ResourcePrefix}{code}{ResourceSuffix}");
            if (stream is not null)
            {
                var dictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
                if (dictionary is not null)
                {
                    return new Dictionary<string, string>(dictionary, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (JsonException)
        {
        }
        catch (IOException)
        {
        }

        // A missing resource, JSON null, or a parse or read error all end here with an empty
        // table, so T falls back to English or to the key.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public static string TranslateProgress(string message)
    {
        // For example, "Installing: app.dll" becomes T("InstallingFile", "app.dll"), with the file
        // name passed as a format argument. Other messages must match exactly, or they are
        // returned untranslated.
        if (message.StartsWith("Installing: ", StringComparison.Ordinal))
        {
            return T("InstallingFile", message["Installing: ".Length..]);
        }

        return message switch
        {
            "Preparing repair..." => T("PreparingRepair"),
            "Preparing installation..." => T("PreparingInstallation"),
            "Extracting offline application files..." => T("Extracting"),
            "Installing MyDeskViewer background service..." => T("InstallingService"),
            "Creating shortcuts..." => T("CreatingShortcuts"),
            "Registering MyDeskViewer in Windows..." => T("Registering"),
            "Repair complete." => T("RepairComplete"),
            "Installation complete." => T("InstallationComplete"),
            "Stopping MyDeskViewer..." => T("Stopping"),
            "Removing shortcuts and registration..." => T("RemovingShortcuts"),
            "Scheduling application file removal..." => T("SchedulingRemoval"),
            "MyDeskViewer has been uninstalled." => T("Uninstalled"),
            _ => message
        };
    }

    private static string? GetLanguageFromArgs(IEnumerable<string>? args)
    {
        if (args is null)
        {
            return null;
        }

        // The sequence is copied to an array so the value following a separate "--lang" can be
        // read by index.
        var entries = args.ToArray();
        for (var index = 0; index < entries.Length; index++)
        {
            var arg = entries[index];
            if (arg.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase) ||
                arg.StartsWith("/lang=", StringComparison.OrdinalIgnoreCase))
            {
                // "--lang=de" gives "de", while "/lang=" gives an empty string that NormalizeCode
                // maps to "en". The first matching argument wins.
                return arg[(arg.IndexOf('=') + 1)..];
            }

            if ((arg.Equals("--lang", StringComparison.OrdinalIgnoreCase) ||
                 arg.Equals("/lang", StringComparison.OrdinalIgnoreCase)) &&
                index + 1 < entries.Length)
            {
                return entries[index + 1];
            }
        }

        return null;
    }

    private static string NormalizeCode(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return "en";
        }

        // Codes are lower-cased for the lookup; AvailableCodes ignores case and gives back the
        // resource's own spelling, which the case-sensitive resource name needs.
        var normalized = code.Trim().Replace('_', '-').ToLowerInvariant();
        // Subtags are dropped from the right until a bundled code matches. For example,
        // "zh_Hant_TW" is tried as "zh-hant-tw", then "zh-hant", then "zh".
        while (!string.IsNullOrEmpty(normalized))
        {
            if (AvailableCodes.TryGetValue(normalized, out var bundled))
            {
                return bundled;
            }

            var dash = normalized.LastIndexOf('-');
            // A value of -1 means there is no subtag left, and 0 means a leading dash would leave
            // an empty prefix, so the search stops and "en" is used.
            if (dash <= 0)
            {
                break;
            }

            normalized = normalized[..dash];
        }

        return "en";
    }
}
