/*
 * Shows the Windows open-file dialog through GetOpenFileNameW and returns the chosen full path, or
 * null on cancel or error. Open picks the extension list and waits one frame. WindowsOpen then
 * builds the filter string, allocates an unmanaged buffer for the result path, fills the
 * OpenFileName struct, and frees the buffer on every path. The native call runs synchronously on
 * the frame it resumes on, so the app waits until the dialog closes.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Fenverel.Core.Platform
{
    // The native file dialog for the Windows standalone, through comdlg32 by P/Invoke: part of
    // Windows, so no plugin is needed.
    internal static class DesktopFilePicker
    {
        [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetOpenFileNameW(ref OpenFileName ofn);

        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        /// <summary>
        /// These flags require an existing path and file, leave the process's current directory
        /// unchanged, and use the Explorer-style dialog.
        /// </summary>
        const int OFN_FILEMUSTEXIST = 0x1000, OFN_PATHMUSTEXIST = 0x0800, OFN_NOCHANGEDIR = 0x0008, OFN_EXPLORER = 0x00080000;
        /// <summary>
        /// Buffer size in UTF-16 characters. The allocation doubles it to get bytes, and nMaxFile
        /// passes the character count.
        /// </summary>
        const int MaxPath = 4096;

        public static async Awaitable<string> Open(bool image, string[] extensions)
        {
            // Images always use jpg, jpeg, png and webp and ignore the extensions argument. For
            // audio, a null or empty list falls back to mp3.
            var exts = image ? new[] { "jpg", "jpeg", "png", "webp" } : (extensions is { Length: > 0 } ? extensions : new[] { "mp3" });
            // Let the button's own click event finish before the modal dialog opens.
            await Awaitable.NextFrameAsync();
            return WindowsOpen(image, exts);
        }

        // Filter rows are "<label>\0<pattern>\0" pairs, double-null terminated (the Win32 contract).
        static string WindowsOpen(bool image, string[] exts)
        {
            // Leading dots are stripped, so "mp3" and ".mp3" both become "*.mp3". For
            // {"mp3","wav"} the filter reads "Audio (*.mp3;*.wav)\0*.mp3;*.wav\0\0".
            var globs = Array.ConvertAll(exts, e => "*." + e.TrimStart('.'));
            var spec = string.Join(";", globs);
            var label = image ? "Images" : "Audio";

            var buf = Marshal.AllocHGlobal(MaxPath * 2);
            try
            {
                // An empty initial filename — allocated memory is not zeroed, and
                // GetOpenFileName writes the chosen path here.
                Marshal.WriteInt16(buf, 0);
                var ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf<OpenFileName>(),
                    hwndOwner = GetActiveWindow(),
                    lpstrFilter = label + " (" + spec + ")\0" + spec + "\0\0",
                    nFilterIndex = 1,
                    lpstrFile = buf,
                    nMaxFile = MaxPath,
                    lpstrTitle = image ? "كنكان — اختر صورة" : "كنكان — اختر ملفًا صوتيًا",
                    Flags = OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_NOCHANGEDIR | OFN_EXPLORER,
                };
                if (!GetOpenFileNameW(ref ofn)) return null; // cancelled, or the commdlg call failed
                // Reads up to the first null character, which holds one path because multi-select
                // is not requested.
                var path = Marshal.PtrToStringUni(buf);
                return string.IsNullOrEmpty(path) ? null : path;
            }
            catch (Exception e) { Debug.LogWarning("[DesktopFilePicker] " + e.Message); return null; }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Field order and types mirror the Win32 OPENFILENAMEW layout. lStructSize tells the
        /// dialog which layout it was given, so fields must not be reordered or removed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner, hInstance;
            public string lpstrFilter, lpstrCustomFilter;
            public int nMaxCustFilter, nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir, lpstrTitle;
            public int Flags;
            public short nFileOffset, nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData, lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved, FlagsEx;
        }
    }
}
