using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Materialises and tears down primary screens within a screen layer. Each screen is
    /// registered with a factory; <see cref="Show"/> disposes the current screen and builds
    /// the requested one.
    /// </summary>
    public sealed class ScreenRouter
    {
        private readonly VisualElement _screenLayer;
        private readonly NavigationHistory _history;
        private readonly Dictionary<ScreenId, Func<VisualElement>> _factories = new();
        private ScreenId? _current;

        public event Action<ScreenId> ScreenChanged;
        public event Action<bool> PrimaryNavVisibilityChanged;

        public ScreenRouter(VisualElement screenLayer, NavigationHistory history)
        {
            _screenLayer = screenLayer;
            _history     = history;
        }

        public void Register(ScreenId id, Func<VisualElement> factory)
        {
            _factories[id] = factory;
        }

        /// <param name="recordHistory">Default <c>true</c>: a user-initiated navigation
        /// records where it is leaving via <see cref="NavigationHistory.RecordDeparture"/>,
        /// which <see cref="BackNavigator"/> pops. System-initiated navigation and back-nav's
        /// own re-display pass <c>false</c> so the stack is not polluted with destinations
        /// the user never asked to leave or revisit.</param>
        /// <param name="animate">Marks the new screen <c>screen--animate-in</c> for one tick, so the
        /// stylesheet's transition plays as it comes in.</param>
        public void Show(ScreenId id, bool recordHistory = true, bool animate = false)
        {
            if (!_factories.TryGetValue(id, out var factory))
            {
                Debug.LogError($"[ScreenRouter] No factory registered for ScreenId.{id}");
                return;
            }

            if (id == ScreenId.Login)
            {
                _history.Clear();
            }
            else if (recordHistory && _current is { } departing && IsBackTarget(departing) && departing != id)
            {
                _history.RecordDeparture(departing);
            }

            if (_screenLayer.childCount > 0 &&
                _screenLayer[0] is IDisposable disposable)
            {
                disposable.Dispose();
            }

            _current = id;
            _screenLayer.Clear();
            var screen = factory();
            _screenLayer.Add(screen);
            if (animate)
            {
                screen.AddToClassList("screen--animate-in");
                screen.schedule.Execute(() => screen.RemoveFromClassList("screen--animate-in"));
            }

            // Restore primary-nav visibility; the incoming screen may change it afterwards.
            PrimaryNavVisibilityChanged?.Invoke(true);

            // Fires after the screen has been built so observers can run
            // screen-dependent logic against it.
            ScreenChanged?.Invoke(id);
        }

        // Login, settings and the account screens (create account, enter key,
        // reset password) are never back targets; every other screen is.
        private static bool IsBackTarget(ScreenId id) =>
            id is not (ScreenId.Login or ScreenId.Settings
                or ScreenId.CreateAccount or ScreenId.EnterKey
                or ScreenId.ResetPassword);

        public void SetPrimaryNavVisible(bool visible)
        {
            PrimaryNavVisibilityChanged?.Invoke(visible);
        }
    }
}
