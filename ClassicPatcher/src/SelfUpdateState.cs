/*
 * Three public-field self-update records with no behavior: a stored state (root, hash, version), a
 * handoff (parent process id and start ticks, root, target name, transaction, old, new and
 * manifest hashes, creation time) and a journal pairing a transaction with a status.
 */
namespace ClassicPatcher {
    sealed class SelfUpdateState {
        public int schemaVersion;
        public string root;
        public string sha256;
        public long version;
    }
    sealed class SelfUpdateHandoff {
        public int schemaVersion;
        public int parentPid;
        public long parentStartTicks;
        public string root;
        public string targetName;
        public string transaction;
        public string oldHash;
        public string newHash;
        public string manifestHash;
        public string createdUtc;
    }
    sealed class SelfUpdateJournal {
        public int schemaVersion;
        public string transaction;
        public string status;
    }
}
