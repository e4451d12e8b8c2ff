/*
 * Holds what is known about an external dvc program and a pull run through it, updated only by the
 * internal methods here and announced through Changed after every update that changes state. Each
 * method sets a related group of properties together before raising Changed, so a listener reads
 * them in a consistent combination. Choosing the program and pulling are tracked by separate
 * flags. Error is cleared when a step begins or succeeds and set when one fails.
 */
using System;
using System.Collections.Generic;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>
    /// What is known about dvc on this machine: the program it runs and the pull in progress.
    /// </summary>
    public sealed class DvcStore
    {
        public event Action Changed;

        public string Program { get; private set; }
        public bool IsLoaded { get; private set; }
        public bool IsChoosing { get; private set; }
        public bool IsPulling { get; private set; }
        public string PullTarget { get; private set; }
        public bool Pulled { get; private set; }
        public IReadOnlyList<string> Output => _output;
        public string Error { get; private set; }

        /// <summary>How many lines dvc's own printout is kept to.</summary>
        public const int OutputLinesKept = 8;

        private readonly List<string> _output = new();

        /// <summary>
        /// While a pull is running, its target, result, error and printout are kept, so loading the
        /// program mid-pull does not wipe what the pull is reporting.
        /// </summary>
        internal void Loaded(string program)
        {
            Program = program;
            IsLoaded = true;
            if (!IsPulling)
            {
                PullTarget = null;
                Pulled = false;
                Error = null;
                _output.Clear();
            }
            Changed?.Invoke();
        }

        internal void BeginChoosing()
        {
            IsChoosing = true;
            Error = null;
            Changed?.Invoke();
        }

        internal void Chosen(string program)
        {
            IsChoosing = false;
            Program = program;
            Error = null;
            Changed?.Invoke();
        }

        internal void ChooseFailed(string error)
        {
            IsChoosing = false;
            Error = error;
            Changed?.Invoke();
        }

        internal void BeginPulling(string target)
        {
            IsPulling = true;
            PullTarget = target;
            Pulled = false;
            Error = null;
            _output.Clear();
            Changed?.Invoke();
        }

        /// <summary>
        /// One line of what dvc has printed.
        /// </summary>
        internal void OutputLine(string line)
        {
            // Blank or whitespace-only lines are dropped without raising Changed.
            if (string.IsNullOrWhiteSpace(line)) return;
            _output.Add(line);
            if (_output.Count > OutputLinesKept)
            {
                // Keeps only the newest lines: with 8 kept and a ninth line added, the count is 9,
                // so one line, the oldest, is removed.
                _output.RemoveRange(0, _output.Count - OutputLinesKept);
            }
            Changed?.Invoke();
        }

        internal void PullDone()
        {
            // Output is not cleared here, so the last printed lines stay visible after the pull
            // ends.
            IsPulling = false;
            Pulled = true;
            Error = null;
            Changed?.Invoke();
        }

        internal void PullFailed(string error)
        {
            // PullTarget is left set, so a listener can still tell which pull failed.
            IsPulling = false;
            Pulled = false;
            Error = error;
            Changed?.Invoke();
        }
    }
}
