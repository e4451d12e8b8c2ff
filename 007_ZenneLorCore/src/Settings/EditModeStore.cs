using System;

namespace VelvoVo.ZenneLor.Core.Settings;

/// <summary>
/// Edit Mode on/off, held in memory for the running app. Loaded once at boot
/// by <see cref="LoadEditModePreferenceUseCase"/> and changed via
/// <see cref="SetEditModeUseCase"/>; every move fires <see cref="Changed"/>,
/// the same store-and-event shape as <see cref="Security.SecurityStatusStore"/>.
/// </summary>
public sealed class EditModeStore
{
    public event Action Changed;

    public bool IsEnabled { get; private set; }

    internal void Set(bool enabled)
    {
        if (IsEnabled == enabled)
        {
            return;
        }

        IsEnabled = enabled;
        Changed?.Invoke();
    }
}
