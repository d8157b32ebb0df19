/*
 * Field-only types that JavaScriptSerializer fills from JSON by matching public field names.
 * LatestDocument points to a release and its manifest, ManifestDocument and ManifestEntry list
 * files, LauncherConfig carries launcher settings, and LauncherInstallPreference holds one chosen
 * folder.
 */
using System.Collections.Generic;

namespace Teltanor.Launcher {
    public sealed class LatestDocument {
        public string contentMirrorBaseUrl;
        public string releaseId;
        public string version;
        public int frontEndProtocol;
        public long expiresUnix;
        public string manifestUrl;
        public string gameExecutable;
    }

    public sealed class ManifestDocument {
        public string releaseId;
        public string version;
        /// <summary>
        /// Initialised lists mean a document that leaves out these keys yields empty lists rather
        /// than null.
        /// </summary>
        public List<ManifestEntry> files = new List<ManifestEntry>();
        public List<string> removedFiles = new List<string>();
    }

    public sealed class ManifestEntry {
        public string relativePath;
        public long size;
        public string sha256;
        public string url;
        public string sourceReleaseId;
    }

    public sealed class LauncherConfig {
        public string contentMirrorBaseUrl;
        public string latestUrl;
        public string privateUpdateUrl;
        public string privateUpdateCertificateSha256;
        /// <summary>
        /// Defaults apply when the config omits a key; PatchEngine clamps the parallel count to
        /// between 1 and 3.
        /// </summary>
        public int parallelDownloads = 2;
        public string gameExecutable = "TeltanorOnline.exe";
        public string gameArguments = "";
        public string installDirectory = "";
    }

    public sealed class LauncherInstallPreference {
        public string installDirectory;
    }
}
