namespace VelvoVo.ZenneLor.Contracts.Localization;

// A language the app can show: its code and the name the menu displays.
public sealed class LanguageDto
{
    public string code { get; init; }
    public string name { get; init; }
}
