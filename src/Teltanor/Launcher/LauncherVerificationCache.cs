/*
 * Wraps RuntimeContentVerification to answer per file whether installed content matches a release
 * entry, and exposes its counters for PatchResult. Matches turns the verifier's failures into
 * false.
 */
using System;
using System.IO;
using Teltanor.Content;
using Teltanor.Patching;

namespace Teltanor.Launcher {
    sealed class LauncherVerificationCache : IDisposable {
        readonly RuntimeContentVerification verifier;
        /// <summary>
        /// The checked casts throw OverflowException if a count exceeds int.MaxValue.
        /// </summary>
        public int HashedFiles { get { return checked((int)verifier.Statistics.hashedFiles); } }
        public int CachedFiles { get { return checked((int)(verifier.Statistics.persistentHits + verifier.Statistics.lockedHits)); } }
        public long HashedBytes { get { return verifier.Statistics.hashedBytes; } }

        public LauncherVerificationCache(string root, string envelope, bool repair) {
            verifier = new RuntimeContentVerification(root, repair);
        }

        /// <summary>
        /// Only InvalidDataException, IOException and UnauthorizedAccessException become false; any
        /// other exception from Verify reaches the caller.
        /// </summary>
        public bool Matches(ReleaseFile file) {
            try { verifier.Verify(file); return true; }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        public void Save() { verifier.Save(); }
        public void Dispose() { verifier.Dispose(); }
    }

}
