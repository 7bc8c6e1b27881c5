using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ClassicPatcher {
    /// <summary>
    /// Game folders in the temporary folder, and the Neuz stand-in that the test project builds
    /// from stubs/neuz/neuz.c.
    /// </summary>
    internal static class StandIn {
        public static readonly string Executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Neuz.exe");

        public static string NewFolder() {
            string folder = Path.Combine(Path.GetTempPath(), "calritec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Waits up to five seconds for count stand-ins started from folder, and returns how many
        /// there are.
        /// </summary>
        public static int WaitFor(string folder, int count) {
            for (int i = 0; i < 50 && Running(folder).Count != count; i++) Thread.Sleep(100);
            return Running(folder).Count;
        }

        public static List<Process> Running(string folder) {
            string executable = Path.Combine(folder, "Neuz.exe");
            return Process.GetProcessesByName("Neuz").Where(p => {
                try { return p.MainModule.FileName == executable; } catch { return false; }
            }).ToList();
        }

        public static void Remove(string folder) {
            foreach (Process process in Running(folder)) using (process) { process.Kill(); process.WaitForExit(); }
            Directory.Delete(folder, true);
        }
    }
}
