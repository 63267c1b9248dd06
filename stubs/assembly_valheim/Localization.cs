// Stand-in of the game's Localization ("$key" tokens in a text replaced by the current language's words), written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ?? (m_instance = new Localization());

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex Word = new Regex(@"\$[A-Za-z0-9_]+");

    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    /// <summary>Every $token in the text becomes its translation; unknown ones keep their key.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text) => text == null ? null : Word.Replace(text, m => Translate(m.Value.Substring(1)));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Translate(string word) => m_translations.TryGetValue(word, out var t) ? t : "[" + word + "]";
}
