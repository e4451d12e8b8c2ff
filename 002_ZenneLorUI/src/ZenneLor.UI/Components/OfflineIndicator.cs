using System.Globalization;
using VelvoVo.ZenneLor.Core.Auth;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Components;

/// <summary>
/// Shows a small warning icon while the app is offline. Reacts to the session
/// store's changes and explains the state through the shared hover tooltip.
/// </summary>
public sealed class OfflineIndicator
{
    const string ElementName = "offline-indicator";
    const string VisibleClass = "offline-indicator--visible";

    const string Summary = "Offline: can't reach the ZenneLor servers. Gear already on this " +
        "device still works, and ZenneLor reconnects on its own.";

    readonly VisualElement _icon;
    readonly SessionStore _sessionStore;

    public OfflineIndicator(VisualElement root, SessionStore sessionStore, HoverTooltip tooltip)
    {
        _icon = root.Q<VisualElement>(ElementName);
        _sessionStore = sessionStore;

        if (_icon == null || _sessionStore == null)
        {
            return;
        }

        tooltip.Attach(_icon, Describe);

        Apply();
        _sessionStore.Changed += Apply;

        root.RegisterCallback<DetachFromPanelEvent>(_ =>
            _sessionStore.Changed -= Apply);
    }

    void Apply() => _icon.EnableInClassList(VisibleClass, _sessionStore.IsOffline);

    /// <summary>
    /// null while we are online, so the shared tooltip shows nothing for the icon. The
    /// date is only spelled out when the store knows until when offline use lasts,
    /// and it is shown in local time.
    /// </summary>
    string Describe()
    {
        if (!_sessionStore.IsOffline)
        {
            return null;
        }

        var until = _sessionStore.OfflineUntilUtc;
        if (!until.HasValue)
        {
            return Summary;
        }

        var local = until.Value.ToLocalTime().ToString(
            "d MMMM yyyy", CultureInfo.InvariantCulture);
        return $"{Summary} Connect by {local} to stay signed in.";
    }
}
