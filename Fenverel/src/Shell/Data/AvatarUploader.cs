/*
 * Uploads a photo file as the signed-in account's avatar and turns the reply into either a usable
 * avatar Id or a message key. The returned Id must be a custom Id or one the catalog knows, so
 * only such Ids reach the rest of the profile code.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    /// <summary>One finished upload: the new avatar Id, or on failure the key of the message that is shown instead.</summary>
    public readonly struct AvatarUpload
    {
        public readonly string AvatarId;
        public readonly string Key;
        public AvatarUpload(string avatarId, string key) { AvatarId = avatarId; Key = key; }
        /// <summary>
        /// Success is defined by the Id alone; Key is null whenever the upload succeeded.
        /// </summary>
        public bool Ok => AvatarId != null;
    }

    /// <summary>Uploads the profile photo of the signed-in account.</summary>
    public static class AvatarUploader
    {
        public const string Path = "/users/me/avatar";

        /// <summary>The key returned when the server refuses the upload for lack of a subscription.</summary>
        public const string SubscriptionRequired = "SUBSCRIPTION_REQUIRED";

        /// <summary>Uploads a file that already exists on the device.</summary>
        public static async Awaitable<AvatarUpload> Upload(string filePath)
        {
            // The file goes up as the form field "file".
            var r = await Api.Upload(Path, "file", filePath);
            // The server's own key wins. Without one, a 403 (Forbidden) maps to the subscription
            // constant; any other failure uses its upper-cased enum name.
            if (!r.Ok) return new AvatarUpload(null, string.IsNullOrEmpty(r.Key) ? r.Failure == ApiFailure.Forbidden ? SubscriptionRequired : r.Failure.ToString().ToUpperInvariant() : r.Key);
            var id = JsonRead.Str(r.Map, "avatarId");
            // A reply without an acceptable avatarId reads as MALFORMED, not as success.
            return AvatarImages.IsCustom(id) || AvatarCatalog.IsKnown(id) ? new AvatarUpload(id, null) : new AvatarUpload(null, "MALFORMED");
        }
    }
}
