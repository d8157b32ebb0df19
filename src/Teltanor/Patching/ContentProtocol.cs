/*
 * Validates signed patch documents, release manifests and install-relative paths, then checks
 * installed files against the manifest's sizes and SHA-256 hashes. Verify checks the RSA signature
 * and returns the payload as text. Validate takes the parsed manifest and runs every path through
 * Relative and Managed, checks package membership and dependency cycles, and enforces the fixed
 * executable and settings paths. VerifyFiles resolves each listed file through Combine and hashes
 * it with PlatformContentHash. Each rejection throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Teltanor.Patching
{
    public static class ContentProtocol
    {
        /// <summary>
        /// Limit of 8 MiB on the decoded payload in Verify, enforced before the signature is
        /// checked.
        /// </summary>
        public const int MaxDocumentBytes = 8 * 1024 * 1024;
        /// <summary>
        /// True only for exactly 64 hex digits, the hex form of a 32-byte SHA-256 digest. Either
        /// letter case passes, and null gives false instead of throwing.
        /// </summary>
        public static bool Hash(string value)
        {
            return value != null && Regex.IsMatch(value, @"\A[a-fA-F0-9]{64}\z");
        }

        /// <summary>
        /// Accepts a name of 1 to 80 characters that starts with a letter or digit and then uses
        /// only letters, digits, '.', '_' or '-'. A trailing dot or a device name fails, so
        /// "pack-1.2" passes while "1.2." and "con.txt" throw. The value is returned unchanged so
        /// it can be used inline.
        /// </summary>
        public static string Segment(string value)
        {
            if (value == null || !Regex.IsMatch(value, @"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,79}\z") || value.EndsWith(".") || Device(value))
                throw new InvalidDataException("Nieprawidłowy identyfikator paczki lub wydania.");
            return value;
        }

        /// <summary>
        /// Only the text before the first dot is tested, case-insensitively, so "NUL.json" and
        /// "com3.cfg" both count as device names.
        /// </summary>
        private static bool Device(string value)
        {
            return Regex.IsMatch(value.Split('.')[0], @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Requires a forward-slash relative path of at most 200 characters with no backslash,
        /// colon or leading slash. Splitting on '/' makes "a//b" and a trailing "/" fail as empty
        /// parts. Each part must not be "." or "..", end in a dot or space, be a device name or
        /// contain invalid file-name characters.
        /// </summary>
        public static string Relative(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 200 || value.Contains("\\") || value.StartsWith("/") || value.Contains(":"))
                throw new InvalidDataException("Nieprawidłowa ścieżka pliku.");
            foreach (string part in value.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || Device(part) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("Odrzucono niebezpieczną ścieżkę pliku.");
            }
            return value;
        }

        /// <summary>
        /// Maps a validated relative path to a full path under root, rejecting any result that
        /// leaves the root or goes through a reparse point.
        /// </summary>
        public static string Combine(string root, string relative)
        {
            Relative(relative);
            // Trailing separators are trimmed so the prefix test can add exactly one. For a root
            // of C:\Game, a result in C:\Game2 then fails the test because it lacks "C:\Game\".
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string result = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!result.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Plik wychodzi poza instalację.");
            // Walks from the target up through every existing ancestor, including those above
            // root, to the top of the path. Any file or directory with the ReparsePoint attribute
            // fails.
            for (string current = result; current != null; current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Dowiązanie w zarządzanej ścieżce instalacji.");
            }
            return result;
        }

        public static string Sha256(string path)
        {
            return PlatformContentHash.FileHash(path);
        }

        /// <summary>
        /// Hashes an in-memory buffer and returns lowercase hex with no dashes, the same format as
        /// Sha256 for files.
        /// </summary>
        public static string Sha256Bytes(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns the payload text only after the trust set, the envelope limits, the key lookup
        /// and the RSA signature all pass.
        /// </summary>
        public static string Verify(SignedDocument envelope, PatchTrust trust)
        {
            if (trust == null || trust.schemaVersion != 1 || trust.keys == null || trust.keys.Count == 0)
                throw new InvalidDataException("Brak zaufanego klucza aktualizacji.");
            // These limits apply to the base64 text lengths, before decoding.
            if (envelope == null || envelope.schemaVersion != 1 || envelope.payload == null || envelope.payload.Length > 16777216 || envelope.signature == null || envelope.signature.Length > 1024)
                throw new InvalidDataException("Nieprawidłowy podpisany dokument aktualizacji.");
            // Matches the key by exact id. SingleOrDefault throws InvalidOperationException if two
            // trusted keys share the id, instead of picking one.
            PublicPatchKey key = System.Linq.Enumerable.SingleOrDefault(trust.keys, delegate(PublicPatchKey k) { return k.id == envelope.keyId; });
            if (key == null)
                throw new InvalidDataException("Nieznany klucz aktualizacji.");
            // The signature covers the decoded bytes, not the base64 text.
            byte[] payload = Convert.FromBase64String(envelope.payload);
            if (payload.Length > MaxDocumentBytes)
                throw new InvalidDataException("Dokument aktualizacji jest zbyt duży.");
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(key.modulus), Exponent = Convert.FromBase64String(key.exponent) });
                // Keys under 2048 bits are rejected even when the signature would verify. The
                // check uses PKCS#1 v1.5 padding over SHA-256.
                if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, Convert.FromBase64String(envelope.signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("Podpis aktualizacji nie jest prawidłowy.");
            }
            // The decoder is set to throw, so invalid UTF-8 raises an exception instead of
            // yielding replacement characters. The false argument means no byte-order mark is
            // emitted.
            return new UTF8Encoding(false, true).GetString(payload);
        }

        /// <summary>
        /// Run in this order: header and version match against trust, package table, file list,
        /// dependencies and catalogs, fixed paths, then the removal list. The first failure throws.
        /// </summary>
        public static void Validate(ReleaseManifest manifest, PatchTrust trust)
        {
            if (manifest == null || manifest.formatVersion != 3 || manifest.sequence < 1 || string.IsNullOrWhiteSpace(manifest.version) || string.IsNullOrWhiteSpace(manifest.baseCodeVersion) || manifest.compatibilityId != trust.compatibilityId || manifest.apiVersion != trust.apiVersion || manifest.appearanceVersion != trust.appearanceVersion || manifest.gameExecutable != "TeltanorOnline.exe" || (manifest.kind != "base" && manifest.kind != "content"))
                throw new InvalidDataException("Wersja paczek nie jest zgodna z bazowym klientem.");
            Segment(manifest.releaseId);
            Segment(manifest.baseCodeVersion);
            if (manifest.files == null || manifest.files.Count == 0 || manifest.files.Count > 100000 || manifest.packages == null || manifest.packages.Count > 128)
                throw new InvalidDataException("Brak spisu plików wydania.");

            // Package ids are keyed case-insensitively. Dependency lookups and file-to-package
            // lookups therefore ignore case, while the path-prefix tests below are ordinal.
            Dictionary<string, ContentPackage> packages = new Dictionary<string, ContentPackage>(StringComparer.OrdinalIgnoreCase);
            foreach (ContentPackage package in manifest.packages)
            {
                // Segment runs inside ContainsKey, so a malformed id throws before the duplicate
                // test.
                if (package == null || packages.ContainsKey(Segment(package.id))) throw new InvalidDataException("Powtórzona paczka.");
                Segment(package.revision);
                packages.Add(package.id, package);
            }
            HashSet<string> files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ReleaseFile f in manifest.files)
            {
                // Relative runs inside files.Add, so a malformed path throws before the uniqueness
                // test. Paths differing only in case count as duplicates.
                if (f == null || f.size < 0 || !Hash(f.sha256) || !files.Add(Relative(f.relativePath))) throw new InvalidDataException("Nieprawidłowy spis plików.");
                Managed(f.relativePath);
                if (!string.IsNullOrEmpty(f.packageId))
                {
                    ContentPackage package;
                    // A packaged file must sit under Content/{id}/{revision}/ using the package's
                    // own casing. For id "core" at revision "r2", "Content/core/r2/a.bin" passes
                    // and "Content/core/r1/a.bin" fails.
                    if (!packages.TryGetValue(f.packageId, out package) || !f.relativePath.StartsWith("Content/" + package.id + "/" + package.revision + "/", StringComparison.Ordinal))
                        throw new InvalidDataException("Plik nie należy do wskazanej paczki.");
                }
                else if (f.relativePath.StartsWith("Content/", StringComparison.OrdinalIgnoreCase))
                {
                    // Any path under Content/ must name a package. This test ignores case, so
                    // "content/x" without a package is also rejected.
                    throw new InvalidDataException("Zasób nie ma paczki.");
                }
            }
            foreach (ContentPackage package in manifest.packages)
            {
                if (package.dependencies == null) throw new InvalidDataException("Brak zależności paczki.");
                foreach (string dep in package.dependencies)
                    if (!packages.ContainsKey(dep)) throw new InvalidDataException("Brak wymaganej paczki: " + dep);
                // A catalog, when given, must be one of the listed files and must lie inside its
                // own package's revision folder.
                if (!string.IsNullOrEmpty(package.catalogPath) && (!files.Contains(Relative(package.catalogPath)) || !package.catalogPath.StartsWith("Content/" + package.id + "/" + package.revision + "/", StringComparison.Ordinal)))
                    throw new InvalidDataException("Nieprawidłowy katalog zasobów.");
                // Each package starts a fresh cycle search with empty sets, so shared dependencies
                // are walked again for every root package.
                Visit(package.id, packages, new HashSet<string>(), new HashSet<string>());
            }
            if (!files.Contains(manifest.gameExecutable)) throw new InvalidDataException("Wydanie nie wskazuje stałego EXE klienta.");
            // The settings file must be listed, lie under the StreamingAssets folder and end with
            // "settings.json", compared case-sensitively.
            if (string.IsNullOrEmpty(manifest.initializationPath) || !files.Contains(manifest.initializationPath) || !manifest.initializationPath.StartsWith("TeltanorOnline_Data/StreamingAssets/", StringComparison.Ordinal) || !manifest.initializationPath.EndsWith("settings.json", StringComparison.Ordinal))
                throw new InvalidDataException("Brak zgodnych ustawień ładowania paczek.");
            if (manifest.removedFiles == null)
                throw new InvalidDataException("Brak listy usunięć.");
            HashSet<string> removedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string removed in manifest.removedFiles)
            {
                // Each removal must pass Managed, appear only once and not also be shipped in
                // files. The case-insensitive set rejects "a.txt" alongside "A.TXT".
                if (!removedFiles.Add(Managed(removed)) || files.Contains(removed))
                    throw new InvalidDataException("Sprzeczna lista usunięć.");
            }
        }

        /// <summary>
        /// Depth-first cycle check: stack holds the ids on the current path and done holds fully
        /// explored ids. For A→B→A, the stack becomes {A, B}, then adding A again fails and throws.
        /// </summary>
        private static void Visit(string id, Dictionary<string, ContentPackage> packages, HashSet<string> stack, HashSet<string> done)
        {
            if (done.Contains(id)) return;
            if (!stack.Add(id)) throw new InvalidDataException("Cykl zależności paczek.");
            foreach (string dep in packages[id].dependencies) Visit(dep, packages, stack, done);
            // The id leaves the stack before being marked done, so a diamond A→B, A→C, B→D, C→D
            // reaches D twice without a false cycle.
            stack.Remove(id);
            done.Add(id);
        }

        /// <summary>
        /// Limits which paths a release may write or delete and returns the path unchanged for
        /// inline use.
        /// </summary>
        public static string Managed(string path)
        {
            Relative(path);
            if (path.StartsWith("Content/", StringComparison.Ordinal))
            {
                // The extension is lowercased first, so "Content/x/1/a.DLL" is rejected as ".dll".
                string extension = Path.GetExtension(path).ToLowerInvariant();
                if (new[] { ".exe", ".dll", ".ps1", ".bat", ".cmd", ".py", ".cs", ".com", ".msi" }.Contains(extension))
                    throw new InvalidDataException("Paczka zasobów nie może dostarczać kodu.");
            }
            else if (path != "TeltanorOnline.exe" && path != "UnityPlayer.dll" && path != "GameAssembly.dll" && path != "baselib.dll" && path != "UnityCrashHandler64.exe" && !new[] { "AMDUnityPlugin.dll", "DirectML.Debug.dll", "DirectML.dll", "dstorage.dll", "dstoragecore.dll", "nvngx_dlss.dll", "NVUnityPlugin.dll", "WinPixEventRuntime.dll", "FishNet.SDK.Id" }.Contains(path) && !path.StartsWith("D3D12/", StringComparison.Ordinal) && path != "Config/TeltanorClientEnvironment.json" && !path.StartsWith("TeltanorOnline_Data/", StringComparison.Ordinal) && !path.StartsWith("MonoBleedingEdge/", StringComparison.Ordinal))
            {
                // Outside Content/, only the exact names listed, the config file and anything
                // under the three folder prefixes are allowed. Every other top-level path is
                // refused.
                throw new InvalidDataException("Plik jest poza zakresem aktualizowanej instalacji. Dane użytkownika pozostają oddzielnie.");
            }
            return path;
        }

        /// <summary>
        /// Goes through Combine, so escape and reparse-point checks are repeated against the live
        /// disk.
        /// </summary>
        public static void VerifyFiles(string root, ReleaseManifest manifest)
        {
            foreach (ReleaseFile f in manifest.files)
            {
                string path = Combine(root, f.relativePath);
                // The cheap existence and size tests come first, and the file is hashed only if
                // they pass. The first mismatch throws and names the relative path.
                if (!File.Exists(path) || new FileInfo(path).Length != f.size || !string.Equals(Sha256(path), f.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Plik wymaga naprawy: " + f.relativePath);
            }
        }
    }

    /// <summary>
    /// Computes file SHA-256 through the OS crypto library: BCrypt on Windows and OpenSSL 3 EVP on
    /// Unix, with a managed fallback when the native library or entry point is missing.
    /// </summary>
    public static class PlatformContentHash
    {
        [System.Runtime.InteropServices.DllImport("bcrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string id, string implementation, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int BCryptGetProperty(IntPtr handle, string name, [System.Runtime.InteropServices.Out] byte[] value, int length, out int returned, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")]
        private static extern int BCryptCreateHash(IntPtr algorithm, out IntPtr hash, IntPtr storage, int storageLength, byte[] secret, int secretLength, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")]
        private static extern int BCryptHashData(IntPtr hash, [System.Runtime.InteropServices.In] byte[] buffer, int length, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")]
        private static extern int BCryptFinishHash(IntPtr hash, [System.Runtime.InteropServices.Out] byte[] digest, int length, int flags);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")]
        private static extern int BCryptDestroyHash(IntPtr hash);
        [System.Runtime.InteropServices.DllImport("bcrypt.dll")]
        private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);
        [System.Runtime.InteropServices.DllImport("libcrypto.so.3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern IntPtr EVP_MD_CTX_new();
        [System.Runtime.InteropServices.DllImport("libcrypto.so.3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern void EVP_MD_CTX_free(IntPtr context);
        [System.Runtime.InteropServices.DllImport("libcrypto.so.3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern IntPtr EVP_sha256();
        [System.Runtime.InteropServices.DllImport("libcrypto.so.3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int EVP_DigestInit_ex(IntPtr context, IntPtr algorithm, IntPtr engine);
        [System.Runtime.InteropServices.DllImport("libcrypto.so.3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int EVP_DigestUpdate(IntPtr context, [System.Runtime.InteropServices.In] byte[] buffer, UIntPtr size);
        [System.Runtime.InteropServices.DllImport("libcrypto.so.3", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int EVP_DigestFinal_ex(IntPtr context, [System.Runtime.InteropServices.Out] byte[] digest, out uint size);
        /// <summary>
        /// ThreadStatic gives each thread its own buffer. Inline initialisation would run on only
        /// one thread, so it is created lazily by ReadBuffer instead.
        /// </summary>
        [ThreadStatic] private static byte[] readBuffer;

        /// <summary>
        /// Allocates 1 MiB once per thread and reuses it for every later hash on that thread.
        /// </summary>
        private static byte[] ReadBuffer { get { return readBuffer ?? (readBuffer = new byte[1024 * 1024]); } }

        /// <summary>
        /// Chosen only from the platform ID, the same test FileHash uses to pick its first attempt.
        /// </summary>
        public static string Backend
        {
            get
            {
                PlatformID platform = Environment.OSVersion.Platform;
                return platform == PlatformID.Win32NT ? "Windows-BCrypt-SHA256" : (platform == PlatformID.Unix ? "Linux-OpenSSL3-EVP-SHA256" : "managed-SHA256");
            }
        }

        /// <summary>
        /// Only missing-library and missing-entry-point errors fall through to the managed hash. A
        /// native CryptographicException or an I/O error propagates to the caller. On other
        /// platforms, the managed path runs directly.
        /// </summary>
        public static string FileHash(string path)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) return Windows(path);
                if (Environment.OSVersion.Platform == PlatformID.Unix) return Linux(path);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            using (SHA256 managed = SHA256.Create())
            using (FileStream stream = System.IO.File.OpenRead(path)) return Hex(managed.ComputeHash(stream));
        }

        private static string Hex(byte[] value)
        {
            return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// BCrypt calls return an NTSTATUS where 0 means success. Any other value becomes a
        /// CryptographicException naming the call and the status.
        /// </summary>
        private static void Check(int value, string operation)
        {
            if (value != 0) throw new CryptographicException(operation + " status=" + value);
        }

        private static FileStream Open(string path)
        {
            // FileShare.Read lets other readers open the file during hashing. SequentialScan hints
            // at front-to-back reading.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan);
        }

        /// <summary>
        /// Opens the SHA-256 provider and asks for the hash object size. It then allocates that
        /// much unmanaged memory, feeds the file in buffer-sized chunks and finishes a 32-byte
        /// digest.
        /// </summary>
        private static string Windows(string path)
        {
            IntPtr algorithm = IntPtr.Zero, hash = IntPtr.Zero, storage = IntPtr.Zero;
            try
            {
                Check(BCryptOpenAlgorithmProvider(out algorithm, "SHA256", null, 0), "BCryptOpenAlgorithmProvider");
                byte[] raw = new byte[4];
                int length;
                Check(BCryptGetProperty(algorithm, "ObjectLength", raw, 4, out length, 0), "BCryptGetProperty");
                int objectLength = BitConverter.ToInt32(raw, 0);
                // ObjectLength must come back as a 4-byte value between 1 byte and 1 MiB before it
                // is used as an allocation size.
                if (length != 4 || objectLength < 1 || objectLength > 1024 * 1024) throw new CryptographicException("Invalid native hash object length.");
                storage = System.Runtime.InteropServices.Marshal.AllocHGlobal(objectLength);
                Check(BCryptCreateHash(algorithm, out hash, storage, objectLength, null, 0, 0), "BCryptCreateHash");
                using (FileStream file = Open(path))
                {
                    byte[] buffer = ReadBuffer;
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                        Check(BCryptHashData(hash, buffer, read, 0), "BCryptHashData");
                }
                byte[] digest = new byte[32];
                Check(BCryptFinishHash(hash, digest, digest.Length, 0), "BCryptFinishHash");
                return Hex(digest);
            }
            finally
            {
                // The hash object is destroyed before its storage is freed, because it lives in
                // that memory. The provider is closed last.
                if (hash != IntPtr.Zero) BCryptDestroyHash(hash);
                if (storage != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(storage);
                if (algorithm != IntPtr.Zero) BCryptCloseAlgorithmProvider(algorithm, 0);
            }
        }

        /// <summary>
        /// OpenSSL EVP calls return 1 on success. Any other result, or a digest that is not 32
        /// bytes, throws CryptographicException.
        /// </summary>
        private static string Linux(string path)
        {
            IntPtr context = EVP_MD_CTX_new();
            if (context == IntPtr.Zero) throw new CryptographicException("OpenSSL context unavailable.");
            try
            {
                if (EVP_DigestInit_ex(context, EVP_sha256(), IntPtr.Zero) != 1) throw new CryptographicException("OpenSSL SHA256 initialization failed.");
                using (FileStream file = Open(path))
                {
                    byte[] buffer = ReadBuffer;
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                        if (EVP_DigestUpdate(context, buffer, new UIntPtr((uint)read)) != 1) throw new CryptographicException("OpenSSL SHA256 update failed.");
                }
                byte[] digest = new byte[32];
                uint size;
                if (EVP_DigestFinal_ex(context, digest, out size) != 1 || size != 32) throw new CryptographicException("OpenSSL SHA256 finalization failed.");
                return Hex(digest);
            }
            finally { EVP_MD_CTX_free(context); }
        }
    }
}
