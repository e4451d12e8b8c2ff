namespace VelvoVo.ZenneLor.Contracts.Localization;

public interface ILanguagePreferences
{
    string GetLanguage();

    void SetLanguage(string code);

    /// <summary>The platform's preferred language code, or an empty string when it is unknown.</summary>
    string GetSystemLanguage();
}
