/*
 * Combines two secret backends behind one key/value API, and either backend may be null. Get reads
 * the strong backend first and moves a value found only in the plain one across. Set writes to the
 * strong backend and removes the plain copy, falling back to plain when the strong write fails.
 * Delete clears both.
 */
namespace Fenverel.Core.Platform
{
    /// <summary>
    /// A strong backend in front of a plain one: reads prefer the strong store, and a value
    /// found only in the plain store is moved over once the strong store holds it.
    /// </summary>
    public sealed class SecretVault
    {
        readonly ISecretBackend _strong;
        readonly ISecretBackend _plain;

        public SecretVault(ISecretBackend strong, ISecretBackend plain)
        {
            _strong = strong;
            _plain = plain;
        }

        public string Get(string key)
        {
            if (_strong != null)
            {
                var held = _strong.Get(key);
                // An empty string counts as absent, so the lookup falls through to the plain
                // store.
                if (!string.IsNullOrEmpty(held)) return held;
            }
            if (_plain == null) return null;

            var value = _plain.Get(key);
            if (string.IsNullOrEmpty(value)) return null;

            // Migrate, and drop the plain copy only once the strong store reads it back.
            if (_strong != null && _strong.Set(key, value) && _strong.Get(key) == value)
                _plain.Delete(key);
            return value;
        }

        public bool Set(string key, string value)
        {
            if (_strong != null)
            {
                if (_strong.Set(key, value))
                {
                    _plain?.Delete(key);
                    return true;
                }
                // Removes any older value the strong store held, so a later Get cannot return it
                // ahead of the plain write.
                _strong.Delete(key);
            }
            // False when neither store accepted the value.
            return _plain != null && _plain.Set(key, value);
        }

        public void Delete(string key)
        {
            _strong?.Delete(key);
            _plain?.Delete(key);
        }
    }
}
