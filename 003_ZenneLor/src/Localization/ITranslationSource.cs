using VelvoVo.ZenneLor.Contracts.Common;

namespace VelvoVo.ZenneLor.Contracts.Localization;

public interface ITranslationSource
{
    /// <summary>The languages there are translations for.</summary>
    IReadOnlyList<LanguageDto> ListLanguages();

    /// <summary>Translations of the given language code only; an empty dictionary for an unknown code.</summary>
    IReadOnlyDictionary<string, string> Load(string code);
}
