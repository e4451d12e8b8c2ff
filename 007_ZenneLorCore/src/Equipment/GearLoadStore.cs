using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.Equipment
{
    /// <summary>Session-scoped record of gear loads in flight, for the view's loading spinner.
    ///
    /// Identity is a per-<see cref="Begin"/> ticket, not the item: the same item (or the same
    /// unnamed upload) can be under two loads at once, so each writer ends its own ticket and
    /// the overlay reads the newest open one.</summary>
    public sealed class GearLoadStore
    {
        private readonly List<(int Ticket, string Name)> _loads = new List<(int, string)>();
        private int _nextTicket;

        public event Action? Changed;

        public bool IsLoading => _loads.Count > 0;

        /// <summary>The newest open load — the most recent wins if several overlap.</summary>
        public string? LoadingName =>
            IsLoading ? _loads[_loads.Count - 1].Name : null;

        internal int Begin(string name)
        {
            var ticket = ++_nextTicket;
            _loads.Add((ticket, name ?? string.Empty));
            Changed?.Invoke();
            return ticket;
        }

        internal void End(int ticket)
        {
            var i = _loads.FindIndex(load => load.Ticket == ticket);
            if (i < 0) return;
            _loads.RemoveAt(i);
            Changed?.Invoke();
        }
    }
}
