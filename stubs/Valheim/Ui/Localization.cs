// Stands in for the game's Localization: words kept per language, and "$key" tokens in a text
// replaced by the selected language's words ("[key]" when it has none; "$KEY_<button>" gives the
// key bound to that button).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$(\w+)");

    private readonly Dictionary<string, Dictionary<string, string>> m_words = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    // Stand-in API: adds or replaces one word of a language (the key with or without its "$").
    public void AddWord(string language, string key, string text)
    {
        if (!m_words.TryGetValue(language, out Dictionary<string, string> words))
        {
            words = new Dictionary<string, string>();
            m_words[language] = words;
        }
        words[key.TrimStart('$')] = text;
    }

    public void SetLanguage(string language) => m_language = language;

    public string GetSelectedLanguage() => m_language;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        m_words.TryGetValue(m_language, out Dictionary<string, string> words);
        return Token.Replace(text, m =>
        {
            string key = m.Groups[1].Value;
            if (key.StartsWith("KEY_"))
            {
                return ZInput.instance.GetBoundKeyString(key.Substring(4), false);
            }
            return words != null && words.TryGetValue(key, out string word) ? word : "[" + key + "]";
        });
    }

    // "$1", "$2", ... in the text take the given words, then the text is localized.
    public string Localize(string text, params string[] words)
    {
        for (int i = 0; i < words.Length; i++)
        {
            text = text.Replace("$" + (i + 1), words[i]);
        }
        return Localize(text);
    }
}
