/*
 * Resolves the requested code against the languages already installed in the store, then saves the
 * match and swaps the store's strings. It relies on LoadLanguageUseCase having run first, since an
 * empty language list matches nothing.
 */
using VelvoVo.ZenneLor.Contracts.Localization;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Localization
{
    /// <summary>
    /// Switches the language shown — and remembers it, for the next run. Loads the language's strings
    /// when it is not the one already shown. Returns whether the language is known.
    /// </summary>
    public sealed class SetLanguageUseCase
    {
        private readonly LanguageStore       _store;
        private readonly ITranslationSource  _source;
        private readonly ILanguagePreferences _preferences;
        private readonly ILogger             _logger;

        public SetLanguageUseCase(
            LanguageStore        store,
            ITranslationSource   source,
            ILanguagePreferences preferences,
            ILogger              logger)
        {
            _store       = store;
            _source      = source;
            _preferences = preferences;
            _logger      = logger;
        }

        public bool Execute(string code)
        {
            // Match prefers an exact, case-insensitive code, then the part before the first
            // hyphen, so "en-AU" resolves to "en"; a null or empty code gives null.
            string matched = LoadLanguageUseCase.Match(_store.Languages, code);
            if (matched == null)
            {
                _logger.LogWarning($"[Language] No translations for '{code}'.");
                return false;
            }

            // Saved before the comparison, so choosing the language already shown still persists
            // it for the next boot.
            _preferences.SetLanguage(matched);

            if (matched != _store.Language)
            {
                // The source language has no translation table, so it is passed as null instead of
                // loaded, as at boot.
                var translations = matched == LanguageStore.SourceLanguage ? null : _source.Load(matched);
                _store.SetLanguage(matched, translations);
                _logger.Log($"[Language] Switched to {matched} ({(translations != null ? translations.Count : 0)} translations).");
            }
            return true;
        }
    }
}
