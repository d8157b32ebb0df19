/*
 * Chooses where the launcher reads release information: a cached or bootstrap copy, or a remote
 * HTTPS channel that can be pinned to a SHA-256 certificate fingerprint. Select builds a fallback
 * first and then fetches the remote envelope through a client from Handler and Read. It verifies
 * the envelope against the trust and checks its expiry. Timeouts, transient network errors, 404
 * and 5xx responses return the fallback with a warning, while pin rejection and other failures
 * throw. ChannelManifestCache stores the manifest, the pinned latest.json and a record tying them
 * to the channel's location, pin and latest hash, and Read returns the cached manifest only when
 * all three match. LauncherDiagnostics appends errors to a log beside the executable and ignores
 * I/O or access failures.
 */
using System;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Teltanor.Content;
using Teltanor.Patching;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
namespace Teltanor.Launcher
{
    /// <summary>
    /// Select fills contentOrigin and warning only on the fallback it returns, and latestEnvelope
    /// only when remote is true.
    /// </summary>
    public sealed class ChannelSelection
    {
        public string location, certificateSha256, latestEnvelope, contentOrigin, warning;
        public bool remote;
    }
    public static class PrivateUpdateChannel
    {
        /// <summary>
        /// Redirects and proxies are disabled, so the pinned certificate belongs to the exact host
        /// requested.
        /// </summary>
        public static HttpClientHandler Handler(string pin, Action mismatch)
        {
            HttpClientHandler h = new HttpClientHandler { AllowAutoRedirect = false, UseProxy = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            // A null or empty pin leaves the handler's default certificate validation in place.
            if (!String.IsNullOrEmpty(pin))
            {
                // The pin must be exactly 64 lowercase hex characters, because it is compared
                // against a lowercased digest; uppercase input is rejected here rather than
                // failing every handshake later.
                if (pin.Length != 64 || !Regex.IsMatch(pin, "\\A[0-9a-f]{64}\\z")) throw new InvalidDataException("Nieprawidłowy odcisk certyfikatu aktualizacji.");
                h.ServerCertificateCustomValidationCallback = delegate(HttpRequestMessage sender, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
                {
                    bool ok = false;
                    // For example, digest bytes 0xAB and 0x01 become "AB-01" from BitConverter,
                    // then "ab01". The result depends only on this fingerprint comparison.
                    if (certificate != null) using (SHA256 sha = SHA256.Create()) ok = BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "").ToLowerInvariant() == pin;
                    // Raising mismatch lets Select distinguish pin rejection from ordinary network
                    // failure after HttpClient wraps the error.
                    if (!ok && mismatch != null) mismatch();
                    return ok;
                };
            }
            return h;
        }
        // TLS validation is authoritative authentication. Diagnose below it rather
        // than weakening certificate/pin rules through localized platform errors.
        internal static bool TransientTransportFailure(Exception error)
        {
            // An AuthenticationException anywhere in the chain makes the failure non-transient, so
            // TLS failures are never turned into an offline fallback.
            for (Exception current = error; current != null; current = current.InnerException)
                if (current is AuthenticationException) return false;
            for (Exception current = error; current != null; current = current.InnerException)
            {
                // HttpClientHandler (Mono's managed handler) reports a refused or unreachable
                // host as a SocketException, with no WebException in the chain.
                if (current is System.Net.Sockets.SocketException) return true;
                // Only the listed connectivity statuses count as transient; any other WebException
                // lets the walk continue down the inner exceptions.
                WebException web = current as WebException;
                if (web != null) switch (web.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        return true;
                }
            }
            // Nothing matched, so Select rethrows instead of falling back.
            return false;
        }
        /// <summary>
        /// Mutates and returns the same fallback object, so the warning marks that a local copy was
        /// chosen.
        /// </summary>
        static ChannelSelection Offline(ChannelSelection selection)
        {
            selection.warning = "Korzystanie z podpisanej kopii informacji o wydaniu.";
            return selection;
        }
        /// <summary>
        /// Returns null for 404 or any status of 500 and above, which lets Select fall back; other
        /// non-success codes throw through EnsureSuccessStatusCode.
        /// </summary>
        static async Task<string> Read(HttpClient client, string url)
        {
            // One five-second deadline covers both the headers and the whole body.
            using (CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token))
            {
                if (response.StatusCode == HttpStatusCode.NotFound || (int)response.StatusCode >= 500) return null;
                response.EnsureSuccessStatusCode();
                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (deadline.Token.Register(delegate { input.Dispose(); }))
                using (MemoryStream memory = new MemoryStream())
                {
                    byte[] buffer = new byte[8192];
                    int n;
                    while ((n = await input.ReadAsync(buffer, 0, buffer.Length, deadline.Token)) > 0)
                    {
                        // The cap is 16 MiB (16,777,216 bytes) and is checked before writing. For
                        // example, 16,777,000 buffered bytes plus an 8,192-byte chunk throws.
                        if (memory.Length + n > 16L * 1024 * 1024) throw new InvalidDataException("Metadane aktualizacji są zbyt duże.");
                        memory.Write(buffer, 0, n);
                    }
                    // The decoder throws on invalid UTF-8 instead of substituting characters.
                    return new UTF8Encoding(false, true).GetString(memory.ToArray());
                }
            }
        }
        public static async Task<ChannelSelection> Select(string install, string bootstrap, string remote, string pin, PatchTrust trust)
        {
            string cache = Path.Combine(ContentProtocol.Combine(install, ".teltanor/channel-cache"), "latest.json");
            // A previously cached latest.json takes precedence over the bootstrap copy.
            ChannelSelection fallback = new ChannelSelection { location = File.Exists(cache) ? cache : bootstrap, certificateSha256 = null, remote = false };
            // With no remote channel, the fallback is returned without a warning.
            if (String.IsNullOrEmpty(remote)) return fallback;
            Uri uri;
            // Only absolute https addresses with no user info and no fragment are accepted.
            if (!Uri.TryCreate(remote, UriKind.Absolute, out uri) || uri.Scheme != "https" || !String.IsNullOrEmpty(uri.UserInfo) || !String.IsNullOrEmpty(uri.Fragment))
                throw new InvalidDataException("Kanał aktualizacji wymaga poprawnego adresu HTTPS.");
            // Keeps only the scheme, host and any non-default port.
            fallback.contentOrigin = uri.GetLeftPart(UriPartial.Authority);
            fallback.certificateSha256 = pin;
            // The validation callback sets this flag, and the HttpRequestException handler reads
            // it.
            bool pinMismatch = false;
            using (HttpClientHandler handler = Handler(pin, delegate { pinMismatch = true; }))
            using (HttpClient client = new HttpClient(handler))
            {
                // A client timeout surfaces as TaskCanceledException, which also leads to the
                // offline fallback.
                client.Timeout = TimeSpan.FromSeconds(5);
                string envelope;
                try { envelope = await Read(client, remote); }
                // Expiry updates are best-effort and should not delay play.
                catch (TaskCanceledException) { return Offline(fallback); }
                catch (HttpRequestException ex)
                {
                    // Pin rejection is authentication failure. Only the validator's
                    // internal transport classification may use embedded metadata.
                    if (pinMismatch) throw new CryptographicException("Certyfikat kanału aktualizacji nie jest zaufany.");
                    // Transient classification is reached only after a pin mismatch has been ruled
                    // out.
                    if (TransientTransportFailure(ex)) return Offline(fallback);
                    throw;
                }
                // A null envelope comes from a 404 or 5xx response.
                if (envelope == null) return Offline(fallback);
                // Parse or verification failures propagate instead of falling back, so a reachable
                // channel serving bad data stops Select.
                LatestDocument latest = JsonFiles.Parse<LatestDocument>(ContentProtocol.Verify(JsonFiles.Parse<SignedDocument>(envelope), trust));
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Expiry must be in the future and at most 31 days (2,678,400 s) ahead. With now =
                // 1,000,000, accepted values run from 1,000,001 to 3,678,400.
                if (latest.expiresUnix <= now || latest.expiresUnix > now + 31 * 24 * 60 * 60) throw new InvalidDataException("Metadane kanału aktualizacji wygasły.");
                ContentProtocol.Segment(latest.releaseId);
                // The successful result omits contentOrigin and warning.
                return new ChannelSelection { location = remote, certificateSha256 = pin, remote = true, latestEnvelope = envelope };
            }
        }
    }
    public sealed class ChannelCacheRecord
    {
        public string location, certificateSha256, latestSha256, manifestPath;
    }
    public static class ChannelManifestCache
    {
        /// <summary>
        /// The cache folder and its record file are siblings under .teltanor.
        /// </summary>
        static string Folder(string root) { return ContentProtocol.Combine(root, ".teltanor/channel-cache"); }
        static string RecordPath(string root) { return ContentProtocol.Combine(root, ".teltanor/channel-cache.json"); }
        public static void Save(string root, string location, string pin, string latestEnvelope, string manifestEnvelope, string manifestUrl)
        {
            string folder = Folder(root);
            // The default name is kept for absolute or blank manifest addresses.
            string manifestPath = "manifest.json";
            Uri absolute;
            // A relative manifest address is kept at the same place beside the cached latest.json,
            // so an engine that reads the cached copy offline resolves it there.
            if (!String.IsNullOrWhiteSpace(manifestUrl) && !Uri.TryCreate(manifestUrl, UriKind.Absolute, out absolute))
            {
                // Combine acts only as a check here; a relative path it rejects leaves the default
                // name in place.
                try { ContentProtocol.Combine(folder, manifestUrl); manifestPath = manifestUrl; }
                catch (InvalidDataException) { }
            }
            // The manifest and latest.json are written before the record that makes them valid.
            JsonFiles.WriteTextAtomic(ContentProtocol.Combine(folder, manifestPath), manifestEnvelope);
            // Only the pinned channel's notice becomes the copy that Select prefers to the
            // bootstrap; a notice read from the bootstrap itself would stand in for it next time.
            if (!String.IsNullOrEmpty(pin)) JsonFiles.WriteTextAtomic(Path.Combine(folder, "latest.json"), latestEnvelope);
            // The record stores the SHA-256 of the UTF-8 latest envelope, which Read recomputes.
            // It is written even without a pin, when latest.json is not.
            JsonFiles.WriteAtomic(RecordPath(root), new ChannelCacheRecord { location = location, certificateSha256 = pin, latestSha256 = ContentProtocol.Sha256Bytes(Encoding.UTF8.GetBytes(latestEnvelope)), manifestPath = manifestPath });
        }
        public static string Read(string root, string location, string pin, string latestEnvelope)
        {
            try
            {
                string record = RecordPath(root);
                // A missing record means no cached manifest.
                if (!File.Exists(record)) return null;
                ChannelCacheRecord saved = JsonFiles.Read<ChannelCacheRecord>(record);
                // The cached manifest serves only the same channel, pin and signed latest document.
                if (saved.location != location || saved.certificateSha256 != pin || saved.latestSha256 != ContentProtocol.Sha256Bytes(Encoding.UTF8.GetBytes(latestEnvelope))) return null;
                // The stored manifestPath goes back through Combine, so an invalid value ends in
                // the InvalidDataException handler and returns null.
                string manifest = ContentProtocol.Combine(Folder(root), saved.manifestPath);
                // A valid record with a missing manifest file still returns null.
                return File.Exists(manifest) ? File.ReadAllText(manifest, Encoding.UTF8) : null;
            }
            catch (InvalidDataException) { return null; }
            catch (IOException) { return null; }
            catch (ArgumentException) { return null; }
        }
    }
    static class LauncherDiagnostics
    {
        internal static void Error(string context, Exception error)
        {
            // Each entry holds an ISO 8601 UTC timestamp and the context, followed by the
            // exception's full ToString output on the next line.
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log"), DateTime.UtcNow.ToString("o") + " " + context + Environment.NewLine + error + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
