using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ClassicPatcher {
    public class LaunchTests {
        [Fact]
        public void SettingsChangesShowAndDefaultsNeverOverwrite() {
            string game = StandIn.NewFolder();
            try {
                // A folder without neuz.ini reads as null. EnsureDefault then creates one whose
                // resolution is 1024 768.
                Assert.Null(DisplaySettings.Read(game));
                DisplaySettings.EnsureDefault(game);
                string defaults = DisplaySettings.Read(game);
                Assert.Equal(new[] { "1024", "768" }, DisplaySettings.Value(defaults, "resolution"));
                File.WriteAllText(Path.Combine(game, "neuz.ini"), "language 7\r\nresolution 800 600\r\n");
                // EnsureDefault leaves an existing file byte for byte. Write replaces the
                // resolution line in place, keeps the other lines and appends the fullscreen line
                // that was missing.
                DisplaySettings.EnsureDefault(game);
                Assert.Equal("language 7\r\nresolution 800 600\r\n", DisplaySettings.Read(game));
                DisplaySettings.Write(game, 1920, 1080, true);
                Assert.Equal("language 7\r\nresolution 1920 1080\r\nfullscreen 1\r\n", DisplaySettings.Read(game));
            } finally {
                StandIn.Remove(game);
            }
        }

        [Fact]
        public void GateStartsTheClientInItsFolderUnlessCancelled() {
            string game = StandIn.NewFolder();
            try {
                string executable = Path.Combine(game, "Neuz.exe");
                File.Copy(StandIn.Executable, executable);
                DisplaySettings.EnsureDefault(game);
                // A cancel callback that returns true makes StartVerified throw
                // OperationCanceledException without starting anything, so zero clients run.
                Assert.Throws<OperationCanceledException>(() => LaunchGate.StartVerified(executable, game, () => true));
                Assert.Equal(0, StandIn.WaitFor(game, 0));
                LaunchGate.StartVerified(executable, game, () => false);
                Assert.Equal(1, StandIn.WaitFor(game, 1));
                Assert.True(Engine.GameRunning(game));
                // The client reads its settings from its working folder.
                Assert.True(File.Exists("/proc/" + StandIn.Running(game)[0].Id + "/cwd/neuz.ini"));
            } finally {
                StandIn.Remove(game);
            }
        }

        [Fact]
        public void RunningClientCountsOnlyFromItsOwnFolder() {
            string game = StandIn.NewFolder(), other = StandIn.NewFolder();
            try {
                foreach (string folder in new[] { game, other }) File.Copy(StandIn.Executable, Path.Combine(folder, "Neuz.exe"));
                // A client from another folder is started first, so the null from Open(game) shows
                // that the same executable name elsewhere does not count.
                Process.Start(new ProcessStartInfo(Path.Combine(other, "Neuz.exe")) { UseShellExecute = false }).Dispose();
                Assert.Equal(1, StandIn.WaitFor(other, 1));
                Assert.Null(SameInstallClient.Open(game));
                Process client = Process.Start(new ProcessStartInfo(Path.Combine(game, "Neuz.exe")) { UseShellExecute = false });
                Assert.Equal(1, StandIn.WaitFor(game, 1));
                // The lease follows that one process: IsAlive turns false once the client is
                // killed and has exited.
                using (IRunningClientLease lease = SameInstallClient.Open(game)) {
                    Assert.True(lease.IsAlive);
                    client.Kill();
                    client.WaitForExit();
                    Assert.False(lease.IsAlive);
                }
            } finally {
                StandIn.Remove(game);
                StandIn.Remove(other);
            }
        }
    }
}
