/*
 * Static entry point for secrets, built lazily on first use as a SecretVault with no strong
 * backend and a PlayerPrefs backend. Every secret therefore goes to PlayerPrefs under the kk.s.
 * prefix.
 */
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>
    /// Secret storage: a native secure store where there is one, falling back to
    /// PlayerPrefs storage when it is unavailable.
    /// </summary>
    public static class SecureStore
    {
        /// <summary>The unencrypted fallback's own namespace, so deleting a fallback entry
        /// touches no other PlayerPrefs Fenverel stores.</summary>
        public const string PlainPrefix = "kk.s.";

        static SecretVault _vault;
        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        static SecretVault Vault => _vault ?? (_vault = new SecretVault(Strong(), Plain()));

        public static bool Set(string key, string value) => Vault.Set(key, value);
        public static string Get(string key) => Vault.Get(key);
        public static void Delete(string key) => Vault.Delete(key);

        // No native secure store on this build.
        static ISecretBackend Strong() => null;

        static ISecretBackend Plain() => new PlayerPrefsBackend();

        public sealed class PlayerPrefsBackend : ISecretBackend
        {
            public bool Set(string key, string value)
            {
                // Always reports success. Keys are prefixed, so the key "token" is stored as
                // "kk.s.token".
                PlayerPrefs.SetString(PlainPrefix + key, value);
                PlayerPrefs.Save();
                return true;
            }

            // "" and null both mean no value.
            public string Get(string key)
            {
                var value = PlayerPrefs.GetString(PlainPrefix + key, null);
                return string.IsNullOrEmpty(value) ? null : value;
            }

            public void Delete(string key)
            {
                // Skips the Save when the key is absent, so deleting a missing secret writes
                // nothing.
                if (!PlayerPrefs.HasKey(PlainPrefix + key)) return;
                PlayerPrefs.DeleteKey(PlainPrefix + key);
                PlayerPrefs.Save();
            }
        }
    }
}
