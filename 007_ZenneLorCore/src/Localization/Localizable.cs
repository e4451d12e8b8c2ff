namespace VelvoVo.ZenneLor.Core.Localization
{
    /// <summary>
    /// Where translated strings are written. The text stays English in the source so it can be read.
    /// </summary>
    public static class Localizable
    {
        /// <summary>Returns <paramref name="english"/> as it is.</summary>
        public static string Text(string english) => english;
    }
}
