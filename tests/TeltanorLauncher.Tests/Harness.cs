using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Teltanor.Launcher;
using Teltanor.Patching;

namespace TeltanorLauncher.Tests {
    /// <summary>
    /// Signs releases with its own RSA key into a local folder, the form the launcher reads.
    /// </summary>
    sealed class Publisher {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 << 20 };
        readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        internal readonly string Folder;
        internal Publisher(string folder) { Folder = folder; Directory.CreateDirectory(folder); }
        internal string Latest { get { return Path.Combine(Folder, "latest.json"); } }

        internal PatchTrust Trust() {
            var parameters = key.ExportParameters(false);
            var trust = new PatchTrust { allowLocalSources = true };
            trust.keys.Add(new PublicPatchKey { id = "test", modulus = Convert.ToBase64String(parameters.Modulus), exponent = Convert.ToBase64String(parameters.Exponent) });
            return trust;
        }

        internal string Sign(object document) {
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(document));
            return Json.Serialize(new SignedDocument { schemaVersion = 1, keyId = "test", payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        /// <summary>
        /// Publishes every file of the game folder as one release; Content/&lt;id&gt;/&lt;revision&gt;/
        /// folders become packages.
        /// </summary>
        internal ReleaseManifest Publish(string game, long sequence, string version, long expiresUnix = 0) {
            var trust = new PatchTrust();
            var manifest = new ReleaseManifest { sequence = sequence, version = version, releaseId = "release-" + sequence, baseCodeVersion = "base-1", compatibilityId = trust.compatibilityId, kind = "base", initializationPath = "TeltanorOnline_Data/StreamingAssets/settings.json" };
            string files = Path.Combine(Folder, "files");
            if (Directory.Exists(files)) Directory.Delete(files, true);
            foreach (string path in Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal)) {
                string relative = path.Substring(game.Length + 1).Replace('\\', '/');
                var entry = new ReleaseFile { relativePath = relative, size = new FileInfo(path).Length, sha256 = ContentProtocol.Sha256(path) };
                string[] parts = relative.Split('/');
                if (parts[0] == "Content") {
                    entry.packageId = parts[1];
                    if (!manifest.packages.Any(p => p.id == parts[1])) manifest.packages.Add(new ContentPackage { id = parts[1], revision = parts[2] });
                }
                manifest.files.Add(entry);
                string target = Path.Combine(files, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(path, target);
            }
            File.WriteAllText(Path.Combine(Folder, "manifest.json"), Sign(manifest));
            if (expiresUnix == 0) expiresUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 7 * 24 * 3600;
            File.WriteAllText(Latest, Sign(new LatestDocument { releaseId = manifest.releaseId, version = version, manifestUrl = "manifest.json", gameExecutable = "TeltanorOnline.exe", expiresUnix = expiresUnix }));
            return manifest;
        }
    }

    /// <summary>
    /// A temporary launcher folder, install folder, game source and release folder, with the
    /// launcher's per-user data pointed inside it.
    /// </summary>
    sealed class Sandbox : IDisposable {
        internal readonly string Root, LauncherDir, InstallDir, GameDir;
        internal readonly Publisher Publisher;

        internal Sandbox() {
            Root = Path.Combine(Path.GetTempPath(), "teltanor-test-" + Guid.NewGuid().ToString("N"));
            LauncherDir = Path.Combine(Root, "launcher");
            InstallDir = Path.Combine(Root, "install");
            GameDir = Path.Combine(Root, "game");
            Directory.CreateDirectory(LauncherDir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            string build = Path.GetDirectoryName(typeof(Sandbox).Assembly.Location);
            foreach (string file in Directory.GetFiles(build, "TeltanorLauncher.exe*").Concat(Directory.GetFiles(build, "Microsoft.Web.WebView2*.dll")))
                File.Copy(file, Path.Combine(LauncherDir, Path.GetFileName(file)));
            Publisher = new Publisher(Path.Combine(Root, "release"));
            File.WriteAllText(Path.Combine(LauncherDir, "patch-trust.json"), Publisher.Json.Serialize(Publisher.Trust()));
            File.WriteAllText(Path.Combine(LauncherDir, "launcher-config.json"), Publisher.Json.Serialize(new LauncherConfig { latestUrl = Publisher.Latest, privateUpdateUrl = "" }));
            Game("TeltanorOnline.exe", "client 1");
            Game("TeltanorOnline_Data/StreamingAssets/settings.json", "{}");
        }

        internal void Game(string relative, string text) {
            string path = Path.Combine(GameDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        internal string Installed(string relative) { return Path.Combine(InstallDir, relative); }

        /// <summary>
        /// Runs the launcher as its user does: mono TeltanorLauncher.exe --headless.
        /// </summary>
        internal Dictionary<string, object> Headless(string action, int expectedCode = 0) {
            string output = Path.Combine(Root, "result.json");
            var start = new ProcessStartInfo("mono", "TeltanorLauncher.exe --headless --install-dir \"" + InstallDir + "\" --action " + action + " --result-json \"" + output + "\"") { WorkingDirectory = LauncherDir, UseShellExecute = false };
            using (var process = Process.Start(start)) {
                if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(action); }
                var result = Publisher.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(output));
                if (process.ExitCode != expectedCode) throw new Exception(action + " exited " + process.ExitCode + ": " + File.ReadAllText(output));
                return result;
            }
        }

        internal static Dictionary<string, object> Data(Dictionary<string, object> result) { return (Dictionary<string, object>)result["data"]; }

        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
