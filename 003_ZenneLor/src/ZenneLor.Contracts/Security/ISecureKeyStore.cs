namespace VelvoVo.ZenneLor.Contracts.Security
{
    public interface ISecureKeyStore
    {
        string Get(string key);

        /// <summary>
        /// Persist a secret. Returns true only once it has actually reached the
        /// OS store.
        /// </summary>
        bool Set(string key, string value);

        void Delete(string key);
    }
}
