using System;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    ///   Holder that lets the shell guard outgoing navigation without the screens
    ///   depending on app composition. The shell installs an interceptor around a
    ///   builder screen; a screen with unsaved work asks
    ///   <see cref="Intercept"/> before navigating away and defers the navigation
    ///   to the continuation when it returns true (a confirm modal is open).
    /// </summary>
    public sealed class NavigationGuard
    {
        private Action<Action> _interceptor;

        /// <summary>
        ///   Installs the interceptor — it receives the navigation to perform once
        ///   the user agrees to proceed.
        /// </summary>
        public void Set(Action<Action> interceptor)
        {
            _interceptor = interceptor;
        }

        /// <summary>
        ///   Removes the interceptor — outgoing navigation in the screen runs
        ///   unguarded again.
        /// </summary>
        public void Clear()
        {
            _interceptor = null;
        }

        /// <returns>
        ///   True when the interceptor took the navigation (confirm modal open);
        ///   false when no interceptor is set and navigation should proceed.
        /// </returns>
        public bool Intercept(Action navigate)
        {
            if (_interceptor == null)
            {
                return false;
            }

            _interceptor(navigate);
            return true;
        }
    }
}
