namespace VelvoVo.ZenneLor.Core.Localization;

using System.Globalization;
using VelvoVo.ZenneLor.Contracts.Localization;

/// <summary>
/// Holds the current language and the translations to show, and
/// raises Changed when they are put in their place so the screens
/// already there re-read them.
/// </summary>
public sealed class LanguageStore
{
    /// <summary>
    /// The language every text in the code is written in - what is
    /// shown when there is no translation for it.
    /// </summary>
    public const string SourceLanguage = "en";

    /// <summary>
    /// The source language on its own, which also keeps the list
    /// of languages from being empty before the real one is set.
    /// </summary>
    public static readonly LanguageDto English = new() { code = SourceLanguage, name = "English" };

    private static readonly IReadOnlyDictionary<string, string> NoTranslations = new Dictionary<string, string>();

    private IReadOnlyDictionary<string, string> _translations = NoTranslations;

    public event Action? Changed;

    /// <summary>
    /// The current language's code, or <see cref="SourceLanguage"/>
    /// for the source language itself.
    /// </summary>
    public string Language { get; private set; } = SourceLanguage;

    /// <summary>
    /// The current language's culture - the source language's and
    /// any unknown one's are the invariant one.
    /// </summary>
    public CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

    public IReadOnlyList<LanguageDto> Languages { get; private set; } = new[] { English };

    public string DefaultLanguage { get; private set; } = SourceLanguage;

    /// <summary>
    /// The current language's own words for an English text, the
    /// text itself where there is none - and the text with its
    /// values in it, where there are.
    /// </summary>
    public string Translate(string english, params object[] args)
    {
        return Lookup(english, english, args);
    }

    /// <summary>
    /// The current language's own words for an English text used
    /// in a particular context - the text itself where there is no
    /// translation. The context tells apart words that are the
    /// same in English but may differ in other languages.
    /// </summary>
    public string TranslateIn(string context, string english, params object[] args)
    {
        if (string.IsNullOrEmpty(english))
        {
            return english;
        }
        return Lookup(context + "|" + english, english, args);
    }

    /// <summary>
    /// The name of the language with this code, the code itself
    /// where there is no such language.
    /// </summary>
    public string NameOf(string code)
    {
        foreach (LanguageDto each in Languages)
        {
            if (each.code == code)
            {
                return each.name;
            }
        }
        return code;
    }

    internal void SetLanguages(IReadOnlyList<LanguageDto> languages, string defaultLanguage)
    {
        Languages = languages;
        DefaultLanguage = defaultLanguage;
        Changed?.Invoke();
    }

    internal void SetLanguage(string language, IReadOnlyDictionary<string, string>? translations)
    {
        Language = language;
        Culture = CultureFor(language);
        _translations = translations ?? NoTranslations;
        Changed?.Invoke();
    }

    private static CultureInfo CultureFor(string language)
    {
        if (language == SourceLanguage)
        {
            return CultureInfo.InvariantCulture;
        }
        try
        {
            return CultureInfo.GetCultureInfo(language);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.InvariantCulture;
        }
    }

    // The values are put into what the language wrote, or into
    // the English where it wrote nothing. A translation whose
    // placeholders don't fit the values falls back to the English.
    private string Lookup(string key, string english, object[] args)
    {
        if (string.IsNullOrEmpty(english))
        {
            return english;
        }
        var text = _translations.TryGetValue(key, out var translated) && !string.IsNullOrEmpty(translated)
            ? translated
            : english;
        if (args == null || args.Length == 0)
        {
            return text;
        }
        try
        {
            return string.Format(CultureInfo.InvariantCulture, text, args);
        }
        catch (FormatException) when (!ReferenceEquals(text, english))
        {
            return string.Format(CultureInfo.InvariantCulture, english, args);
        }
    }
}
