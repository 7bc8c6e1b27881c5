using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ClassicPatcher {
    internal static class LaunchGate {
        /// <summary>
        /// The executable stays open with FileShare.Read from before the cancel check until the
        /// process has started, so nothing can rewrite it after it was verified.
        /// </summary>
        public static void StartVerified(string executable, string directory, Func<bool> cancelled) {
            Engine.NoLinks(executable);
            using (new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (cancelled()) {
                    throw new OperationCanceledException("Start cancelled.");
                }
                // Unix starts only files marked executable, and downloaded files are written
                // without that mark; Windows has none.
                if (Environment.OSVersion.Platform == PlatformID.Unix && chmod(executable, Convert.ToInt32("755", 8)) != 0) {
                    throw new IOException("The game could not be marked as a program. Check the game folder's permissions.");
                }
                using (Process started = Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = directory, UseShellExecute = false })) {
                    if (started == null) {
                        throw new IOException("Windows did not start the game. Click Check Updates and try again.");
                    }
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int chmod(string path, int mode);
    }
}
