/*
 * Onboarding constants shared by the intro, name and phone screens: page count, name length
 * bounds, phone and OTP sizes, the defaults a new profile starts with, and the preference keys the
 * flow saves under. ProfileSave lists the answers a profile save can end in.
 */
namespace Fenverel.Shell.Data
{
    /// <summary>
    /// Every number the flow holds, in one place: three screens and the signed-in name
    /// must not each carry a private copy of 16 or 10, because the server is the one
    /// that decides, and the two must agree exactly which names and numbers it accepts.
    /// </summary>
    public static class OnboardingConfig
    {
        public const int IntroPages = 3;
        public const int NameMin = 3;
        public const int NameMax = 16;

        /// <summary>The digits of a Saudi mobile number in its local form.</summary>
        public const int PhoneLength = 10;

        /// <summary>The character bound the phone input is truncated to: the digits plus
        /// room for the spaces the keypad inserts as they are typed. Not a data limit.</summary>
        public const int PhoneInputMax = 15;

        /// <summary>The one country the login screen reads today.</summary>
        public const string E164Country = "+966";
        /// <summary>
        /// The code field holds up to six digits but accepts as few as four; a new code can be
        /// requested again after 60 seconds.
        /// </summary>
        public const int OtpLength = 6;
        public const int OtpMinLength = 4;
        public const int OtpResendSeconds = 60;
        /// <summary>
        /// The avatar asset a new profile starts with, alongside DefaultFrame and DefaultCardBack
        /// below.
        /// </summary>
        public const string DefaultAvatar = "p_free_01";
        /// <summary>
        /// A two-letter country code, unlike E164Country, which is a dialling prefix.
        /// </summary>
        public const string DefaultCountry = "SA";

        /// <summary>
        /// The first frame every account wears before it has bought another.
        /// </summary>
        public const string DefaultFrame = "frame_basic";

        /// <summary>
        /// Same reasoning, for the back a card is drawn with: the classic design is what a
        /// brand-new account dresses with, so a never-bought back arrives as the asset instead of
        /// an empty artwork field.
        /// </summary>
        public const string DefaultCardBack = "cardback_classic";

        /// <summary>
        /// PrefsDone carries no version suffix, unlike the profile, session and counter keys.
        /// </summary>
        public const string PrefsDone = "onboarding.done";
        public const string PrefsProfile = "onboarding.profile.v1";
        public const string PrefsSession = "onboarding.session.v1";
        public const string PrefsCounters = "profile.counters.v1";

        /// <summary>Whether this device has had its one pass through the permission sheet.</summary>
        public const string PrefsPermissionsShown = "onboarding.permissions.shown";
    }

    /// <summary>
    /// One answer to a save. The screen sends the user back to the one field that needs
    /// changing rather than speaking a generic failure.
    /// </summary>
    public enum ProfileSave
    {
        /// <summary>
        /// Only Saved means the profile was stored; every other value names what stopped it.
        /// </summary>
        Saved,
        Invalid,
        Offensive,
        Refused,
        Unreachable,
        NameTooSoon,
    }
}
