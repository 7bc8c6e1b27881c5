/*
 * Replaces the running launcher with a newer signed release in two processes. TryBegin runs in the
 * game folder: it downloads and checks a signed manifest, downloads the new executable, and copies
 * itself to a helper in a per-user job directory. It then writes a user-bound handoff and journal,
 * starts the helper, and waits for the helper's ready file. HandleHelper runs in that helper: it
 * waits for the old process to exit, then ApplyPrepared swaps the executable under a folder lock,
 * launches it, and rolls back on failure. Recover finishes or discards interrupted jobs, and a
 * saved state file keeps the accepted version from moving backwards.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace ClassicPatcher
{
    public static class SelfUpdate
    {
        /// <summary>
        /// Version number built into this executable. The helper is a byte copy of the old
        /// launcher, so inside ApplyPrepared this is still the old version and the release must be
        /// strictly greater.
        /// </summary>
        public const int CurrentUpdaterVersion = 1;
        /// <summary>
        /// Base address that Open resolves the manifest and executable paths against.
        /// </summary>
        const string Endpoint = GeneratedConfig.Endpoint;
        /// <summary>
        /// Upper bound for a signed release size (32 MiB); VerifyManifest rejects larger values and
        /// Download uses release.size as its exact copy limit.
        /// </summary>
        const long MaxExecutable = 32L * 1024 * 1024;
        /// <summary>
        /// 128 KiB cap on the manifest and on every protected state file; it also sets
        /// CopyLimited's buffer size.
        /// </summary>
        const int MaxMetadata = 128 * 1024;
        const string HelperArgument = "--apply-self-update";
        /// <summary>
        /// Paths are compared ordinally ignoring case, so differences in letter case do not split
        /// identities; ValidateLayout deliberately uses exact ordinal comparison for the root
        /// instead.
        /// </summary>
        static readonly StringComparison PathComparison = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// Must be called at startup with the process arguments. Returns false when this is a
        /// normal launch that should continue, and true when the process ran as the helper or saw
        /// an abort, so the caller should stop. Throws when helper arguments or locations are mixed
        /// up.
        /// </summary>
        public static bool HandleHelper(string[] args)
        {
            string current = Path.GetFullPath(typeof(SelfUpdate).Assembly.Location);
            // Helper mode needs exactly one argument equal to the helper switch; a null array or
            // any extra argument means normal launch.
            bool requested = args != null && args.Length == 1 && args[0] == HelperArgument;
            if (!requested)
            {
                // The switch mixed with other arguments is refused, and a helper copy started
                // without the switch is refused, so a helper can only run its one job.
                if (args != null && args.Any(a => a == HelperArgument)) throw new InvalidDataException("Invalid launcher update command.");
                if (IsHelperPath(current)) throw new IOException("Open CalriTec.exe in the game folder, not an update helper.");
                return false;
            }
            // The executable must sit at root/.classic-patcher/self-update/<job>/helper.exe;
            // RootFromJob derives the game root from that layout.
            if (!IsHelperPath(current)) throw new InvalidDataException("Invalid launcher update helper location.");
            string job = Path.GetDirectoryName(current);
            var handoff = ReadHandoff(job);
            ValidateLayout(job, handoff);
            // The helper was produced by CopyChecked from the old launcher, so its own hash must
            // equal oldHash; anything else means the job directory was altered.
            if (Engine.HashFile(current) != handoff.oldHash)
                throw new InvalidDataException("Launcher helper identity changed.");
            // OpenParent ties the recorded pid to the same start time and executable, so a reused
            // pid is not mistaken for the old launcher.
            using (var parent = OpenParent(handoff))
            {
                byte[] signed = ReadBounded(Path.Combine(job, "launcher.json"), MaxMetadata);
                VerifyManifest(signed, GeneratedConfig.Key(), false);
                // Writing the manifest hash into ready is the signal TryBegin polls for; it is
                // written only after the manifest re-verifies and the parent checks out.
                WriteFile(Path.Combine(job, "ready"), Encoding.ASCII.GetBytes(handoff.manifestHash));
                var wait = Stopwatch.StartNew();
                // The old launcher still runs from the target file, so replacement waits for it to
                // exit. The loop polls every 100 ms, quits quietly if TryBegin dropped an abort
                // marker, and gives up after 90 seconds.
                while (!parent.WaitForExit(100))
                {
                    if (File.Exists(Path.Combine(job, "abort"))) return true;
                    if (wait.Elapsed > TimeSpan.FromSeconds(90)) throw new IOException("The old Patcher did not close. Close it and reopen CalriTec.exe.");
                }
            }
            // The abort check is repeated because TryBegin may write the marker in the window
            // between the last poll and the parent's exit.
            if (File.Exists(Path.Combine(job, "abort"))) return true;
            try
            {
                // The folder lock keeps another launcher's TryBegin from working on the same root
                // during the swap; it is released when the stream is disposed after ApplyPrepared
                // returns or throws.
                using (var gate = Acquire(handoff.root, 10000))
                    ApplyPrepared(job, GeneratedConfig.Key(), delegate(string target)
                    {
                        // The new file is opened read-shared and re-hashed while still open, so it
                        // cannot be rewritten between the check and Process.Start.
                        using (var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (HashStream(stream) != handoff.newHash) throw new InvalidDataException("The installed Patcher changed before launch.");
                            using (var launched = Process.Start(new ProcessStartInfo(target)
                            {
                                WorkingDirectory = handoff.root,
                                UseShellExecute = false
                            }))
                            {
                                if (launched == null) throw new IOException("Windows did not start the updated Patcher.");
                            }
                        }
                    }, delegate { return Engine.GameRunning(handoff.root); });
            }
            catch (Exception ex)
            {
                // Best effort: if the target still holds the old hash (never replaced, or rolled
                // back), the old launcher is restarted so the user is not left without one. Any
                // failure here is swallowed so the original error is the one reported.
                try
                {
                    string installed = Target(handoff);
                    if (Engine.HashFile(installed) == handoff.oldHash)
                        Process.Start(new ProcessStartInfo(installed) { WorkingDirectory = handoff.root, UseShellExecute = false });
                }
                catch { }
                throw new IOException("Patcher update was not completed. Your game settings were preserved. Close the Patcher and try again, or download the latest Patcher from calritec.example.", ex);
            }
            return true;
        }

        /// <summary>
        /// Returns false when there is nothing to do: no manifest published, the game is running,
        /// or the signed version equals this one. Returns true once the helper has confirmed it is
        /// ready; the helper then waits up to 90 seconds for this process to exit before replacing
        /// it.
        /// </summary>
        public static bool TryBegin(string gameRoot, Action<string, int> progress, Func<bool> cancelled)
        {
            string root = CanonicalRoot(gameRoot);
            string current = Path.GetFullPath(typeof(SelfUpdate).Assembly.Location);
            string currentName = Path.GetFileName(current);
            // The launcher must be CalriTec.exe directly in the game root.
            if (!(AllowedName(currentName) && String.Equals(Path.GetDirectoryName(current), root, PathComparison)))
                throw new InvalidDataException("Run the Patcher from the game folder.");
            // A running game blocks the update silently instead of failing; the check is repeated
            // before the job is written and before the helper starts.
            if (Engine.GameRunning(root)) return false;
            Cancel(cancelled); if (progress != null) progress("Checking Patcher version", 0);
            byte[] signed = FetchManifest(cancelled);
            // FetchManifest returns null only for HTTP 404, treated as no release available.
            if (signed == null) return false;
            var release = VerifyManifest(signed, GeneratedConfig.Key(), false);
            // Signature checks run before the lock, but everything that reads or writes on-disk
            // state runs inside the 5-second lock.
            using (Acquire(root, 5000))
            {
                // Interrupted jobs are resolved first so the saved version state reflects any
                // update that already finished.
                Recover(root, GeneratedConfig.Key());
                var state = ReadState(root);
                string currentHash = Engine.HashFile(current);
                ValidateVersion(release, state, currentHash, CurrentUpdaterVersion);
                // When the signed version equals this one, its hash is recorded as the accepted
                // identity for that version, which later blocks a same-numbered release with a
                // different hash.
                if (release.updaterVersion == CurrentUpdaterVersion)
                {
                    SaveState(root, release);
                    return false;
                }
                Cancel(cancelled);
                if (Engine.GameRunning(root)) return false;
                // The job name is the 16-character owner prefix plus the last 16 hex digits of a
                // GUID, giving the 32 lowercase hex characters that RootFromJob and Recover
                // demand.
                string txId = OwnerPrefix() + Guid.NewGuid().ToString("N").Substring(16);
                string job = Path.Combine(root, ".classic-patcher", "self-update", txId);
                // Engine.NoLinks runs both before and after creation, so the check covers the path
                // as found and as created.
                Engine.NoLinks(job); Directory.CreateDirectory(job); Engine.NoLinks(job);
                // The exact signed bytes are kept so the helper and Recover can re-verify the
                // signature and compare them to manifestHash.
                WriteFile(Path.Combine(job, "launcher.json"), signed);
                if (progress != null) progress("Downloading Patcher update", 5);
                string candidate = Path.Combine(job, "candidate.exe");
                Download(release, candidate, cancelled, progress);
                // The executable is trusted only after its hash matches the signed sha256;
                // Download has already enforced the exact size.
                if (Engine.HashFile(candidate) != release.sha256) throw new InvalidDataException("Patcher download hash differs from its signed release.");
                string helper = Path.Combine(job, "helper.exe");
                CopyChecked(current, helper, currentHash);
                SelfUpdateHandoff handoff;
                // Pid and UTC start ticks are recorded together so OpenParent can reject a
                // different process that later reuses the pid.
                using (var parent = Process.GetCurrentProcess())
                {
                    handoff = new SelfUpdateHandoff
                    {
                        schemaVersion = 1, root = root, targetName = currentName, transaction = txId,
                        oldHash = currentHash, newHash = release.sha256, manifestHash = Engine.Hash(signed),
                        parentPid = parent.Id, parentStartTicks = parent.StartTime.ToUniversalTime().Ticks,
                        createdUtc = DateTime.UtcNow.ToString("o")
                    };
                }
                // The handoff is encrypted for the current Windows user with entropy bound to this
                // root, so another account or another folder cannot read it or supply a
                // replacement.
                WriteProtected(Path.Combine(job, "handoff.bin"), root, handoff);
                // The journal is written last; Recover skips job directories with no journal, so a
                // job interrupted before this point is never acted on.
                SetJournal(job, handoff, "prepared");
                Cancel(cancelled); if (Engine.GameRunning(root)) return false;
                if (progress != null) progress("Restarting Patcher to finish the update", 95);
                using (var started = Process.Start(new ProcessStartInfo(helper, HelperArgument) { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true }))
                {
                    try
                    {
                        if (started == null) throw new IOException("Windows could not start the Patcher update helper.");
                        var wait = Stopwatch.StartNew();
                        // Polls every 50 ms for up to 20 seconds, failing early on cancellation or
                        // if the helper process has already exited.
                        while (!File.Exists(Path.Combine(job, "ready")))
                        {
                            Cancel(cancelled);
                            if (started.HasExited) throw new IOException("The Patcher update helper stopped before it was ready.");
                            if (wait.Elapsed > TimeSpan.FromSeconds(20)) throw new IOException("The Patcher update helper did not become ready.");
                            System.Threading.Thread.Sleep(50);
                        }
                        // Reads at most 64 bytes; the helper writes the manifest hash there, so a
                        // match shows the helper loaded this job's handoff.
                        if (Encoding.ASCII.GetString(ReadBounded(Path.Combine(job, "ready"), 64)) != handoff.manifestHash)
                            throw new InvalidDataException("Invalid Patcher update handoff.");
                    }
                    catch
                    {
                        // On any failure after the helper starts, the abort marker makes a helper
                        // still waiting in HandleHelper return without touching files.
                        WriteFile(Path.Combine(job, "abort"), new byte[] { 1 });
                        throw;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Checks the envelope, the RSA-SHA256 signature and the release fields, and returns the
        /// decoded release. allowExpired is true only from Recover, so a job whose swap already
        /// happened can still be finished after its manifest's validity window.
        /// </summary>
        internal static LauncherUpdate VerifyManifest(byte[] bytes, PublicKey key, bool allowExpired)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxMetadata) throw new InvalidDataException("Patcher metadata is too large.");
            var env = Engine.Decode<Envelope>(bytes);
            if (env == null || env.schemaVersion != 1 || env.algorithm != "RSA-SHA256" || env.keyId != key.keyId || env.payload == null || env.signature == null)
                throw new InvalidDataException("Unrecognized signed Patcher release.");
            // Convert.FromBase64String throws FormatException on bad text, which escapes as that
            // type instead of InvalidDataException.
            byte[] payload = Convert.FromBase64String(env.payload), sig = Convert.FromBase64String(env.signature);
            if (payload.Length > 64 * 1024 || sig.Length > 1024) throw new InvalidDataException("Invalid signed Patcher metadata size.");
            using (var rsa = new RSACryptoServiceProvider())
            {
                // The public key is used only in memory and is not persisted in a key container.
                rsa.PersistKeyInCsp = false;
                // Key parts are base64url text; Url64 turns them into the big-endian bytes
                // RSAParameters expects.
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Url64(key.n), Exponent = Url64(key.e)
                });
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), sig))
                    throw new InvalidDataException("Patcher release signature is invalid.");
            }
            var release = Engine.Decode<LauncherUpdate>(payload);
            DateTime issued, expires;
            // The validity window must be positive and at most 366 days. For example, issued at
            // noon on one day and expiring at noon 367 days later is rejected even with a valid
            // signature.
            if (release == null || release.schemaVersion != 1 || release.channel != "classic-launcher" ||
                release.updaterVersion < 1 || release.updaterVersion > int.MaxValue || !Engine.IsHash(release.sha256) ||
                release.size < 64 * 1024 || release.size > MaxExecutable ||
                !DateTime.TryParse(release.issuedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out issued) ||
                !DateTime.TryParse(release.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) ||
                expires.ToUniversalTime() <= issued.ToUniversalTime() || expires.ToUniversalTime() - issued.ToUniversalTime() > TimeSpan.FromDays(366))
                throw new InvalidDataException("Invalid Patcher release metadata.");
            // Allows the clock to run up to 10 minutes behind issuedAt; at or after expiresAt the
            // release is refused unless allowExpired.
            if (!allowExpired && (DateTime.UtcNow < issued.ToUniversalTime().AddMinutes(-10) || DateTime.UtcNow >= expires.ToUniversalTime()))
                throw new InvalidDataException("The Patcher release has expired or this computer's clock is incorrect.");
            return release;
        }

        /// <summary>
        /// Enforces version monotonicity against both this executable and the saved state. With
        /// current 1 and saved 2: release 1 fails as older; release 2 with a hash other than the
        /// saved one fails; release 1 whose hash differs from the running file fails; release 3
        /// whose hash equals the running file fails.
        /// </summary>
        internal static void ValidateVersion(LauncherUpdate release, SelfUpdateState state, string currentHash, int currentVersion)
        {
            if (release.updaterVersion < currentVersion || (state != null && release.updaterVersion < state.version))
                throw new InvalidDataException("An older Patcher release was rejected.");
            if (state != null && release.updaterVersion == state.version && release.sha256 != state.sha256)
                throw new InvalidDataException("Patcher version identity changed.");
            if (release.updaterVersion == currentVersion && release.sha256 != currentHash)
                throw new InvalidDataException("This Patcher version does not match its signed release. Download the latest Patcher from calritec.example.");
            if (release.updaterVersion > currentVersion && release.sha256 == currentHash)
                throw new InvalidDataException("A newer Patcher version cannot reuse the old executable.");
        }

        /// <summary>
        /// Performs the swap for one prepared job, with the journal moving prepared → applying →
        /// applied → committed, or to rolledBack. launch starts the new executable; if it throws
        /// before commit, the old file is restored. gameRunning is rechecked around each change.
        /// </summary>
        internal static void ApplyPrepared(string job, PublicKey key, Action<string> launch, Func<bool> gameRunning)
        {
            var handoff = ReadHandoff(job);
            ValidateLayout(job, handoff);
            if (File.Exists(Path.Combine(job, "abort"))) throw new OperationCanceledException("Patcher update was cancelled.");
            // Only prepared or applying are accepted, so a job that already completed or was
            // rolled back cannot be replayed.
            var journal = ReadProtected<SelfUpdateJournal>(Path.Combine(job, "journal.bin"), handoff.root);
            if (journal == null || journal.schemaVersion != 1 || journal.transaction != handoff.transaction ||
                !new[] { "prepared", "applying" }.Contains(journal.status))
                throw new InvalidDataException("The Patcher transaction is no longer pending.");
            byte[] bytes = ReadBounded(Path.Combine(job, "launcher.json"), MaxMetadata);
            // The manifest is re-verified from disk and must be the same bytes whose hash went
            // into the handoff.
            if (Engine.Hash(bytes) != handoff.manifestHash) throw new InvalidDataException("Patcher handoff manifest changed.");
            var release = VerifyManifest(bytes, key, false);
            if (release.sha256 != handoff.newHash) throw new InvalidDataException("Patcher handoff executable changed.");
            ValidateVersion(release, ReadState(handoff.root), handoff.oldHash, CurrentUpdaterVersion);
            if (release.updaterVersion <= CurrentUpdaterVersion) throw new InvalidDataException("No newer Patcher is pending.");
            string target = Target(handoff);
            string candidate = Path.Combine(job, "candidate.exe");
            string backup = Path.Combine(job, "previous.exe");
            // All three paths are checked because the swap writes to each of them.
            foreach (string file in new[] { target, candidate, backup }) Engine.NoLinks(file);
            if (gameRunning()) throw new IOException("Close all CalriTec windows before updating the Patcher.");
            if (Engine.HashFile(target) != handoff.oldHash) throw new InvalidDataException("The old Patcher changed before replacement.");
            var candidateInfo = new FileInfo(candidate);
            if (candidateInfo.Length != release.size || Engine.HashFile(candidate) != release.sha256)
                throw new InvalidDataException("The new Patcher is incomplete or has changed.");
            // File.Replace creates the backup itself; an existing one would mean this job was
            // already partly run.
            if (File.Exists(backup)) throw new IOException("A Patcher backup already exists in this transaction.");
            // Applying is recorded before any file moves, so Recover can later tell by the
            // target's hash whether the swap happened.
            SetJournal(job, handoff, "applying");
            bool replaced = false, committed = false;
            try
            {
                if (gameRunning()) throw new IOException("A game window opened before the Patcher update.");
                if (File.Exists(Path.Combine(job, "abort"))) throw new OperationCanceledException("Patcher update was cancelled.");
                // Moves the candidate over the target and the old file to previous.exe in one
                // call; replaced marks that rollback is now needed on failure.
                File.Replace(candidate, target, backup, false); replaced = true;
                if (Engine.HashFile(target) != release.sha256 || Engine.HashFile(backup) != handoff.oldHash)
                    throw new InvalidDataException("Patcher replacement verification failed.");
                // The new version is recorded before marking applied, so Recover never sees
                // applied without the matching state.
                SaveState(handoff.root, release);
                SetJournal(job, handoff, "applied");
                if (gameRunning()) throw new IOException("A game window opened during the Patcher update.");
                // committed is set only after launch returns, so a failure to start the new
                // executable still triggers rollback.
                launch(target);
                committed = true;
                SetJournal(job, handoff, "committed");
            }
            catch
            {
                // Once the new executable is launched, a later journal failure is rethrown without
                // undoing the swap.
                if (committed) throw;
                if (replaced)
                {
                    // Rollback runs only if both files still hold the hashes the swap produced;
                    // otherwise it stops without moving anything.
                    if (Engine.HashFile(target) != release.sha256 || Engine.HashFile(backup) != handoff.oldHash)
                        throw new IOException("Patcher rollback stopped because a file changed outside the updater.");
                    // Puts the old file back and keeps the rejected new one as failed-new.exe
                    // inside the job.
                    File.Replace(backup, target, Path.Combine(job, "failed-new.exe"), false);
                    if (Engine.HashFile(target) != handoff.oldHash) throw new IOException("The old Patcher could not be restored.");
                }
                // Marked rolledBack whether or not files had been moved.
                SetJournal(job, handoff, "rolledBack");
                throw;
            }
        }

        /// <summary>
        /// Runs under the folder lock from TryBegin. For each of this user's jobs whose journal is
        /// still pending: if the target still holds the old hash, the job is marked aborted; if it
        /// holds the new hash, the job can only be committed by the new executable itself.
        /// </summary>
        internal static void Recover(string root, PublicKey key)
        {
            string pending = Path.Combine(root, ".classic-patcher", "self-update");
            Engine.NoLinks(pending);
            if (!Directory.Exists(pending)) return;
            var directories = Directory.GetDirectories(pending);
            // More than 4096 job directories stops recovery instead of scanning them all.
            if (directories.Length > 4096) throw new IOException("Too many pending Patcher update records.");
            foreach (string job in directories)
            {
                Engine.NoLinks(job);
                // Any directory name outside the job pattern is an error, but valid jobs of other
                // Windows users are skipped because their protected files cannot be read here.
                if (!Regex.IsMatch(Path.GetFileName(job), "^[a-f0-9]{32}$")) throw new InvalidDataException("Unexpected Patcher transaction directory.");
                if (!Path.GetFileName(job).StartsWith(OwnerPrefix(), StringComparison.Ordinal)) continue;
                string journalPath = Path.Combine(job, "journal.bin");
                if (!File.Exists(journalPath)) continue;
                var handoff = ReadHandoff(job); ValidateLayout(job, handoff);
                var journal = ReadProtected<SelfUpdateJournal>(journalPath, root);
                if (journal == null || journal.schemaVersion != 1 || journal.transaction != handoff.transaction)
                    throw new InvalidDataException("Invalid Patcher transaction journal.");
                if (new[] { "committed", "rolledBack", "aborted" }.Contains(journal.status)) continue;
                if (!new[] { "prepared", "applying", "applied" }.Contains(journal.status))
                    throw new InvalidDataException("Invalid Patcher transaction state.");
                byte[] manifest = ReadBounded(Path.Combine(job, "launcher.json"), MaxMetadata);
                if (Engine.Hash(manifest) != handoff.manifestHash) throw new InvalidDataException("Pending Patcher metadata changed.");
                // Expiry is ignored here, so a completed swap can still be recorded after its
                // manifest window ends.
                var release = VerifyManifest(manifest, key, true);
                if (release.sha256 != handoff.newHash) throw new InvalidDataException("Pending Patcher identity changed.");
                string hash = Engine.HashFile(Target(handoff));
                if (hash == handoff.oldHash)
                {
                    SetJournal(job, handoff, "aborted");
                    continue;
                }
                if (hash != release.sha256) throw new IOException("A pending Patcher file changed outside the updater.");
                // Only the new executable at the signed version may record the commit; an older
                // launcher finding a swapped target asks for a restart instead.
                if (Engine.HashFile(typeof(SelfUpdate).Assembly.Location) != release.sha256 || release.updaterVersion != CurrentUpdaterVersion)
                    throw new IOException("Restart the Patcher to finish its previous update.");
                SaveState(root, release);
                SetJournal(job, handoff, "committed");
            }
        }

        /// <summary>
        /// Returns an open Process the caller must dispose. Reading Handle, StartTime and
        /// MainModule can throw for inaccessible or exited processes, and the catch disposes the
        /// object before rethrowing.
        /// </summary>
        static Process OpenParent(SelfUpdateHandoff handoff)
        {
            Process parent = null;
            try
            {
                parent = Process.GetProcessById(handoff.parentPid);
                IntPtr handle = parent.Handle;
                if (handle == IntPtr.Zero || parent.HasExited) throw new InvalidDataException("The Patcher parent process does not match its update handoff.");
                DateTime start = parent.StartTime;
                // Start time and main module path must both match, so a new process that reused
                // the pid is refused.
                if (start.ToUniversalTime().Ticks != handoff.parentStartTicks ||
                    !String.Equals(Path.GetFullPath(parent.MainModule.FileName), Target(handoff), PathComparison))
                    throw new InvalidDataException("The Patcher parent process does not match its update handoff.");
                return parent;
            }
            catch { if (parent != null) parent.Dispose(); throw; }
        }

        static SelfUpdateHandoff ReadHandoff(string job)
        {
            // Deriving the root from the job path first means the entropy comes from the location,
            // not from untrusted handoff contents.
            string root = RootFromJob(job);
            return ReadProtected<SelfUpdateHandoff>(Path.Combine(job, "handoff.bin"), root);
        }

        static void ValidateLayout(string job, SelfUpdateHandoff handoff)
        {
            string root = RootFromJob(job);
            DateTime created;
            // The handoff root must exactly equal the root derived from the path, and the
            // transaction must equal the directory name, tying the decrypted record to where it
            // was found.
            if (handoff == null || handoff.schemaVersion != 1 || !String.Equals(root, handoff.root, StringComparison.Ordinal) ||
                handoff.transaction != Path.GetFileName(job) || !AllowedName(handoff.targetName) ||
                !Engine.IsHash(handoff.oldHash) || !Engine.IsHash(handoff.newHash) || !Engine.IsHash(handoff.manifestHash) ||
                handoff.oldHash == handoff.newHash || handoff.parentPid <= 0 || handoff.parentStartTicks <= 0 ||
                !DateTime.TryParse(handoff.createdUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created))
                throw new InvalidDataException("Invalid Patcher update handoff.");
            Engine.NoLinks(Target(handoff));
        }

        /// <summary>
        /// Accepts only root/.classic-patcher/self-update/&lt;name&gt;, where the name is 32
        /// lowercase hex characters beginning with this user's OwnerPrefix, and returns the
        /// canonical root three levels up.
        /// </summary>
        static string RootFromJob(string job)
        {
            job = Path.GetFullPath(job).TrimEnd(Path.DirectorySeparatorChar);
            if (!Regex.IsMatch(Path.GetFileName(job), "^[a-f0-9]{32}$") || !Path.GetFileName(job).StartsWith(OwnerPrefix(), StringComparison.Ordinal))
                throw new InvalidDataException("Invalid Patcher transaction identity.");
            string parent = Path.GetDirectoryName(job), internalDir = Path.GetDirectoryName(parent);
            string root = Path.GetDirectoryName(internalDir);
            if (Path.GetFileName(parent) != "self-update" || Path.GetFileName(internalDir) != ".classic-patcher" || root == null)
                throw new InvalidDataException("Invalid Patcher update directory.");
            root = CanonicalRoot(root);
            Engine.NoLinks(job);
            return root;
        }

        /// <summary>
        /// True only for a file named helper.exe in a valid job of the current user; any validation
        /// exception means false.
        /// </summary>
        static bool IsHelperPath(string file)
        {
            if (!String.Equals(Path.GetFileName(file), "helper.exe", PathComparison)) return false;
            try { RootFromJob(Path.GetDirectoryName(file)); return true; }
            catch { return false; }
        }

        static bool AllowedName(string name)
        {
            return String.Equals(name, "CalriTec.exe", PathComparison);
        }

        /// <summary>
        /// Trims a trailing separator so string comparisons with GetDirectoryName results line up;
        /// paths over 140 characters or that do not exist are refused.
        /// </summary>
        static string CanonicalRoot(string value)
        {
            string root = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
            if (root.Length > 140 || !Directory.Exists(root)) throw new IOException("Choose a shorter existing CalriTec installation path.");
            Engine.NoLinks(root);
            return root;
        }

        static string Target(SelfUpdateHandoff handoff)
        {
            return Path.Combine(handoff.root, handoff.targetName);
        }

        /// <summary>
        /// Opens update.lock with no sharing, which serves as a cross-process lock held until the
        /// stream is disposed. Retries every 50 ms while the open fails with IOException, up to
        /// timeout milliseconds. The lock file is left in place.
        /// </summary>
        static FileStream Acquire(string root, int timeout)
        {
            string internalDirectory = Path.Combine(root, ".classic-patcher");
            Engine.NoLinks(internalDirectory);
            Directory.CreateDirectory(internalDirectory);
            string lockFile = Path.Combine(internalDirectory, "update.lock");
            Engine.NoLinks(lockFile);
            var wait = Stopwatch.StartNew();
            while (true)
            {
                try { return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { if (wait.ElapsedMilliseconds >= timeout) throw new IOException("Another Patcher is updating this game folder. Close it and try again."); System.Threading.Thread.Sleep(50); }
            }
        }

        static SelfUpdateState ReadState(string root)
        {
            string file = StatePath(root);
            Engine.NoLinks(file);
            // A missing state file means no version recorded yet and returns null; a present but
            // invalid one is an error.
            if (!File.Exists(file)) return null;
            var state = ReadProtected<SelfUpdateState>(file, root);
            if (state == null || state.schemaVersion != 1 || state.root != root || state.version < 1 ||
                state.version > int.MaxValue || !Engine.IsHash(state.sha256)) throw new InvalidDataException("Invalid saved Patcher version state.");
            return state;
        }

        /// <summary>
        /// Writes are monotonic: a lower version is refused, and so is the same version with a
        /// different hash, so the state file only advances.
        /// </summary>
        static void SaveState(string root, LauncherUpdate release)
        {
            var old = ReadState(root);
            if (old != null && (release.updaterVersion < old.version || (release.updaterVersion == old.version && release.sha256 != old.sha256)))
                throw new InvalidDataException("Patcher version rollback was rejected.");
            WriteProtected(StatePath(root), root, new SelfUpdateState { schemaVersion = 1, root = root, version = release.updaterVersion, sha256 = release.sha256 });
        }

        /// <summary>
        /// First 16 characters of a hash of the user's SID, so each Windows user gets separate job
        /// names and state files in a shared game folder.
        /// </summary>
        internal static string OwnerPrefix()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                return Engine.Hash(Encoding.UTF8.GetBytes(identity.User.Value)).Substring(0, 16);
        }

        internal static string StatePath(string root)
        {
            return Path.Combine(root, ".classic-patcher", "launcher-state-" + OwnerPrefix() + ".bin");
        }

        /// <summary>
        /// The root is upper-cased so case-only differences in the path still decrypt the same
        /// data.
        /// </summary>
        static byte[] Entropy(string root)
        {
            return Encoding.UTF8.GetBytes("CalriTec/SelfUpdate/1/" + root.ToUpperInvariant());
        }

        static T ReadProtected<T>(string file, string root)
        {
            // Decryption failures surface as InvalidDataException, for data protected by another
            // user, for another root, or altered.
            try { return Engine.Decode<T>(ProtectedData.Unprotect(ReadBounded(file, MaxMetadata), Entropy(root), DataProtectionScope.CurrentUser)); }
            catch (CryptographicException ex) { throw new InvalidDataException("The Patcher update state belongs to another Windows user or was changed.", ex); }
        }

        static void WriteProtected<T>(string file, string root, T value)
        {
            WriteFile(file, ProtectedData.Protect(Engine.Encode(value), Entropy(root), DataProtectionScope.CurrentUser));
        }

        static void SetJournal(string job, SelfUpdateHandoff handoff, string status)
        {
            WriteProtected(Path.Combine(job, "journal.bin"), handoff.root, new SelfUpdateJournal { schemaVersion = 1, transaction = handoff.transaction, status = status });
        }

        /// <summary>
        /// Writes to a uniquely named temp file, flushes to disk, then replaces or moves it into
        /// place, so readers see the old or new contents and never a partial file.
        /// </summary>
        static void WriteFile(string file, byte[] bytes)
        {
            Engine.NoLinks(file);
            string directory = Path.GetDirectoryName(file);
            Directory.CreateDirectory(directory); Engine.NoLinks(directory);
            string temp = file + ".new-" + Guid.NewGuid().ToString("N");
            Engine.NoLinks(temp);
            using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            Engine.NoLinks(file);
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }

        static byte[] ReadBounded(string file, int maximum)
        {
            Engine.NoLinks(file);
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is checked up front, and CopyLimited enforces the cap again while
                // reading in case the file grows.
                if (input.Length > maximum) throw new InvalidDataException("Patcher state is too large.");
                using (var memory = new MemoryStream()) { CopyLimited(input, memory, maximum, false, null); return memory.ToArray(); }
            }
        }

        /// <summary>
        /// Hashes and copies from the same open handle, rewinding in between; CreateNew fails if
        /// the destination exists, and the copy is re-hashed to catch a short write.
        /// </summary>
        static void CopyChecked(string source, string destination, string expected)
        {
            Engine.NoLinks(source); Engine.NoLinks(destination);
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (HashStream(input) != expected) throw new InvalidDataException("The running Patcher changed.");
                input.Position = 0;
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            }
            if (Engine.HashFile(destination) != expected) throw new InvalidDataException("The Patcher helper copy is incomplete.");
        }

        static string HashStream(Stream stream)
        {
            // Produces lowercase hex with no separators, 64 characters for SHA-256.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        static byte[] Url64(string text)
        {
            string value = text.Replace('-', '+').Replace('_', '/');
            // Restores the standard alphabet and pads to a multiple of four; a 6-character value
            // becomes 8 with two '=' added.
            return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
        }

        static void Cancel(Func<bool> cancelled)
        {
            if (cancelled != null && cancelled()) throw new OperationCanceledException("Patcher update cancelled.");
        }

        static HttpWebResponse Open(string relative)
        {
            // Assigns TLS 1.2 for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Endpoint), relative));
            // Redirects, proxies and caching are disabled, so a 3xx reply comes back as a non-200
            // status and is rejected below.
            request.AllowAutoRedirect = false; request.Proxy = null; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            request.UserAgent = "CalriTecSelfUpdate/" + CurrentUpdaterVersion;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            var response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new IOException("The Patcher update server did not return a file."); }
            return response;
        }

        static byte[] FetchManifest(Func<bool> cancelled)
        {
            try
            {
                // The ticks query value makes each manifest URL unique so no intermediate cache
                // answers it.
                using (var response = Open("launcher.json?check=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)))
                using (var input = response.GetResponseStream()) using (var memory = new MemoryStream())
                { CopyLimited(input, memory, MaxMetadata, false, cancelled); return memory.ToArray(); }
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                // 404 means no manifest is published and yields null; every other web error is
                // rethrown after its response is disposed.
                if (response != null && response.StatusCode == HttpStatusCode.NotFound) { response.Dispose(); return null; }
                if (response != null) response.Dispose();
                throw;
            }
        }

        static void Download(LauncherUpdate release, string destination, Func<bool> cancelled, Action<string, int> progress)
        {
            Engine.NoLinks(destination);
            // The file is requested by its signed hash, and the returned bytes are hashed again by
            // TryBegin.
            using (var response = Open("launchers/" + release.sha256 + ".exe"))
            {
                // A ContentLength of -1 (unknown) skips this check; the exact-length copy still
                // applies.
                if (response.ContentLength >= 0 && response.ContentLength != release.size)
                    throw new InvalidDataException("Patcher download size differs from its signed release.");
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    CopyLimited(input, output, release.size, true, cancelled, received =>
                    {
                        // Maps the download onto 5–85 percent; with size 1,000,000 and 500,000
                        // received, that is 5 + 40 = 45.
                        if (progress != null) progress("Downloading Patcher update", 5 + (int)(80L * received / release.size));
                    });
                    output.Flush(true);
                }
            }
        }

        /// <summary>
        /// Copies until end of stream, checking cancellation on every chunk and throwing as soon as
        /// the running total passes limit, before that chunk is written. When exact is true, the
        /// total must equal limit at the end.
        /// </summary>
        static void CopyLimited(Stream source, Stream target, long limit, bool exact, Func<bool> cancelled, Action<long> received = null)
        {
            byte[] buffer = new byte[MaxMetadata]; long total = 0; int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                Cancel(cancelled); total += read;
                if (total > limit) throw new InvalidDataException("Patcher download exceeds its allowed size.");
                target.Write(buffer, 0, read);
                if (received != null) received(total);
            }
            Cancel(cancelled);
            // A stream that ends early with exact set is treated as an interrupted download.
            if (exact && total != limit) throw new EndOfStreamException("Patcher download was interrupted.");
        }
    }
}
