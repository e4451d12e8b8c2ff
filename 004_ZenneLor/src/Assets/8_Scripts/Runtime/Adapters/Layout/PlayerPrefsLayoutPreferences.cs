/*
 * Stores the primary and secondary navigation size choices in PlayerPrefs as integers under two
 * fixed keys, casting them back to their enums on read. A missing key reads as 0, which is the
 * enum member with value 0. Each setter saves PlayerPrefs to disk right away.
 */
using VelvoVo.ZenneLor.Contracts.Layout;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Layout
{
    /// <summary>
    /// <see cref="ILayoutPreferences"/> backed by <see cref="PlayerPrefs"/> — the
    /// default size choice lives on the device, not in the account.
    /// </summary>
    public sealed class PlayerPrefsLayoutPreferences : ILayoutPreferences
    {
        private const string PrimaryKey = "Layout.PrimaryNavSize";
        private const string SecondaryKey = "Layout.SecondaryNavSize";

        public PrimaryNavSize GetPrimaryNavSize()
        {
            // A stored integer that matches no enum member is still cast and returned as is.
            return (PrimaryNavSize)PlayerPrefs.GetInt(PrimaryKey, 0);
        }

        public void SetPrimaryNavSize(PrimaryNavSize size)
        {
            PlayerPrefs.SetInt(PrimaryKey, (int)size);
            PlayerPrefs.Save();
        }

        public SecondaryNavSize GetSecondaryNavSize()
        {
            return (SecondaryNavSize)PlayerPrefs.GetInt(SecondaryKey, 0);
        }

        public void SetSecondaryNavSize(SecondaryNavSize size)
        {
            PlayerPrefs.SetInt(SecondaryKey, (int)size);
            PlayerPrefs.Save();
        }
    }
}
