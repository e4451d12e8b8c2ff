using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;
using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// Picks the OS keystore for the current platform: the Keychain on macOS,
    /// DPAPI on Windows, and an unencrypted file store on every other platform.
    /// </summary>
    public static class SecureKeyStoreFactory
    {
        private const string KeychainService = "co.velvovo.zennelor";

        // Editor builds do not share Keychain items with the Player; a dev's
        // editor secrets must never land on the store a shipped app would read.
        private const string KeychainServiceEditor = "co.velvovo.zennelor.editor";

        public static ISecureKeyStore Create(VelvoVo.ZenneLor.Contracts.Logging.ILogger logger)
        {
            switch (Application.platform)
            {
                case RuntimePlatform.OSXPlayer:
                    return new KeychainSecureKeyStore(logger, KeychainService);

                case RuntimePlatform.OSXEditor:
                    return new KeychainSecureKeyStore(logger, KeychainServiceEditor);

                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return new DpapiSecureKeyStore(logger);

                default:
                    return new UnprotectedFileKeyStore(logger);
            }
        }
    }
}
