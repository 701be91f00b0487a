using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;

namespace LoreAccurateDemigods;

// Localization entry points. The built-in languages ship as embedded translation files and
// every user-facing string is looked up by key.
internal static class Loc
{
    /// <summary>
    /// Each name must match an embedded resource name and is also the language name passed to
    /// AddJsonFile.
    /// </summary>
    private static readonly string[] BuiltIn = { "English", "Russian" };

    // localized texts are memoized per key for the selected language
    private static readonly Dictionary<string, string> cache = new();
    private static string cacheLanguage;

    public static void Register()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        Assembly assembly = typeof(Loc).Assembly;
        foreach (string language in BuiltIn)
        {
            using Stream stream = assembly.GetManifestResourceStream("LoreAccurateDemigods.Translations." + language + ".json");
            // A missing resource only drops that language. The others still load.
            if (stream == null)
            {
                Plugin.Log("Translation " + language + " is missing from the build");
                continue;
            }
            using StreamReader reader = new(stream);
            localization.AddJsonFile(language, reader.ReadToEnd());
        }
    }

    // unresolved keys come back bracketed and are not cached
    public static string T(string key)
    {
        Localization l = Localization.instance;
        if (l == null)
        {
            // Before localization exists, the raw key is returned and nothing is cached.
            return key;
        }
        string language = l.GetSelectedLanguage();
        // A language switch drops every cached text.
        if (language != cacheLanguage)
        {
            cache.Clear();
            cacheLanguage = language;
        }
        if (cache.TryGetValue(key, out string value))
        {
            return value;
        }
        value = l.Localize("$" + key);
        // The length check avoids indexing an empty result, and empty results are cached.
        if (value.Length == 0 || value[0] != '[') // left unresolved: ask again next time
        {
            cache[key] = value;
        }
        return value;
    }

    public static string T(string key, params object[] args)
    {
        // If the text has a placeholder index beyond args, string.Format throws.
        return string.Format(T(key), args);
    }
}
