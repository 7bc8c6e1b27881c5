/*
 * Public-field data record describing a launcher update; it only carries values and checks none of
 * them.
 */
namespace ClassicPatcher {
    public sealed class LauncherUpdate {
        public int schemaVersion;
        public string channel;
        public string issuedAt;
        public string expiresAt;
        public string sha256;
        public long updaterVersion;
        public long size;
    }
}
