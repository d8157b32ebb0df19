/*
 * Chooses and checks the folder the game is installed in. Resolve tries the launcher's own folder,
 * then a saved folder, then a configured one, using ContainsGame to detect an existing install; if
 * none applies, it accepts the launcher folder only when it holds nothing but launcher files.
 * Normalize makes paths absolute against the launcher folder and refuses drive roots. ReadSaved
 * and Save keep the chosen folder in a per-user JSON file.
 */
using System;
using System.IO;

namespace Teltanor.Launcher {
    public static class InstallLocation {
        /// <summary>
        /// Order: launcher folder with a game, then a saved folder with a game, then the configured
        /// folder whose contents are not checked, then the bare launcher folder. It returns null
        /// when none fits. Normalize's exceptions, such as for a drive root, reach the caller.
        /// </summary>
        public static string Resolve(string launcherDirectory, string configuredDirectory, string savedDirectory) {
            var defaultDirectory = Normalize(launcherDirectory, launcherDirectory);
            if (ContainsGame(defaultDirectory)) return defaultDirectory;
            if (!string.IsNullOrWhiteSpace(savedDirectory)) {
                var saved = Normalize(launcherDirectory, savedDirectory);
                if (ContainsGame(saved)) return saved;
            }
            if (!string.IsNullOrWhiteSpace(configuredDirectory)) return Normalize(launcherDirectory, configuredDirectory);
            // Falls back to the launcher folder only when it is empty or holds just the listed
            // launcher files; otherwise null leaves the choice to the caller.
            return IsEmptyOrBootstrap(defaultDirectory) ? defaultDirectory : null;
        }

        /// <summary>
        /// A relative path is combined with launcherDirectory, and trailing separators are removed.
        /// A path equal to its own root is rejected, compared case-insensitively: "C:\\" trims to
        /// "C:", matches the root, and throws. With launcher folder "D:\\L", the path "Games\\T"
        /// gives "D:\\L\\Games\\T".
        /// </summary>
        public static string Normalize(string launcherDirectory, string directory) {
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Game folder is required.");
            var full = Path.IsPathRooted(directory)
                ? Path.GetFullPath(directory)
                : Path.GetFullPath(Path.Combine(launcherDirectory, directory));
            var root = Path.GetPathRoot(full);
            var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(trimmed, root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Choose a dedicated game folder, not a drive root.");
            return trimmed;
        }

        /// <summary>
        /// Any one of four signs is enough: the game executable, an installed manifest, an
        /// install-location.json that records this same folder, or staged client files, complete or
        /// .part, in a direct subfolder of _patch_staging. A missing folder gives false.
        /// </summary>
        public static bool ContainsGame(string directory) {
            if (!Directory.Exists(directory)) return false;
            if (File.Exists(Path.Combine(directory, "TeltanorOnline.exe")) ||
                File.Exists(Path.Combine(directory, ".teltanor", "installed-manifest.json"))) return true;
            var location = Path.Combine(directory, ".teltanor", "install-location.json");
            if (File.Exists(location)) {
                // The location file counts only when the folder it records equals this one, so a
                // copied .teltanor from elsewhere does not match. A file that cannot be read or
                // parsed is ignored and the checks go on.
                try {
                    var saved = JsonFiles.Read<LauncherInstallPreference>(location);
                    if (saved != null && !string.IsNullOrWhiteSpace(saved.installDirectory) &&
                        string.Equals(Path.GetFullPath(saved.installDirectory).TrimEnd(Path.DirectorySeparatorChar),
                                      Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception) {
                }
            }
            var staging = Path.Combine(directory, "_patch_staging");
            if (!Directory.Exists(staging)) return false;
            foreach (var item in Directory.GetDirectories(staging))
                foreach (var name in new[] { "baselib.dll", "GameAssembly.dll", "TeltanorOnline.exe" }) {
                    var file = Path.Combine(item, name);
                    if (File.Exists(file) || File.Exists(file + ".part")) return true;
                }
            return false;
        }

        /// <summary>
        /// An empty folder counts as true. Any subfolder, or any file outside the listed names
        /// (matched case-insensitively), makes it false, and so does a folder that does not exist.
        /// </summary>
        public static bool IsEmptyOrBootstrap(string directory) {
            if (!Directory.Exists(directory)) return false;
            foreach (var entry in Directory.GetFileSystemEntries(directory)) {
                if (Directory.Exists(entry)) return false;
                var name = Path.GetFileName(entry);
                if (!string.Equals(name, "TeltanorLauncher.exe", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "launcher-config.json", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "patch-trust.json", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "TESTER_README.txt", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "README_TEST.txt", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "README.txt", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, "PatchNotes.txt", StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        /// <summary>
        /// Per-user location under local application data, separate from any install folder.
        /// </summary>
        public static string PreferencePath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Teltanor", "launcher-install.json");
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be read or parsed, or the JSON is null;
        /// Parse throws in that last case and the catch maps it to null.
        /// </summary>
        public static string ReadSaved() {
            var path = PreferencePath();
            if (!File.Exists(path)) return null;
            try { var value = JsonFiles.Read<LauncherInstallPreference>(path); return value == null ? null : value.installDirectory; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Creates the folder first; the write then goes through the .part-and-swap path in
        /// JsonFiles.
        /// </summary>
        public static void Save(string directory) {
            var path = PreferencePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            JsonFiles.WriteAtomic(path, new LauncherInstallPreference { installDirectory = directory });
        }
    }
}
