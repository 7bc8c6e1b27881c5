/*
 * Keeps a game client folder in line with a signed release manifest fetched through the transport,
 * and allows the game to start only after a fresh, verified check. Update runs UpdateCore.
 * UpdateCore takes a lock file in the work folder, rolls back interrupted transactions, verifies
 * the manifest signature and metadata, and rejects unlisted overriding files. It then hashes local
 * files, downloads mismatches into a transaction folder, backs up originals, journals the plan,
 * swaps files in, re-verifies and commits. Four file system watchers bump a shared content
 * revision on relevant changes, and each such change clears readiness. Start and
 * TryStartAdditional re-check the launcher hash and the executable before calling the caller's
 * launch delegate, and Dispose releases the watchers, cache and lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ClassicPatcher {
    /// <summary>
    /// Holds per-folder state: the update lock, the cache, the watchers and the readiness snapshot.
    /// A check (Update or Recover) must run before Start, and Dispose ends it.
    /// </summary>
    public sealed class Engine : IDisposable {
        /// <summary>
        /// Verify rejects releases whose minimumLauncherVersion is above 5. UpdateCore and
        /// TryStartAdditional also reject values below 5, so only releases declaring exactly 5 pass
        /// those paths.
        /// </summary>
        public const int LauncherVersion = 5;

        /// <summary>
        /// Absolute client folder with no trailing separator, so that root plus a separator forms
        /// the prefix used by every containment check.
        /// </summary>
        readonly string root;
        /// <summary>
        /// Hidden folder inside the client that holds update.lock, installed.json, last-check.json,
        /// verified-files.bin and the transactions folders.
        /// </summary>
        readonly string work;
        /// <summary>
        /// SHA-256 of this assembly's file, computed once in the constructor.
        /// RequireCompatibleLauncher requires it to be listed in the release.
        /// </summary>
        readonly string launcherSha256;
        readonly PublicKey key;
        readonly ITransport transport;
        /// <summary>
        /// Predicate checked before each install step. A true result aborts with an IOException.
        /// </summary>
        readonly Func<bool> running;
        /// <summary>
        /// Opened with FileShare.None, so another opener of the same lock file fails while this
        /// instance holds it. It is released only by Dispose.
        /// </summary>
        FileStream updateLock;
        /// <summary>
        /// Set only at the very end of a successful UpdateCore and cleared when Update fails. Start
        /// re-verifies readyNeuz against the disk.
        /// </summary>
        Release readyRelease;
        Asset readyNeuz;
        VerifiedFileCache verificationCache;
        /// <summary>
        /// The prior counters keep first-pass cache totals once an install forces a recheck. The
        /// direct counters count Neuz.exe hashes, which bypass the cache.
        /// </summary>
        int priorHashedFiles;
        int priorCacheHits;
        int directHashedFiles;
        long priorHashedBytes;
        long directHashedBytes;
        /// <summary>
        /// fileWatcher, directoryWatcher and attributeWatcher cover the client tree recursively.
        /// rootWatcher watches the parent folder for the root itself.
        /// </summary>
        FileSystemWatcher fileWatcher;
        FileSystemWatcher directoryWatcher;
        FileSystemWatcher attributeWatcher;
        FileSystemWatcher rootWatcher;
        /// <summary>
        /// Bumped by every BeginWatching and StopWatching. Callbacks carry the generation they were
        /// created with, and any older value is ignored.
        /// </summary>
        int watcherGeneration;
        volatile bool ready;
        volatile bool watchingHealthy;
        /// <summary>
        /// Incremented atomically on each relevant change. CompareExchange(ref contentRevision, 0,
        /// 0) serves as an atomic read, because it writes 0 only when the value is already 0.
        /// </summary>
        int contentRevision;
        /// <summary>
        /// Revision snapshot taken when readiness was granted. Any later change makes the Ready
        /// getter false.
        /// </summary>
        int readyRevision;
        /// <summary>
        /// UTC validity window of the ready release, copied from issuedAt and expiresAt.
        /// </summary>
        DateTime readyIssuedUtc;
        DateTime readyExpiresUtc;
        /// <summary>
        /// Polled between files, inside the download progress callback and before launching.
        /// Cancelling during apply triggers a rollback.
        /// </summary>
        public volatile bool CancelRequested;
        /// <summary>
        /// Called after each applied operation with the number applied so far. An exception it
        /// throws lands in the apply catch and rolls the transaction back.
        /// </summary>
        internal Action<int> AfterApply;
        /// <summary>
        /// Both counters are reset by Update. MatchedFileCount counts Matches calls and
        /// OverrideScanCount counts override scans.
        /// </summary>
        internal int MatchedFileCount;
        internal int OverrideScanCount;
        /// <summary>
        /// A null lease makes TryStartAdditional return false without side effects.
        /// </summary>
        internal Func<IRunningClientLease> FindRunningClient;

        /// <summary>
        /// Sums the first-pass totals, the direct Neuz.exe hashes and the current cache's count.
        /// The cache's part is zero when no cache exists.
        /// </summary>
        public int FilesHashed {
            get {
                return priorHashedFiles + directHashedFiles + (verificationCache == null ? 0 : verificationCache.FilesHashed);
            }
        }

        /// <summary>
        /// Only cache hits count here. Direct Neuz.exe hashes never count as hits.
        /// </summary>
        public int CacheHits {
            get {
                return priorCacheHits + (verificationCache == null ? 0 : verificationCache.CacheHits);
            }
        }

        public long HashedBytes {
            get {
                return priorHashedBytes + directHashedBytes + (verificationCache == null ? 0L : verificationCache.BytesHashed);
            }
        }

        /// <summary>
        /// Set both on success and in Update's finally block, so a failed check also reports its
        /// duration.
        /// </summary>
        public double CheckSeconds { get; private set; }

        /// <summary>
        /// Reports the cache's FallbackReason, or "Not initialized" before the first check and
        /// after Dispose.
        /// </summary>
        public string CacheStatus {
            get {
                if (verificationCache != null) {
                    return verificationCache.FallbackReason;
                }
                return "Not initialized";
            }
        }

        /// <summary>
        /// Readiness is evaluated live. The flag must be set, the watchers healthy, the revision
        /// unchanged, and the clock inside the window from issued minus 10 minutes up to expiry.
        /// For example, issued 12:00 and expires 18:00 gives Ready from 11:50 until just before
        /// 18:00.
        /// </summary>
        public bool Ready {
            get {
                return ready && watchingHealthy &&
                    readyRevision == Interlocked.CompareExchange(ref contentRevision, 0, 0) &&
                    DateTime.UtcNow >= readyIssuedUtc.AddMinutes(-10) &&
                    DateTime.UtcNow < readyExpiresUtc;
            }
            // Writes only the flag. The watcher, revision and clock conditions are always re-read
            // by the getter.
            private set {
                ready = value;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The stored reason is returned when the flag is off or
        /// the clock is still inside the window, so the expiry text appears only when a ready flag
        /// outlived its window.
        /// </summary>
        public string StartBlockedReason {
            get {
                if (!ready || DateTime.UtcNow >= readyIssuedUtc.AddMinutes(-10) && DateTime.UtcNow < readyExpiresUtc) {
                    return readinessFailure;
                }
                return "The release check has expired. Click Check Updates.";
            }
        }

        /// <summary>
        /// Null before a successful check and after a failed one, so it is false then.
        /// </summary>
        public bool LaunchGateRequired {
            get {
                return readyRelease != null && readyRelease.minimumLauncherVersion >= 3;
            }
        }

        public int DownloadedFiles { get; private set; }

        public long DownloadedBytes { get; private set; }

        readonly object watcherGate = new object();
        /// <summary>
        /// Last reason recorded by InvalidateReady, reported by StartBlockedReason and by Start's
        /// exceptions.
        /// </summary>
        string readinessFailure = "Click Check Updates before starting.";
        /// <summary>
        /// Receives a message and a percentage from 0 to 100. It starts as an empty delegate, so it
        /// can be invoked without a null check.
        /// </summary>
        public Action<string, int> Progress = delegate { };

        /// <summary>
        /// Fails with DirectoryNotFoundException for a missing folder and IOException when the root
        /// or work path contains a link. It also hashes the launcher assembly up front.
        /// </summary>
        public Engine(string directory, PublicKey verificationKey, ITransport source, Func<bool> gameRunning) {
            // "C:\Game\" becomes "C:\Game", so the later prefix "C:\Game\" cannot match a sibling
            // such as "C:\Games\".
            root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            key = verificationKey;
            transport = source;
            running = gameRunning;
            if (!Directory.Exists(root)) {
                throw new DirectoryNotFoundException("Choose an existing client folder.");
            }
            NoLinks(root);
            work = Path.Combine(root, ".classic-patcher");
            NoLinks(work);
            // Default running-client lookup scoped to this root. It can be replaced for other
            // lookups.
            FindRunningClient = () => SameInstallClient.Open(root);
            launcherSha256 = HashFile(typeof(Engine).Assembly.Location);
        }

        /// <summary>
        /// Lowercase hex SHA-256, 64 characters, the same format IsHash accepts and manifests use.
        /// </summary>
        public static string Hash(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) {
                return Hex(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// BitConverter yields "AB-CD"; removing dashes and lowercasing gives "abcd".
        /// </summary>
        static string Hex(byte[] value) {
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Refuses linked paths, then streams the file with a 128 KiB buffer and a sequential-scan
        /// hint, so large assets are not loaded into memory.
        /// </summary>
        public static string HashFile(string file) {
            NoLinks(file);
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan)) {
                using (SHA256 sha = SHA256.Create()) {
                    return Hex(sha.ComputeHash(stream));
                }
            }
        }

        /// <summary>
        /// Accepts 64 lowercase hex characters only; uppercase digests fail.
        /// </summary>
        public static bool IsHash(string value) {
            return value != null && Regex.IsMatch(value, "^[a-f0-9]{64}$");
        }

        /// <summary>
        /// Clears only the flag and records the message. The revision and watchers are left alone.
        /// </summary>
        public void InvalidateReady(string reason) {
            Ready = false;
            readinessFailure = reason;
        }

        /// <summary>
        /// Runs on watcher threads, serialized by watcherGate. Events from a stale generation or an
        /// unknown sender are dropped. Otherwise each watcher has its own relevance rule, and a
        /// relevant event bumps the revision and clears readiness.
        /// </summary>
        void Changed(int generation, object sender, FileSystemEventArgs change) {
            lock (watcherGate) {
                if (generation != watcherGeneration ||
                    !ReferenceEquals(sender, fileWatcher) && !ReferenceEquals(sender, directoryWatcher) &&
                    !ReferenceEquals(sender, attributeWatcher) && !ReferenceEquals(sender, rootWatcher)) {
                    return;
                }
                // Every directory create, delete or rename under the root counts, whatever its
                // name.
                bool relevant = ReferenceEquals(sender, directoryWatcher);
                // rootWatcher sees the whole parent folder, so only events naming the root itself,
                // either directly or as a rename's old name, matter.
                if (ReferenceEquals(sender, rootWatcher)) {
                    var renamed = change as RenamedEventArgs;
                    relevant = string.Equals(change.FullPath, root, StringComparison.OrdinalIgnoreCase) ||
                        renamed != null && string.Equals(renamed.OldFullPath, root, StringComparison.OrdinalIgnoreCase);
                } else if (ReferenceEquals(sender, attributeWatcher)) {
                    // A vanished path is not special. Any other failure to read attributes is
                    // treated as special and therefore relevant.
                    bool special = false;
                    try {
                        FileAttributes attributes = File.GetAttributes(change.FullPath);
                        special = (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0;
                    } catch (FileNotFoundException) {
                    } catch (DirectoryNotFoundException) {
                    } catch {
                        special = true;
                    }
                    // Attribute or security changes matter when they turn something into a
                    // directory or link, or when they touch a file that can affect the game.
                    relevant = special || ActiveChangedPath(change.FullPath);
                } else if (!relevant) {
                    // A Changed event on a plain directory is raised when its contents change. It
                    // is only checked for links here, and the entries themselves raise their own
                    // events.
                    if (change.ChangeType == WatcherChangeTypes.Changed) {
                        try {
                            FileAttributes attributes = File.GetAttributes(change.FullPath);
                            if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0) {
                                NoLinks(change.FullPath);
                                return;
                            }
                        } catch (FileNotFoundException) {
                        } catch (DirectoryNotFoundException) {
                        } catch {
                            // Unreadable attributes on a changed path are reported as a path
                            // change rather than ignored.
                            MarkChanged("Game paths changed. Click Check Updates.");
                            return;
                        }
                    }
                    // Renames are relevant if either the new or the old name is an active path, so
                    // moving a resource out of the way counts as well.
                    var renamed = change as RenamedEventArgs;
                    relevant = ActiveChangedPath(change.FullPath) || renamed != null && ActiveChangedPath(renamed.OldFullPath);
                }
                if (relevant) {
                    MarkChanged("Game files changed. Click Check Updates.");
                }
            }
        }

        /// <summary>
        /// Decides whether a changed path can affect the game. Paths outside the root always count.
        /// Examples: "Model/a.o3d" counts (listed top folder), "notes.txt" at the root counts,
        /// "readme.txt" does not, "shots/a.png" does not. Files under ".classic-patcher" never
        /// match, so the updater's own work files do not invalidate readiness.
        /// </summary>
        bool ActiveChangedPath(string fullPath) {
            if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            // Strips the root and its separator and uses forward slashes, matching manifest path
            // style.
            string relative = fullPath.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
            string extension = Path.GetExtension(relative).ToLowerInvariant();
            string top = relative.Split('/')[0];
            if (extension == ".res" || extension == ".dll" || extension == ".asi" || string.Equals(relative, "Neuz.exe", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            if (new[] { "char", "client", "icon", "item", "model", "sfx", "theme", "weather", "world", "sound", "music", "scripts", "cursor", "font", "licenses" }.Contains(top.ToLowerInvariant())) {
                return true;
            }
            // Root documentation such as "readme.txt", "license.txt" or "error_2024.txt" is exempt
            // from the root resource rule.
            bool documentation = Regex.IsMatch(relative, "^(readme|license|copyright|changelog|error(?:[_-][0-9A-Za-z_-]+)?)\\.txt$", RegexOptions.IgnoreCase);
            return !relative.Contains("/") && !documentation &&
                Regex.IsMatch(extension, "^\\.(inc|txt|csv|prj|h|lua|dds|tga|bmp|fx|vsh|psh|vso|pso|o3d|ani|chr|sfx)$");
        }

        /// <summary>
        /// Bumps the revision before clearing readiness. A progress message is sent only on the
        /// transition out of ready, so repeated events do not spam the UI.
        /// </summary>
        void MarkChanged(string reason) {
            Interlocked.Increment(ref contentRevision);
            bool wasReady = ready;
            InvalidateReady(reason);
            if (wasReady) {
                Progress(reason, 0);
            }
        }

        /// <summary>
        /// A watcher error means events may have been lost. Watching is marked unhealthy, which
        /// keeps Ready and AssertUnchanged failing until BeginWatching runs again.
        /// </summary>
        void WatchError(int generation, object sender, ErrorEventArgs error) {
            lock (watcherGate) {
                if (generation != watcherGeneration ||
                    !ReferenceEquals(sender, fileWatcher) && !ReferenceEquals(sender, directoryWatcher) &&
                    !ReferenceEquals(sender, attributeWatcher) && !ReferenceEquals(sender, rootWatcher)) {
                    return;
                }
                watchingHealthy = false;
                MarkChanged("File monitoring stopped. Click Check Updates.");
            }
        }

        /// <summary>
        /// Each handler captures the generation passed in, which lets Changed and WatchError drop
        /// callbacks from replaced watchers. The buffer is set to 64 KiB to lower the chance of
        /// overflow errors.
        /// </summary>
        FileSystemWatcher MakeWatcher(int generation, string directory, bool recursive, NotifyFilters filters) {
            var watcher = new FileSystemWatcher(directory) {
                IncludeSubdirectories = recursive,
                NotifyFilter = filters,
                InternalBufferSize = 65536
            };
            watcher.Changed += (s, e) => Changed(generation, s, e);
            watcher.Created += (s, e) => Changed(generation, s, e);
            watcher.Deleted += (s, e) => Changed(generation, s, e);
            watcher.Renamed += (s, e) => Changed(generation, s, e);
            watcher.Error += (s, e) => WatchError(generation, s, e);
            return watcher;
        }

        /// <summary>
        /// Replaces any existing watchers with a new generation and returns the revision read after
        /// all four are enabled. Callers later pass it to AssertUnchanged. On any failure the
        /// watchers are torn down and the exception is rethrown.
        /// </summary>
        int BeginWatching() {
            StopWatching();
            try {
                lock (watcherGate) {
                    int generation = ++watcherGeneration;
                    fileWatcher = MakeWatcher(generation, root, true, NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime);
                    directoryWatcher = MakeWatcher(generation, root, true, NotifyFilters.DirectoryName);
                    attributeWatcher = MakeWatcher(generation, root, true, NotifyFilters.Attributes | NotifyFilters.Security);
                    // Non-recursive watch on the parent folder, so deleting, renaming or changing
                    // the client folder itself is seen.
                    rootWatcher = MakeWatcher(generation, Path.GetDirectoryName(root), false, NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Security);
                    // Marked healthy before enabling, so a WatchError raised right away still
                    // leaves it false.
                    watchingHealthy = true;
                    fileWatcher.EnableRaisingEvents = true;
                    directoryWatcher.EnableRaisingEvents = true;
                    attributeWatcher.EnableRaisingEvents = true;
                    rootWatcher.EnableRaisingEvents = true;
                    return Interlocked.CompareExchange(ref contentRevision, 0, 0);
                }
            } catch {
                StopWatching();
                throw;
            }
        }

        /// <summary>
        /// Marks watching unhealthy and bumps the generation under the lock, so callbacks already
        /// queued are ignored. The watchers are disposed after the lock is released.
        /// </summary>
        void StopWatching() {
            FileSystemWatcher files, directories, attributes, parent;
            lock (watcherGate) {
                watchingHealthy = false;
                watcherGeneration++;
                files = fileWatcher;
                directories = directoryWatcher;
                attributes = attributeWatcher;
                parent = rootWatcher;
                rootWatcher = null;
                fileWatcher = directoryWatcher = attributeWatcher = null;
            }
            if (files != null) {
                files.Dispose();
            }
            if (directories != null) {
                directories.Dispose();
            }
            if (attributes != null) {
                attributes.Dispose();
            }
            if (parent != null) {
                parent.Dispose();
            }
        }

        /// <summary>
        /// Throws when any relevant change or watcher failure happened since the given revision
        /// snapshot was taken.
        /// </summary>
        void AssertUnchanged(int revision) {
            if (!watchingHealthy || revision != Interlocked.CompareExchange(ref contentRevision, 0, 0)) {
                throw new IOException("Game files changed while checking. Click Check Updates again.");
            }
        }

        /// <summary>
        /// Same effect as a WatchError from a current watcher.
        /// </summary>
        internal void SimulateWatcherFailureForTests() {
            watchingHealthy = false;
            MarkChanged("File monitoring stopped. Click Check Updates.");
        }

        /// <summary>
        /// Caps JSON text at 16 MiB and nesting at 30 levels.
        /// </summary>
        static JavaScriptSerializer Json() {
            return new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 30 };
        }

        public static byte[] Encode(object value) {
            return Encoding.UTF8.GetBytes(Json().Serialize(value));
        }

        /// <summary>
        /// Size is checked before decoding. The strict UTF-8 decoder throws on invalid byte
        /// sequences instead of substituting characters.
        /// </summary>
        public static T Decode<T>(byte[] value) {
            if (value.Length > 16777216) {
                throw new InvalidDataException("Metadata too large.");
            }
            return Json().Deserialize<T>(new UTF8Encoding(false, true).GetString(value));
        }

        /// <summary>
        /// Converts base64url to standard base64 and pads to a multiple of four. A 6-character
        /// input is padded to 8 with two "=", while "AQAB" needs none.
        /// </summary>
        static byte[] FromUrl64(string text) {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
        }

        /// <summary>
        /// Accepts only forward-slash relative paths inside the allowed layout and returns the
        /// input unchanged, so callers can chain it. For example, "Model/a.o3d" and "Neuz.exe"
        /// pass, while "Client/x.dll", "Client/game.ini", "a/../b" and "config.txt" at the root
        /// throw InvalidDataException.
        /// </summary>
        public static string ValidateName(string value) {
            if (string.IsNullOrEmpty(value) || value.Length > 220 || value.IndexOf('\\') >= 0 || value.StartsWith("/") ||
                Regex.IsMatch(value, "[\\x00-\\x1f\\x7f<>:\"|?*%#]")) {
                throw new InvalidDataException("Unsafe update path.");
            }
            string[] parts = value.Split('/');
            foreach (string part in parts) {
                // Rejects empty segments (from double or trailing slashes), dot segments, names
                // with a leading dot, trailing dot or trailing space, and DOS device names such as
                // "con" or "nul.txt".
                if (part.Length == 0 || part == "." || part == ".." || part.StartsWith(".") || part.EndsWith(".") || part.EndsWith(" ") ||
                    Regex.IsMatch(part, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|$)", RegexOptions.IgnoreCase)) {
                    throw new InvalidDataException("Unsafe update path.");
                }
            }
            string lower = value.ToLowerInvariant();
            string fileName = parts[parts.Length - 1];
            // Blocks names that look like credential or settings files, such as "token.dat",
            // "secrets-x" or anything ending in ".ini" or ".key", anywhere in the tree.
            if (Regex.IsMatch(fileName, "^(credentials?|passwords?|tokens?|secrets?|accounts?|local-account|v19-account)(?:[._-]|$)", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(fileName, "\\.(ini|cfg|ps1|bat|cmd|vbs|sql|bak|pdb|pem|key|pfx|p12|dmp)$", RegexOptions.IgnoreCase)) {
                throw new InvalidDataException("Private or settings file in release.");
            }
            // A single-segment path must be a ".res" file or one of the listed root client files.
            if (parts.Length == 1) {
                if (!lower.EndsWith(".res") &&
                    !new[] { "neuz.exe", "mss32.dll", "neuzd.dll", "mssmp3.asi", "mssogg.asi", "itemscript.lua", "itemupgrade.lua" }.Contains(lower)) {
                    throw new InvalidDataException("Unknown root client file.");
                }
            } else if (!new[] { "char", "client", "icon", "item", "model", "sfx", "theme", "weather", "world", "sound", "music", "scripts", "cursor", "font", "licenses" }.Contains(parts[0].ToLowerInvariant()) ||
                Regex.IsMatch(fileName, "\\.(exe|dll|asi)$", RegexOptions.IgnoreCase)) {
                throw new InvalidDataException("Unknown client asset folder or executable.");
            }
            return value;
        }

        /// <summary>
        /// Validates the name, resolves it under the root, confirms it stays inside with a full
        /// length under 248 characters, and checks every existing component for links. It returns
        /// the absolute path.
        /// </summary>
        string ClientPath(string name) {
            ValidateName(name);
            string path = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || path.Length >= 248) {
                throw new InvalidDataException("Client path is too long or outside the game folder.");
            }
            NoLinks(path);
            return path;
        }

        /// <summary>
        /// Walks the path one component at a time from the drive root and throws if any existing
        /// component is a reparse point. Missing components are skipped, so paths not yet created
        /// pass. Other attribute errors propagate.
        /// </summary>
        public static void NoLinks(string target) {
            string full = Path.GetFullPath(target);
            string current = Path.GetPathRoot(full);
            string rest = full.Substring(current.Length);
            foreach (string part in rest.Split(Path.DirectorySeparatorChar)) {
                if (part.Length == 0) {
                    continue;
                }
                current = Path.Combine(current, part);
                try {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
                        throw new IOException("Linked files and folders are not allowed in the game installation.");
                    }
                } catch (FileNotFoundException) {
                } catch (DirectoryNotFoundException) {
                }
            }
        }

        /// <summary>
        /// Checks the envelope's format and key id, verifies the RSA-SHA256 signature over the raw
        /// payload bytes, then validates the decoded release. payloadHash returns the payload's
        /// SHA-256, used to compare manifests. allowExpired skips the clock check, and
        /// inspectAssetPaths adds the on-disk checks of ClientPath.
        /// </summary>
        Release Verify(byte[] bytes, bool allowExpired, out string payloadHash, bool inspectAssetPaths = true) {
            Envelope envelope = Decode<Envelope>(bytes);
            if (envelope == null || envelope.schemaVersion != 1 || envelope.algorithm != "RSA-SHA256" || envelope.keyId != key.keyId ||
                envelope.payload == null || envelope.signature == null) {
                throw new InvalidDataException("Unrecognized signed release.");
            }
            // The payload and signature use standard base64, while the key's n and e use
            // base64url.
            byte[] payload = Convert.FromBase64String(envelope.payload);
            byte[] signature = Convert.FromBase64String(envelope.signature);
            using (var rsa = new RSACryptoServiceProvider()) {
                // Keeps the imported public key from being saved into a key container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters { Modulus = FromUrl64(key.n), Exponent = FromUrl64(key.e) });
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) {
                    throw new CryptographicException("Update signature is invalid. Start remains locked.");
                }
            }
            // Computed only after the signature check succeeds.
            payloadHash = Hash(payload);
            Release release = Decode<Release>(payload);
            DateTime issued, expires;
            // Requires a positive releaseId no larger than the largest integer a double holds
            // exactly, a launcher version from 1 to 5, between 1 and 50000 files, and a validity
            // span greater than zero and at most 31 days.
            if (release == null || release.schemaVersion != 1 || release.channel != "classic" || release.releaseId <= 0 ||
                release.releaseId > 9007199254740991L || release.minimumLauncherVersion > LauncherVersion || release.minimumLauncherVersion < 1 ||
                release.files == null || release.files.Length < 1 || release.files.Length > 50000 ||
                !DateTime.TryParse(release.issuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out issued) ||
                !DateTime.TryParse(release.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) ||
                expires.ToUniversalTime() <= issued.ToUniversalTime() ||
                expires.ToUniversalTime() - issued.ToUniversalTime() > TimeSpan.FromDays(31)) {
                throw new InvalidDataException("Invalid Motion release metadata or newer launcher required.");
            }
            // Allows issuedAt up to 10 minutes in the future to tolerate clock skew. Reading
            // installed or previous manifests passes allowExpired to skip this check.
            if (!allowExpired && (issued.ToUniversalTime() > DateTime.UtcNow.AddMinutes(10) || expires.ToUniversalTime() <= DateTime.UtcNow)) {
                throw new InvalidDataException("Release has expired or the computer clock is incorrect.");
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (Asset asset in release.files) {
                // Each asset needs a lowercase SHA-256, a size from 0 to int.MaxValue and a valid
                // path that is unique ignoring case.
                if (asset == null || !IsHash(asset.sha256) || asset.size < 0 || asset.size > int.MaxValue || !names.Add(ValidateName(asset.path))) {
                    throw new InvalidDataException("Invalid or duplicate release file.");
                }
                if (inspectAssetPaths) {
                    ClientPath(asset.path);
                }
                total += asset.size;
                // The running total may not exceed 53687091200 bytes, which is 50 GiB.
                if (total > 53687091200L) {
                    throw new InvalidDataException("Release exceeds size limit.");
                }
            }
            // Rejects a path that is also a parent of another path. For example, "Model/x"
            // together with "Model/x/y.o3d" throws.
            foreach (string name in names) {
                string parent = name;
                while (parent.Contains("/")) {
                    parent = parent.Substring(0, parent.LastIndexOf('/'));
                    if (names.Contains(parent)) {
                        throw new InvalidDataException("File and directory conflict.");
                    }
                }
            }
            // The name set ignores case, so any casing of Neuz.exe satisfies this. Later lookups
            // use Single with the same comparison.
            if (!names.Contains("Neuz.exe")) {
                throw new InvalidDataException("Motion game executable is missing.");
            }
            return release;
        }

        /// <summary>
        /// Needs 1 to 16 distinct valid hashes, one of which equals this launcher's hash. A null
        /// release or missing list throws the same IOException.
        /// </summary>
        void RequireCompatibleLauncher(Release release) {
            string[] hashes = release == null ? null : release.compatibleLauncherSha256;
            if (hashes == null || hashes.Length < 1 || hashes.Length > 16 ||
                hashes.Any(h => !IsHash(h)) ||
                hashes.Distinct(StringComparer.Ordinal).Count() != hashes.Length ||
                !hashes.Contains(launcherSha256, StringComparer.Ordinal)) {
                throw new IOException("This game version needs the CalriTec update. Close all game windows and click Check Updates.");
            }
        }

        /// <summary>
        /// Idempotent. The first call creates the work folder and opens update.lock exclusively,
        /// and later calls reuse the held lock.
        /// </summary>
        void Acquire() {
            if (updateLock != null) {
                return;
            }
            NoLinks(work);
            Directory.CreateDirectory(work);
            updateLock = new FileStream(Path.Combine(work, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        void AssertNotRunning() {
            if (running()) {
                throw new IOException("Close all CalriTec windows before installing updates.");
            }
        }

        /// <summary>
        /// Writes to a unique sibling file, flushes it to disk, then replaces or moves it onto the
        /// target. The target is therefore never left half-written by this method, though a failed
        /// write can leave the temporary file behind.
        /// </summary>
        static void AtomicWrite(string file, byte[] bytes) {
            NoLinks(file);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string temporary = file + ".new-" + Guid.NewGuid().ToString("N");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(file)) {
                File.Replace(temporary, file, null);
                return;
            }
            File.Move(temporary, file);
        }

        /// <summary>
        /// CreateNew makes the copy fail if the target already exists. The flush to disk makes
        /// backups survive a crash before the journal is written.
        /// </summary>
        static void CopyDurable(string from, string to) {
            NoLinks(from);
            NoLinks(to);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            using (var source = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                using (var target = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    source.CopyTo(target);
                    target.Flush(true);
                }
            }
        }

        /// <summary>
        /// Compares size first to avoid hashing files of the wrong length. Neuz.exe is always
        /// hashed directly and counted in the direct totals, while other files go through the cache
        /// when one exists.
        /// </summary>
        bool Matches(Asset asset) {
            MatchedFileCount++;
            string path = ClientPath(asset.path);
            if (!File.Exists(path) || new FileInfo(path).Length != asset.size) {
                return false;
            }
            if (verificationCache != null && !string.Equals(asset.path, "Neuz.exe", StringComparison.OrdinalIgnoreCase)) {
                return verificationCache.Matches(path, asset.size, asset.sha256, HashFile);
            }
            directHashedFiles++;
            directHashedBytes += asset.size;
            return HashFile(path) == asset.sha256;
        }

        /// <summary>
        /// Null for a missing file. Journals use null as the "absent" hash for both new and removed
        /// files.
        /// </summary>
        string CurrentHash(string path) {
            if (!File.Exists(path)) {
                return null;
            }
            return HashFile(path);
        }

        /// <summary>
        /// Walks the whole client tree iteratively and throws on any unlisted file that could load
        /// as a game resource: any ".res", ".dll" or ".asi", anything under an asset folder, or a
        /// root resource that is not documentation. "licenses" is not in this folder set, so other
        /// files there are allowed.
        /// </summary>
        void AssertNoUnlistedActiveFiles(IEnumerable<Asset> approved) {
            OverrideScanCount++;
            // Listed paths match ignoring case. UpdateCore also passes the previous release's
            // files, so files about to be removed do not trip the scan.
            var listed = new HashSet<string>(approved.Select(a => a.path), StringComparer.OrdinalIgnoreCase);
            var assetFolders = new HashSet<string>(
                new[] { "char", "client", "icon", "item", "model", "sfx", "theme", "weather", "world", "sound", "music", "scripts", "cursor", "font" },
                StringComparer.OrdinalIgnoreCase);
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count != 0) {
                string directory = pending.Pop();
                // Every directory and file visited is checked for links, so a linked folder stops
                // the scan with an IOException.
                NoLinks(directory);
                foreach (string child in Directory.GetDirectories(directory)) {
                    NoLinks(child);
                    pending.Push(child);
                }
                foreach (string file in Directory.GetFiles(directory)) {
                    NoLinks(file);
                    string relative = file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                    if (listed.Contains(relative)) {
                        continue;
                    }
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    string top = relative.Split('/')[0];
                    bool rootResource = !relative.Contains("/") &&
                        Regex.IsMatch(extension, "^\\.(inc|txt|csv|prj|h|lua|dds|tga|bmp|fx|vsh|psh|vso|pso|o3d|ani|chr|sfx)$");
                    bool documentation = !relative.Contains("/") &&
                        Regex.IsMatch(relative, "^(readme|license|copyright|changelog|error(?:[_-][0-9A-Za-z_-]+)?)\\.txt$", RegexOptions.IgnoreCase);
                    if (extension == ".res" || extension == ".dll" || extension == ".asi" || assetFolders.Contains(top) || rootResource && !documentation) {
                        throw new IOException("An unlisted game resource could override the release. Move it outside the client folder, then retry: " + relative);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the lock and rolls back every transaction whose journal is still "applying".
        /// Committed and rolled-back transactions are left in place. An unknown state throws and
        /// stops recovery of the remaining folders.
        /// </summary>
        public void Recover() {
            Ready = false;
            Acquire();
            string transactions = Path.Combine(work, "transactions");
            NoLinks(transactions);
            if (!Directory.Exists(transactions)) {
                return;
            }
            foreach (string transaction in Directory.GetDirectories(transactions)) {
                NoLinks(transaction);
                string journalPath = Path.Combine(transaction, "journal.json");
                if (!File.Exists(journalPath)) {
                    continue;
                }
                Journal journal = Decode<Journal>(File.ReadAllBytes(journalPath));
                if (journal == null || journal.schemaVersion != 1 || !new[] { "applying", "committed", "rolledBack" }.Contains(journal.state)) {
                    throw new InvalidDataException("Unknown recovery journal state.");
                }
                if (journal.state == "applying") {
                    RecoverTransaction(transaction, journal);
                }
            }
        }

        /// <summary>
        /// Undoes the operations in reverse. A file still at its original hash is skipped. A file
        /// at the new hash is restored from its backup, or deleted if it did not exist before. Any
        /// other content stops recovery with an IOException, so outside edits are preserved.
        /// Afterwards installed.json is reset and the journal is marked rolledBack.
        /// </summary>
        void RecoverTransaction(string transaction, Journal journal) {
            if (journal == null || journal.schemaVersion != 1 || journal.operations == null) {
                throw new InvalidDataException("Invalid recovery journal. Keep the recovery folder for support.");
            }
            AssertNotRunning();
            Progress("Recovering interrupted update", 0);
            // Checking for a running game before each file keeps recovery from replacing files a
            // client may be using.
            foreach (Operation operation in journal.operations.Reverse()) {
                AssertNotRunning();
                string path = ClientPath(operation.path);
                string current = CurrentHash(path);
                if (current == operation.originalHash) {
                    continue;
                }
                if (current != operation.newHash) {
                    throw new IOException("A file changed outside the updater. Recovery stopped to preserve it: " + operation.path);
                }
                // A null original hash means the update created this file, so undoing it is a
                // delete.
                if (operation.originalHash == null) {
                    if (File.Exists(path)) {
                        File.Delete(path);
                    }
                } else {
                    // A backup name must be digits plus ".old", so combining it cannot leave the
                    // transaction folder.
                    if (!Regex.IsMatch(operation.backup ?? "", "^[0-9]+\\.old$")) {
                        throw new InvalidDataException("Unsafe recovery backup.");
                    }
                    string backup = Path.Combine(transaction, operation.backup);
                    if (HashFile(backup) != operation.originalHash) {
                        throw new InvalidDataException("Recovery backup does not match.");
                    }
                    // Restores through a copy of the backup, so the backup stays intact and an
                    // interrupted recovery can run again.
                    string restore = path + ".restore-" + Guid.NewGuid().ToString("N");
                    CopyDurable(backup, restore);
                    if (File.Exists(path)) {
                        File.Replace(restore, path, null);
                    } else {
                        File.Move(restore, path);
                    }
                }
            }
            string installed = Path.Combine(work, "installed.json");
            // The previous manifest is re-verified (expiry ignored) before it replaces
            // installed.json. With no previous manifest, installed.json is removed.
            if (journal.previousInstalled) {
                string previous = Path.Combine(transaction, "previous.json");
                string previousHash;
                Verify(File.ReadAllBytes(previous), true, out previousHash, true);
                AtomicWrite(installed, File.ReadAllBytes(previous));
            } else if (File.Exists(installed)) {
                File.Delete(installed);
            }
            // Written last, so an interruption before this point leaves the journal as "applying"
            // and the next Recover retries.
            journal.state = "rolledBack";
            AtomicWrite(Path.Combine(transaction, "journal.json"), Encode(journal));
        }

        /// <summary>
        /// Quick check; the flag passed down is false.
        /// </summary>
        public Release Update() {
            return Update(false);
        }

        /// <summary>
        /// Resets readiness, watchers, counters and the cache, then runs UpdateCore. On failure,
        /// ready state is cleared and the exception is rethrown. Whatever the outcome, it tries to
        /// record statistics in last-check.json and ignores any error while doing so.
        /// </summary>
        public Release Update(bool fullCheck) {
            InvalidateReady("Click Check Updates before starting.");
            StopWatching();
            Stopwatch stopwatch = Stopwatch.StartNew();
            priorHashedFiles = priorCacheHits = directHashedFiles = 0;
            priorHashedBytes = directHashedBytes = 0;
            MatchedFileCount = OverrideScanCount = 0;
            if (verificationCache != null) {
                verificationCache.Dispose();
                verificationCache = null;
            }
            try {
                Release release = UpdateCore(fullCheck);
                stopwatch.Stop();
                CheckSeconds = stopwatch.Elapsed.TotalSeconds;
                Progress("Ready in " + CheckSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s | " +
                    CacheHits.ToString("N0", CultureInfo.InvariantCulture) + " cached | " +
                    FilesHashed.ToString("N0", CultureInfo.InvariantCulture) + " checked | " +
                    DownloadedFiles + " downloaded", 100);
                return release;
            } catch {
                InvalidateReady("Update did not complete. Click Check Updates.");
                readyRelease = null;
                readyNeuz = null;
                throw;
            } finally {
                stopwatch.Stop();
                CheckSeconds = stopwatch.Elapsed.TotalSeconds;
                try {
                    if (Directory.Exists(work)) {
                        // ready records the live Ready value, so a check that succeeded but was
                        // invalidated during reporting shows false.
                        AtomicWrite(Path.Combine(work, "last-check.json"), Encode(new {
                            fullCheck = fullCheck,
                            seconds = CheckSeconds,
                            filesHashed = FilesHashed,
                            hashedBytes = HashedBytes,
                            cacheHits = CacheHits,
                            overrideScans = OverrideScanCount,
                            downloadedFiles = DownloadedFiles,
                            downloadedBytes = DownloadedBytes,
                            cacheStatus = CacheStatus,
                            ready = Ready,
                            completedUtc = DateTime.UtcNow.ToString("o")
                        }));
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Performs one full check and any needed install, granting readiness only at the very end.
        /// Any failure leaves Ready false.
        /// </summary>
        Release UpdateCore(bool fullCheck) {
            Ready = false;
            readyRelease = null;
            readyNeuz = null;
            DownloadedFiles = 0;
            DownloadedBytes = 0;
            Progress("Checking latest release", 0);
            Acquire();
            // Recovery runs before the cache is created and before any hashing, so an interrupted
            // install is undone before files are compared.
            Recover();
            verificationCache = new VerifiedFileCache(root, Path.Combine(work, "verified-files.bin"));
            verificationCache.BeginCheck(fullCheck);
            // Watching starts before the manifest is fetched and files are hashed. A change during
            // the check then fails AssertUnchanged later.
            int revision = BeginWatching();
            byte[] manifest = transport.Manifest();
            string manifestHash;
            // Asset paths are checked against the disk later by ClientPath in Matches, not at this
            // point.
            Release release = Verify(manifest, false, out manifestHash, false);
            // Together with the upper bound in Verify, this requires minimumLauncherVersion to
            // equal LauncherVersion exactly.
            if (release.minimumLauncherVersion < LauncherVersion) {
                throw new IOException("The server update is being prepared. Click Check Updates again shortly.");
            }
            RequireCompatibleLauncher(release);
            string installedPath = Path.Combine(work, "installed.json");
            Release installed = null;
            string installedHash = null;
            if (File.Exists(installedPath)) {
                installed = Verify(File.ReadAllBytes(installedPath), true, out installedHash, false);
                // Blocks rollback. If 41 is installed, an offer of 40 fails, 41 passes only with a
                // byte-identical payload hash, and 42 proceeds.
                if (release.releaseId < installed.releaseId || release.releaseId == installed.releaseId && manifestHash != installedHash) {
                    throw new InvalidDataException("The server offered an older or conflicting release.");
                }
            }
            AssertNoUnlistedActiveFiles(installed == null ? release.files : release.files.Concat(installed.files));

            var changed = new List<Asset>();
            int checkedFiles = 0;
            // Checking uses the 0 to 35 percent range. For example, file 100 of 400 reports
            // 100*35/400 = 8.
            foreach (Asset asset in release.files) {
                if (CancelRequested) {
                    throw new OperationCanceledException("Update cancelled; original files retained.");
                }
                if (!Matches(asset)) {
                    changed.Add(asset);
                }
                checkedFiles++;
                Progress("Checking local files " + checkedFiles + "/" + release.files.Length + " — " + asset.path, checkedFiles * 35 / release.files.Length);
            }
            // Hash results are only trusted if nothing relevant changed while they were computed.
            AssertUnchanged(revision);
            long downloadSize = changed.Sum(a => a.size);
            Progress(changed.Count == 0
                ? "No download needed — 0 files changed"
                : changed.Count + " files need updates (" + downloadSize.ToString("N0", CultureInfo.InvariantCulture) + " bytes)", 35);
            // Files to remove are those the installed release had, the new one lacks, and that
            // still exist on disk.
            var currentNames = new HashSet<string>(release.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            List<Asset> removed = installed == null
                ? new List<Asset>()
                : installed.files.Where(f => !currentNames.Contains(f.path) && File.Exists(ClientPath(f.path))).ToList();

            if (changed.Count != 0 || removed.Count != 0) {
                AssertNotRunning();
                // Watchers are stopped so the installer's own writes do not count as outside
                // changes. Watching restarts after apply with a new revision.
                StopWatching();
                string transaction = Path.Combine(work, "transactions", Guid.NewGuid().ToString("N"));
                NoLinks(transaction);
                Directory.CreateDirectory(transaction);
                var operations = new List<Operation>();
                int count = 0;
                foreach (Asset asset in changed) {
                    AssertNotRunning();
                    // The staged "N.new" and backup "N.old" names share the operation index, and
                    // RecoverTransaction relies on the ".old" pattern.
                    string staged = count.ToString(CultureInfo.InvariantCulture) + ".new";
                    string stagedPath = Path.Combine(transaction, staged);
                    // bytes is progress within the current asset, and DownloadedBytes covers
                    // completed assets. Downloads use 35 to 70 percent; for example, 400 done plus
                    // 100 current of 1000 total gives 35+500*35/1000 = 52. Math.Max avoids
                    // dividing by zero when every changed asset is empty.
                    Action<long> reportDownload = bytes => {
                        if (CancelRequested) {
                            throw new OperationCanceledException("Update cancelled; original files retained.");
                        }
                        long downloaded = DownloadedBytes + bytes;
                        Progress("Downloading " + (count + 1) + "/" + changed.Count + " — " +
                            downloaded.ToString("N0", CultureInfo.InvariantCulture) + " / " +
                            downloadSize.ToString("N0", CultureInfo.InvariantCulture) + " bytes — " + asset.path,
                            35 + (int)(downloaded * 35L / Math.Max(1L, downloadSize)));
                    };
                    // The initial call applies the cancel check and shows progress before the
                    // transfer starts.
                    reportDownload(0);
                    transport.Blob(asset.sha256, stagedPath, asset.size, reportDownload);
                    // The staged file is re-checked for size and hash, whatever the transport
                    // reported.
                    if (new FileInfo(stagedPath).Length != asset.size || HashFile(stagedPath) != asset.sha256) {
                        throw new InvalidDataException("Downloaded file failed verification: " + asset.path);
                    }
                    DownloadedFiles += 1;
                    DownloadedBytes += asset.size;
                    operations.Add(new Operation {
                        path = asset.path,
                        staged = staged,
                        newHash = asset.sha256,
                        backup = count.ToString(CultureInfo.InvariantCulture) + ".old"
                    });
                    count++;
                }
                // Removal operations have no staged file and a null newHash, which makes apply
                // delete the file and recovery treat absence as the new state.
                foreach (Asset asset in removed) {
                    operations.Add(new Operation {
                        path = asset.path,
                        backup = count.ToString(CultureInfo.InvariantCulture) + ".old"
                    });
                    count++;
                }
                // Records each original hash and makes a flushed backup. Re-hashing the copy
                // catches a file that changed mid-copy.
                foreach (Operation operation in operations) {
                    string path = ClientPath(operation.path);
                    operation.originalHash = CurrentHash(path);
                    if (operation.originalHash != null) {
                        string backup = Path.Combine(transaction, operation.backup);
                        CopyDurable(path, backup);
                        if (HashFile(backup) != operation.originalHash) {
                            throw new IOException("File changed while preparing backup.");
                        }
                    }
                }
                bool previousInstalled = File.Exists(installedPath);
                if (previousInstalled) {
                    CopyDurable(installedPath, Path.Combine(transaction, "previous.json"));
                }
                var journal = new Journal {
                    schemaVersion = 1,
                    state = "applying",
                    previousInstalled = previousInstalled,
                    operations = operations.ToArray()
                };
                // The journal is on disk before any client file is touched, so an interruption
                // from here on leaves an "applying" journal for Recover.
                AtomicWrite(Path.Combine(transaction, "journal.json"), Encode(journal));
                try {
                    count = 0;
                    foreach (Operation operation in operations) {
                        AssertNotRunning();
                        if (CancelRequested) {
                            throw new OperationCanceledException("Update cancelled; restoring previous files.");
                        }
                        string path = ClientPath(operation.path);
                        // Every file must still hold its recorded original before it is
                        // overwritten. Otherwise the whole transaction rolls back.
                        if (CurrentHash(path) != operation.originalHash) {
                            throw new IOException("Client changed while updating: " + operation.path);
                        }
                        // Creates parent folders for files new to this release.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        NoLinks(path);
                        if (operation.newHash == null) {
                            File.Delete(path);
                        } else {
                            string stagedPath = Path.Combine(transaction, operation.staged);
                            if (File.Exists(path)) {
                                File.Replace(stagedPath, path, null);
                            } else {
                                File.Move(stagedPath, path);
                            }
                        }
                        count++;
                        // Installing uses 70 to 90 percent; for example, 3 of 6 operations gives
                        // 70+3*20/6 = 80.
                        Progress("Installing " + operation.path, 70 + count * 20 / operations.Count);
                        if (AfterApply != null) {
                            AfterApply(count);
                        }
                    }
                    Progress("Verifying updated files", 90);
                    // Adds the first pass's cache totals into the prior counters before the
                    // recheck starts.
                    priorHashedFiles += verificationCache.FilesHashed;
                    priorHashedBytes += verificationCache.BytesHashed;
                    priorCacheHits += verificationCache.CacheHits;
                    verificationCache.BeginRecheck();
                    revision = BeginWatching();
                    // Every asset is verified again after apply, not just the replaced ones.
                    foreach (Asset asset in release.files) {
                        if (!Matches(asset)) {
                            throw new InvalidDataException("Installed release failed final verification.");
                        }
                    }
                    AssertNoUnlistedActiveFiles(release.files);
                    AssertUnchanged(revision);
                    // installed.json is replaced only after verification passes, and the journal
                    // is marked committed after that.
                    AtomicWrite(installedPath, manifest);
                    journal.state = "committed";
                    AtomicWrite(Path.Combine(transaction, "journal.json"), Encode(journal));
                } catch {
                    RecoverTransaction(transaction, journal);
                    throw;
                }
            } else if (!File.Exists(installedPath) || !File.ReadAllBytes(installedPath).SequenceEqual(manifest)) {
                AtomicWrite(installedPath, manifest);
            }

            Progress("Finishing local checks — " + DownloadedFiles + " files downloaded", 95);
            Progress("Confirming latest release", 97);
            // Re-fetching the manifest and comparing bytes detects a release replaced on the
            // server during the check.
            if (!transport.Manifest().SequenceEqual(manifest)) {
                throw new IOException("The release changed while checking. Click Check Updates again.");
            }
            if (CancelRequested) {
                throw new OperationCanceledException("Update cancelled.");
            }
            AssertUnchanged(revision);
            readyIssuedUtc = DateTime.Parse(release.issuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
            readyExpiresUtc = DateTime.Parse(release.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
            // The window is re-checked with the current clock, since a long download can outlast
            // the release's validity.
            if (DateTime.UtcNow < readyIssuedUtc.AddMinutes(-10) || DateTime.UtcNow >= readyExpiresUtc) {
                throw new IOException("The release check has expired. Click Check Updates.");
            }
            // The cache is saved only on this success path.
            verificationCache.Save();
            readyRelease = release;
            // Verify guaranteed exactly one Neuz.exe ignoring case, so Single finds it.
            readyNeuz = release.files.Single(f => string.Equals(f.path, "Neuz.exe", StringComparison.OrdinalIgnoreCase));
            readyRevision = revision;
            Ready = true;
            Progress("Ready to play — " + DownloadedFiles + " files downloaded (" +
                DownloadedBytes.ToString("N0", CultureInfo.InvariantCulture) + " bytes)", 100);
            return release;
        }

        /// <summary>
        /// Launches once per successful check. Start requires Ready, checks launcher compatibility,
        /// re-hashes Neuz.exe directly and re-checks Ready after that hash. Readiness is cleared
        /// before launch and again in finally, so a second Start needs a new check.
        /// </summary>
        public void Start(Action<string> launch) {
            try {
                if (!Ready || readyNeuz == null || updateLock == null) {
                    throw new IOException(StartBlockedReason);
                }
                RequireCompatibleLauncher(readyRelease);
                if (CancelRequested) {
                    throw new OperationCanceledException("Start cancelled.");
                }
                Progress("Starting game", 98);
                // Resolved before hashing, so a linked or unsafe executable path throws before any
                // launch step.
                string executable = ClientPath("Neuz.exe");
                if (!Matches(readyNeuz)) {
                    throw new IOException("Game executable changed. Click Check Updates.");
                }
                if (!Ready) {
                    throw new IOException(StartBlockedReason);
                }
                if (CancelRequested) {
                    throw new OperationCanceledException("Start cancelled.");
                }
                // Cleared before launch, so an exception inside launch cannot leave the engine
                // ready.
                Ready = false;
                Progress("Starting game", 100);
                launch(executable);
            } finally {
                Ready = false;
            }
        }

        /// <summary>
        /// Opens another window while a client from this install is running. Returns false when no
        /// running client is found. The lease stays held through launch. The new client is allowed
        /// only if no journal needs recovery and the installed manifest is current, compatible and
        /// matches Neuz.exe.
        /// </summary>
        public bool TryStartAdditional(Action<string> launch) {
            if (launch == null) {
                throw new ArgumentNullException("launch");
            }
            using (IRunningClientLease lease = FindRunningClient()) {
                if (lease == null) {
                    return false;
                }
                // This path also consumes readiness and stops watching, so Start afterwards needs
                // a new check.
                InvalidateReady("Click Check Updates before starting.");
                StopWatching();
                Acquire();
                string transactions = Path.Combine(work, "transactions");
                NoLinks(transactions);
                if (Directory.Exists(transactions)) {
                    foreach (string transaction in Directory.GetDirectories(transactions)) {
                        NoLinks(transaction);
                        string journalPath = Path.Combine(transaction, "journal.json");
                        NoLinks(journalPath);
                        if (!File.Exists(journalPath)) {
                            continue;
                        }
                        if (new FileInfo(journalPath).Length > 16777216L) {
                            throw new IOException("Update recovery is required. Close the game and click Check Updates.");
                        }
                        Journal journal = Decode<Journal>(File.ReadAllBytes(journalPath));
                        // Any "applying" or unrecognized journal means recovery is needed, and
                        // recovery cannot run while a client is using the files.
                        if (journal == null || journal.schemaVersion != 1 || journal.state != "committed" && journal.state != "rolledBack") {
                            throw new IOException("Update recovery is required. Close the game and click Check Updates.");
                        }
                    }
                }
                string installedPath = Path.Combine(work, "installed.json");
                NoLinks(installedPath);
                if (!File.Exists(installedPath) || new FileInfo(installedPath).Length > 16777216L) {
                    throw new IOException("An installed release is required. Click Check Updates.");
                }
                string installedHash;
                // Unlike the installed manifest read in UpdateCore, this one must still be inside
                // its validity window.
                Release installed = Verify(File.ReadAllBytes(installedPath), false, out installedHash, false);
                if (installed.minimumLauncherVersion < LauncherVersion) {
                    throw new IOException("The installed game needs an update. Click Check Updates.");
                }
                RequireCompatibleLauncher(installed);
                Asset neuz = installed.files.Single(f => string.Equals(f.path, "Neuz.exe", StringComparison.OrdinalIgnoreCase));
                if (!Matches(neuz)) {
                    throw new IOException("Game executable changed. Close the game and click Check Updates.");
                }
                if (CancelRequested) {
                    throw new OperationCanceledException("Start cancelled.");
                }
                // The running client must still be alive after all checks, or a fresh check is
                // demanded.
                if (!lease.IsAlive) {
                    throw new IOException("The running game closed. Click Check Updates before starting.");
                }
                Progress("Opening another game window", 100);
                launch(ClientPath("Neuz.exe"));
                return true;
            }
        }

        /// <summary>
        /// Clears readiness, stops watching, disposes the cache and releases the update lock.
        /// Afterwards Start fails until Update runs again.
        /// </summary>
        public void Dispose() {
            Ready = false;
            StopWatching();
            if (verificationCache != null) {
                verificationCache.Dispose();
                verificationCache = null;
            }
            if (updateLock != null) {
                updateLock.Dispose();
            }
            updateLock = null;
        }

        /// <summary>
        /// Matches processes named Neuz by their main module path against this folder's Neuz.exe.
        /// If the module path cannot be read, the process is counted as running.
        /// </summary>
        public static bool GameRunning(string directory) {
            string executable = Path.GetFullPath(Path.Combine(directory, "Neuz.exe"));
            foreach (Process process in Process.GetProcessesByName("Neuz")) {
                using (process) {
                    try {
                        if (string.Equals(Path.GetFullPath(process.MainModule.FileName), executable, StringComparison.OrdinalIgnoreCase)) {
                            return true;
                        }
                    } catch {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
