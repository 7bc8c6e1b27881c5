using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace ClassicPatcher {
    /// <summary>
    /// The engine as the Launcher joins it: HttpTransport against the stand-in update server on
    /// loopback, starts through LaunchGate.
    /// </summary>
    public sealed class EngineTests : IDisposable {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets fresh folders and a fresh
        /// server list.
        /// </summary>
        readonly string release = StandIn.NewFolder(), game = StandIn.NewFolder();
        readonly List<UpdateServer> servers = new List<UpdateServer>();
        /// <summary>
        /// This flag is read by the running-game callback given to every Engine. While it is true,
        /// the engine sees the game as running whatever processes actually exist.
        /// </summary>
        bool gameStarting;

        public EngineTests() {
            File.Copy(StandIn.Executable, Path.Combine(release, "Neuz.exe"));
            Directory.CreateDirectory(Path.Combine(release, "client"));
            File.WriteAllText(Path.Combine(release, "client", "welcome.txt"), "welcome");
            File.WriteAllText(Path.Combine(release, "Data.res"), "resource");
        }

        public void Dispose() {
            foreach (UpdateServer server in servers) server.Dispose();
            StandIn.Remove(game);
            StandIn.Remove(release);
        }

        /// <summary>
        /// Finds a free port by binding to port 0, reading the port and releasing it, then starts a
        /// server there. A server made later in the same test gets a larger releaseId, which the
        /// downgrade test relies on.
        /// </summary>
        string Serve() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The engine's own assembly is passed as the compatible launcher, so its hash is the
            // one the signed manifest lists.
            servers.Add(new UpdateServer(port, release, typeof(Engine).Assembly.Location));
            return "http://127.0.0.1:" + port + "/flyff/patcher/classic/";
        }

        Engine Open(ITransport transport) {
            return new Engine(game, UpdateServer.Key(), transport, () => gameStarting || Engine.GameRunning(game));
        }

        Engine Open(string endpoint) {
            return Open(new HttpTransport(endpoint));
        }

        /// <summary>
        /// A start callback that runs the executable through LaunchGate. The gate aborts when the
        /// engine's CancelRequested is true.
        /// </summary>
        static Action<string> Gate(Engine engine, string game) {
            return executable => LaunchGate.StartVerified(executable, game, () => engine.CancelRequested);
        }

        string Installed(string name) {
            return File.ReadAllText(Path.Combine(game, name));
        }

        [Fact]
        public void QuickCheckInstallsAnEmptyFolder() {
            using (Engine engine = Open(Serve())) {
                engine.Update(false);
                Assert.True(engine.Ready);
                // The 3 downloads are the three release files: Neuz.exe, client/welcome.txt and
                // Data.res.
                Assert.Equal(3, engine.DownloadedFiles);
                Assert.Equal("welcome", Installed("client/welcome.txt"));
                Assert.Equal(Engine.HashFile(StandIn.Executable), Engine.HashFile(Path.Combine(game, "Neuz.exe")));
            }
        }

        [Fact]
        public void FullCheckReplacesADamagedFileDespiteAWarmCache() {
            using (Engine engine = Open(Serve())) {
                engine.Update(false);
                // "welcomX" has the same length as "welcome", so size alone cannot reveal the
                // damage even after two quick checks. Only the full check's hashing finds it,
                // which is why exactly one file is downloaded.
                engine.Update(false);
                File.WriteAllText(Path.Combine(game, "client", "welcome.txt"), "welcomX");
                engine.Update(true);
                Assert.Equal(1, engine.DownloadedFiles);
                Assert.Equal("welcome", Installed("client/welcome.txt"));
                Assert.True(engine.Ready);
            }
        }

        [Fact]
        public void StartLaunchesTheDownloadedClientOnce() {
            using (Engine engine = Open(Serve())) {
                engine.Update(false);
                engine.Start(Gate(engine, game));
                // Starting ends the Ready state, and a second Start throws IOException, so one
                // check launches the client at most once.
                Assert.False(engine.Ready);
                Assert.Equal(1, StandIn.WaitFor(game, 1));
                Assert.Throws<IOException>(() => engine.Start(Gate(engine, game)));
            }
        }

        [Fact]
        public void AnotherWindowOpensOnlyBesideARunningClient() {
            string endpoint = Serve();
            using (Engine engine = Open(endpoint)) {
                engine.Update(false);
                // TryStartAdditional refuses while no client from this folder runs. Later a fresh
                // engine that never ran Update succeeds, because the first client is running.
                Assert.False(engine.TryStartAdditional(Gate(engine, game)));
                engine.Start(Gate(engine, game));
            }
            Assert.Equal(1, StandIn.WaitFor(game, 1));
            using (Engine engine = Open(endpoint)) {
                Assert.True(engine.TryStartAdditional(Gate(engine, game)));
            }
            Assert.Equal(2, StandIn.WaitFor(game, 2));
        }

        /// <summary>
        /// Hands on the server's release with one bit of its signature flipped.
        /// </summary>
        sealed class Forged : ITransport {
            readonly ITransport server;
            public Forged(ITransport server) { this.server = server; }
            public byte[] Manifest() {
                Envelope envelope = Engine.Decode<Envelope>(server.Manifest());
                byte[] signature = Convert.FromBase64String(envelope.signature);
                // Flipping the lowest bit of the first signature byte keeps the envelope
                // well-formed, but the RSA verification must fail.
                signature[0] ^= 1;
                envelope.signature = Convert.ToBase64String(signature);
                return Engine.Encode(envelope);
            }
            /// <summary>
            /// Blobs pass through untouched, so only the manifest's signature differs from the real
            /// server's.
            /// </summary>
            public void Blob(string hash, string destination, long length, Action<long> received) { server.Blob(hash, destination, length, received); }
        }

        [Fact]
        public void RefusesAForgedOrOlderRelease() {
            // older is created first, so its releaseId is lower than newer's.
            string older = Serve(), newer = Serve();
            using (Engine engine = Open(new Forged(new HttpTransport(newer)))) {
                // The forged signature is rejected before any file is written, which the next
                // assertion checks.
                Assert.Throws<CryptographicException>(() => engine.Update(false));
                Assert.False(File.Exists(Path.Combine(game, "Neuz.exe")));
            }
            // Installing from newer records its releaseId. The older server's manifest is
            // correctly signed but is then refused as a downgrade, and Ready stays false.
            using (Engine engine = Open(newer)) engine.Update(false);
            using (Engine engine = Open(older)) {
                Assert.Contains("older", Assert.Throws<InvalidDataException>(() => engine.Update(false)).Message);
                Assert.False(engine.Ready);
            }
        }

        [Fact]
        public void UnlistedOverrideStopsTheCheck() {
            // A file in the game folder that the release does not list makes the check throw with
            // its path, before anything is installed.
            Directory.CreateDirectory(Path.Combine(game, "world"));
            File.WriteAllText(Path.Combine(game, "world", "extra.dds"), "override");
            using (Engine engine = Open(Serve())) {
                Assert.Contains("world/extra.dds", Assert.Throws<IOException>(() => engine.Update(false)).Message);
                Assert.False(File.Exists(Path.Combine(game, "Neuz.exe")));
            }
        }

        [Fact]
        public void NextCheckRollsBackAnInterruptedUpdate() {
            using (Engine engine = Open(Serve())) {
                // A client starting right after the first file keeps the updater from undoing
                // it, so the journal is left "applying" as after a crash.
                engine.AfterApply = count => { gameStarting = true; throw new IOException("Interrupted."); };
                Assert.Throws<IOException>(() => engine.Update(false));
                gameStarting = false;
                engine.AfterApply = null;
                engine.Update(false);
                Assert.True(engine.Ready);
                // The first file was undone, so it came down again.
                Assert.Equal(3, engine.DownloadedFiles);
            }
            // Every transaction folder holds a journal.json. The interrupted update should end
            // rolledBack and the retry committed. The states are sorted so the comparison does not
            // depend on directory order.
            var states = Directory.GetDirectories(Path.Combine(game, ".classic-patcher", "transactions"))
                .Select(t => Engine.Decode<Journal>(File.ReadAllBytes(Path.Combine(t, "journal.json"))).state).OrderBy(s => s);
            Assert.Equal(new[] { "committed", "rolledBack" }, states);
        }

        [Fact]
        public void ChangingAFileAfterTheCheckDropsReady() {
            using (Engine engine = Open(Serve())) {
                engine.Update(false);
                Assert.True(engine.Ready);
                File.AppendAllText(Path.Combine(game, "Data.res"), "changed");
                // The engine notices the change in the background, so the test polls for up to 50
                // × 100 ms, about five seconds, before asserting.
                for (int i = 0; i < 50 && engine.Ready; i++) Thread.Sleep(100);
                Assert.False(engine.Ready);
            }
        }
    }
}
