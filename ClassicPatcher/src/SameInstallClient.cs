using System;
using System.Diagnostics;
using System.IO;

namespace ClassicPatcher {
    /// <summary>
    /// Holds a running game client of this folder, matched the way Engine.GameRunning matches
    /// it, so another window opens only beside a client of the same installation.
    /// </summary>
    internal sealed class SameInstallClient : IRunningClientLease {
        readonly Process process;

        SameInstallClient(Process process) {
            this.process = process;
        }

        public bool IsAlive {
            get {
                return !process.HasExited;
            }
        }

        /// <summary>
        /// Null when no client from root runs. A process whose path cannot be read is not
        /// counted, because it cannot be shown to belong to this folder.
        /// </summary>
        public static SameInstallClient Open(string root) {
            string executable = Path.GetFullPath(Path.Combine(root, "Neuz.exe"));
            SameInstallClient found = null;
            foreach (Process process in Process.GetProcessesByName("Neuz")) {
                bool same = false;
                try {
                    same = found == null && !process.HasExited && string.Equals(Path.GetFullPath(process.MainModule.FileName), executable, StringComparison.OrdinalIgnoreCase);
                } catch {
                }
                if (same) {
                    found = new SameInstallClient(process);
                } else {
                    process.Dispose();
                }
            }
            return found;
        }

        public void Dispose() {
            process.Dispose();
        }
    }
}
