/*
 * Remembers which game files were already proven to match a signed hash, so a later check can skip
 * rehashing any file whose NTFS identity stamp has not changed. BeginCheck decrypts and strictly
 * validates the per-user cache into `loaded`. Matches then either accepts a fresh record whose
 * stamp equals snapshots taken before and after the lookup, or hashes through the caller's
 * delegate and stores a new record in `accepted`. Save encrypts only `accepted` and swaps it into
 * place through a temporary file. Any cache read or write failure only falls back to hashing and
 * records the first reason. BeginCheck must run before Matches, BeginRecheck or Save, and must run
 * again after Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace ClassicPatcher
{
    // Trust-bound per-user hash cache. The encrypted file is only an acceleration: it is bounded,
    // path-canonical, bound to an exact game root, free of symlinks, and size-checked.
    public sealed class VerifiedFileCache : IDisposable
    {
        /// <summary>
        /// BeginCheck discards a cache whose document version differs from this value; Save writes
        /// this value.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// 24 MiB (25,165,824 bytes) caps the file on disk, the decrypted payload and the JSON
        /// length.
        /// </summary>
        private const int MaxBytes = 24 * 1024 * 1024;
        private const int MaxRecords = 50000;
        private readonly string root;
        private readonly string cachePath;
        /// <summary>
        /// DPAPI entropy tied to this root, so a cache file copied into another installation fails
        /// to decrypt and is treated as unreadable.
        /// </summary>
        private readonly byte[] entropy;
        /// <summary>
        /// When true, Matches ignores loaded records and hashes every file; BeginRecheck resets it
        /// to false.
        /// </summary>
        private bool fullCheck;
        /// <summary>
        /// Set by BeginCheck and cleared by Dispose; Matches, Save and BeginRecheck throw while it
        /// is false.
        /// </summary>
        private bool begun;
        public int CacheHits { get; private set; }
        public int FilesHashed { get; private set; }
        public long BytesHashed { get; private set; }
        public string FallbackReason { get; private set; }
        /// <summary>
        /// Records read from disk, or carried over by BeginRecheck, keyed by relative forward-slash
        /// path ignoring case; these are the only candidates for a cache hit.
        /// </summary>
        private readonly Dictionary<string, Entry> loaded =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records confirmed in the current pass; Save persists only these, so a loaded record that
        /// is never confirmed is dropped.
        /// </summary>
        private readonly Dictionary<string, Entry> accepted =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Memo of USN journal ids per volume root, including null for a failed query, so each
        /// volume is queried once per pass.
        /// </summary>
        private readonly Dictionary<string, string> journalIds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public VerifiedFileCache(string directory, string file)
        {
            // Trimming lets prefix checks append exactly one separator: "C:\Games\X\" becomes
            // "C:\Games\X", and a drive root "C:\" becomes "C:".
            root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            cachePath = Path.GetFullPath(file);
            // The appended separator makes "C:\Games\X\cache.bin" pass while
            // "C:\Games\XY\cache.bin" fails; the root itself is also rejected.
            if (!cachePath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Cache must be inside its game installation.");
            // Upper-casing the root matches the case-insensitive root comparison that BeginCheck
            // applies to the document.
            entropy = Encoding.UTF8.GetBytes("CalriTec.VerifiedFiles.v1\0" + root.ToUpperInvariant());
        }
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 20 };
        }
        /// <summary>
        /// Accepts exactly 64 lowercase hex characters, so an uppercase hash is rejected here and
        /// would also fail the ordinal comparison in Matches.
        /// </summary>
        private static bool ValidHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char ch in value)
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
                    return false;
            return true;
        }
        /// <summary>
        /// Walks the path one component at a time from the volume root and throws on any existing
        /// reparse point; components that do not exist yet are skipped, so a path still to be
        /// created passes.
        /// </summary>
        private static void NoLinks(string name)
        {
            string path = Path.GetFullPath(name);
            string current = Path.GetPathRoot(path);
            string rest = path.Substring(current.Length);
            foreach (string piece in rest.Split(Path.DirectorySeparatorChar))
            {
                // Doubled or trailing separators produce empty pieces, which are skipped.
                if (piece.Length == 0) continue;
                current = Path.Combine(current, piece);
                FileAttributes attributes;
                try { attributes = File.GetAttributes(current); }
                catch (FileNotFoundException) { continue; }
                catch (DirectoryNotFoundException) { continue; }
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked cache or game paths are not supported.");
            }
        }
        private string Relative(string fullPath)
        {
            string path = Path.GetFullPath(fullPath);
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("File is outside this game installation.");
            // For root "C:\Games\X", "C:\Games\X\data\a.pak" becomes the key "data/a.pak".
            return path.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }
        private void Fallback(string reason)
        {
            // Only the first reason in a pass is kept; later failures leave it unchanged.
            if (string.IsNullOrEmpty(FallbackReason)) FallbackReason = reason;
        }
        /// <summary>
        /// Resets counters and all three dictionaries. With forceFull it loads nothing, so every
        /// Matches call hashes; any failure while loading leaves `loaded` empty and sets
        /// FallbackReason.
        /// </summary>
        public void BeginCheck(bool forceFull)
        {
            fullCheck = forceFull;
            begun = true;
            CacheHits = FilesHashed = 0;
            BytesHashed = 0;
            FallbackReason = null;
            loaded.Clear();
            accepted.Clear();
            journalIds.Clear();
            if (forceFull) return;
            try
            {
                NoLinks(cachePath);
                // A missing cache is not a failure: `loaded` stays empty and no reason is
                // recorded.
                if (!File.Exists(cachePath)) return;
                long size = new FileInfo(cachePath).Length;
                if (size <= 0 || size > MaxBytes) throw new InvalidDataException("Cache size is invalid.");
                byte[] encrypted = File.ReadAllBytes(cachePath);
                // The length is checked again after reading, because the file can change between
                // the size query and the read.
                if (encrypted.Length > MaxBytes) throw new InvalidDataException("Cache grew while reading.");
                byte[] raw = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                if (raw.Length > MaxBytes) throw new InvalidDataException("Cache payload is too large.");
                // The throwing UTF-8 decoder rejects invalid bytes with an ArgumentException
                // subclass, which the ArgumentException handler below catches.
                var document = Serializer().Deserialize<CacheDocument>(new UTF8Encoding(false, true).GetString(raw));
                if (document == null || document.version != FormatVersion ||
                    !string.Equals(document.root, root, StringComparison.OrdinalIgnoreCase) ||
                    document.records == null || document.records.Length > MaxRecords)
                    throw new InvalidDataException("Cache identity is invalid.");
                foreach (Entry record in document.records)
                {
                    // A record must hold a relative forward-slash path of at most 220 characters
                    // with no backslash, leading slash or colon, a valid hash, a stamp and
                    // positive ticks; one bad record invalidates the whole cache.
                    if (record == null || string.IsNullOrEmpty(record.path) || record.path.Length > 220 ||
                        record.path.IndexOf('\\') >= 0 || record.path.StartsWith("/", StringComparison.Ordinal) ||
                        record.path.IndexOf(':') >= 0 || record.path.Split('/').Length == 0 ||
                        !ValidHash(record.expectedHash) || record.stamp == null ||
                        record.verifiedUtcTicks <= 0)
                        throw new InvalidDataException("Cache record is invalid.");
                    // Rejecting empty, "." and ".." segments turns keys such as "a//b" or "../x"
                    // into errors, so every accepted key stays inside the root.
                    foreach (string piece in record.path.Split('/'))
                        if (piece.Length == 0 || piece == "." || piece == "..")
                            throw new InvalidDataException("Cache path is invalid.");
                    // Because keys ignore case, "Data/a.pak" and "data/a.pak" count as duplicates.
                    if (loaded.ContainsKey(record.path)) throw new InvalidDataException("Duplicate cache entry.");
                    loaded.Add(record.path, record);
                }
            }
            catch (CryptographicException)
            {
                // Each handler empties `loaded`, so records added before the failure are never
                // used for hits.
                loaded.Clear();
                Fallback("Saved verification cache could not be read; checking file contents.");
            }
            catch (InvalidDataException)
            {
                loaded.Clear();
                Fallback("Saved verification cache is invalid; checking file contents.");
            }
            catch (IOException)
            {
                loaded.Clear();
                Fallback("Saved verification cache is unavailable; checking file contents.");
            }
            catch (UnauthorizedAccessException)
            {
                loaded.Clear();
                Fallback("Saved verification cache is unavailable; checking file contents.");
            }
            catch (ArgumentException)
            {
                loaded.Clear();
                Fallback("Saved verification cache is invalid; checking file contents.");
            }
            catch (InvalidOperationException)
            {
                loaded.Clear();
                Fallback("Saved verification cache is invalid; checking file contents.");
            }
        }
        /// <summary>
        /// Starts a second pass from the records confirmed in this pass rather than from disk;
        /// forced full checking does not carry over.
        /// </summary>
        public void BeginRecheck()
        {
            if (!begun) throw new InvalidOperationException("BeginCheck must run first.");
            loaded.Clear();
            foreach (KeyValuePair<string, Entry> item in accepted) loaded.Add(item.Key, item.Value);
            accepted.Clear();
            journalIds.Clear();
            fullCheck = false;
            CacheHits = FilesHashed = 0;
            BytesHashed = 0;
            FallbackReason = null;
        }
        /// <summary>
        /// Only drive-letter roots such as "C:\" are queried; any other root, or a failed query,
        /// yields null.
        /// </summary>
        private string JournalId(string fullPath)
        {
            string volume = Path.GetPathRoot(fullPath);
            string cached;
            if (journalIds.TryGetValue(volume, out cached)) return cached;
            cached = null;
            if (volume.Length == 3 && volume[1] == ':')
            {
                // The volume is opened with zero requested access and full sharing, only to query
                // its journal.
                using (SafeFileHandle handle = CreateFile(
                    @"\\.\" + volume.TrimEnd('\\'), 0, FILE_SHARE_ALL, IntPtr.Zero,
                    OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    byte[] output = new byte[128];
                    uint bytes;
                    if (!handle.IsInvalid && DeviceIoControl(handle, FSCTL_QUERY_USN_JOURNAL,
                        null, 0, output, (uint)output.Length, out bytes, IntPtr.Zero) && bytes >= 56)
                        cached = BitConverter.ToUInt64(output, 0).ToString("x16", CultureInfo.InvariantCulture);
                }
            }
            journalIds.Add(volume, cached);
            return cached;
        }
        /// <summary>
        /// Builds an identity stamp from the open handle: volume serial, file index, size, three
        /// timestamps, the file's USN and the volume journal id. Any failed query or unusable value
        /// returns null, which Matches treats as change tracking being unavailable.
        /// </summary>
        private Snapshot Capture(FileStream file, string fullPath)
        {
            try
            {
                FileInformation info;
                BasicInformation basic;
                if (!GetFileInformationByHandle(file.SafeFileHandle, out info) ||
                    !GetFileInformationByHandleEx(file.SafeFileHandle, FILE_BASIC_INFO,
                        out basic, (uint)Marshal.SizeOf(typeof(BasicInformation))))
                    return null;
                // Reparse points and directories never get a stamp.
                if ((info.attributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0 ||
                    (info.attributes & FILE_ATTRIBUTE_DIRECTORY) != 0)
                    return null;
                if (basic.creation <= 0 || basic.write <= 0 || basic.change <= 0) return null;
                byte[] output = new byte[4096];
                uint bytes;
                if (!DeviceIoControl(file.SafeFileHandle, FSCTL_READ_FILE_USN_DATA,
                    new byte[] { 2, 0, 2, 0 }, 4, output, (uint)output.Length, out bytes,
                    IntPtr.Zero) || bytes < 60 || BitConverter.ToUInt16(output, 4) != 2)
                    return null;
                uint record = BitConverter.ToUInt32(output, 0);
                // The record length at offset 0 must lie between 60 and the number of bytes
                // returned.
                if (record < 60 || record > bytes) return null;
                ulong fileId = ((ulong)info.indexHigh << 32) | info.indexLow;
                // The 64-bit index is assembled from its high and low halves, and it must be
                // nonzero and equal the value at offset 8 of the reply.
                if (fileId == 0 || BitConverter.ToUInt64(output, 8) != fileId) return null;
                long usn = BitConverter.ToInt64(output, 24);
                if (usn <= 0) return null;
                return new Snapshot {
                    volume = info.volume,
                    fileId = fileId,
                    size = ((long)info.sizeHigh << 32) | info.sizeLow,
                    creation = basic.creation,
                    lastWrite = basic.write,
                    changeTime = basic.change,
                    usn = usn,
                    journalId = JournalId(fullPath)
                };
            }
            catch (EntryPointNotFoundException) { return null; }
            catch (DllNotFoundException) { return null; }
        }
        private static bool Same(Snapshot a, Snapshot b)
        {
            // A null on either side makes the snapshots differ, so a file without a stamp can
            // never be served from the cache.
            return a != null && b != null && a.volume == b.volume && a.fileId == b.fileId &&
                a.size == b.size && a.creation == b.creation && a.lastWrite == b.lastWrite &&
                a.changeTime == b.changeTime && a.usn == b.usn && a.journalId == b.journalId;
        }
        /// <summary>
        /// Returns whether the file has the expected size and hash. Every false result also removes
        /// the key from both dictionaries, so a failed file is neither reused nor saved.
        /// </summary>
        public bool Matches(string fullPath, long expectedSize, string expectedHash, Func<string, string> hashFile)
        {
            if (!begun) throw new InvalidOperationException("BeginCheck must run first.");
            // A size of zero is allowed, but an uppercase or malformed hash and a null delegate
            // are rejected.
            if (expectedSize < 0 || !ValidHash(expectedHash) || hashFile == null)
                throw new ArgumentException("Invalid signed file identity.");
            string key = Relative(fullPath);
            NoLinks(fullPath);
            if (!File.Exists(fullPath)) { accepted.Remove(key); loaded.Remove(key); return false; }
            // FileShare.Read keeps writers out while this handle is open; the same handle supplies
            // every snapshot.
            using (FileStream file = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (file.Length != expectedSize) { accepted.Remove(key); loaded.Remove(key); return false; }
                Snapshot before = Capture(file, fullPath);
                long now = DateTime.UtcNow.Ticks;
                Entry cached;
                // A hit needs every condition: no forced full check, a stamp, a loaded record with
                // the same expected hash, a verification time that is not in the future and at
                // most 24 hours old, and an identical stamp. A record verified 25 hours ago, or
                // future-dated after a clock change, is hashed again.
                if (!fullCheck && before != null && loaded.TryGetValue(key, out cached) &&
                    cached.expectedHash == expectedHash && cached.verifiedUtcTicks <= now &&
                    now - cached.verifiedUtcTicks <= MaxAgeTicks && Same(cached.stamp, before))
                {
                    // A second snapshot confirms the file did not change while the record was
                    // being checked.
                    Snapshot after = Capture(file, fullPath);
                    if (Same(before, after))
                    {
                        // The old record is reused unchanged, so repeated hits do not refresh its
                        // time; it expires 24 hours after the last actual hash.
                        accepted[key] = cached; CacheHits++; return true;
                    }
                }
                // A plain cache miss hashes without a reason; only a missing stamp is reported.
                if (before == null) Fallback("NTFS change tracking unavailable; checking file contents.");
                FilesHashed++; BytesHashed += expectedSize;
                // The delegate gets the path rather than this stream, and its result is compared
                // ordinally, so it must return lowercase hex.
                string actual = hashFile(fullPath);
                if (!string.Equals(actual, expectedHash, StringComparison.Ordinal))
                { accepted.Remove(key); loaded.Remove(key); return false; }
                Snapshot afterHashing = Capture(file, fullPath);
                // The file is still reported as matching, but it is cached only if it did not
                // change during hashing and its key fits the 220 characters that BeginCheck accepts.
                if (Same(before, afterHashing) && key.Length <= 220)
                    accepted[key] = new Entry {
                        path = key, expectedHash = expectedHash,
                        verifiedUtcTicks = DateTime.UtcNow.Ticks, stamp = afterHashing
                    };
                else accepted.Remove(key);
                return true;
            }
        }
        /// <summary>
        /// Sorts and encrypts `accepted`, writes it to a uniquely named temporary file beside the
        /// cache, flushes it to disk, then replaces or moves it into place. Failures only set
        /// FallbackReason, and the finally block removes a leftover temporary file.
        /// </summary>
        public void Save()
        {
            if (!begun) throw new InvalidOperationException("BeginCheck must run first.");
            string temp = null;
            try
            {
                NoLinks(cachePath);
                string directory = Path.GetDirectoryName(cachePath);
                Directory.CreateDirectory(directory);
                // The directory is checked again after creation, because the first check skipped
                // components that did not exist yet.
                NoLinks(directory);
                var records = new List<Entry>(accepted.Values);
                // Sorting by path makes the output independent of dictionary order.
                records.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.path, b.path));
                if (records.Count > MaxRecords) throw new InvalidDataException("Too many cache records.");
                string json = Serializer().Serialize(new CacheDocument {
                    version = FormatVersion, root = root, records = records.ToArray()
                });
                byte[] raw = Encoding.UTF8.GetBytes(json);
                // 4096 bytes of headroom are left for encryption overhead, and the encrypted size
                // is checked again below.
                if (raw.Length > MaxBytes - 4096) throw new InvalidDataException("Cache is too large.");
                byte[] encrypted = ProtectedData.Protect(raw, entropy, DataProtectionScope.CurrentUser);
                if (encrypted.Length > MaxBytes) throw new InvalidDataException("Cache is too large.");
                temp = cachePath + ".new-" + Guid.NewGuid().ToString("N");
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
                {
                    output.Write(encrypted, 0, encrypted.Length);
                    // Flushing through to disk before the swap keeps a half-written file from
                    // replacing the cache.
                    output.Flush(true);
                }
                // Links are checked again just before the swap, because the path may have changed
                // during the write.
                NoLinks(cachePath);
                if (File.Exists(cachePath))
                    File.Replace(temp, cachePath, null);
                else File.Move(temp, cachePath);
                // Clearing temp marks success, so the finally block does not delete the installed
                // file.
                temp = null;
            }
            catch (CryptographicException)
            { Fallback("Could not save verification cache; next check will read file contents."); }
            catch (InvalidDataException)
            { Fallback("Could not save verification cache; next check will read file contents."); }
            catch (IOException)
            { Fallback("Could not save verification cache; next check will read file contents."); }
            catch (UnauthorizedAccessException)
            { Fallback("Could not save verification cache; next check will read file contents."); }
            catch (ArgumentException)
            { Fallback("Could not save verification cache; next check will read file contents."); }
            catch (InvalidOperationException)
            { Fallback("Could not save verification cache; next check will read file contents."); }
            finally
            {
                if (temp != null)
                    try { File.Delete(temp); }
                    catch (IOException) {}
                    catch (UnauthorizedAccessException) {}
            }
        }
        /// <summary>
        /// Clears the in-memory state without saving; a later Save or Matches throws until
        /// BeginCheck runs again.
        /// </summary>
        public void Dispose()
        {
            loaded.Clear();
            accepted.Clear();
            journalIds.Clear();
            begun = false;
        }
        /// <summary>
        /// 24 hours, which is 864,000,000,000 ticks.
        /// </summary>
        private static readonly long MaxAgeTicks = TimeSpan.FromHours(24).Ticks;
        /// <summary>
        /// Field names are the JSON keys; renaming one makes existing caches fail validation and
        /// fall back to hashing.
        /// </summary>
        public sealed class Entry {
            public string path;
            public string expectedHash;
            public long verifiedUtcTicks;
            public Snapshot stamp;
        }
        public sealed class CacheDocument {
            public int version;
            public string root;
            public Entry[] records;
        }
        /// <summary>
        /// Same compares every field, so any change to size, times, USN or journal id prevents a
        /// hit.
        /// </summary>
        public sealed class Snapshot {
            public uint volume;
            public ulong fileId;
            public long size;
            public long creation;
            public long lastWrite;
            public long changeTime;
            public long usn;
            public string journalId;
        }
        /// <summary>
        /// Field order and types must match the native basic-info layout, because its marshalled
        /// size is passed to GetFileInformationByHandleEx.
        /// </summary>
        private struct BasicInformation {
            public long creation, access, write, change;
            public uint attributes;
        }
        /// <summary>
        /// Follows the native by-handle information layout, with each time split into low and high
        /// words and size and index stored high word first.
        /// </summary>
        private struct FileInformation {
            public uint attributes;
            public uint creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh;
            public uint volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
        }
        private const uint OPEN_EXISTING = 3;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_SHARE_ALL = 1 | 2 | 4;
        private const int FILE_BASIC_INFO = 0;
        private const uint FSCTL_QUERY_USN_JOURNAL = 0x000900F4;
        private const uint FSCTL_READ_FILE_USN_DATA = 0x000900EB;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle h, out FileInformation info);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int kind, out BasicInformation info, uint size);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle h, uint control, byte[] input,
            uint inputSize, byte[] output, uint outputSize, out uint returned, IntPtr overlapped);
    }
}
