/*
 * Opens a mail draft to support, with the app name and version as the subject.
 */
using UnityEngine;

namespace Fenverel.Updates
{
    /// <summary>Opens a support e-mail with the app version in the subject.</summary>
    public static class SupportLink
    {
        public const string Email = "support@studio.example";

        public static void Open()
        {
            // Escaping keeps the space and any other reserved characters valid inside the mailto
            // query.
            var subject = System.Uri.EscapeDataString("Fenverel " + Application.version);
            Application.OpenURL("mailto:" + Email + "?subject=" + subject);
        }
    }
}
