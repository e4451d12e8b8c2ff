using System.Collections.Generic;
using VelvoVo.ZenneLor.Contracts.Localization;
using VelvoVo.ZenneLor.Contracts.Logging;

namespace VelvoVo.ZenneLor.Core.Localization
{
    /// <summary>
    /// Brings the app's language up at boot — from the language the player last
    /// chose, or, when they've never chosen one, the system language. Installs English and whatever
    /// languages <see cref="ITranslationSource.ListLanguages"/> knows, skipping a second English.
    /// </summary>
    public sealed class LoadLanguageUseCase
    {
        private readonly LanguageStore _store;
        private readonly ITranslationSource _source;
        private readonly ILanguagePreferences _preferences;
        private readonly ILogger _logger;

        public LoadLanguageUseCase(
            LanguageStore             store,
            ITranslationSource        source,
            ILanguagePreferences      preferences,
            ILogger                   logger)
        {
            _store       = store;
            _source      = source;
            _preferences = preferences;
            _logger      = logger;
        }

        public void Execute()
        {
            var languages = new List<LanguageDto> { LanguageStore.English };
            foreach (var language in _source.ListLanguages())
            {
                if (language.code != LanguageStore.SourceLanguage) languages.Add(language);
            }

            string system    = Match(languages, _preferences.GetSystemLanguage()) ?? LanguageStore.SourceLanguage;
            _store.SetLanguages(languages, system);

            string code          = Match(languages, _preferences.GetLanguage()) ?? system;
            var    translations  = code == LanguageStore.SourceLanguage ? null : _source.Load(code);
            _store.SetLanguage(code, translations);

            _logger.Log($"[Language] Showing {code} ({(translations != null ? translations.Count : 0)} translations).");
        }

        /// <summary>
        /// Finds the language a code names — itself, or, failing that, any language of the same language
        /// (a region of it). E.g. "en-AU" matches "en".
        /// </summary>
        internal static string Match(IReadOnlyList<LanguageDto> languages, string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            int separator = code.IndexOf('-');
            string language = separator > 0 ? code.Substring(0, separator) : null;

            string sameLanguage = null;
            foreach (var entry in languages)
            {
                if (string.Equals(entry.code, code, System.StringComparison.OrdinalIgnoreCase)) return entry.code;
                if (language != null && string.Equals(entry.code, language, System.StringComparison.OrdinalIgnoreCase))
                    sameLanguage = entry.code;
            }
            return sameLanguage;
        }
    }
}
