/*
 * Sends share text to the ShareText bridge when one is assigned. When none is assigned, or the
 * bridge throws, it copies the text to the system clipboard instead and shows a notice on
 * frameRoot if one was given.
 */
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
    /// <summary>
    /// The one share seam every surface uses. Without a platform bridge it
    /// falls back to copying the text and showing a toast; builds that want
    /// the OS share sheet set <see cref="ShareText"/>.
    /// </summary>
    public static class ProgressShare
    {
        /// <summary>
        /// Optional platform share: assign the OS-sheet bridge at host boot;
        /// null → copy+toast.
        /// </summary>
        public static System.Action<string, string> ShareText;

        public static void Share(VisualElement frameRoot, string text, string subject = null)
        {
            if (ShareText != null)
            {
                // A throwing bridge is logged and then falls through to the copy path, so the user
                // still gets the text.
                try { ShareText(text, subject); return; }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            GUIUtility.systemCopyBuffer = text;
            // A null frameRoot still copies the text but shows no notice.
            if (frameRoot != null) KkToast.Show(frameRoot, Loc.Tr("store.invite.copied"), 330f);
        }
    }
}
