using System.Diagnostics;
using System.IO;
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Core.Platform
{
    // fenverel:// deep links on the Windows standalone.
    //
    // Each build registers the protocol under HKCU itself. A launch that carries a link writes
    // it to a pending file and exits at once; the running instance picks it up via TakePending.
    public static class DesktopLinks
    {
        const string LinkArg = "-kk-link";

        static string PendingFile => Path.Combine(Application.persistentDataPath, "fenverel-link.txt");

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void HandOffOrRegister()
        {
            var args = System.Environment.GetCommandLineArgs();
            // The registered command puts the link right after -kk-link, so args[i+1] is the URL.
            // A missing value or another scheme writes nothing, but the process still exits.
            var i = System.Array.IndexOf(args, LinkArg);
            if (i >= 0)
            {
                try
                {
                    var url = i + 1 < args.Length ? args[i + 1] : null;
                    if (!string.IsNullOrEmpty(url) && url.StartsWith("fenverel://", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Commit atomically: a reader opening it while it is being written
                        // takes a sharing violation and loses the link for good.
                        var tmp = PendingFile + ".tmp";
                        File.WriteAllText(tmp, url);
                        if (File.Exists(PendingFile)) File.Delete(PendingFile);
                        // The old file is deleted first because File.Move throws when the target
                        // exists, so a new link replaces any unread one.
                        File.Move(tmp, PendingFile);
                    }
                }
                catch (System.Exception) { }
                // Exit at once: the link is already handed over.
                Process.GetCurrentProcess().Kill();
                return;
            }

            Register();
        }

        // Writes from whatever build just ran, so protocol handling follows the newest
        // executable without anyone having to reinstall.
        static void Register()
        {
            try
            {
                // Derives the executable from the data folder: a folder named Game_Data gives
                // Game.exe beside it. If that file does not exist, the running process's own
                // module path is used instead.
                var exe = Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? "",
                    Path.GetFileNameWithoutExtension(Application.dataPath).Replace("_Data", "") + ".exe");
                if (!File.Exists(exe)) exe = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(exe)) return;
                exe = Path.GetFullPath(exe);

                // The quotes are backslash-escaped for reg.exe's argument parsing, so the stored
                // command reads "<exe>" -batchmode -nographics -nolog -kk-link "%1", with %1
                // replaced by the link. The batchmode and nographics switches keep the hand-off
                // launch windowless.
                var cmd = $"\\\"{exe}\\\" -batchmode -nographics -nolog {LinkArg} \\\"%1\\\"";
                // The default value "URL:Fenverel" and an empty "URL Protocol" value mark the key as
                // a URL scheme. /f overwrites without prompting, so every startup can rerun these
                // commands.
                Reg("add \"HKCU\\Software\\Classes\\fenverel\" /ve /d \"URL:Fenverel\" /f");
                Reg("add \"HKCU\\Software\\Classes\\fenverel\" /v \"URL Protocol\" /d \"\" /f");
                Reg($"add \"HKCU\\Software\\Classes\\fenverel\\shell\\open\\command\" /ve /d \"{cmd}\" /f");
            }
            catch (System.Exception e) { UnityEngine.Debug.LogWarning("[DesktopLinks] register: " + e.Message); }
        }

        static void Reg(string arguments)
        {
            var psi = new ProcessStartInfo("reg.exe", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var p = Process.Start(psi))
            {
                // Drain both pipes before waiting, so a full output buffer cannot block the child.
                p.StandardOutput.ReadToEnd();
                var stderr = p.StandardError.ReadToEnd();
                p.WaitForExit(5000);
                if (p.ExitCode != 0)
                    UnityEngine.Debug.LogWarning($"[DesktopLinks] reg {p.ExitCode} {stderr.Trim()}");
            }
        }

        public static void ClearPending()
        { try { if (File.Exists(PendingFile)) File.Delete(PendingFile); } catch (System.Exception) { } }

        // Polled every frame; only every 15th frame touches the disk.
        public static string TakePending(System.Func<string, bool> accept = null)
        {
            // At 60 frames per second this gives four disk checks a second. The frames in between
            // return null without touching the file.
            if (Time.frameCount % 15 != 0) return null;
            try
            {
                if (!File.Exists(PendingFile)) return null;
                var line = File.ReadAllText(PendingFile).Trim();
                // A link the reader does not accept stays in the file for the next reader.
                if (accept != null && line.Length > 0 && !accept(line)) return null;
                // The file is deleted right after reading, so each link is returned once. A blank
                // file is still consumed and yields null.
                File.Delete(PendingFile);
                return string.IsNullOrEmpty(line) ? null : line;
            }
            catch (System.Exception) { return null; }
        }
    }
}
