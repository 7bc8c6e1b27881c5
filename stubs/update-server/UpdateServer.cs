// Stand-in for CalriTec's release server, for this machine only: an HttpListener on loopback
// that serves one signed release made from a folder, that release's files by hash, and, when it
// is given one, a newer launcher. It signs with signing-key.xml beside it, whose public half is
// in GeneratedConfig.cs beside this file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace ClassicPatcher {
    public sealed class UpdateServer : IDisposable {
        const string Prefix = "/flyff/patcher/classic/";
        static readonly object IdGate = new object();
        static long lastReleaseId;
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> blobs = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly byte[] manifest, launcherManifest;
        readonly string launcher, launcherHash;

        static int Main(string[] args) {
            if (args.Length != 3 && args.Length != 5) {
                Console.Error.WriteLine("usage: UpdateServer <port> <release folder> <CalriTec.exe> [<newer CalriTec.exe> <its updater version>]");
                return 2;
            }
            using (new UpdateServer(int.Parse(args[0]), args[1], args[2], args.Length == 5 ? args[3] : null, args.Length == 5 ? long.Parse(args[4]) : 0)) {
                Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[0] + Prefix);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>
        /// Signs once, here: a check fetches current.json twice and requires the same bytes.
        /// </summary>
        public UpdateServer(int port, string release, string compatibleLauncher, string newerLauncher = null, long updaterVersion = 0) {
            string root = Path.GetFullPath(release).TrimEnd(Path.DirectorySeparatorChar);
            var files = new List<Asset>();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                string hash = Engine.HashFile(file);
                files.Add(new Asset { path = file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), sha256 = hash, size = new FileInfo(file).Length });
                blobs[hash] = file;
            }
            DateTime now = DateTime.UtcNow;
            manifest = Sign(new Release {
                schemaVersion = 1, channel = "classic", releaseId = NextReleaseId(), minimumLauncherVersion = Engine.LauncherVersion,
                compatibleLauncherSha256 = new[] { Engine.HashFile(compatibleLauncher) }, files = files.ToArray(),
                issuedAt = now.ToString("o"), expiresAt = now.AddDays(30).ToString("o")
            });
            if (newerLauncher != null) {
                launcher = Path.GetFullPath(newerLauncher);
                launcherHash = Engine.HashFile(launcher);
                launcherManifest = Sign(new LauncherUpdate {
                    schemaVersion = 1, channel = "classic-launcher", sha256 = launcherHash, updaterVersion = updaterVersion,
                    size = new FileInfo(launcher).Length, issuedAt = now.ToString("o"), expiresAt = now.AddDays(30).ToString("o")
                });
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + Prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Milliseconds since 2000, so the id grows from one start to the next, also within one
        /// process.
        /// </summary>
        static long NextReleaseId() {
            long id = (DateTime.UtcNow - new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / TimeSpan.TicksPerMillisecond;
            lock (IdGate) {
                return lastReleaseId = Math.Max(id, lastReleaseId + 1);
            }
        }

        static RSACryptoServiceProvider Signer() {
            var rsa = new RSACryptoServiceProvider { PersistKeyInCsp = false };
            rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "signing-key.xml")));
            return rsa;
        }

        /// <summary>
        /// The key a launcher must trust; keyId is the SHA-256 of the modulus.
        /// </summary>
        public static PublicKey Key() {
            using (RSACryptoServiceProvider rsa = Signer()) {
                RSAParameters key = rsa.ExportParameters(false);
                return new PublicKey { keyId = Engine.Hash(key.Modulus), n = Url64(key.Modulus), e = Url64(key.Exponent) };
            }
        }

        static string Url64(byte[] value) {
            return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static byte[] Sign(object value) {
            byte[] payload = Engine.Encode(value);
            using (RSACryptoServiceProvider rsa = Signer()) {
                return Engine.Encode(new Envelope {
                    schemaVersion = 1, algorithm = "RSA-SHA256", keyId = Key().keyId, payload = Convert.ToBase64String(payload),
                    signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
                });
            }
        }

        void Serve() {
            while (true) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                } catch (Exception) {
                    // The listener was closed.
                    return;
                }
                try {
                    string relative = context.Request.Url.AbsolutePath.Substring(Prefix.Length);
                    string file = null;
                    byte[] body = relative == "current.json" ? manifest : relative == "launcher.json" ? launcherManifest : null;
                    if (relative.StartsWith("blobs/", StringComparison.Ordinal)) {
                        blobs.TryGetValue(relative.Substring("blobs/".Length), out file);
                    } else if (launcher != null && relative == "launchers/" + launcherHash + ".exe") {
                        file = launcher;
                    }
                    if (file != null) {
                        body = File.ReadAllBytes(file);
                    }
                    if (body == null) {
                        // SelfUpdate reads a 404 for launcher.json as "no launcher release".
                        context.Response.StatusCode = 404;
                    } else {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                } catch (Exception) {
                    // An unreadable file or a client that went away ends only this request.
                    context.Response.Abort();
                }
            }
        }

        public void Dispose() {
            listener.Close();
        }
    }
}
