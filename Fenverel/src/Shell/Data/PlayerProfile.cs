/*
 * Immutable profile values; missing avatar and country fall back to defaults, while the name is
 * stored unchecked.
 */
namespace Fenverel.Shell.Data
{
    /// <summary>
    /// The profile fields. The avatar defaults to p_free_01 and the country code to SA.
    /// </summary>
    public sealed class PlayerProfile
    {
        public readonly string Name;
        public readonly string AvatarId;
        public readonly string CountryCode;
        public readonly string FrameId;   // null = no frame
        public readonly string CardBackId; // null = the default back

        public PlayerProfile(string name, string avatarId, string countryCode = "SA",
            string frameId = null, string cardBackId = null)
        {
            Name = name;
            // Null or empty becomes "p_free_01", so AvatarId is never empty. Retired ids are kept
            // as given.
            AvatarId = string.IsNullOrEmpty(avatarId) ? "p_free_01" : avatarId;
            CountryCode = string.IsNullOrEmpty(countryCode) ? "SA" : countryCode;
            FrameId = frameId;
            CardBackId = cardBackId;
        }
    }
}
