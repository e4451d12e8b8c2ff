using System;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Http
{
    /// <summary>
    /// This installation's id, sent with every API request: random, made on first run and kept in the key store.
    /// </summary>
    public static class InstallIdentity
    {
        private const string Key = "zennelor_install_id";

        public static string Resolve(ISecureKeyStore keyStore, ILogger logger)
        {
            string stored = keyStore.Get(Key);
            if (!string.IsNullOrEmpty(stored))
            {
                return stored;
            }

            string id = Guid.NewGuid().ToString("D");
            if (!keyStore.Set(Key, id))
            {
                logger.LogWarning("[InstallIdentity] Could not store the install id; the next run will get a new one.");
            }
            return id;
        }
    }
}
