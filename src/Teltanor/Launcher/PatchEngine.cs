using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Teltanor.Content;
using Teltanor.Patching;

namespace Teltanor.Launcher {
    public sealed class PatchProgress {
        public string status;
        public string currentFile;
        public int filesCompleted;
        public int filesTotal;
        public long bytesCompleted;
        public long bytesTotal;
        /// <summary>
        /// Percentage is by bytes, clamped to 0..100. Example: 512 of 2048 bytes gives 25. With no
        /// byte total it is 100 for zero files and 0 otherwise.
        /// </summary>
        public int Percentage {
            get {
                if (bytesTotal <= 0) return filesTotal == 0 ? 100 : 0;
                var value = bytesCompleted * 100 / bytesTotal;
                if (value < 0) value = 0;
                if (value > 100) value = 100;
                return (int)value;
            }
        }
    }

    /// <summary>
    /// Outcome of one patch or verify run. The counters separate hashing, cache hits, network
    /// traffic and reused files.
    /// </summary>
    public sealed class PatchResult {
        public int verificationHashedFiles;
        public int verificationCachedFiles;
        public long verificationMilliseconds;
        public long verificationHashedBytes;
        public long finalHashedBytes;
        public int finalCachedFiles;
        public long networkReceivedBytes;
        public long downloadMilliseconds;
        public int downloadRetries;
        public int parallelDownloads;
        public int mirrorFallbacks;
        public bool success;
        public bool planOnly;
        public long plannedDownloadBytes;
        public bool upToDate;
        public bool repair;
        public string releaseId;
        public string version;
        public List<string> changedFiles = new List<string>();
        public List<string> removedFiles = new List<string>();
        public int downloadedFiles;
        public long downloadedBytes;
        public int reusedFiles;
        public long reusedBytes;
        public string error;
    }

    public sealed class JournalEntry {
        public string path;
        public string backupSha256;
        public bool hadOriginal;
    }
    public sealed class PatchJournal {
        /// <summary>
        /// New journals start at schema 1, and a journal file without the key also reads as 1.
        /// </summary>
        public int schemaVersion = 1;
        public int backupPathFormat;
        public string id;
        public string phase;
        public string previousEnvelope;
        public string targetEnvelope;
        public bool previousHealthy;
        public List<JournalEntry> entries = new List<JournalEntry>();
    }

}
