using VelvoVo.ZenneLor.Contracts.Layout;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Layout
{
    /// <summary>
    /// The reviewer's navigation preferences, kept on the device. Like the
    /// language, these are about the person holding the phone rather than the
    /// campaign: the size of the navigation is a way of holding the phone, not a
    /// property of the exhibit.
    /// </summary>
    public sealed class PlayerPrefsLayoutPreferences : ILayoutPreferences
    {
        private const string PrimaryKey = "Layout.PrimaryNavSize";

        public PrimaryNavSize GetPrimaryNavSize() => PlayerPrefs.GetInt(PrimaryKey, (int)PrimaryNavSize.Full) != (int)PrimaryNavSize.Full
            ? PrimaryNavSize.Minimal
            : PrimaryNavSize.Full;

        public void SetPrimaryNavSize(PrimaryNavSize size)
        {
            PlayerPrefs.SetInt(PrimaryKey, (int)size);
            PlayerPrefs.Save();
        }
    }
}
