using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    ///   Hosts exactly one screen at a time inside a <see cref="VisualElement"/>
    ///   container.
    ///
    ///   <para>
    ///   Each screen owns its own controller, its own VisualTreeAsset, and
    ///   exposes a <see cref="VisualElement"/> root. The router calls the
    ///   factory on navigation, disposes the outgoing screen, clears the
    ///   container, and adds the new root.
    ///   </para>
    /// </summary>
    public sealed class ScreenRouter
    {
        private readonly VisualElement _screenLayer;
        private readonly Dictionary<ScreenId, Func<VisualElement>> _factories = new Dictionary<ScreenId, Func<VisualElement>>();
        private readonly NavigationHistory _history;

        private ScreenId? _current;

        public ScreenRouter(VisualElement screenLayer, NavigationHistory history)
        {
            _screenLayer = screenLayer;
            _history = history;
        }

        /// <summary>
        ///   Fires after the screen has been installed in the container.
        /// </summary>
        public event Action<ScreenId> ScreenChanged;

        /// <summary>
        ///   Registers the factory responsible for producing a fresh instance of
        ///   <paramref name="id"/>'s root VisualElement. Called once per screen
        ///   during app bootstrap, before any <see cref="Show"/> call.
        /// </summary>
        public void Register(ScreenId id, Func<VisualElement> factory)
        {
            _factories[id] = factory;
        }

        /// <summary>
        ///   Swaps the currently-hosted screen for the one registered under
        ///   <paramref name="id"/>. Logs an error and no-ops when the id has no factory.
        ///
        ///   <para>
        ///   Unless <paramref name="recordHistory"/> is false, the screen being
        ///   left is recorded for back navigation, except when it is not a back
        ///   target or is the destination itself. Navigating to the main menu
        ///   always clears the accumulated history.
        ///   </para>
        /// </summary>
        public void Show(ScreenId id, bool recordHistory = true)
        {
            if (!_factories.TryGetValue(id, out var factory))
            {
                Debug.LogError($"[ScreenRouter] No factory registered for ScreenId.{id}");
                return;
            }

            if (id == ScreenId.MainMenu)
            {
                _history.Clear();
            }
            else if (recordHistory && _current is { } departing
                     && IsBackTarget(departing)
                     && departing != id)
            {
                _history.RecordDeparture(departing);
            }

            // Each displayed screen owns its lifetime: dispose the outgoing
            // controller before swapping, so it can detach UI-toolkit callbacks
            // (otherwise per-screen interactables accumulate on the shared
            // bottom bar and later screens' clicks bubble into stale handlers).
            if (_screenLayer.childCount > 0
                && _screenLayer[0] is IDisposable outgoing)
            {
                outgoing.Dispose();
            }

            _current = id;

            _screenLayer.Clear();
            _screenLayer.Add(factory());
            PrimaryNavVisibilityChanged?.Invoke(true);
            ScreenChanged?.Invoke(id);
        }

        /// <summary>
        ///   Screens offered as back targets: every screen except settings and
        ///   the auth screens (login, create-account, enter-key, reset-password),
        ///   which are never departure targets.
        /// </summary>
        private static bool IsBackTarget(ScreenId id) => id switch
        {
            ScreenId.Login => false,
            ScreenId.Settings => false,
            ScreenId.CreateAccount => false,
            ScreenId.EnterKey => false,
            ScreenId.ResetPassword => false,
            _ => true,
        };

        /// <summary>
        /// Shows or hides the whole primary navigation bar row — it belongs to the `PersistentElements`
        /// layer, so grid screens hide it to give the generated area the full height.
        /// </summary>
        public void SetPrimaryNavVisible(bool visible)
        {
            PrimaryNavVisibilityChanged?.Invoke(visible);
        }

        /// <summary>Fires when visibility of the whole primary navigation bar row changes.</summary>
        public event Action<bool> PrimaryNavVisibilityChanged;
    }
}
