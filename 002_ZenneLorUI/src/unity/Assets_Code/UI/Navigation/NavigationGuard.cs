using System;

namespace VelvoVo.ZenneLor.UI.Navigation
{
    /// <summary>
    /// Interception point for user-initiated navigation: it is asked, explicitly,
    /// "is it safe to leave?"
    ///
    /// <para>Owns the decision, not the confirmation UI: the dirty-check and the confirm modal
    /// are the caller's interceptor — the guard only answers "may I navigate?".
    /// With no interceptor registered the guard is inert and every navigation proceeds.</para>
    /// </summary>
    public sealed class NavigationGuard
    {
        private Action<Action> _interceptor;

        /// <summary>
        /// Registers <paramref name="interceptor"/>. It receives the desired navigation as an
        /// <see cref="Action"/> and must invoke it — now or later — only when it is safe to
        /// proceed. Not invoking it leaves the navigator exactly where it is.
        /// </summary>
        public void Set(Action<Action> interceptor) => _interceptor = interceptor;

        public void Clear() => _interceptor = null;

        /// <returns>
        /// <c>true</c> when an interceptor is registered and has taken ownership of this
        /// navigation (the caller should stop, leaving its state untouched); <c>false</c>
        /// when no interceptor is registered and the caller may proceed immediately.
        /// </returns>
        public bool Intercept(Action navigate)
        {
            if (_interceptor == null)
                return false;

            _interceptor(navigate);
            return true;
        }
    }
}
