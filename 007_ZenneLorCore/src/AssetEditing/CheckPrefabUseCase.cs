using System;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Equipment;
using VelvoVo.ZenneLor.Core.Auth;

namespace VelvoVo.ZenneLor.Core.AssetEditing
{
    /// <summary>Reads what the prefab on show needs (its mesh checker) and has missing, and says so in the panel.
    /// The panel asks — when the prefab loads and after each tool's own run: nothing here is a task of its own,
    /// and a prefab that is no longer shown clears it.</summary>
    public sealed class CheckPrefabUseCase
    {
        private readonly IPrefabChecker _checker;
        private readonly PrefabWarningsStore _store;
        private readonly PrefabEditStore _prefabEditStore;
        private readonly SessionStore _sessionStore;
        private readonly ILogger _logger;

        /// <summary>What was last read, so the panel's repeated asks for an unchanged prefab are no-ops.</summary>
        private PrefabSnapshotDto _checkedFor;

        public CheckPrefabUseCase(
            IPrefabChecker checker,
            PrefabWarningsStore store,
            PrefabEditStore prefabEditStore,
            SessionStore sessionStore,
            ILogger logger)
        {
            _checker = checker;
            _store = store;
            _prefabEditStore = prefabEditStore;
            _sessionStore = sessionStore;
            _logger = logger;
        }

        /// <summary>Reads the needs once per show of the prefab: silence before an admin session is live, and
        /// nothing while a change, a save, a tool or a tint runs (their own finish asks for a read).</summary>
        public void Execute()
        {
            if (!_sessionStore.IsAdmin) return;
            var snapshot = _prefabEditStore.Saved;
            if (snapshot?.PrefabPath == null)
            {
                // Nothing shown — the next one is a new question.
                _checkedFor = null;
                if (!_store.IsChanging) _store.Cleared(); // a re-read that came back null (file gone) clears what it found
                return;
            }
            if (ReferenceEquals(snapshot, _checkedFor) || _store.IsChanging || _prefabEditStore.IsSaving
                || _prefabEditStore.RunningTool != null || _prefabEditStore.IsTinting) return;
            _checkedFor = snapshot;
            try
            {
                var result = _checker.Check(snapshot.PrefabPath);
                if (result.IsSuccess) _store.Checked(snapshot.PrefabPath, result.Value.Warnings);
                else _store.CheckFailed(snapshot.PrefabPath, result.Error);
            }
            catch (Exception e)
            {
                _logger.LogError($"[Warnings] Checking {snapshot.PrefabPath} failed: {e}");
                _store.CheckFailed(snapshot.PrefabPath, "Checking it failed: " + e.Message);
            }
        }

        /// <summary>Again for the prefab on show now, whatever has asked before — a tool's fix just changed it.</summary>
        public void Recheck() { _checkedFor = null; Execute(); }
    }
}
