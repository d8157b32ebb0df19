/*
 * Updates a game install from signed release metadata as a recoverable transaction. UpdateAsync
 * takes two file locks, finishes or undoes any interrupted journal, checks the signed latest
 * pointer and manifest, and scans installed files. It then fetches changed files into a staging
 * folder through a bounded parallel queue, trying a content mirror first, and applies them through
 * a journal: back up, copy, verify, write the installed manifest, commit. On failure Restore puts
 * backups back; Recover handles a journal left by a crash; RollbackAsync returns to the last
 * previous release. Progress goes to the caller through Report and DownloadTelemetry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Teltanor.Patching;
using Teltanor.Launcher;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using Teltanor.Content;

namespace Teltanor.Launcher {
    public sealed class PatchProgress {
        public string status;
        public string currentFile;
        public int filesCompleted;
        public int filesTotal;
        public long bytesCompleted;
        public long bytesTotal;
        /// <summary>
        /// Percent of bytes done, clamped to 0..100; 512 of 2048 bytes gives 25. With no byte total
        /// it is 100 when there are no files and 0 otherwise.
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

    /// <summary>
    /// One entry per touched path. backupSha256 stays null when no original file existed, and
    /// Restore then deletes the path instead of copying a backup.
    /// </summary>
    public sealed class JournalEntry {
        public string path;
        public string backupSha256;
        public bool hadOriginal;
    }
    /// <summary>
    /// Phases advance prepared, backed-up, applying, committed. backupPathFormat 0 stores backups
    /// under their relative path and 2 under a hash of it; BackupPath and ValidateJournal accept
    /// only these two.
    /// </summary>
    public sealed class PatchJournal {
        public int schemaVersion = 1;
        public int backupPathFormat;
        public string id;
        public string phase;
        public string previousEnvelope;
        public string targetEnvelope;
        public bool previousHealthy;
        public List<JournalEntry> entries = new List<JournalEntry>();
    }

    /// <summary>
    /// Runs work for every index, at most parallel at a time. The first failure cancels stop and is
    /// rethrown once the running items end; a cancel from outside ends the run with
    /// OperationCanceledException.
    /// </summary>
    static class BoundedDownloadQueue {
        /// <summary>
        /// next starts at -1, so the first Increment hands out index 0 and each index is taken once
        /// across workers. Each worker checks stop before taking work, so after a failure or pause
        /// no new item starts. When all workers end, a recorded failure is rethrown with its
        /// original stack; otherwise a cancelled stop throws OperationCanceledException.
        /// </summary>
        internal static async Task Run(int count, int parallel, Func<int, CancellationToken, Task> work, CancellationTokenSource stop) {
            int next = -1; Exception failure = null; object gate = new object();
            Func<Task> worker = async () => {
                while (true) {
                    int index = Interlocked.Increment(ref next);
                    if (index >= count || stop.IsCancellationRequested) return;
                    try { await work(index, stop.Token).ConfigureAwait(false); }
                    catch (Exception ex) {
                        // A cancellation that follows the stop is its consequence, not a failure.
                        lock (gate) { if (failure == null && !(ex is OperationCanceledException && stop.IsCancellationRequested)) failure = ex; }
                        // Cancel on an already disposed source is ignored and the worker still
                        // ends.
                        try { stop.Cancel(); } catch (ObjectDisposedException) { }
                        return;
                    }
                }
            };
            // Worker count is min(count, max(1, parallel)): count 5 with parallel 3 gives 3
            // workers, and count 0 starts none, so the run completes at once.
            await Task.WhenAll(Enumerable.Range(0, Math.Max(0, Math.Min(count, Math.Max(1, parallel)))).Select(i => Task.Run(worker))).ConfigureAwait(false);
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            stop.Token.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Content-addressed store tried before the primary source. Objects are named by their
    /// lowercase SHA-256 under the base URL.
    /// </summary>
    sealed class ContentDownloadMirror : IDisposable {
        /// <summary>
        /// baseUrl null means disabled; client is then also null, which Dispose allows for.
        /// </summary>
        readonly string baseUrl;
        internal readonly HttpClient client;
        internal bool Enabled { get { return baseUrl != null; } }
        /// <summary>
        /// An empty address leaves the mirror disabled without error, while an address that breaks
        /// the source rules throws.
        /// </summary>
        internal ContentDownloadMirror(string mirrorBaseUrl, bool allowLocalSources) {
            if (string.IsNullOrWhiteSpace(mirrorBaseUrl)) return;
            Uri uri;
            // The same rule as the update source: HTTPS, or loopback HTTP in the test profile.
            if (!Uri.TryCreate(mirrorBaseUrl, UriKind.Absolute, out uri) || (uri.Scheme != "https" && !(allowLocalSources && uri.Scheme == "http" && uri.IsLoopback)) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
                throw new InvalidDataException("Zewnętrzny magazyn wymaga poprawnego adresu HTTPS.");
            // Trailing slashes are removed so Address joins with exactly one "/".
            baseUrl = mirrorBaseUrl.TrimEnd('/');
            client = new HttpClient(PrivateUpdateChannel.Handler(null, null)) { Timeout = TimeSpan.FromMinutes(10) };
        }
        /// <summary>
        /// Returns null when disabled, which Download treats as no mirror. The hash is lowercased,
        /// so upper-case manifest hashes map to the same object name.
        /// </summary>
        internal string Address(string sha256) { return Enabled ? baseUrl + "/" + sha256.ToLowerInvariant() : null; }
        public void Dispose() { if (client != null) client.Dispose(); }
    }

}

namespace Teltanor.Launcher {
    /// <summary>Bezpieczna transakcja aktualizacji klienta/zasobów.</summary>
    public sealed class PatchEngine : IDisposable {
        readonly string root, latestLocation; readonly Action<PatchProgress> progress; readonly PatchTrust trust; readonly HttpClient http;
        /// <summary>
        /// selectedMirror records the address contentMirror was built for, so UpdateAsync rebuilds
        /// it only on change. mirrorFallbacks is raised with Interlocked from parallel downloads.
        /// </summary>
        ContentDownloadMirror contentMirror; readonly string mirrorOverride; string selectedMirror; int mirrorFallbacks; readonly int parallelDownloadCount;
        /// <summary>
        /// downloadTelemetry and downloadCancellation belong to the download phase;
        /// downloadCancellation is non-null only while the queue runs.
        /// </summary>
        bool certificateRejected; DownloadTelemetry downloadTelemetry; CancellationTokenSource downloadCancellation;
        LatestDocument latest;

        /// <summary>
        /// Reads the field once into a local and returns null before any download has started.
        /// </summary>
        public DownloadSnapshot CurrentDownload { get { var value = downloadTelemetry; return value == null ? null : value.Snapshot(); } }
        /// <summary>
        /// Throttled through ShouldReport unless force is set; file counts and bytes come from the
        /// snapshot, not from the caller.
        /// </summary>
        void ReportDownload(string status, string file, bool force = false) {
            var value = downloadTelemetry;
            if (value == null || !value.ShouldReport(force)) return;
            var snapshot = value.Snapshot();
            Report(status, file, snapshot.completedFiles, snapshot.totalFiles, snapshot.bytesCompleted, snapshot.bytesTotal);
        }
        /// <summary>
        /// Neither end may be a reparse point; an existing destination is replaced and a missing
        /// one is created by a move.
        /// </summary>
        static void MoveVerifiedPart(string source, string destination) {
            RejectLink(source);
            RejectLink(destination);
            if (File.Exists(destination)) File.Replace(source, destination, null);
            else File.Move(source, destination);
        }

        /// <summary>
        /// PlanOnly stops UpdateAsync after planning. When ExpectedManifestSha256 is set, it must
        /// equal the hash of the manifest envelope read in this run or the update is refused.
        /// </summary>
        public bool PlanOnly { get; set; }
        public string ExpectedManifestSha256 { get; set; }
        public string VerifiedManifestSha256 { get; private set; }
        public long PlannedRequiredBytes { get; private set; }

        public bool CanPause { get { return downloadCancellation != null; } }
        /// <summary>
        /// Cancels the running download queue. UpdateAsync then ends with an error result, and
        /// staged and .part files stay for the next run because they are deleted only after
        /// success.
        /// </summary>
        public bool RequestPause() {
            var cancel = downloadCancellation;
            if (cancel == null) return false;
            try { cancel.Cancel(); return true; } catch (ObjectDisposedException) { return false; }
        }
        string selectedLatest; readonly string metadataPin; public string MetadataWarning { get; private set; }
        /// <summary>
        /// A prefetched latest envelope is taken only for a remote selection at this engine's
        /// location, and UpdateAsync clears it after one use. The content origin is always stored;
        /// the warning only for a non-remote selection.
        /// </summary>
        public void UseSelection(ChannelSelection selection) {
            if (selection.remote && selection.location == latestLocation) selectedLatest = selection.latestEnvelope;
            offlineContentOrigin = selection.contentOrigin;
            if (!selection.remote) MetadataWarning = selection.warning;
        }
        public string InstallRoot { get { return root; } }
        public LatestDocument Latest { get { return latest; } }
        public PatchEngine(string installRoot, string location, Action<PatchProgress> callback) : this(installRoot, location, callback, JsonFiles.Read<PatchTrust>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "patch-trust.json"))) { }
        public PatchEngine(string installRoot, string location, Action<PatchProgress> callback, PatchTrust pinnedTrust) : this(installRoot, location, callback, pinnedTrust, null, 2, null) { }
        public PatchEngine(string installRoot, string location, Action<PatchProgress> callback, PatchTrust pinnedTrust, string certificateSha256, int parallelDownloads = 2, string contentMirrorBaseUrl = null) {
            mirrorOverride = contentMirrorBaseUrl; selectedMirror = contentMirrorBaseUrl; contentMirror = new ContentDownloadMirror(contentMirrorBaseUrl, pinnedTrust.allowLocalSources);
            // Parallel downloads are clamped to 1..3: 8 becomes 3 and 0 becomes 1.
            parallelDownloadCount = Math.Max(1, Math.Min(3, parallelDownloads));
            root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
            // The root must not be a drive root and may be at most 120 characters, leaving room
            // for the deep paths ValidateInstallPaths checks.
            if (root == Path.GetPathRoot(root).TrimEnd(Path.DirectorySeparatorChar) || root.Length > 120) throw new InvalidDataException("Wybierz osobny, krótki folder instalacji gry.");
            ContentProtocol.Combine(root, ".teltanor/update.lock");
            latestLocation = location; progress = callback; trust = pinnedTrust; metadataPin = certificateSha256;
            http = new HttpClient(PrivateUpdateChannel.Handler(certificateSha256, () => { certificateRejected = true; })); http.Timeout = TimeSpan.FromMinutes(10);
        }
        string Internal(string path) { return ContentProtocol.Combine(root, path); }
        string InstalledPath { get { return Internal(".teltanor/installed-manifest.json"); } }
        /// <summary>
        /// Order: parse the envelope, verify its signature against trust, parse the signed content
        /// as a manifest, then Validate it; any step can throw.
        /// </summary>
        ReleaseManifest ParseManifest(string envelope) { var manifest = JsonFiles.Parse<ReleaseManifest>(ContentProtocol.Verify(JsonFiles.Parse<SignedDocument>(envelope), trust)); ContentProtocol.Validate(manifest, trust); return manifest; }
        /// <summary>
        /// Null when no installed manifest exists; a present but invalid one throws from
        /// ParseManifest.
        /// </summary>
        ReleaseManifest Installed() { return File.Exists(InstalledPath) ? ParseManifest(File.ReadAllText(InstalledPath, Encoding.UTF8)) : null; }

        /// <summary>
        /// Opens .teltanor/name exclusively and locks its first byte. Every IOException, from
        /// opening or locking, becomes one message saying the game or another update is running.
        /// The lock holds until the caller disposes the stream.
        /// </summary>
        FileStream Lock(string name) { var path = Internal(".teltanor/" + name); Directory.CreateDirectory(Path.GetDirectoryName(path)); try { var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); try { stream.Lock(0, 1); } catch { stream.Dispose(); throw; } return stream; } catch (IOException) { throw new IOException("Gra lub inna aktualizacja jest uruchomiona. Zamknij ją i spróbuj ponownie."); } }

        public async Task<PatchResult> UpdateAsync(bool repair) {
            var result = new PatchResult { repair = repair };
            try {
                // The two locks are always taken in this order, here and in RollbackAsync.
                // FileShare.None and the lock on the first byte (which other processes see under
                // Mono) make a second holder fail at once with the message in Lock.
                using (Lock("update.lock")) using (Lock("client.lock")) {
                    // Records the root inside the install, which ContainsGame later accepts as
                    // evidence of an install at this folder.
                    JsonFiles.WriteAtomic(Internal(".teltanor/install-location.json"), new LauncherInstallPreference { installDirectory = root });
                    if (File.Exists(JournalPath)) Report("Odzyskiwanie przerwanej aktualizacji", "", 0, 1, 0L, 0L);
                    // Recover runs before new metadata is read, so a half-applied journal is
                    // settled before files are scanned.
                    await Task.Run(() => Recover());
                    Report("Sprawdzanie wersji", "", 0, 0, 0L, 0L);
                    // A prefetched envelope from UseSelection is used once; otherwise the pointer
                    // is fetched.
                    string latestEnvelope = selectedLatest; selectedLatest = null; if (latestEnvelope == null) latestEnvelope = await ReadText(latestLocation);
                    latest = JsonFiles.Parse<LatestDocument>(ContentProtocol.Verify(JsonFiles.Parse<SignedDocument>(latestEnvelope), trust));
                    string mirror = string.IsNullOrWhiteSpace(mirrorOverride) ? latest.contentMirrorBaseUrl : mirrorOverride;
                    // The new mirror is built before the old one is disposed, so a bad address
                    // throws and leaves the current mirror in place.
                    if (!string.Equals(selectedMirror, mirror, StringComparison.Ordinal)) { var newMirror = new ContentDownloadMirror(mirror, trust.allowLocalSources); contentMirror.Dispose(); contentMirror = newMirror; selectedMirror = mirror; }
                    // The pointer must expire in the future and at most 31 days ahead. If now is
                    // T, expiresUnix of T fails, and T + 32 days fails too.
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); if (latest.expiresUnix <= now || latest.expiresUnix > now + 31 * 24L * 3600) throw new InvalidDataException("Metadane aktualizacji wygasły lub mają nieprawidłowy termin ważności.");
                    ContentProtocol.Segment(latest.releaseId);
                    string manifestLocation = Resolve(latestLocation, latest.manifestUrl);
                    bool remoteMetadata = !Source(latestLocation).IsFile;
                    // For remote metadata ChannelManifestCache is tried first; a null from it
                    // means the manifest is fetched from manifestLocation.
                    string envelope = remoteMetadata ? ChannelManifestCache.Read(root, latestLocation, metadataPin, latestEnvelope) : null; if (envelope == null) envelope = await ReadText(manifestLocation);
                    var target = ParseManifest(envelope);
                    // Hash of the exact envelope text. It is checked against
                    // ExpectedManifestSha256 and later pins the staging folder.
                    VerifiedManifestSha256 = ContentProtocol.Sha256Bytes(Encoding.UTF8.GetBytes(envelope));
                    if (ExpectedManifestSha256 != null && ExpectedManifestSha256 != VerifiedManifestSha256) throw new InvalidDataException("Wydanie zmieniło się od potwierdzenia. Sprawdź aktualizacje ponownie.");
                    // Pointer and manifest must agree on release id, version and executable.
                    if (target.releaseId != latest.releaseId || target.version != latest.version || latest.gameExecutable != target.gameExecutable) throw new InvalidDataException("Niezgodna tożsamość wydania.");
                    // A lower sequence is refused, and an equal sequence only passes with a
                    // byte-identical envelope, so same-numbered metadata cannot be swapped.
                    var old = Installed(); if (old != null && (target.sequence < old.sequence || (target.sequence == old.sequence && envelope != File.ReadAllText(InstalledPath, Encoding.UTF8)))) throw new InvalidDataException("Odrzucono starsze lub podmienione wydanie. Do cofania służy lokalny punkt przywracania.");
                    CheckContentOnly(old, target);
                    ValidateInstallPaths(target.files.Select(file => file.relativePath));
                    if (remoteMetadata) ChannelManifestCache.Save(root, latestLocation, metadataPin, latestEnvelope, envelope, latest.manifestUrl);

                    // removed combines the manifest's explicit removals with installed files that
                    // the target no longer lists, compared case-insensitively.
                    var changes = await Task.Run(() => ScanInstalledFiles(target, envelope, repair, result)); var removed = new HashSet<string>(target.removedFiles, StringComparer.OrdinalIgnoreCase);
                    if (old != null) foreach (var file in old.files) if (!target.files.Any(f => string.Equals(f.relativePath, file.relativePath, StringComparison.OrdinalIgnoreCase))) removed.Add(file.relativePath);
                    // Each removal path is passed through ContentProtocol.Managed, then paths with
                    // no file on disk are dropped, so later counts include only files that will
                    // really be deleted.
                    foreach (var path in removed) ContentProtocol.Managed(path); removed.RemoveWhere(path => !File.Exists(ContentProtocol.Combine(root, path)));
                    // Space needed is twice the download size, plus the size of existing files
                    // that will be replaced or removed, plus 64 MiB (see RequiredFreeSpace).
                    PlannedRequiredBytes = RequiredFreeSpace(changes.Sum(f => f.size), changes.Select(f => f.relativePath).Concat(removed).Distinct(StringComparer.OrdinalIgnoreCase).Select(p => ContentProtocol.Combine(root, p)).Where(File.Exists).Sum(p => new FileInfo(p).Length));
                    // Plan mode returns before the free-space check and before any download.
                    // upToDate needs an install of the same sequence with nothing to change or
                    // remove.
                    if (PlanOnly) { result.planOnly = true; result.success = true; result.upToDate = old != null && old.sequence == target.sequence && changes.Count == 0 && removed.Count == 0; result.releaseId = target.releaseId;result.version = target.version; result.plannedDownloadBytes = changes.Sum(f => f.size); result.changedFiles = changes.Select(f => f.relativePath).ToList(); return result; }
                    long required = RequiredFreeSpace(changes.Sum(f => f.size), changes.Select(f => f.relativePath).Concat(removed).Distinct(StringComparer.OrdinalIgnoreCase).Select(p => ContentProtocol.Combine(root, p)).Where(File.Exists).Sum(p => new FileInfo(p).Length)); if (new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < required) throw new IOException("Brak miejsca na pobranie i bezpieczną kopię aktualizacji.");
                    result.releaseId = target.releaseId; result.version = target.version;
                    // Nothing to do: returns before any staging folder or journal is created.
                    if (changes.Count == 0 && removed.Count == 0 && old != null && old.sequence == target.sequence) { result.success = true; result.upToDate = true; return result; }
                    // The older staging layout, by release id and relative paths, is only read
                    // from: its files are moved or adopted into the new layout.
                    string legacyStage = Internal(".teltanor/staging/" + target.releaseId);
                    string legacyIdentity = ContentProtocol.Combine(legacyStage, "manifest.sha256");
                    bool hasLegacyStage = CheckStagingIdentity(legacyIdentity);
                    // Staging folder named by the first 24 hex characters of the hash of the
                    // lowercased release id. Its manifest.sha256 ties it to one envelope, and
                    // CheckStagingIdentity throws if a different manifest finds it.
                    string stage = Internal(".teltanor/staging-v2/" + PathHash(target.releaseId).Substring(0, 24));
                    string identity = ContentProtocol.Combine(stage, "manifest.sha256");
                    if (!CheckStagingIdentity(identity)) JsonFiles.WriteTextAtomic(identity, VerifiedManifestSha256);
                    // Installed Content/ files grouped by size and hash, so an asset that only
                    // moved can be copied locally instead of downloaded.
                    var reusable = (old == null ? new ReleaseFile[0] : old.files.ToArray()).Where(f => f.relativePath.StartsWith("Content/", StringComparison.Ordinal)).GroupBy(ReuseKey).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
                    long total = changes.Sum(f => f.size);
                    int count = 0;
                    object resultGate = new object();
                    // The remote flag is true when the manifest source is not a file or a mirror
                    // is enabled; it decides whether networkReceivedBytes is reported.
                    var elapsed = Stopwatch.StartNew(); downloadTelemetry = new DownloadTelemetry(changes.Count, total, !Source(manifestLocation).IsFile || contentMirror.Enabled, null);
                    using (var stop = new CancellationTokenSource()) {
                        downloadCancellation = stop;
                        // The finally runs on success, failure and pause alike: it clears the
                        // pause handle, marks telemetry finished and copies download statistics
                        // into the result.
                        try {
                            await BoundedDownloadQueue.Run(changes.Count, parallelDownloadCount, async (index, cancel) => {
                            var file = changes[index];
                            cancel.ThrowIfCancellationRequested();
                            // Sources are tried in order: an already staged file that matches,
                            // then a legacy staged copy, then a local copy of an identical
                            // installed asset.
                            string staged = StagedFile(stage, file);
                            bool ready = await Task.Run(() => Matches(staged, file) || (hasLegacyStage && ReuseLegacyDownload(legacyStage, file, staged))).ConfigureAwait(false);
                            ReleaseFile[] candidates;
                            if (!ready && file.relativePath.StartsWith("Content/", StringComparison.Ordinal) && reusable.TryGetValue(ReuseKey(file), out candidates)) ready = await Task.Run(() => TryReuseAsset(candidates, file, staged)).ConfigureAwait(false);
                            cancel.ThrowIfCancellationRequested();
                            if (ready) {
                                lock (resultGate) { result.reusedFiles++; result.reusedBytes += file.size; }
                            } else {
                                // The download goes to staged + ".part", which DownloadOnce
                                // resumes from its current length.
                                string part = staged + ".part";
                                downloadTelemetry.Active(1);
                                try {
                                    // Without an explicit url the file is fetched from "files/"
                                    // plus its relative path, resolved against the manifest
                                    // location.
                                    await Download(ResolveContent(manifestLocation, string.IsNullOrWhiteSpace(file.url) ? "files/" + file.relativePath : file.url), part, file, bytes => { downloadTelemetry.Position(index, bytes); ReportDownload("Pobieranie", file.relativePath, false); }, bytes => downloadTelemetry.Receive(bytes), cancel).ConfigureAwait(false);
                                } finally { downloadTelemetry.Active(-1); }
                                cancel.ThrowIfCancellationRequested();
                                // A size or hash mismatch deletes the .part, so the next attempt
                                // starts fresh, and the throw stops the whole queue.
                                if (!await Task.Run(() => Matches(part, file)).ConfigureAwait(false)) { File.Delete(part); throw new InvalidDataException("Suma pobranego pliku jest nieprawidłowa: " + file.relativePath); }
                                MoveVerifiedPart(part, staged);
                                lock (resultGate) { result.downloadedFiles++; result.downloadedBytes += file.size; }
                            }
                            // Liczniki i nazwa odpowiadają plikom potwierdzonym
                            // jako pobrane, użyte ponownie lub przed restartem.
                            downloadTelemetry.Position(index, file.size);
                            downloadTelemetry.Complete();
                            ReportDownload("Pobieranie", file.relativePath, true);
                        }, stop);
                        } finally { downloadCancellation = null; downloadTelemetry.Finish(); var downloadStats = downloadTelemetry.Snapshot(); result.mirrorFallbacks = mirrorFallbacks; result.networkReceivedBytes = downloadStats.remote ? downloadStats.receivedBytes : 0L; result.downloadRetries = downloadStats.retries; result.downloadMilliseconds = elapsed.ElapsedMilliseconds; result.parallelDownloads = Math.Min(parallelDownloadCount, changes.Count); }
                    }
                    count = changes.Count;
                    result.changedFiles = changes.Select(f => f.relativePath).ToList();
                    // The journal is prepared and applied only after every file is staged. Staged
                    // files are deleted only after Apply succeeds, so a failed apply keeps them
                    // for a retry.
                    var journal = await Task.Run(() => PrepareJournal(changes, removed, envelope, repair));
                    await Task.Run(() => Apply(journal, changes, removed, stage, repair, result)); result.success = true; result.removedFiles.AddRange(removed); foreach (var file in changes) { string staged = StagedFile(stage, file); if (File.Exists(staged)) File.Delete(staged); }
                    Report("Aktualizacja zakończona", "", count, count, total, total);
                }
            } catch (Exception ex) { LauncherDiagnostics.Error("patch-update", ex); result.success = false; result.error = ex.Message; Report("Aktualizacja przerwana", ex.Message, 0, 0, 0L, 0L); }
            return result;
        }

        /// <summary>
        /// Each target path plus the 4-character ".new" temp suffix must fit in 259 characters, and
        /// its folder in 247. A 256-character path fails because 260 is over the limit.
        /// </summary>
        void ValidateInstallPaths(IEnumerable<string> paths) {
            foreach (var path in paths) {
                string full = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
                if (full.Length + ".new".Length > 259 || Path.GetDirectoryName(full).Length > 247) throw new IOException("Folder gry jest za długi dla tego wydania. Wybierz krótszą ścieżkę, np. C:\\Gry\\Teltanor. Przenieś cały folder gry razem z .teltanor, aby wznowić pobieranie.");
            }
        }
        /// <summary>
        /// False when no identity file exists. True when it holds this run's manifest hash. Any
        /// other content throws and leaves the staged files in place.
        /// </summary>
        bool CheckStagingIdentity(string identity) {
            if (!File.Exists(identity)) return false;
            if (File.ReadAllText(identity) != VerifiedManifestSha256) throw new InvalidDataException("Zmieniono manifest trwającego pobierania. Zachowano pobrane pliki.");
            return true;
        }
        /// <summary>
        /// Lowercased first, so paths differing only in case share one hash and one staged name.
        /// </summary>
        static string PathHash(string path) { return ContentProtocol.Sha256Bytes(Encoding.UTF8.GetBytes(path.ToLowerInvariant())); }
        static string StagedFile(string stage, ReleaseFile file) { return ContentProtocol.Combine(stage, PathHash(file.relativePath)); }
        /// <summary>
        /// A complete matching legacy file is moved into the new stage and true is returned.
        /// Otherwise a legacy .part is adopted as the new .part, only if none exists, and false is
        /// returned so the download resumes from it. Legacy paths over 259 characters are skipped.
        /// </summary>
        static bool ReuseLegacyDownload(string legacyStage, ReleaseFile file, string staged) {
            string relative = file.relativePath; int legacyLength = legacyStage.Length + 1 + relative.Length;
            if (legacyLength > 259) return false;
            string legacy = ContentProtocol.Combine(legacyStage, relative);
            if (Matches(legacy, file)) { MoveVerifiedPart(legacy, staged); return true; }
            string adopted = staged + ".part"; if (legacyLength + ".part".Length > 259 || File.Exists(adopted)) return false;
            string part = legacy + ".part"; RejectLink(part); if (File.Exists(part)) MoveVerifiedPart(part, adopted); return false;
        }
        /// <summary>
        /// For example, size 1024 with hash "AB12…" gives "1024:ab12…".
        /// </summary>
        static string ReuseKey(ReleaseFile file) { return file.size.ToString(CultureInfo.InvariantCulture) + ":" + file.sha256.ToLowerInvariant(); }
        /// <summary>
        /// The first candidate whose file matches is copied and checked again. A mismatch after
        /// copying throws; no matching candidate returns false.
        /// </summary>
        bool TryReuseAsset(ReleaseFile[] candidates, ReleaseFile target, string staged) {
            foreach (var candidate in candidates) { var source = ContentProtocol.Combine(root, candidate.relativePath); if (Matches(source, target)) { AtomicCopy(source, staged); if (!Matches(staged, target)) throw new InvalidDataException("Nie można potwierdzić ponownie użytego zasobu."); return true; } } return false;
        }
        /// <summary>
        /// A manifest file becomes a change when the cache says it does not match. Progress is
        /// reported at most every 75 ms and always on the last file; lastReport starts at -100 so
        /// the first file reports at once.
        /// </summary>
        List<ReleaseFile> ScanInstalledFiles(ReleaseManifest target, string envelope, bool repair, PatchResult result) {
            var timer = Stopwatch.StartNew(); using (var cache = new LauncherVerificationCache(root, envelope, repair)) {
                var changes = new List<ReleaseFile>(); long previous = 0L; long totalBytes = target.files.Sum(f => f.size); int count = 0; long lastReport = -100;
                foreach (var file in target.files) { if (!cache.Matches(file)) changes.Add(file); previous += file.size; count++; if (timer.ElapsedMilliseconds - lastReport >= 75 || count == target.files.Count) { Report("Sprawdzanie plików " + count + " / " + target.files.Count, file.relativePath, count, target.files.Count, previous, totalBytes); lastReport = timer.ElapsedMilliseconds; } }
                cache.Save(); result.verificationHashedFiles = cache.HashedFiles; result.verificationCachedFiles = cache.CachedFiles; result.verificationMilliseconds = timer.ElapsedMilliseconds; result.verificationHashedBytes = cache.HashedBytes; return changes;
            }
        }
        void VerifyCachedFiles(ReleaseManifest manifest, LauncherVerificationCache cache) { foreach (var file in manifest.files) if (!cache.Matches(file)) throw new InvalidDataException("Plik wymaga naprawy: " + file.relativePath); }
        /// <summary>
        /// Length is checked before hashing, so a wrong-size file is rejected without being read;
        /// the hash comparison ignores case.
        /// </summary>
        static bool Matches(string path, ReleaseFile file) { return File.Exists(path) && new FileInfo(path).Length == file.size && string.Equals(ContentProtocol.Sha256(path), file.sha256, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Only for kind "content": it requires an installed base with the same baseCodeVersion and
        /// identical non-Content files (path, size and hash, sorted by path). It also forbids
        /// removals outside Content/.
        /// </summary>
        static void CheckContentOnly(ReleaseManifest previous, ReleaseManifest target) {
            if (target.kind != "content") return; if (previous == null || previous.baseCodeVersion != target.baseCodeVersion) throw new InvalidDataException("Najpierw zainstaluj zgodną bazę klienta.");
            var oldCode = previous.files.Where(f => !f.relativePath.StartsWith("Content/", StringComparison.Ordinal)).OrderBy(f => f.relativePath).ToArray(); var currentCode = target.files.Where(f => !f.relativePath.StartsWith("Content/", StringComparison.Ordinal)).OrderBy(f => f.relativePath).ToArray();
            if (oldCode.Length != currentCode.Length || oldCode.Where((f, i) => f.relativePath != currentCode[i].relativePath || f.size != currentCode[i].size || !string.Equals(f.sha256, currentCode[i].sha256, StringComparison.OrdinalIgnoreCase)).Any() || target.removedFiles.Any(p => !p.StartsWith("Content/", StringComparison.Ordinal))) throw new InvalidDataException("Paczka zasobów próbuje zmienić kod lub konfigurację bazy.");
        }
        string JournalPath { get { return Internal(".teltanor/transaction.json"); } }
        /// <summary>
        /// Both the journal id and the path are checked before use. Format 2 stores each backup
        /// under the hash of its path, and format 0 under the path itself.
        /// </summary>
        string BackupPath(PatchJournal journal, string relative) { ContentProtocol.Segment(journal.id); ContentProtocol.Managed(relative); string backupRoot = Internal(".teltanor/rollback/" + journal.id + "/files"); string component = journal.backupPathFormat == 2 ? PathHash(relative) : relative; return ContentProtocol.Combine(backupRoot, component); }
        /// <summary>
        /// The journal is written in phase "prepared" before any backup, so a crash mid-backup
        /// leaves a journal that Recover simply deletes. previousHealthy is true only when every
        /// file of the previous release verifies; an InvalidDataException makes it false.
        /// </summary>
        PatchJournal PrepareJournal(List<ReleaseFile> changes, HashSet<string> removals, string envelope, bool repair) {
            var journal = new PatchJournal { id=Guid.NewGuid().ToString("N"), backupPathFormat=2, phase="prepared", targetEnvelope=envelope, previousEnvelope = File.Exists(InstalledPath)?File.ReadAllText(InstalledPath, Encoding.UTF8):null };
            if (!string.IsNullOrEmpty(journal.previousEnvelope)) {
                try { using (var cache = new LauncherVerificationCache(root, journal.previousEnvelope, repair)) { VerifyCachedFiles(ParseManifest(journal.previousEnvelope), cache); cache.Save(); } journal.previousHealthy = true; } catch (InvalidDataException) { journal.previousHealthy = false; }
            }
            foreach (string relative in changes.Select(f => f.relativePath).Concat(removals).Distinct(StringComparer.OrdinalIgnoreCase)) { string path = ContentProtocol.Combine(root, ContentProtocol.Managed(relative)); journal.entries.Add(new JournalEntry { path=relative, hadOriginal=File.Exists(path), backupSha256=File.Exists(path)?ContentProtocol.Sha256(path):null }); }
            JsonFiles.WriteAtomic(JournalPath, journal);
            // Each backup is hashed against the original's recorded hash before the phase moves to
            // backed-up.
            foreach (var entry in journal.entries) if (entry.hadOriginal) { string backup = BackupPath(journal, entry.path); AtomicCopy(ContentProtocol.Combine(root, entry.path), backup); if (ContentProtocol.Sha256(backup) != entry.backupSha256) throw new IOException("Nie można potwierdzić kopii przed aktualizacją."); }
            journal.phase = "backed-up"; JsonFiles.WriteAtomic(JournalPath, journal); return journal;
        }
        /// <summary>
        /// Order: mark applying, copy staged files, delete removals, verify the whole target, write
        /// the installed manifest, mark committed, keep a rollback point, delete the journal. Any
        /// exception restores the backups and rethrows.
        /// </summary>
        void Apply(PatchJournal journal, List<ReleaseFile> changes, HashSet<string> removals, string stage, bool repair, PatchResult result) {
            try {
                journal.phase = "applying"; JsonFiles.WriteAtomic(JournalPath, journal); int applied = 0;
                foreach (var file in changes) { AtomicCopy(StagedFile(stage, file), ContentProtocol.Combine(root, file.relativePath)); Checkpoint("after-file-" + (++applied)); }
                foreach (var path in removals) File.Delete(ContentProtocol.Combine(root, path));
                using (var cache = new LauncherVerificationCache(root, journal.targetEnvelope, repair)) {
                    VerifyCachedFiles(ParseManifest(journal.targetEnvelope), cache);
                    cache.Save(); result.finalHashedBytes = cache.HashedBytes; result.finalCachedFiles = cache.CachedFiles;
                    JsonFiles.WriteTextAtomic(InstalledPath, journal.targetEnvelope); Checkpoint("after-pointer");
                    journal.phase = "committed"; JsonFiles.WriteAtomic(JournalPath, journal); SaveRollback(journal); File.Delete(JournalPath);
                }
            } catch { Restore(journal); throw; }
        }
        /// <summary>
        /// A rollback point is kept only when the previous release existed, was healthy and differs
        /// from the new one.
        /// </summary>
        void SaveRollback(PatchJournal journal) { if (journal.previousHealthy && !string.IsNullOrEmpty(journal.previousEnvelope) && journal.previousEnvelope != journal.targetEnvelope) JsonFiles.WriteAtomic(Internal(".teltanor/last-rollback.json"), journal); }
        /// <summary>
        /// No journal: nothing to do. "prepared": originals are untouched, so only the journal is
        /// deleted. Installed manifest already equal to the target: files are verified and kept on
        /// success, restored otherwise. Any other case restores.
        /// </summary>
        void Recover() {
            if (!File.Exists(JournalPath)) return; var journal=JsonFiles.Read<PatchJournal>(JournalPath); ValidateJournal(journal);
            if (journal.phase=="prepared") { File.Delete(JournalPath); return; }
            if (File.Exists(InstalledPath) && File.ReadAllText(InstalledPath, Encoding.UTF8) == journal.targetEnvelope) {
                try { ContentProtocol.VerifyFiles(root, ParseManifest(journal.targetEnvelope)); SaveRollback(journal); File.Delete(JournalPath); } catch (InvalidDataException) { Restore(journal); } return;
            }
            Restore(journal);
        }
        void ValidateJournal(PatchJournal journal) {
            // Rejects a journal with another schema, no entry list or more than 100000 entries.
            if (journal==null || journal.schemaVersion!=1 || journal.entries==null || journal.entries.Count>100000) throw new InvalidDataException("Nieprawidłowy dziennik aktualizacji; zachowano kopie.");
            if (journal.backupPathFormat != 0 && journal.backupPathFormat != 2) throw new InvalidDataException("Nieznany format kopii odzyskiwania.");
            ContentProtocol.Segment(journal.id); ParseManifest(journal.targetEnvelope); if (!string.IsNullOrEmpty(journal.previousEnvelope)) ParseManifest(journal.previousEnvelope);
            if (!new[] {"prepared","backed-up","applying","committed"}.Contains(journal.phase)) throw new InvalidDataException("Nieznany stan aktualizacji.");
            // Paths must be managed and unique (case-insensitive), and every entry that had an
            // original needs a valid backup hash.
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var e in journal.entries) if (e==null || !paths.Add(ContentProtocol.Managed(e.path)) || (e.hadOriginal && !ContentProtocol.Hash(e.backupSha256))) throw new InvalidDataException("Nieprawidłowy wpis dziennika.");
        }
        /// <summary>
        /// Every backup is checked before any file is touched, so an incomplete backup throws and
        /// leaves the install as it is. Then originals are copied back, new files deleted, the
        /// previous manifest pointer restored and the journal removed.
        /// </summary>
        void Restore(PatchJournal journal) {
            ValidateJournal(journal);
            foreach (var entry in journal.entries) if (entry.hadOriginal) { string backup = BackupPath(journal, entry.path); if (!File.Exists(backup) || ContentProtocol.Sha256(backup) != entry.backupSha256) throw new IOException("Kopia odzyskiwania jest niekompletna. Pliki pozostają zachowane."); }
            foreach (var entry in journal.entries) { string path = ContentProtocol.Combine(root, entry.path); if (entry.hadOriginal) AtomicCopy(BackupPath(journal, entry.path), path); else if (File.Exists(path)) File.Delete(path); }
            if (!string.IsNullOrEmpty(journal.previousEnvelope)) JsonFiles.WriteTextAtomic(InstalledPath, journal.previousEnvelope); else if (File.Exists(InstalledPath)) File.Delete(InstalledPath);
            if (File.Exists(JournalPath)) File.Delete(JournalPath);
        }
        /// <summary>
        /// Runs synchronously and returns a finished task; errors go into result.error.
        /// </summary>
        public Task<PatchResult> RollbackAsync() {
            var result = new PatchResult();
            try {
                using (Lock("update.lock")) using (Lock("client.lock")) {
                    Recover(); string path=Internal(".teltanor/last-rollback.json"); if (!File.Exists(path)) throw new IOException("Brak poprzedniego zgodnego wydania."); var journal=JsonFiles.Read<PatchJournal>(path); ValidateJournal(journal);
                    if (!File.Exists(InstalledPath) || File.ReadAllText(InstalledPath, Encoding.UTF8) != journal.targetEnvelope) throw new IOException("Punkt cofania nie odpowiada aktualnemu wydaniu.");
                    // Every file of the previous release must be available, either as a verified
                    // backup or unchanged on disk, before anything is changed.
                    foreach (var file in ParseManifest(journal.previousEnvelope).files) { JournalEntry entry = journal.entries.FirstOrDefault(e => e.path == file.relativePath); if (!Matches(entry != null && entry.hadOriginal ? BackupPath(journal, file.relativePath) : ContentProtocol.Combine(root, file.relativePath), file)) throw new IOException("Nie ma kompletnego zgodnego punktu cofania. Najpierw napraw bieżącą instalację."); }
                    // Setting both envelopes to the previous one makes Restore write it back as
                    // the installed manifest. The journal is saved first in phase "applying", so
                    // if Restore is interrupted the next Recover finishes it.
                    string envelope = journal.previousEnvelope; var previous = ParseManifest(envelope); journal.targetEnvelope=envelope;journal.previousEnvelope=envelope;journal.phase="applying"; JsonFiles.WriteAtomic(JournalPath,journal); Restore(journal); ContentProtocol.VerifyFiles(root,previous); File.Delete(path); latest=new LatestDocument{releaseId=previous.releaseId,version=previous.version,gameExecutable=previous.gameExecutable}; result.success=true;result.releaseId=previous.releaseId;result.version=previous.version;
                }
            } catch (Exception ex) { result.error=ex.Message; }
            return Task.FromResult(result);
        }
        sealed class DownloadReadException : IOException { internal DownloadReadException(string message, Exception inner = null) : base(message, inner) { } }
        sealed class DownloadBusyException : IOException { internal int seconds; internal DownloadBusyException(int delay) : base("Serwer pobierania jest zajęty; częściowe pliki są zachowane.") { seconds = delay; } }
        sealed class MirrorUnavailableException : IOException { internal MirrorUnavailableException() : base("Zewnętrzny magazyn jest niedostępny.") { } }
        /// <summary>
        /// DownloadProtocolException marks a reply that breaks the download protocol; it is not
        /// retried.
        /// </summary>
        sealed class DownloadProtocolException : IOException { internal DownloadProtocolException(string message) : base(message) { } }
        /// <summary>
        /// The mirror is tried first when enabled and the primary source is remote. On the listed
        /// errors, unless cancelled, the same .part is resumed from the primary source and the
        /// fallback is counted.
        /// </summary>
        async Task Download(string location, string part, ReleaseFile entry, Action<long> report, Action<int> received, CancellationToken cancel) {
            string mirrorAddress = contentMirror.Address(entry.sha256);
            if (mirrorAddress != null && !Source(location).IsFile) {
                try {
                    await DownloadWithRetries(mirrorAddress, part, entry, report, received, cancel, contentMirror.client, true).ConfigureAwait(false); return;
                } catch (Exception ex) when (!cancel.IsCancellationRequested && (ex is MirrorUnavailableException || ex is DownloadBusyException || ex is DownloadReadException || ex is HttpRequestException || ex is TaskCanceledException)) {
                    Interlocked.Increment(ref mirrorFallbacks); ReportDownload("Magazyn niedostępny — źródło zapasowe", entry.relativePath, true);
                }
            }
            await DownloadWithRetries(location, part, entry, report, received, cancel, http, false).ConfigureAwait(false);
        }
        /// <summary>
        /// Mirror attempts are not retried here. Primary attempts retry up to 10 times on transient
        /// errors; InvalidDataException and DownloadProtocolException are never retried. The delay
        /// is the busy server's value, otherwise 1, 2, 4, 8, 16 seconds and then 32 for later
        /// attempts.
        /// </summary>
        async Task DownloadWithRetries(string location, string part, ReleaseFile entry, Action<long> report, Action<int> received, CancellationToken cancel, HttpClient transport, bool mirror) {
            const int maxAttempts = 10;
            for (int attempt = 1; ; attempt++) {
                try { await DownloadOnce(location, part, entry, report, received, cancel, transport, mirror).ConfigureAwait(false); return; }
                catch (Exception ex) when (!mirror && attempt < maxAttempts && !cancel.IsCancellationRequested && (ex is DownloadReadException || ex is DownloadBusyException || (ex is IOException && !(ex is DownloadProtocolException)) || (ex is TaskCanceledException && !cancel.IsCancellationRequested))) {
                    downloadTelemetry.Retry(); var busy = ex as DownloadBusyException; int delay = busy != null ? busy.seconds : Math.Min(45, (int)Math.Pow(2, Math.Min(attempt - 1, 5))); ReportDownload("Ponawianie pobierania", entry.relativePath, true); await Task.Delay(TimeSpan.FromSeconds(delay), cancel).ConfigureAwait(false); cancel.ThrowIfCancellationRequested();
                }
            }
        }
        async Task DownloadOnce(string location, string part, ReleaseFile entry, Action<long> report, Action<int> received, CancellationToken cancel, HttpClient transport, bool mirror) {
            // Resumes from the .part length. A part larger than the entry restarts at zero, and a
            // part of exactly the right size returns at once; its hash is checked by the caller.
            RejectLink(part); long offset=File.Exists(part)?new FileInfo(part).Length:0L; if (offset > entry.size) { File.Delete(part); offset=0L; } if (offset == entry.size && File.Exists(part)) { report(offset); return; } Uri source=Source(location); Stream input=null; HttpResponseMessage response=null;
            try {
                if (source.IsFile) { var local=new FileStream(source.LocalPath, FileMode.Open,FileAccess.Read,FileShare.Read); local.Seek(offset,SeekOrigin.Begin); input=local; }
                else {
                    // Asks only for the missing tail when a partial file exists.
                    using (var request=new HttpRequestMessage(HttpMethod.Get,source)) { if (offset>0) request.Headers.Range=new RangeHeaderValue(offset,null); response=await transport.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancel).ConfigureAwait(false); }
                    // For the mirror, 403, 404 and 410 mean the object is unavailable, which sends
                    // Download to the primary source.
                    int status=(int)response.StatusCode; if (mirror && (status == 403 || status == 404 || status == 410)) throw new MirrorUnavailableException();
                    // 429 and 503 wait for Retry-After in seconds when given as a delay, default
                    // 3, clamped to 1..10.
                    if (status==429 || status==503) { int seconds=3; RetryConditionHeaderValue retry=response.Headers.RetryAfter; if (retry!=null && retry.Delta.HasValue) seconds=(int)Math.Ceiling(retry.Delta.Value.TotalSeconds); throw new DownloadBusyException(Math.Max(1,Math.Min(10,seconds))); }
                    // 408 and any 5xx are retried as transient.
                    if (status==408 || status>=500) throw new DownloadReadException("Przejściowy błąd serwera pobierania: " + status);
                    // Other failure codes are final. A full 200 reply to a ranged request restarts
                    // the file at offset 0.
                    if (!response.IsSuccessStatusCode) throw new InvalidDataException("Serwer odrzucił pobieranie pliku: HTTP " + status); if (offset>0 && response.StatusCode==HttpStatusCode.OK) offset=0;
                    // A 206 reply must start at the requested offset and report the signed total
                    // size. The body length, when given, must equal the bytes still missing.
                    if (response.StatusCode==HttpStatusCode.PartialContent) { var range=response.Content.Headers.ContentRange; if (range==null || range.From!=offset || range.Length!=entry.size) throw new InvalidDataException("Niezgodna odpowiedź wznawiania pobierania."); }
                    else if(response.StatusCode!=HttpStatusCode.OK) throw new InvalidDataException("Nieprawidłowy status pobierania pliku."); if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != entry.size - offset) throw new InvalidDataException("Długość pliku różni się od podpisanego rozmiaru."); input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                }
                // idle is armed for 45 seconds before each read and disarmed after it. When it or
                // the caller's token fires, the registration disposes the input, so a blocked read
                // ends.
                using (var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                using (idle.Token.Register(() => { if (input != null) input.Dispose(); })) {
                    // Cancellation may dispose an HTTP read before its awaiter is observed.
                    using (var output = new FileStream(part, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 131072, true)) {
                        byte[] buffer = new byte[131072]; long written = offset; report(written);
                        while (true) {
                            cancel.ThrowIfCancellationRequested(); idle.CancelAfter(TimeSpan.FromSeconds(45));
                            int read;
                            try { read = await input.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false); }
                            catch (Exception ex) when (!source.IsFile && (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException)) { cancel.ThrowIfCancellationRequested(); throw new DownloadReadException((idle.IsCancellationRequested ? "Brak danych przez 45 sekund; zachowano częściowy plik." : "Przerwane połączenie; zachowano częściowy plik."), ex); }
                            // Bytes past the signed size are rejected as invalid, not retried.
                            // received counts each chunk before it is written.
                            idle.CancelAfter(Timeout.Infinite); if (read==0) break; if (written + read > entry.size) throw new InvalidDataException("Pobrany plik przekracza podpisany rozmiar."); received(read); await output.WriteAsync(buffer,0,read,cancel).ConfigureAwait(false); written+=read; report(written); Checkpoint("during-download");
                        }
                        // A body shorter than the entry throws a retryable error, and the kept
                        // .part lets the next attempt resume.
                        await output.FlushAsync(cancel).ConfigureAwait(false); output.Flush(true); if (written!=entry.size) throw new DownloadReadException("Pobieranie przerwane; częściowy plik zostanie wznowiony.");
                    }
                }
            } finally { if (input != null) input.Dispose(); if (response != null) response.Dispose(); }
        }
        /// <summary>
        /// Text that is not an absolute URI is treated as a local path. Local files need
        /// allowLocalSources; otherwise only https, or loopback http with allowLocalSources, is
        /// accepted, with no user info or fragment.
        /// </summary>
        Uri Source(string location) { Uri uri; if (!Uri.TryCreate(location,UriKind.Absolute,out uri)) uri=new Uri(Path.GetFullPath(location));
            if (uri.IsFile) { if (!trust.allowLocalSources) throw new IOException("Lokalne źródło jest dozwolone tylko w profilu testowym."); return uri; }
            if (uri.Scheme!="https" && !(trust.allowLocalSources && uri.Scheme=="http" && uri.IsLoopback)) throw new IOException("Źródło aktualizacji wymaga HTTPS."); if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) throw new IOException("Nieprawidłowy adres źródła."); return uri;
        }
        /// <summary>
        /// For example, 100 MiB to stage and 50 MiB of existing files gives 2 × 100 + 50 + 64 = 314
        /// MiB. Negative input throws, and overflow throws through checked.
        /// </summary>
        internal static long RequiredFreeSpace(long stagedBytes, long backupBytes) { if (stagedBytes < 0 || backupBytes < 0) throw new ArgumentOutOfRangeException(); return checked(2L * stagedBytes + backupBytes + 64L * 1024 * 1024); }
        string offlineContentOrigin;
        string ResolveContent(string parent, string child) {
            Uri childUri;
            // With a mirror and an offline origin set, an absolute https URL on exactly that
            // origin is accepted as is, after the source checks.
            if (contentMirror.Enabled && !string.IsNullOrEmpty(offlineContentOrigin) && Uri.TryCreate(child, UriKind.Absolute, out childUri) && childUri.Scheme == Uri.UriSchemeHttps && childUri.GetLeftPart(UriPartial.Authority) == offlineContentOrigin) { Source(child); return childUri.AbsoluteUri; }
            return Resolve(parent, child);
        }
        /// <summary>
        /// The child is resolved against the parent with backslashes turned into slashes. It must
        /// keep the parent's kind (file or web) and host; a local child must also stay under the
        /// folder of latestLocation.
        /// </summary>
        string Resolve(string parent, string child) { if (string.IsNullOrWhiteSpace(child)) throw new IOException("Brak adresu pliku wydania."); Uri p=Source(parent); Uri c=new Uri(p,child.Replace('\\','/')); Source(c.ToString()); if (p.IsFile!=c.IsFile || (!p.IsFile && p.GetLeftPart(UriPartial.Authority)!=c.GetLeftPart(UriPartial.Authority))) throw new IOException("Plik wskazuje inne źródło aktualizacji."); if(p.IsFile) { string dir=Path.GetDirectoryName(Source(latestLocation).LocalPath).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if(!Path.GetFullPath(c.LocalPath).StartsWith(dir,StringComparison.OrdinalIgnoreCase)) throw new IOException("Plik wychodzi poza lokalny katalog wydania."); } return c.ToString(); }
        /// <summary>
        /// Documents are capped at 16 MiB whether read from a file or over HTTP. Remote text is
        /// decoded with strict UTF-8, so invalid bytes throw.
        /// </summary>
        async Task<string> ReadText(string location) { Uri uri=Source(location); if(uri.IsFile) { if(new FileInfo(uri.LocalPath).Length>16777216) throw new IOException("Dokument jest zbyt duży."); return File.ReadAllText(uri.LocalPath,Encoding.UTF8); } using (var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead)) { response.EnsureSuccessStatusCode(); using(var input=await response.Content.ReadAsStreamAsync()) using(var output=new MemoryStream()) { byte[] buffer=new byte[81920]; int read; while((read=await input.ReadAsync(buffer,0,buffer.Length))>0) { if(output.Length+read>16777216) throw new IOException("Dokument jest zbyt duży."); output.Write(buffer,0,read); } return new UTF8Encoding(false,true).GetString(output.ToArray()); } } }
        /// <summary>
        /// Copies to destination + ".new", flushes it to disk, then replaces or moves it into
        /// place; a reparse point at the temp path is refused.
        /// </summary>
        internal static void AtomicCopy(string source, string destination) { Directory.CreateDirectory(Path.GetDirectoryName(destination)); string temp=destination+".new"; RejectLink(temp); using(var input=File.OpenRead(source)) using(var output=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)) { input.CopyTo(output); output.Flush(true); } if(File.Exists(destination)) File.Replace(temp,destination,null); else File.Move(temp,destination); }
        void Checkpoint(string point) { }
        /// <summary>Uruchamia klienta dokładnie z programu zapisanego w aktywnym manifeście.</summary>
        public Process LaunchGame(string executableName, string arguments) { return LaunchGame(executableName, arguments, null); }
        /// <summary>
        /// Refuses while a journal exists. The name must equal the installed manifest's executable,
        /// exactly one manifest entry must have that path, and the file on disk must match it.
        /// Given environment values override inherited ones.
        /// </summary>
        public Process LaunchGame(string executableName, string arguments, IDictionary<string, string> environment) {
            if (File.Exists(JournalPath)) throw new IOException("Najpierw zakończ odzyskiwanie aktualizacji.");
            ReleaseManifest manifest = Installed(); if (manifest == null || executableName != manifest.gameExecutable) throw new IOException("Brak zgodnej instalacji klienta.");
            ReleaseFile expected = manifest.files.Single(f => f.relativePath == executableName); string path = ContentProtocol.Combine(root, executableName);
            if (!Matches(path, expected)) throw new IOException("EXE klienta wymaga naprawy.");
            var startInfo = new ProcessStartInfo { FileName=path, Arguments=arguments ?? "", WorkingDirectory=root, UseShellExecute=false };
            if (environment != null) foreach (var entry in environment) startInfo.EnvironmentVariables[entry.Key] = entry.Value;
            return Process.Start(startInfo);
        }
        public static string HashFile(string path) { return ContentProtocol.Sha256(path); }
        /// <summary>
        /// Missing paths pass. An existing file or folder with the ReparsePoint attribute throws.
        /// </summary>
        internal static void RejectLink(string path) {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Dowiązanie w pliku roboczym aktualizacji.");
        }
        void Report(string status, string file, int done, int total, long bytes, long length) { if(progress!=null) progress(new PatchProgress{status=status,currentFile=file,filesCompleted=done,filesTotal=total,bytesCompleted=bytes,bytesTotal=length}); }
        /// <summary>
        /// Cancels a running download before disposing the HTTP clients.
        /// </summary>
        public void Dispose() {
            var cancel = downloadCancellation; try { if (cancel != null) cancel.Cancel(); } catch (ObjectDisposedException) { }
            http.Dispose();
            contentMirror.Dispose();
        }
    }
}
