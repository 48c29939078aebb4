/*
 * Contract for storing, reading and deleting string secrets by key; Set returns a flag.
 */
namespace Fenverel.Core.Platform
{
    public interface ISecretBackend
    {
        bool Set(string key, string value);

        string Get(string key);

        void Delete(string key);
    }
}
