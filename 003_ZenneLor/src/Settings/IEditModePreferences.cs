namespace VelvoVo.ZenneLor.Contracts.Settings
{
    /// <summary>
    /// Pure persistence for the in-panel edit-mode switch — same panel
    /// preference contract as ILayoutPreferences.
    /// </summary>
    public interface IEditModePreferences
    {
        bool GetEnabled();
        void SetEnabled(bool enabled);
    }
}
