/*
 * Serves the launcher's named actions by loading the config and trust profile from the launcher
 * folder and the user settings from beside the install preference, then validating and saving
 * setting changes and driving a PatchEngine to plan, update, repair or verify. Invoke dispatches
 * each action, and every engine run goes through Run, which picks a metadata source and publishes
 * the engine in running so that pause requests and progress text can reach it. Run also records
 * non-plan runs in the install's history file. An update is refused until a summary run has stored
 * the manifest hash that the update must then match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Teltanor.Patching;

namespace Teltanor.Launcher {
    /// <summary>
    /// Save copies each of these fields by hand into a new instance before it changes anything, so
    /// a field added here must also be copied there, or every save would reset it.
    /// </summary>
    public sealed class LauncherSettings {
        public string Theme = "forest";
        /// <summary>
        /// Null until the user changes it; until then the config's privateUpdateUrl applies.
        /// </summary>
        public string OnlineUpdateUrl;
        /// <summary>
        /// An empty string counts as unset, so Install falls back to InstallLocation.Resolve.
        /// </summary>
        public string GameFolder = "";
        public string GameExe = "";
    }

    /// <summary>
    /// One record per update or repair run that was not plan-only, appended by AppendHistory; the
    /// lowercase field names are the keys in the JSON file.
    /// </summary>
    public sealed class UpdateHistoryEntry {
        public string timeUtc;
        public string action;
        public string releaseId;
        public string version;
        public bool success;
        public string error;
        public int downloadedFiles;
        public int reusedFiles;
    }

    /// <summary>
    /// What the launcher window and the headless mode call: settings, the install folder and the
    /// engine runs, all joined from the launcher folder's config and trust profile.
    /// </summary>
    public sealed class OnlineBackend {
        /// <summary>
        /// The only Theme values Save accepts, compared case-sensitively.
        /// </summary>
        static readonly string[] Themes = { "forest", "navy", "black" };
        const string ChooseFolder = "Wybierz folder instalacji gry w ustawieniach.";
        readonly string launcherDirectory;
        readonly Action<PatchProgress> report;
        readonly LauncherConfig config;
        readonly PatchTrust trust;
        LauncherSettings settings;
        /// <summary>
        /// Holds the engine only while Run awaits UpdateAsync. CanPause, RequestPause and Progress
        /// read it from other threads, and each copies it to a local before the null check so that
        /// it cannot turn null between the check and the call.
        /// </summary>
        volatile PatchEngine running;
        /// <summary>
        /// Cleared at the start of each Run, so Run can tell a failure caused by a pause from a
        /// real error.
        /// </summary>
        volatile bool pauseRequested;
        /// <summary>
        /// Set by the summary action and required by update. It stays set after an update, so a
        /// later update without a new summary still expects the same manifest.
        /// </summary>
        string confirmedManifestSha256;

        public string LastMetadataSource { get; private set; }

        /// <summary>
        /// The config and trust files are always read. A missing settings file gives the defaults
        /// instead.
        /// </summary>
        public OnlineBackend(string launcherDirectory, Action<PatchProgress> report) {
            this.launcherDirectory = Path.GetFullPath(launcherDirectory);
            this.report = report;
            config = JsonFiles.Read<LauncherConfig>(Path.Combine(this.launcherDirectory, "launcher-config.json"));
            trust = JsonFiles.Read<PatchTrust>(Path.Combine(this.launcherDirectory, "patch-trust.json"));
            settings = File.Exists(SettingsPath) ? JsonFiles.Read<LauncherSettings>(SettingsPath) : new LauncherSettings();
        }

        /// <summary>
        /// Kept beside the install preference, so the launcher folder stays bootstrap-only.
        /// </summary>
        static string SettingsPath { get { return Path.Combine(Path.GetDirectoryName(InstallLocation.PreferencePath()), "launcher-settings.json"); } }

        /// <summary>
        /// Only null falls through to the config. Save stores a trimmed string, so once the user
        /// saves an empty URL, "" wins and the config's privateUpdateUrl no longer applies.
        /// </summary>
        string OnlineUpdateUrl { get { return settings.OnlineUpdateUrl ?? config.privateUpdateUrl ?? ""; } }

        /// <summary>
        /// A saved game folder wins; otherwise the usual resolution. Null means none is settled.
        /// </summary>
        string Install {
            get {
                if (!string.IsNullOrEmpty(settings.GameFolder)) return settings.GameFolder;
                return InstallLocation.Resolve(launcherDirectory, config.installDirectory, InstallLocation.ReadSaved());
            }
        }

        public bool CanPause { get { var engine = running; return engine != null && engine.CanPause; } }

        /// <summary>
        /// Returns false when no run is active or the engine refuses. The flag is set only after
        /// the engine has accepted.
        /// </summary>
        public bool RequestPause() {
            var engine = running;
            if (engine == null || !engine.RequestPause()) return false;
            pauseRequested = true;
            return true;
        }

        /// <summary>
        /// installed stays null when no install folder is settled, when the manifest file is
        /// absent, or when it fails verification against the trust profile. The manifest is
        /// verified before it is parsed.
        /// </summary>
        public Dictionary<string, object> State() {
            string install = Install;
            object installed = null;
            string path = install == null ? null : Path.Combine(install, ".teltanor", "installed-manifest.json");
            if (path != null && File.Exists(path)) {
                try {
                    var manifest = JsonFiles.Parse<ReleaseManifest>(ContentProtocol.Verify(JsonFiles.Read<SignedDocument>(path), trust));
                    installed = new Dictionary<string, object> { { "releaseId", manifest.releaseId }, { "version", manifest.version } };
                }
                // An unreadable record shows as no install; verify and repair report the details.
                catch (InvalidDataException) { }
                catch (IOException) { }
                catch (ArgumentException) { }
            }
            // GameFolder shows the resolved install, so a folder the user never saved can appear
            // here.
            return new Dictionary<string, object> {
                { "settings", new Dictionary<string, string> {
                    { "Theme", settings.Theme },
                    { "OnlineUpdateUrl", OnlineUpdateUrl },
                    { "GameFolder", install ?? "" },
                    { "GameExe", settings.GameExe ?? "" } } },
                { "installed", installed }
            };
        }

        /// <summary>
        /// Every value is checked on a copy first, so a refused save stores nothing.
        /// </summary>
        public void Save(Dictionary<string, object> values) {
            // Works on a copy, so any exception below leaves settings and both files untouched.
            var next = new LauncherSettings { Theme = settings.Theme, OnlineUpdateUrl = settings.OnlineUpdateUrl, GameFolder = settings.GameFolder, GameExe = settings.GameExe };
            // Unknown keys are refused before any value is looked at.
            foreach (var key in values.Keys)
                if (key != "Theme" && key != "OnlineUpdateUrl" && key != "GameFolder" && key != "GameExe") throw new InvalidDataException("Nieznane ustawienie: " + key);
            if (values.ContainsKey("Theme")) {
                string theme = Text(values, "Theme");
                if (!Themes.Contains(theme)) throw new InvalidDataException("Nieznany motyw launchera.");
                next.Theme = theme;
            }
            if (values.ContainsKey("OnlineUpdateUrl")) {
                string url = Text(values, "OnlineUpdateUrl").Trim();
                Uri uri;
                if (url.Length > 0 && (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo != "" || uri.Fragment != ""))
                    throw new InvalidDataException("Adres aktualizacji musi być poprawnym adresem HTTPS.");
                next.OnlineUpdateUrl = url;
            }
            if (values.ContainsKey("GameFolder")) next.GameFolder = Folder(Text(values, "GameFolder"));
            // A non-empty exe must carry the configured executable's file name, in any letter
            // case, and must exist. Its directory then replaces GameFolder, even when a GameFolder
            // key was also given, because this step runs later. An empty exe clears GameExe and
            // leaves the folder as it was.
            if (values.ContainsKey("GameExe")) {
                string exe = Text(values, "GameExe");
                if (exe.Length > 0) {
                    if (!string.Equals(Path.GetFileName(exe), config.gameExecutable, StringComparison.OrdinalIgnoreCase) || !File.Exists(exe))
                        throw new InvalidDataException("Wskaż plik " + config.gameExecutable + ".");
                    next.GameFolder = Folder(Path.GetDirectoryName(Path.GetFullPath(exe)));
                }
                next.GameExe = exe;
            }
            // The install preference is written only when the folder is non-empty and differs from
            // the saved one.
            if (!string.IsNullOrEmpty(next.GameFolder) && next.GameFolder != settings.GameFolder) InstallLocation.Save(next.GameFolder);
            JsonFiles.WriteAtomic(SettingsPath, next);
            // The live settings are replaced only after the file write has succeeded.
            settings = next;
        }

        /// <summary>
        /// A missing string, including a null value or a value of another type, is refused with the
        /// key's name.
        /// </summary>
        static string Text(Dictionary<string, object> values, string key) {
            string text = values[key] as string;
            if (text == null) throw new InvalidDataException("Nieprawidłowa wartość ustawienia: " + key);
            return text;
        }

        /// <summary>
        /// Turns each normalization failure into an InvalidDataException, so Save throws one
        /// exception type for all bad input.
        /// </summary>
        string Folder(string directory) {
            try { return InstallLocation.Normalize(launcherDirectory, directory); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException || ex is NotSupportedException) {
                throw new InvalidDataException("Wybierz osobny folder instalacji gry.", ex);
            }
        }

        public async Task<object> Invoke(string action, Dictionary<string, object> data) {
            switch (action) {
                case "state":
                    return State();
                case "save":
                    Save(data);
                    return State();
                case "plan":
                    return (await Run(true, false, null)).Item1;
                // Same plan-only run as plan, but it also returns the byte count and manifest hash
                // and remembers that hash for update.
                case "summary": {
                    var run = await Run(true, false, null);
                    // The hash the user saw is what the next update must find.
                    confirmedManifestSha256 = run.Item2.VerifiedManifestSha256;
                    return new { plan = run.Item1, requiredBytes = run.Item2.PlannedRequiredBytes, manifestSha256 = run.Item2.VerifiedManifestSha256 };
                }
                case "startup": {
                    // With no settled folder, startup answers with a prompt instead of throwing as
                    // the other run actions do.
                    if (Install == null) return new { needsFolder = true, message = ChooseFolder };
                    var run = await Run(true, false, null);
                    return new { needsFolder = false, plan = run.Item1, source = LastMetadataSource, warning = run.Item2.MetadataWarning };
                }
                case "update":
                    if (confirmedManifestSha256 == null) throw new InvalidOperationException("Najpierw sprawdź podsumowanie aktualizacji.");
                    return (await Run(false, false, confirmedManifestSha256)).Item1;
                case "repair":
                    // Repair runs without plan-only mode and without an expected manifest hash, so
                    // it needs no summary first.
                    return (await Run(false, true, null)).Item1;
                case "verify":
                    // Verify is a plan-only repair, so it changes no files and writes no history.
                    return (await Run(true, true, null)).Item1;
                case "history": {
                    string install = Install;
                    if (install == null || !File.Exists(HistoryPath(install))) return new List<UpdateHistoryEntry>();
                    // Enumerable.Reverse returns the entries newest first without changing the
                    // list. Calling Reverse on the List itself would bind to List.Reverse, which
                    // reverses in place and returns nothing.
                    return Enumerable.Reverse(JsonFiles.Read<List<UpdateHistoryEntry>>(HistoryPath(install))).ToList();
                }
                case "launch":
                    // Uses the bootstrap location and no certificate, because it only starts the
                    // game. Disposing the Process object releases the handle and leaves the game
                    // running.
                    using (var engine = Engine(RequireInstall(), Bootstrap, null))
                    using (var process = engine.LaunchGame(config.gameExecutable, config.gameArguments))
                        return new { processId = process.Id };
                case "launcher":
                    return new {
                        folder = launcherDirectory,
                        version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                        hashBackend = PlatformContentHash.Backend,
                        latestUrl = config.latestUrl,
                        privateUpdateUrl = config.privateUpdateUrl,
                        contentMirrorBaseUrl = config.contentMirrorBaseUrl,
                        compatibilityId = trust.compatibilityId,
                        allowLocalSources = trust.allowLocalSources
                    };
                default:
                    throw new InvalidOperationException("Nieznana operacja launchera.");
            }
        }

        static string HistoryPath(string install) { return ContentProtocol.Combine(install, ".teltanor/update-history.json"); }

        string RequireInstall() {
            string install = Install;
            if (install == null) throw new InvalidOperationException(ChooseFolder);
            return install;
        }

        /// <summary>
        /// A relative latestUrl is a file beside the launcher.
        /// </summary>
        string Bootstrap {
            get {
                Uri uri;
                // Empty values and absolute non-file URIs pass through unchanged. Anything else is
                // taken as a path under the launcher folder, so "latest.json" becomes
                // launcher\latest.json.
                if (string.IsNullOrWhiteSpace(config.latestUrl) || (Uri.TryCreate(config.latestUrl, UriKind.Absolute, out uri) && !uri.IsFile)) return config.latestUrl;
                return Path.GetFullPath(Path.Combine(launcherDirectory, config.latestUrl));
            }
        }

        PatchEngine Engine(string install, string location, string certificateSha256) {
            // Progress is routed through this class only when a report callback exists, so that
            // download details can be added to the status.
            return new PatchEngine(install, location, report == null ? null : (Action<PatchProgress>)Progress, trust, certificateSha256, config.parallelDownloads, config.contentMirrorBaseUrl);
        }

        async Task<Tuple<PatchResult, PatchEngine>> Run(bool planOnly, bool repair, string expectedManifestSha256) {
            string install = RequireInstall();
            var selection = await PrivateUpdateChannel.Select(install, Bootstrap, OnlineUpdateUrl, config.privateUpdateCertificateSha256, trust);
            LastMetadataSource = selection.location;
            using (var engine = Engine(install, selection.location, selection.certificateSha256)) {
                engine.UseSelection(selection);
                engine.PlanOnly = planOnly;
                engine.ExpectedManifestSha256 = expectedManifestSha256;
                PatchResult result;
                // The flag is cleared before running is published, so a pause from an earlier run
                // cannot mark this one.
                pauseRequested = false;
                running = engine;
                try { result = await engine.UpdateAsync(repair); }
                finally { running = null; }
                // A run that failed after a pause throws before AppendHistory, so paused runs
                // leave no history entry.
                if (!result.success && pauseRequested) throw new OperationCanceledException("Pobieranie wstrzymane.");
                if (!planOnly) AppendHistory(install, repair ? "repair" : "update", result);
                // A failed run that was not paused is recorded first and then thrown.
                if (!result.success) throw new InvalidOperationException(result.error);
                // The engine in the tuple is disposed once this returns; Invoke only reads values
                // the run set on it.
                return Tuple.Create(result, engine);
            }
        }

        /// <summary>
        /// Reads the whole list, appends one entry, and writes it back atomically. The time uses
        /// the round-trip "o" format in UTC.
        /// </summary>
        static void AppendHistory(string install, string action, PatchResult result) {
            string path = HistoryPath(install);
            var history = File.Exists(path) ? JsonFiles.Read<List<UpdateHistoryEntry>>(path) : new List<UpdateHistoryEntry>();
            history.Add(new UpdateHistoryEntry { timeUtc = DateTime.UtcNow.ToString("o"), action = action, releaseId = result.releaseId, version = result.version, success = result.success, error = result.error, downloadedFiles = result.downloadedFiles, reusedFiles = result.reusedFiles });
            JsonFiles.WriteAtomic(path, history);
        }

        /// <summary>
        /// While a download runs, its status carries the speed, bytes and time left.
        /// </summary>
        void Progress(PatchProgress progress) {
            var engine = running;
            // The speed, bytes and time left are added only while the engine reports that it can
            // pause.
            if (engine != null && engine.CanPause) progress.status = progress.status + " · " + DownloadDisplay.Format(engine.CurrentDownload);
            report(progress);
        }
    }
}
