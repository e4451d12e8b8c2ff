using UnityEngine;

namespace VelvoVo.ZenneLor.Runtime.Config
{
    [CreateAssetMenu(fileName = "AppConfig", menuName = "ZenneLor/AppConfig")]
    public sealed class AppConfig : ScriptableObject
    {
        [SerializeField] private string _baseUrl = "http://localhost:8000";
        public string BaseUrl => _baseUrl;

        /// RSA public key (PEM) that authenticates release-update archives —
        /// the customer end of the auto-update trust chain. It is PUBLIC:
        /// shipping it in the client is correct.
        /// Wrong or empty simply means every release fails verification, never
        /// that an unsigned one is accepted.
        [SerializeField, TextArea(4, 12)] private string _releaseSigningPublicKey = "";
        public string ReleaseSigningPublicKey => _releaseSigningPublicKey;
    }
}
