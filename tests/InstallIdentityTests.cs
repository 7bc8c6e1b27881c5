/*
 * Runs the InstallIdentity.exe next to the test assembly with given arguments and checks that it
 * prints nothing and exits with the expected code for each input it refuses.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ClassicPatcher {
    public class InstallIdentityTests {
        /// <summary>
        /// Standard output is read to its end before WaitForExit so a full pipe cannot stall the
        /// child. Any output at all fails the test.
        /// </summary>
        static int Run(string arguments) {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallIdentity.exe"), arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start)) {
                Assert.Equal("", process.StandardOutput.ReadToEnd());
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        // Runs as root here, which is what Mono counts as an elevated run.
        [Theory]
        [InlineData("abc", 2)]
        [InlineData("0123456789abcdef0123456789abcdef", 3)]
        [InlineData("--verify C:\\Game C:\\Maintenance S-1-5-32-545", 8)]
        [InlineData("--verify Game C:\\Maintenance S-1-5-21-1-2-3-1001", 6)]
        public void ExitCodeTellsWhyNothingWasRecorded(string arguments, int code) {
            Assert.Equal(code, Run(arguments));
        }
    }
}
