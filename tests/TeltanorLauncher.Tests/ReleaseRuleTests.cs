/*
 * Publishes releases that each break one update rule and checks that the launcher refuses them
 * with the expected message. Those rules are a changed signed payload, an already expired latest
 * document, an older release after a newer one, and a release republished after its summary. Each
 * test also checks that the installed game stays as it was. Every test builds its own Sandbox
 * inside a using block, so its folders are disposed even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Teltanor.Launcher;
using Teltanor.Patching;
using Xunit;

namespace TeltanorLauncher.Tests {
    /// <summary>
    /// The rules an update rests on: whatever fails them installs nothing.
    /// </summary>
    public class ReleaseRuleTests {
        /// <summary>
        /// Runs the action headless, requires the result to report failure, and returns its error
        /// text so the caller can match the message.
        /// </summary>
        static string Error(Sandbox box, string action) {
            var result = box.Headless(action, 2);
            Assert.Equal(false, result["success"]);
            return (string)result["error"];
        }

        [Fact]
        public void ATamperedSignatureIsRefused() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                var latest = Publisher.Json.Deserialize<SignedDocument>(File.ReadAllText(box.Publisher.Latest));
                // Only the decoded payload is edited and then re-encoded, while the signature
                // published with it stays the same, so the two no longer agree.
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(latest.payload)).Replace("release-1", "release-9");
                latest.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
                File.WriteAllText(box.Publisher.Latest, Publisher.Json.Serialize(latest));
                Assert.Contains("Podpis aktualizacji nie jest prawidłowy.", Error(box, "update"));
                Assert.False(File.Exists(box.Installed("TeltanorOnline.exe")));
            }
        }

        [Fact]
        public void AnExpiredLatestDocumentIsRefused() {
            using (var box = new Sandbox()) {
                // The extra argument is set sixty seconds before now, so the document has already
                // expired when the update reads it.
                box.Publisher.Publish(box.GameDir, 1, "1.0", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60);
                Assert.Contains("Metadane aktualizacji wygasły", Error(box, "update"));
                Assert.False(File.Exists(box.Installed("TeltanorOnline.exe")));
            }
        }

        [Fact]
        public void ADowngradeIsRefused() {
            using (var box = new Sandbox()) {
                // Release 2 is installed first, so the launcher has a newer release on record
                // before release 1 is offered.
                box.Game("TeltanorOnline.exe", "client 2");
                box.Publisher.Publish(box.GameDir, 2, "2.0");
                box.Headless("update");
                // Republishing with release number 1 must fail, and the installed client must
                // still hold the version 2 content.
                box.Game("TeltanorOnline.exe", "client 1");
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                Assert.Contains("Odrzucono starsze lub podmienione wydanie.", Error(box, "update"));
                Assert.Equal("client 2", File.ReadAllText(box.Installed("TeltanorOnline.exe")));
            }
        }

        [Fact]
        public async Task AReleaseChangedAfterItsSummaryIsRefused() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                // Calls the backend directly instead of through Headless, so that summary and
                // update run on the same backend instance.
                var backend = new OnlineBackend(box.LauncherDir, null);
                var none = new Dictionary<string, object>();
                backend.Save(new Dictionary<string, object> { { "GameFolder", box.InstallDir } });
                // An update run before any summary on this backend is refused.
                await Assert.ThrowsAsync<InvalidOperationException>(() => backend.Invoke("update", none));
                await backend.Invoke("summary", none);
                // Changes the client content and republishes under the same number and version, so
                // the release no longer matches what the summary reported.
                box.Game("TeltanorOnline.exe", "client 1b");
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => backend.Invoke("update", none));
                Assert.Contains("Wydanie zmieniło się od potwierdzenia.", error.Message);
                Assert.False(File.Exists(box.Installed("TeltanorOnline.exe")));
            }
        }
    }
}
