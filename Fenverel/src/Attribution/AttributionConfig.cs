/*
 * Constants for the attribution flow: the App Store identity, the names under which each
 * platform's dev key is looked up, the two prompt timings, and the preference keys its stored
 * flags use.
 */
namespace Fenverel.Attribution
{
    /// <summary>
    /// Everything there is to tune without reading the methods: the app identity, where the two
    /// dev keys are looked up, the two timings and the stored flags. Nothing else in the
    /// attribution flow carries an AppsFlyer literal.
    /// </summary>
    public static class AttributionConfig
    {
        /// <summary>
        /// The numeric App Store identity.
        /// </summary>
        public const string AppleAppId = "YOUR_APPLE_APP_ID";

        /// <summary>
        /// Where the iOS dev key is looked up, together with <see cref="AndroidDevKeyResource"/>
        /// for Android. The key is a secret: nothing ships with it.
        /// </summary>
        public const string IosDevKeyInfoKey = "FenverelAppsFlyerDevKey";

        /// <summary>
        /// An Android resource name, the counterpart of the iOS Info key above; only the name is
        /// held here, never the key.
        /// </summary>
        public const string AndroidDevKeyResource = "kk_appsflyer_dev_key";

        /// <summary>How long the SDK holds the app waiting for the ATT answer (section 4.3).</summary>
        public const int AttWaitSeconds = 60;

        /// <summary>Time for the app open to be sent before the standard prompt is shown over it (section 4.4).</summary>
        public const float AttAskDelaySeconds = 1.2f;

        /// <summary>
        /// The trailing version is part of each key, so a new key string starts from an empty
        /// stored value instead of reading the old one.
        /// </summary>
        public const string PrefsAttAsked = "attribution.att_asked.v1";
        public const string PrefsFirstMatch = "attribution.first_match.v1";
        /// <summary>
        /// A prefix, not a full key: each entry appends its own suffix to it, giving one stored
        /// flag per suffix.
        /// </summary>
        public const string PrefsLevelPrefix = "attribution.level.v1.";
    }
}
