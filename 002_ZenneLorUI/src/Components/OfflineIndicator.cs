using VelvoVo.ZenneLor.Core.Auth;
using VelvoVo.ZenneLor.Core.Localization;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// The offline icon, switched on while SessionStore holds IsOffline, with a hover
/// tooltip saying what that means. The visibility rule is CSS, on
/// .offline-indicator--visible.
///
/// No-op when the icon or the session store is missing.
/// </summary>
public sealed class OfflineIndicator
{
    private const string ElementName = "offline-indicator";
    private const string VisibleClass = "offline-indicator--visible";

    private readonly VisualElement _icon;
    private readonly SessionStore _sessionStore;
    private readonly LanguageStore _languageStore;

    public OfflineIndicator(
        VisualElement root,
        SessionStore sessionStore,
        HoverTooltip tooltip,
        LanguageStore languageStore)
    {
        _languageStore = languageStore;

        _icon = root.Q<VisualElement>(ElementName);
        _sessionStore = sessionStore;
        if (_icon == null || _sessionStore == null) return;

        // The tooltip reads the store live, so the date is current the moment it shows.
        tooltip.Attach(_icon, Describe);
        Apply();

        // The store outlives the root, so unsubscribe on detach or the store keeps the
        // handler, and so this view, alive.
        _sessionStore.Changed += Apply;
        root.RegisterCallback<DetachFromPanelEvent>(_ => _sessionStore.Changed -= Apply);
    }

    private void Apply()
    {
        _icon.EnableInClassList(VisibleClass, _sessionStore.IsOffline);
    }

    private string Describe()
    {
        if (!_sessionStore.IsOffline) return null;

        return _sessionStore.OfflineUntilUtc is { } until
            ? _languageStore.Translate(
                "Offline: can't reach the ZenneLor servers. Gear already on this device still works, and ZenneLor reconnects on its own. Connect by {0} to stay signed in.",
                until.ToLocalTime().ToString("d MMMM yyyy", _languageStore.Culture))
            : _languageStore.Translate(
                "Offline: can't reach the ZenneLor servers. Gear already on this device still works, and ZenneLor reconnects on its own.");
    }
}
